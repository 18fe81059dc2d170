/*
 * Holds the process-wide data paths, diagnostic log and automatic Chrome connection flag,
 * defaulting to the current user's paths and NullDiagnosticLog.Instance until Initialize replaces
 * them.
 */
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;

namespace LiveTranslate.App;

internal static class AppRuntime
{
    internal static LiveTranslateDataPaths Paths { get; private set; } = LiveTranslateDataPaths.ForCurrentUser();
    internal static IDiagnosticLog Log { get; private set; } = NullDiagnosticLog.Instance;
    internal static bool AutomaticChromeConnection { get; set; }

    internal static void Initialize(LiveTranslateDataPaths paths, IDiagnosticLog log)
    {
        Paths = paths ?? throw new ArgumentNullException(nameof(paths));
        Log = log ?? throw new ArgumentNullException(nameof(log));
        // Initialize clears the flag, so it must be set after this call, as CreateMainViewModel
        // does.
        AutomaticChromeConnection = false;
    }
}
