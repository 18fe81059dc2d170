using CommunityToolkit.Mvvm.Input;
using LiveTranslate.App.Views;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

/// <summary>
/// Members that only the window, its views and the --capture-ui scripts use.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// What the --capture-ui run of the window steps through, in order: the two pages, the
    /// start-error alert with a sample cause, and the presentation manager.
    /// </summary>
    internal IReadOnlyList<string> PresentationStages { get; } =
        ["Cấu hình phiên", "Dịch trực tiếp", StartErrorPreview.Stage, PresentationManagerView.PreviewStage];

    /// <summary>
    /// Shows the start-error alert for a microphone that could not be opened, with a made-up
    /// driver cause that the alert must not show.
    /// </summary>
    [RelayCommand]
    private void ShowStartErrorSample() =>
        SetInputStartupFailureCaptureFixture(AudioInputSourceType.Microphone);

    /// <summary>
    /// Drag and drop in the outputs table: moves an output just before or after another one. The
    /// output itself moves, so its device, volume and translations go with it.
    /// </summary>
    internal void MoveRouteRelative(OutputRouteViewModel route, OutputRouteViewModel target, bool after)
    {
        if (ReferenceEquals(route, target) || RejectRouteChangeWhileRunning())
        {
            return;
        }
        var index = Routes.IndexOf(route);
        var targetIndex = Routes.IndexOf(target);
        if (index < 0 || targetIndex < 0)
        {
            return;
        }
        // Removing the route first shifts every later index down by one.
        var destination = targetIndex + (after ? 1 : 0) - (index < targetIndex ? 1 : 0);
        if (destination == index)
        {
            return;
        }
        Routes.Move(index, destination);
        CommitRouteChange();
    }

    /// <summary>
    /// True until an application shutdown has closed the diagnostic log, when the log is one that
    /// still writes its queued entries out on close.
    /// </summary>
    public bool NeedsDiagnosticShutdown =>
        diagnosticLog is IAsyncDisposable && applicationShutdownTask is not { IsCompletedSuccessfully: true };

    /// <summary>
    /// Closes what must not outlive the window, in order: the session with its recording and
    /// backend end, the Chrome bridge, the account session, the pending account closure, profile
    /// writes, update checks and policy refreshes, and last the diagnostic log. Calls share one
    /// attempt; a failed attempt is dropped, so the model stays usable and closing again retries.
    /// </summary>
    public async Task ShutdownApplicationAsync()
    {
        var attempt = applicationShutdownTask ??= ShutdownApplicationCoreAsync();
        try
        {
            await attempt;
        }
        catch
        {
            if (ReferenceEquals(applicationShutdownTask, attempt))
            {
                applicationShutdownTask = null;
            }
            throw;
        }
    }

    private async Task ShutdownApplicationCoreAsync()
    {
        // Yielding first lets applicationShutdownTask be set before any step checks it, so no new
        // work starts while the shutdown runs.
        await Task.Yield();
        StopPeriodicUpdateChecks();
        await ShutdownSessionAsync();
        if (!chromeBridgeClosed && !await BeginChromeBridgeClosure())
        {
            throw new InvalidOperationException("Chưa xác nhận đóng kết nối Chrome.");
        }
        // The local account session is dropped even when the backend did not confirm its end.
        await EndAccountSessionAsync("application_exit");
        if (accountLogoutTask is { } logout) await logout;
        if (accountExpiryTask is { } expiry) await expiry;
        await WorkspaceWriteCompletion;
        await updateCheckCompletion;
        await translationModePolicyRefreshCompletion;
        diagnosticLog.Write(DiagnosticLogLevel.Information, "app.shutdown_completed");
        if (diagnosticLog is IAsyncDisposable closingLog)
        {
            await closingLog.DisposeAsync();
        }
    }
}
