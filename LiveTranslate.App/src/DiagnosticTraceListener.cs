/*
 * Forwards each Trace message to the diagnostic log as an Information entry named avalonia.trace,
 * dropping null or whitespace-only messages.
 */
using LiveTranslate.Core;

namespace LiveTranslate.App;

/// <summary>
/// Vuelca al diagnóstico cada mensaje que llega por Trace.
/// </summary>
internal sealed class DiagnosticTraceListener : System.Diagnostics.TraceListener
{
    private IDiagnosticLog _log;

    public DiagnosticTraceListener(IDiagnosticLog log) => _log = log;

    public override void Write(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        _log.Write(DiagnosticLogLevel.Information, "avalonia.trace",
            new Dictionary<string, object?> { ["message"] = message });
    }

    /// <summary>
    /// No line break is added, so Write and WriteLine log the same single entry.
    /// </summary>
    public override void WriteLine(string? message) => Write(message);
}
