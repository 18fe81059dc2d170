/*
 * Guards window closing by cancelling it while a draft or active session blocks it. When work is
 * still live, it runs an asynchronous application shutdown and then closes the window again
 * itself. The closing and shuttingDown flags let that second close pass through to the final
 * cleanup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;

namespace LiveTranslate.App.Views;

public partial class MainWindow : Window
{
    private async void OnClosing(object? sender, WindowClosingEventArgs args)
    {
        if (observedModel?.CanCloseWithDraftGuard() == false)
        {
            args.Cancel = true;
            return;
        }

        // Records the focused control only on a first attempt and only while no exit confirmation
        // is shown.
        if (!closing && !shuttingDown && observedModel is { IsExitConfirmationOpen: false })
            focusBeforeExit = FocusManager?.GetFocusedElement() as Control;

        if (!closing && !shuttingDown && observedModel?.CanCloseActiveSession() == false)
        {
            args.Cancel = true;
            return;
        }

        if (!closing
            && observedModel is { } liveModel
            && (liveModel.IsRunning || liveModel.NeedsRecordingShutdown || liveModel.NeedsAccountSessionShutdown || liveModel.NeedsDiagnosticShutdown))
        {
            // The close is cancelled before awaiting because the event cannot wait for the async
            // shutdown. A repeat close during shutdown is simply cancelled again.
            args.Cancel = true;
            if (shuttingDown)
                return;

            shuttingDown = true;
            try
            {
                await liveModel.ShutdownApplicationAsync();
            }
            catch (Exception)
            {
                liveModel.CancelUpdateInstall();
                liveModel.ShowErrorAlert(
                    "Không thể đóng ứng dụng",
                    "Không xác nhận được việc đóng phiên. Hãy dừng phiên rồi thử đóng lại.");
                // Resetting the flag lets a later close attempt retry the shutdown.
                shuttingDown = false;
                return;
            }
            // Setting closing first makes the nested Close skip the session checks.
            closing = true;
            Close();
            return;
        }

        closing = true;
        observedModel?.StopMicTestCommand.Execute(null);
        observedModel?.StopSpeakerTestCommand.Execute(null);
        observedModel?.ClearApiKeyCommand.Execute(null);
    }
}
