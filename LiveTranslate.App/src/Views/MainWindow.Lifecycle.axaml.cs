/*
 * Ties the main window's lifetime to its MainViewModel and turns the model's property changes into
 * window behaviour. The constructor subscribes to the data context, Opened, Closing and Closed
 * events, and moves the model subscriptions whenever the DataContext changes, so only the model
 * held in observedModel drives the window. Closing runs a guarded sequence: a draft guard, an
 * active-session check, then an async shutdown that cancels the first close and calls Close again
 * when it finishes, using the closing and shuttingDown flags. ModelChanged saves the focused
 * control when a dialog opens and, on a later dispatcher pass, either presents that dialog's
 * primary action or gives focus back. With --capture-ui, an extra Opened handler steps through
 * presentation stages and exports a capture of each.
 */
using System.ComponentModel;
using LiveTranslate.App.Controls;
using LiveTranslate.App.ViewModels;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace LiveTranslate.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The tick copies observedModel into a local so both calls act on the same model even if
        // the DataContext changes meanwhile. The audio input activity refresh is called without
        // await and only while the chooser is open, while the Chrome extension presentation is
        // refreshed on every tick whenever a model is present.
        chromeChooserPresentationTimer.Tick += (_, _) =>
        {
            var model = observedModel;
            if (model?.IsAudioInputChooserOpen == true)
                model.RefreshAudioInputActivityAsync();
            model?.RefreshChromeExtensionPresentation();
        };
        // Re-applies the understanding guidance interaction each time MainContent's hit-test
        // visibility flips; the direct call just after applies it once for the starting state,
        // since no change event fires for that.
        MainContent.PropertyChanged += (_, args) =>
        {
            if (args.Property == InputElement.IsHitTestVisibleProperty)
                ApplyUnderstandingGuidanceInteraction();
        };
        ApplyUnderstandingGuidanceInteraction();

        WindowWorkArea.Attach(this);

        // On each DataContext change the timer is stopped and all three handlers come off the
        // previous model before the new one is read, so events from a replaced model no longer
        // reach this window. A DataContext that is not a MainViewModel leaves observedModel null
        // and nothing subscribed.
        DataContextChanged += (_, _) =>
        {
            chromeChooserPresentationTimer.Stop();
            if (observedModel is not null)
            {
                observedModel.PropertyChanged -= ModelChanged;
                observedModel.CloseAfterDraftRequested -= Close;
                observedModel.TranscriptFocusRequested -= FocusTranscriptModal;
            }

            observedModel = DataContext as MainViewModel;
            if (observedModel is not null)
            {
                // Seeds the login edge detection in ModelChanged from this model's own state, so
                // the first IsLoginVisible change is compared against it and not against a
                // previous model's value.
                lastLoginVisible = observedModel.IsLoginVisible;
                observedModel.PropertyChanged += ModelChanged;
                observedModel.CloseAfterDraftRequested += Close;
                observedModel.TranscriptFocusRequested += FocusTranscriptModal;
                if (observedModel.IsLoginVisible)
                    FocusLoginUsername();
                // The timer restarts here only if the window is already shown; before the window
                // is shown, the Opened handler starts it instead.
                if (IsVisible)
                    chromeChooserPresentationTimer.Start();
            }
        };

        // On first show: queues the release highlights check, starts the chooser timer, begins
        // periodic update checks, and puts focus in the username field if the login surface is
        // showing.
        Opened += (_, _) =>
        {
            QueueReleaseHighlightsPresentation();
            chromeChooserPresentationTimer.Start();
            observedModel?.StartPeriodicUpdateChecks();
            if (observedModel?.IsLoginVisible == true)
                FocusLoginUsername();
        };

        // Because this handler is async, Closing sees only what is set before the first await;
        // that is why args.Cancel is set before awaiting the shutdown, and the window is closed
        // again by calling Close once shutdown completes.
        Closing += async (_, args) =>
        {
            // Checked on every pass, including the one re-entered after shutdown. A null model
            // gives null rather than false here, so the close is not blocked.
            if (observedModel?.CanCloseWithDraftGuard() == false)
            {
                args.Cancel = true;
                return;
            }

            // The focused control is saved only on a first, user-started close attempt while the
            // exit confirmation is not already open, so a later pass cannot overwrite it with a
            // control inside the confirmation.
            if (!closing && !shuttingDown && observedModel is { IsExitConfirmationOpen: false })
                focusBeforeExit = FocusManager?.GetFocusedElement() as Control;
            // When the active-session check refuses, the close is cancelled.
            if (!closing && !shuttingDown && observedModel?.CanCloseActiveSession() == false)
            {
                args.Cancel = true;
                return;
            }
            // Shutdown is required when a session is running or the model reports pending
            // recording, account session or diagnostic shutdown. For example, IsRunning true on
            // the first attempt cancels the close and starts the async shutdown below.
            if (!closing
                && observedModel is { } model
                && (model.IsRunning
                    || model.NeedsRecordingShutdown
                    || model.NeedsAccountSessionShutdown
                    || model.NeedsDiagnosticShutdown))
            {
                args.Cancel = true;
                // A second close request while shutdown is still running is cancelled and returns
                // here, so only one ShutdownApplicationAsync runs at a time.
                if (shuttingDown) return;
                shuttingDown = true;
                try
                {
                    await model.ShutdownApplicationAsync();
                }
                catch (Exception)
                {
                    // Recording shutdown failed. Stay open so the user can
                    // Stop or End Session to retry, rather than silently
                    // closing with the session possibly still running.
                    model.CancelUpdateInstall();
                    model.ShowErrorAlert(
                        "Không thể đóng ứng dụng",
                        "Không xác nhận được việc đóng phiên. Hãy dừng phiên rồi thử đóng lại.");
                    // Clearing shuttingDown lets a later close attempt start the shutdown again;
                    // closing stays false, so the session checks run again too.
                    shuttingDown = false;
                    return;
                }
                // closing is set before Close so the re-entered Closing handler skips the session
                // check and shutdown block and reaches the final path, where it still passes the
                // draft guard first.
                closing = true;
                Close();
                return;
            }
            // Final path, reached when the window is allowed to close: closing is latched, then
            // the mic test and speaker test are stopped and the API key is cleared through the
            // model's commands.
            closing = true;
            observedModel?.StopMicTestCommand.Execute(null);
            observedModel?.StopSpeakerTestCommand.Execute(null);
            observedModel?.ClearApiKeyCommand.Execute(null);
        };

        // Teardown after the window has closed: stops the timer, disposes the presentation
        // coordinator and ends periodic update checks before the update launch and unsubscription
        // below.
        Closed += (_, _) =>
        {
            chromeChooserPresentationTimer.Stop();
            presentation?.Dispose();
            presentation = null;
            observedModel?.StopPeriodicUpdateChecks();
            // The installer is launched only when all four values are present: the install-on-exit
            // flag is true, an installer path and expected SHA-256 are known, and the running
            // executable's path is available. The current process id is passed along with them.
            if (observedModel?.InstallUpdateOnExit == true
                && observedModel.UpdateInstallerPath is { } installerPath
                && observedModel.UpdateExpectedSha256 is { } expectedSha256
                && Environment.ProcessPath is { } applicationPath)
            {
                UpdateInstallerLauncher.LaunchAfterExit(
                    installerPath,
                    expectedSha256,
                    applicationPath,
                    Environment.ProcessId);
            }
            // Detaches the same three handlers the DataContext change adds, so the model no longer
            // calls into a closed window.
            if (observedModel is not null)
            {
                observedModel.PropertyChanged -= ModelChanged;
                observedModel.CloseAfterDraftRequested -= Close;
                observedModel.TranscriptFocusRequested -= FocusTranscriptModal;
            }
        };

        // Capture mode adds a second Opened handler; delegates run in subscription order, so the
        // normal Opened handler above has already started the timer and update checks when this
        // one runs.
        if (Environment.GetCommandLineArgs().Contains("--capture-ui"))
        {
            Opened += async (_, _) =>
            {
                var model = observedModel;
                if (model is null) return;
                // The coordinator is created here and stored in presentation, so the Closed
                // handler and a login reappearance can dispose it.
                presentation = new PresentationCoordinator(this, model);
                await PresentationManager.PrepareForCaptureAsync();
                // Each stage is shown in one of three ways: a start-error stage shows the sample
                // error, the manager preview stage opens the presentation manager, and any other
                // stage becomes CurrentPage. After a 2200 ms wait the result is exported.
                foreach (var stage in model.PresentationStages)
                {
                    if (StartErrorPreview.IsFor(stage))
                        model.ShowStartErrorSampleCommand.Execute(null);
                    else if (stage == PresentationManagerView.PreviewStage)
                        presentation.OpenManager();
                    else
                        model.CurrentPage = stage;
                    await Task.Delay(2200);
                    presentation.CaptureAndExport();
                }
                // With a folder after --capture-ui, the capture and verification scripts run next
                // and the App then shuts down.
                presentation.CloseManager();
                await UiCaptureRunner.RunAsync(this, model);
            };
        }
    }

    /// <summary>
    /// A chain of separate checks keyed by property name rather than a switch, so one notification
    /// can match more than one block. For example, IsLoginVisible queues the release highlights
    /// check and also runs the login edge block.
    /// </summary>
    private void ModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        // The suffix match is ordinal and case-sensitive: a name such as IsHelpOpen ends in
        // "Open", so it queues the release highlights check and then also runs its own focus block
        // further down.
        if (args.PropertyName is nameof(MainViewModel.IsLoginVisible)
            or nameof(MainViewModel.IsLoginBusy)
            or nameof(MainViewModel.CurrentPage)
            or nameof(MainViewModel.IsConfigurationLoading)
            or nameof(MainViewModel.IsCheckingForUpdates)
            || args.PropertyName?.EndsWith("Open", StringComparison.Ordinal) == true)
            QueueReleaseHighlightsPresentation();
        // Pattern repeated for most dialogs below: the focused control is saved when the flag
        // turns true, before the dialog takes focus. The posted lambda reads the flag again, so if
        // it changed before the post runs, only the latest state is acted on. Saved focus comes
        // back only if that control is still effectively visible and enabled; otherwise focus is
        // left where it is.
        if (args.PropertyName == nameof(MainViewModel.IsReleaseHighlightsOpen))
        {
            if (observedModel?.IsReleaseHighlightsOpen == true)
                focusBeforeReleaseHighlights = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsReleaseHighlightsOpen == true)
                    ReleaseHighlightsDialog.PresentPrimaryAction();
                else if (focusBeforeReleaseHighlights is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Input);
        }
        // When script configuration closes, its pending add dialog is cancelled with restoreFocus:
        // false, so the dialog does not move focus itself.
        if (args.PropertyName == nameof(MainViewModel.IsScriptConfigurationOpen)
            && observedModel?.IsScriptConfigurationOpen != true)
            ScriptCorrectionAddDialog.Cancel(restoreFocus: false);
        if (args.PropertyName == nameof(MainViewModel.IsChromeChooserGuideOpen))
        {
            if (observedModel?.IsChromeChooserGuideOpen == true)
                focusBeforeChromeChooserGuide = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsChromeChooserGuideOpen == true)
                    ChromeChooserGuideDialog.PresentPrimaryAction();
                else if (focusBeforeChromeChooserGuide is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Input);
        }
        if (args.PropertyName == nameof(MainViewModel.IsAudioInputChooserOpen))
        {
            // When the chooser opens with the Chrome group selected, the extension presentation is
            // refreshed at once instead of on the next timer tick.
            if (observedModel?.IsAudioInputChooserOpen == true
                && observedModel.IsChromeAudioInputGroupSelected)
                observedModel.RefreshChromeExtensionPresentation();
            if (observedModel?.IsAudioInputChooserOpen == true)
                focusBeforeAudioInputChooser = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsAudioInputChooserOpen == true)
                    AudioInputChooserDialog.PresentPrimaryAction();
                else if (focusBeforeAudioInputChooser is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Input);
        }
        // Login visibility handling; a model must be present for the edge comparison below.
        if (args.PropertyName == nameof(MainViewModel.IsLoginVisible) && observedModel is not null)
        {
            if (observedModel.IsLoginVisible)
            {
                // Login appeared again after a sign-out: drop any running
                // presentation so it does not survive the account boundary.
                presentation?.Dispose();
                presentation = null;
            }
            // Edge detection against the stored value. For example, previously true and now false
            // is a falling edge that maximizes the window; previously false and now true is a
            // rising edge; equal values do nothing. The stored value is updated even in capture
            // mode, so later edges stay correct.
            var previously = lastLoginVisible;
            lastLoginVisible = observedModel.IsLoginVisible;
            // During UI capture the window state is left alone, unless the
            // window controls are being verified.
            var commandLineArgs = Environment.GetCommandLineArgs();
            if (!commandLineArgs.Contains("--capture-ui")
                || commandLineArgs.Contains("--verify-window-controls"))
            {
                // Falling edge: the login surface just closed. Maximize the
                // window again once the layout has loaded.
                if (previously == true && !observedModel.IsLoginVisible)
                    Dispatcher.UIThread.Post(() => { WindowState = WindowState.Maximized; },
                        DispatcherPriority.Loaded);
                // Rising edge: login reappeared. Restore the login window and
                // move focus to the username field.
                else if (previously == false && observedModel.IsLoginVisible)
                {
                    // The login window restore waits for Loaded priority, while focus on the
                    // username field is requested at once.
                    Dispatcher.UIThread.Post(RestoreLoginWindow, DispatcherPriority.Loaded);
                    FocusLoginUsername();
                }
            }
        }
        if (args.PropertyName == nameof(MainViewModel.IsHelpOpen))
        {
            if (observedModel?.IsHelpOpen == true)
                focusBeforeHelp = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsHelpOpen == true)
                    HelpControlsDialog.PresentPrimaryAction();
                else if (focusBeforeHelp is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Input);
        }
        // Unlike most dialogs here, audio diagnostics is presented at Background priority, which
        // runs after Input-priority work.
        if (args.PropertyName == nameof(MainViewModel.IsAudioDiagnosticsOpen))
        {
            if (observedModel?.IsAudioDiagnosticsOpen == true)
                focusBeforeAudioDiagnostics = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsAudioDiagnosticsOpen == true)
                    AudioDiagnosticsDialog.PresentPrimaryAction();
                else if (focusBeforeAudioDiagnostics is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Background);
        }
        if (args.PropertyName == nameof(MainViewModel.IsTranscriptModalOpen))
        {
            if (observedModel?.IsTranscriptModalOpen == true)
                focusBeforeTranscript = FocusManager?.GetFocusedElement() as Control;
            // Move focus into the viewer on the next dispatcher pass, once the
            // sheet has been made visible.
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsTranscriptModalOpen == true)
                    FocusTranscriptModal();
                else if (focusBeforeTranscript is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Input);
        }
        if (args.PropertyName == nameof(MainViewModel.IsOutputLimitAlertOpen))
        {
            if (observedModel?.IsOutputLimitAlertOpen == true)
                focusBeforeOutputLimitAlert = FocusManager?.GetFocusedElement() as Control;
            // Present afterwards so the dialog's primary button owns focus,
            // then hand focus back to what the user was doing when it closes.
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsOutputLimitAlertOpen == true)
                    OutputLimitAlert.PresentPrimaryAction();
                else if (focusBeforeOutputLimitAlert is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Input);
        }
        if (args.PropertyName == nameof(MainViewModel.IsStartErrorAlertOpen))
        {
            if (observedModel?.IsStartErrorAlertOpen == true)
                focusBeforeStartErrorAlert = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsStartErrorAlertOpen == true)
                    StartErrorAlert.PresentPrimaryAction();
                else if (focusBeforeStartErrorAlert is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Input);
        }
        if (args.PropertyName == nameof(MainViewModel.IsErrorAlertOpen))
        {
            if (observedModel?.IsErrorAlertOpen == true)
                focusBeforeErrorAlert = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsErrorAlertOpen == true)
                    ErrorAlert.PresentPrimaryAction();
                else if (focusBeforeErrorAlert is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Input);
        }
        if (args.PropertyName == nameof(MainViewModel.IsSettingsModalOpen))
        {
            if (observedModel?.IsSettingsModalOpen == true)
                focusBeforeSettingsModal = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsSettingsModalOpen == true)
                    SettingsModal.PresentPrimaryAction();
                else if (focusBeforeSettingsModal is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Input);
        }
        // Same close handling as script configuration: the add dialog is cancelled without
        // restoring focus, before the focus block below runs for the same change.
        if (args.PropertyName == nameof(MainViewModel.IsDomainConfigurationOpen)
            && observedModel?.IsDomainConfigurationOpen != true)
            DomainCorrectionAddDialog.Cancel(restoreFocus: false);
        if (args.PropertyName == nameof(MainViewModel.IsDomainConfigurationOpen))
        {
            if (observedModel?.IsDomainConfigurationOpen == true)
                focusBeforeDomainConfiguration = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                // The workspace is found by the name "DomainWorkspace"; if no such control is
                // found, the null-conditional call moves no focus. The domain dialogs post at
                // Loaded priority.
                if (observedModel?.IsDomainConfigurationOpen == true)
                    this.FindControl<DomainConfigurationView>("DomainWorkspace")?.FocusPrimaryControl();
                else if (focusBeforeDomainConfiguration is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Loaded);
        }
        if (args.PropertyName == nameof(MainViewModel.IsDomainMemoryEditorOpen))
        {
            if (observedModel?.IsDomainMemoryEditorOpen == true)
                focusBeforeDomainMemoryEditor = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                // The editor opens with focus in its source input instead of a dialog primary
                // action.
                if (observedModel?.IsDomainMemoryEditorOpen == true)
                    DomainMemorySourceInput.Focus();
                else if (focusBeforeDomainMemoryEditor is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Loaded);
        }
        if (args.PropertyName == nameof(MainViewModel.IsDomainMemoryDeleteConfirmationOpen))
        {
            if (observedModel?.IsDomainMemoryDeleteConfirmationOpen == true)
                focusBeforeDomainMemoryDelete = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                // Focus goes to the cancel button when the delete confirmation opens.
                if (observedModel?.IsDomainMemoryDeleteConfirmationOpen == true)
                    CancelDeleteDomainMemoryButton.Focus();
                else if (focusBeforeDomainMemoryDelete is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Loaded);
        }
        if (args.PropertyName == nameof(MainViewModel.IsDomainUnsavedConfirmationOpen))
        {
            if (observedModel?.IsDomainUnsavedConfirmationOpen == true)
                focusBeforeDomainUnsavedConfirmation = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsDomainUnsavedConfirmationOpen == true)
                    DomainUnsavedConfirmationDialog.PresentPrimaryAction();
                else if (focusBeforeDomainUnsavedConfirmation is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Loaded);
        }
        if (args.PropertyName == nameof(MainViewModel.IsDomainDeleteConfirmationOpen))
        {
            if (observedModel?.IsDomainDeleteConfirmationOpen == true)
                focusBeforeDomainDeleteConfirmation = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsDomainDeleteConfirmationOpen == true)
                    DomainDeleteConfirmationDialog.PresentPrimaryAction();
                else if (focusBeforeDomainDeleteConfirmation is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Loaded);
        }
        if (args.PropertyName == nameof(MainViewModel.IsDomainRenameOpen))
        {
            if (observedModel?.IsDomainRenameOpen == true)
                focusBeforeDomainRename = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsDomainRenameOpen == true)
                {
                    // Focus first, then select all, so typing replaces the existing domain name.
                    DomainRenameInput.Focus();
                    DomainRenameInput.SelectAll();
                }
                else if (focusBeforeDomainRename is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Loaded);
        }
        if (args.PropertyName == nameof(MainViewModel.IsScriptContentPreviewOpen))
        {
            if (observedModel?.IsScriptContentPreviewOpen == true)
                focusBeforeScriptContentPreview = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                // The preview opens with focus on its source text.
                if (observedModel?.IsScriptContentPreviewOpen == true)
                    ScriptSourcePreviewText.Focus();
                else if (focusBeforeScriptContentPreview is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Loaded);
        }
        if (args.PropertyName == nameof(MainViewModel.IsScriptRenameOpen))
        {
            if (observedModel?.IsScriptRenameOpen == true)
                focusBeforeScriptRename = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsScriptRenameOpen == true)
                {
                    // Same focus-then-select order as the domain rename, so the old script name is
                    // replaced by typing.
                    ScriptRenameInput.Focus();
                    ScriptRenameInput.SelectAll();
                }
                else if (focusBeforeScriptRename is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Loaded);
        }
        if (args.PropertyName == nameof(MainViewModel.IsPresentationManagerOpen))
        {
            if (observedModel?.IsPresentationManagerOpen == true)
                focusBeforePresentationManager = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                // The presentation manager opens with focus on its close action rather than a
                // primary action.
                if (observedModel?.IsPresentationManagerOpen == true)
                    PresentationManager.FocusClose();
                else if (focusBeforePresentationManager is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Input);
        }
        if (args.PropertyName == nameof(MainViewModel.IsRecordingsModalOpen))
        {
            if (observedModel?.IsRecordingsModalOpen == true)
                focusBeforeRecordingsModal = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsRecordingsModalOpen == true)
                    RecordingsModal.PresentPrimaryAction();
                else if (focusBeforeRecordingsModal is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Input);
        }
        if (args.PropertyName == nameof(MainViewModel.IsRecordingUploadCloseConfirmationOpen))
        {
            if (observedModel?.IsRecordingUploadCloseConfirmationOpen == true)
                focusBeforeRecordingUploadWarning = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsRecordingUploadCloseConfirmationOpen == true)
                    RecordingUploadWarning.PresentPrimaryAction();
                else if (focusBeforeRecordingUploadWarning is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Input);
        }
        // Recording review saves no focus and restores none; it only presents its primary action
        // while open.
        if (args.PropertyName == nameof(MainViewModel.IsRecordingReviewOpen))
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsRecordingReviewOpen == true)
                    RecordingsModal.RecordingReviewDialog.PresentPrimaryAction();
            }, DispatcherPriority.Input);
        }
        if (args.PropertyName == nameof(MainViewModel.IsPauseConfirmationOpen))
        {
            if (observedModel?.IsPauseConfirmationOpen == true)
                focusBeforePauseConfirmation = FocusManager?.GetFocusedElement() as Control;
            // Present once the dialog is attached, then restore focus safely.
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsPauseConfirmationOpen == true)
                    PauseConfirmationDialog.PresentPrimaryAction();
                else if (focusBeforePauseConfirmation is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Input);
        }
        if (args.PropertyName == nameof(MainViewModel.IsSwapConfirmationOpen))
        {
            if (observedModel?.IsSwapConfirmationOpen == true)
                focusBeforeSwapConfirmation = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsSwapConfirmationOpen == true)
                    SwapConfirmationDialog.PresentPrimaryAction();
                else if (focusBeforeSwapConfirmation is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Input);
        }
        if (args.PropertyName == nameof(MainViewModel.IsStopConfirmationOpen))
        {
            if (observedModel?.IsStopConfirmationOpen == true)
                focusBeforeStopConfirmation = FocusManager?.GetFocusedElement() as Control;
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsStopConfirmationOpen == true)
                    StopConfirmationDialog.PresentPrimaryAction();
                else if (focusBeforeStopConfirmation is { } control
                    && control.IsEffectivelyVisible
                    && control.IsEffectivelyEnabled)
                    control.Focus();
            }, DispatcherPriority.Input);
        }
        // Only presents the overlay's primary action; no focus is saved here, because the Closing
        // handler saves focusBeforeExit.
        if (args.PropertyName == nameof(MainViewModel.IsExitConfirmationOpen))
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (observedModel?.IsExitConfirmationOpen != true)
                    return;
                ExitOverlay.PresentPrimaryAction();
            }, DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Handles keys only while script rename is open, and only Enter and Escape; other keys pass
    /// through untouched. Enter confirms and Escape cancels the rename through the model's
    /// commands.
    /// </summary>
    private void ScriptRenameKeyDown(object? sender, KeyEventArgs args)
    {
        if (observedModel?.IsScriptRenameOpen != true || args.Key is not (Key.Enter or Key.Escape))
            return;
        if (args.Key == Key.Enter)
            observedModel.ConfirmRenameScriptProfileCommand.Execute(null);
        else
            observedModel.CancelRenameScriptProfileCommand.Execute(null);
        // Marking the event handled stops it from reaching ordinary handlers further along the
        // route.
        args.Handled = true;
    }
}
