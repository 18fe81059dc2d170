/*
 * Shared no-op diagnostic log: it reports every level as disabled and ignores every write, and it
 * is reachable only through Instance.
 */
namespace LiveTranslate.Core;

public sealed class NullDiagnosticLog : IDiagnosticLog
{
    public static NullDiagnosticLog Instance { get; } = new();

    private NullDiagnosticLog() { }

    public bool IsEnabled(DiagnosticLogLevel level) => false;

    public void Write(DiagnosticLogLevel level, string eventName,
        IReadOnlyDictionary<string, object?>? properties = null, Exception? exception = null) { }
}
