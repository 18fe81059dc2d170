/*
 * Moves keyboard focus into each modal when it opens, and back to the control that held focus
 * before it when it closes. It also wires the window's open, activate, close and exit events to
 * the view model. Each Restore method reads an open flag on observedModel: when the flag is true
 * it focuses that modal's entry control; otherwise it refocuses the matching focusBefore field,
 * but only if that control is still effectively visible and enabled. The opened and closed
 * handlers subscribe and unsubscribe the same three model events, and exit confirmation shuts down
 * through CloseApplication. Static helpers at the end check modal layout, drive script tabs and
 * build transcript snapshots.
 */
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;
using LiveTranslate.ChromeBridge;

namespace LiveTranslate.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Handles both states of the domain configuration modal. While it is open, focus goes to the
    /// button with automation id CloseDomainConfiguration, found by walking the modal's visual
    /// descendants. If no such button exists, nothing is focused.
    /// </summary>
    void RestoreDomainConfigurationFocus()
    {
        if (observedModel?.IsDomainConfigurationOpen == true)
        {
            DomainConfigurationModal.GetVisualDescendants()
                .OfType<Button>()
                .FirstOrDefault(button => AutomationProperties.GetAutomationId(button) == "CloseDomainConfiguration")?
                .Focus();
            return;
        }

        // When the domain configuration closes back onto an open settings modal, the saved control
        // is reused only if one of its visual ancestors is SettingsModal, so focus stays inside
        // the settings modal. Otherwise the settings close button takes focus.
        if (observedModel?.IsSettingsModalOpen == true)
        {
            if (focusBeforeDomainConfiguration is { } settingsFocusTarget
                && settingsFocusTarget.IsEffectivelyVisible
                && settingsFocusTarget.IsEffectivelyEnabled
                && settingsFocusTarget.GetVisualAncestors().Any(item => ReferenceEquals(item, SettingsModal)))
            {
                settingsFocusTarget.Focus();
            }
            else
            {
                this.FindControl<Button>("CloseSettingsModalButton")?.Focus();
            }
            return;
        }

        // With no settings modal open, the saved control is refocused only if it can still take
        // input. If it was hidden or disabled in the meantime, focus is left where it is.
        if (focusBeforeDomainConfiguration is { } fallback
            && fallback.IsEffectivelyVisible
            && fallback.IsEffectivelyEnabled)
        {
            fallback.Focus();
        }
    }

    bool IsSettingsModalSurface(Visual item) => ReferenceEquals(item, SettingsModal);

    /// <summary>
    /// Opening the editor puts the caret in the source input. Closing it returns to the saved
    /// control, under the same visible-and-enabled check that every Restore method here uses for
    /// its fallback.
    /// </summary>
    void RestoreDomainMemoryEditorFocus()
    {
        if (observedModel?.IsDomainMemoryEditorOpen == true)
        {
            DomainMemorySourceInput.Focus();
            return;
        }

        if (focusBeforeDomainMemoryEditor is { } fallback
            && fallback.IsEffectivelyVisible
            && fallback.IsEffectivelyEnabled)
        {
            fallback.Focus();
        }
    }

    void RestoreDomainMemoryDeleteFocus()
    {
        if (observedModel?.IsDomainMemoryDeleteConfirmationOpen == true)
        {
            // Editor (nếu mở) bị modal xóa che nên Hủy là entry point đúng.
            CancelDeleteDomainMemoryButton.Focus();
            return;
        }

        if (focusBeforeDomainMemoryDelete is { } fallback
            && fallback.IsEffectivelyVisible
            && fallback.IsEffectivelyEnabled)
        {
            fallback.Focus();
        }
    }

    /// <summary>
    /// The button is looked up by automation id inside DomainConfigurationModal, the same way as
    /// the domain configuration close button, not through the window's name scope.
    /// </summary>
    void RestoreDomainUnsavedConfirmationFocus()
    {
        if (observedModel?.IsDomainUnsavedConfirmationOpen == true)
        {
            // Modal cảnh báo gắn trong card; "Tiếp tục sửa" là entry point an
            // toàn.
            DomainConfigurationModal.GetVisualDescendants()
                .OfType<Button>()
                .FirstOrDefault(button => AutomationProperties.GetAutomationId(button) == "KeepEditingDomainConfiguration")?
                .Focus();
            return;
        }

        if (focusBeforeDomainUnsavedConfirmation is { } fallback
            && fallback.IsEffectivelyVisible
            && fallback.IsEffectivelyEnabled)
        {
            fallback.Focus();
        }
    }

    /// <summary>
    /// Same lookup pattern as the unsaved-changes warning, inside the configuration card, but keyed
    /// on the CancelDeleteDomainProfile automation id.
    /// </summary>
    void RestoreDomainDeleteConfirmationFocus()
    {
        if (observedModel?.IsDomainDeleteConfirmationOpen == true)
        {
            // Modal cảnh báo gắn trong card; "Hủy" là entry point an toàn.
            DomainConfigurationModal.GetVisualDescendants()
                .OfType<Button>()
                .FirstOrDefault(button => AutomationProperties.GetAutomationId(button) == "CancelDeleteDomainProfile")?
                .Focus();
            return;
        }

        if (focusBeforeDomainDeleteConfirmation is { } fallback
            && fallback.IsEffectivelyVisible
            && fallback.IsEffectivelyEnabled)
        {
            fallback.Focus();
        }
    }

    /// <summary>
    /// Selecting all the text after focusing lets the user type straight over the current name.
    /// </summary>
    void RestoreDomainRenameFocus()
    {
        if (observedModel?.IsDomainRenameOpen == true)
        {
            DomainRenameInput.Focus();
            DomainRenameInput.SelectAll();
            return;
        }

        if (focusBeforeDomainRename is { } fallback
            && fallback.IsEffectivelyVisible
            && fallback.IsEffectivelyEnabled)
        {
            fallback.Focus();
        }
    }

    /// <summary>
    /// Here the entry point is the preview text itself rather than a button.
    /// </summary>
    void RestoreScriptContentPreviewFocus()
    {
        if (observedModel?.IsScriptContentPreviewOpen == true)
        {
            ScriptSourcePreviewText.Focus();
            return;
        }

        if (focusBeforeScriptContentPreview is { } fallback
            && fallback.IsEffectivelyVisible
            && fallback.IsEffectivelyEnabled)
        {
            fallback.Focus();
        }
    }

    /// <summary>
    /// Mirrors the domain rename case: the script name input is focused and fully selected.
    /// </summary>
    void RestoreScriptRenameFocus()
    {
        if (observedModel?.IsScriptRenameOpen == true)
        {
            ScriptRenameInput.Focus();
            ScriptRenameInput.SelectAll();
            return;
        }

        if (focusBeforeScriptRename is { } fallback
            && fallback.IsEffectivelyVisible
            && fallback.IsEffectivelyEnabled)
        {
            fallback.Focus();
        }
    }

    /// <summary>
    /// Focus inside the presentation manager is delegated to its own FocusClose method.
    /// </summary>
    void RestorePresentationManagerFocus()
    {
        if (observedModel?.IsPresentationManagerOpen == true)
        {
            PresentationManager.FocusClose();
            return;
        }

        if (focusBeforePresentationManager is { } fallback
            && fallback.IsEffectivelyVisible
            && fallback.IsEffectivelyEnabled)
        {
            fallback.Focus();
        }
    }

    /// <summary>
    /// The close button is resolved through RecordingsModal's FindControl, not the window's.
    /// </summary>
    void RestoreRecordingsModalFocus()
    {
        if (observedModel?.IsRecordingsModalOpen == true)
        {
            RecordingsModal.FindControl<Button>("CloseRecordingsButton")?.Focus();
            return;
        }

        if (focusBeforeRecordingsModal is { } fallback
            && fallback.IsEffectivelyVisible
            && fallback.IsEffectivelyEnabled)
        {
            fallback.Focus();
        }
    }

    void RestoreRecordingUploadWarningFocus()
    {
        if (observedModel?.IsRecordingUploadCloseConfirmationOpen == true)
        {
            this.FindControl<Button>("CloseRecordingUploadConfirmationButton")?.Focus();
            return;
        }

        if (focusBeforeRecordingUploadWarning is { } fallback
            && fallback.IsEffectivelyVisible
            && fallback.IsEffectivelyEnabled)
        {
            fallback.Focus();
        }
    }

    /// <summary>
    /// Does nothing unless the recordings modal is open. Picks the review close button while a
    /// recording review is open inside the modal, and the list close button otherwise. There is no
    /// saved-control fallback here.
    /// </summary>
    void FocusRecordingArchivesAfterDelete()
    {
        if (observedModel?.IsRecordingsModalOpen != true)
        {
            return;
        }

        RecordingsModal.FindControl<Button>(
            observedModel.IsRecordingReviewOpen
                ? "CloseRecordingReviewButton"
                : "CloseRecordingsButton")?.Focus();
    }

    /// <summary>
    /// Pause, swap, stop and exit confirmations share this shape: while open, focus the dialog's
    /// close button found by name on the window; else restore the saved control.
    /// </summary>
    void RestorePauseConfirmationFocus()
    {
        if (observedModel?.IsPauseConfirmationOpen == true)
        {
            this.FindControl<Button>("ClosePauseConfirmationButton")?.Focus();
            return;
        }

        if (focusBeforePauseConfirmation is { } fallback
            && fallback.IsEffectivelyVisible
            && fallback.IsEffectivelyEnabled)
        {
            fallback.Focus();
        }
    }

    void RestoreSwapConfirmationFocus()
    {
        if (observedModel?.IsSwapConfirmationOpen == true)
        {
            this.FindControl<Button>("CloseSwapConfirmationButton")?.Focus();
            return;
        }

        if (focusBeforeSwapConfirmation is { } fallback
            && fallback.IsEffectivelyVisible
            && fallback.IsEffectivelyEnabled)
        {
            fallback.Focus();
        }
    }

    void RestoreStopConfirmationFocus()
    {
        if (observedModel?.IsStopConfirmationOpen == true)
        {
            this.FindControl<Button>("CloseStopConfirmationButton")?.Focus();
            return;
        }

        if (focusBeforeStopConfirmation is { } fallback
            && fallback.IsEffectivelyVisible
            && fallback.IsEffectivelyEnabled)
        {
            fallback.Focus();
        }
    }

    void RestoreExitFocus()
    {
        if (observedModel?.IsExitConfirmationOpen == true)
        {
            this.FindControl<Button>("CloseExitButton")?.Focus();
            return;
        }

        if (focusBeforeExit is { } fallback
            && fallback.IsEffectivelyVisible
            && fallback.IsEffectivelyEnabled)
        {
            fallback.Focus();
        }
    }

    /// <summary>
    /// Each tick refreshes the Chrome extension presentation. When the audio input chooser is open,
    /// it also starts an activity refresh. That task is discarded, not awaited, so the tick does
    /// not wait for it and its failures are not observed here.
    /// </summary>
    void ChromeChooserPresentationTimer_Tick(object? sender, EventArgs args)
    {
        if (observedModel?.IsAudioInputChooserOpen == true)
        {
            _ = observedModel.RefreshAudioInputActivityAsync();
        }

        observedModel?.RefreshChromeExtensionPresentation();
    }

    /// <summary>
    /// Tab navigation into MainContent is switched off while it is not hit-test visible, so the
    /// keyboard cannot reach controls the pointer cannot reach.
    /// </summary>
    void ApplyMainContentKeyboardNavigation()
    {
        KeyboardNavigation.SetTabNavigation(
            MainContent,
            MainContent.IsHitTestVisible ? KeyboardNavigationMode.Continue : KeyboardNavigationMode.None);
    }

    /// <summary>
    /// Reacts only to IsHitTestVisible changes, so other property notifications leave the Tab mode
    /// untouched.
    /// </summary>
    void MainContentIsHitTestVisiblePropertyChanged(
        object? sender,
        AvaloniaPropertyChangedEventArgs args)
    {
        if (args.Property == InputElement.IsHitTestVisibleProperty)
        {
            ApplyMainContentKeyboardNavigation();
        }
    }

    /// <summary>
    /// Stops the timer and unhooks the previously observed model before taking DataContext as the
    /// new one, so running this again does not leave duplicate handlers on the same model.
    /// </summary>
    void MainWindowOpened(object? sender, EventArgs args)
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
            // Seeded before subscribing, so it holds the current login state when the first change
            // notification arrives.
            lastLoginVisible = observedModel.IsLoginVisible;
            observedModel.PropertyChanged += ModelChanged;
            observedModel.CloseAfterDraftRequested += Close;
            observedModel.TranscriptFocusRequested += FocusTranscriptModal;
            if (observedModel.IsLoginVisible)
            {
                FocusLoginUsername();
            }
            // The timer restarts here only if the window is already visible; otherwise
            // MainWindowActivated starts it.
            if (IsVisible)
            {
                chromeChooserPresentationTimer.Start();
            }
        }
    }

    /// <summary>
    /// Every activation queues the release highlights, restarts the presentation timer and the
    /// periodic update checks, and refocuses the login username field if login is showing.
    /// </summary>
    void MainWindowActivated(object? sender, EventArgs args)
    {
        QueueReleaseHighlightsPresentation();
        chromeChooserPresentationTimer.Start();
        observedModel?.StartPeriodicUpdateChecks();
        if (observedModel?.IsLoginVisible == true)
        {
            FocusLoginUsername();
        }
    }

    /// <summary>
    /// Once CloseApplication has set closing, the close proceeds. Otherwise, while the model
    /// preserves a session, the close is cancelled and an exit confirmation is requested instead.
    /// </summary>
    async void MainWindowClosing(object? sender, WindowClosingEventArgs args)
    {
        if (closing)
        {
            return;
        }

        if (observedModel?.PreservesSessionOnClose == true)
        {
            args.Cancel = true;
            observedModel.RequestExitConfirmation();
        }
    }

    /// <summary>
    /// The timer stops first so that no tick reaches the model during teardown. Then the
    /// presentation is disposed and cleared, and update checks stop.
    /// </summary>
    void MainWindowClosed(object? sender, EventArgs args)
    {
        chromeChooserPresentationTimer.Stop();
        presentation?.Dispose();
        presentation = null;
        observedModel?.StopPeriodicUpdateChecks();
        // The installer launch needs four things: install-on-exit must be requested, and the
        // installer path, expected SHA-256 and current process path must all be non-null. The
        // launcher also receives this process id.
        if (observedModel?.InstallUpdateOnExit == true
            && observedModel.UpdateInstallerPath is { } installerPath
            && observedModel.UpdateExpectedSha256 is { } expectedSha256
            && Environment.ProcessPath is { } currentPath)
        {
            UpdateInstallerLauncher.LaunchAfterExit(
                installerPath,
                expectedSha256,
                currentPath,
                Environment.ProcessId);
        }

        // Handlers are removed last, after the model has been read for the update details.
        if (observedModel is not null)
        {
            observedModel.PropertyChanged -= ModelChanged;
            observedModel.CloseAfterDraftRequested -= Close;
            observedModel.TranscriptFocusRequested -= FocusTranscriptModal;
        }
    }

    /// <summary>
    /// Setting closing first makes MainWindowClosing let this close through instead of requesting
    /// confirmation again. A classic desktop lifetime is shut down as a whole with the exit code;
    /// without one, only Environment.ExitCode is set and this window closes.
    /// </summary>
    void CloseApplication(int exitCode)
    {
        closing = true;
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            lifetime.Shutdown(exitCode);
            return;
        }

        Environment.ExitCode = exitCode;
        Close();
    }

    /// <summary>
    /// Shows the exit dialog only while the model still preserves a session. The result is kept in
    /// exitChoice, which stays Cancel if the dialog is closed without pressing a button.
    /// </summary>
    async void ExitConfirmationRequested(object? sender, EventArgs args)
    {
        if (observedModel?.PreservesSessionOnClose != true)
        {
            return;
        }

        // Columns "*,8,*,8,*" give three equal button columns with 8-pixel gaps; the buttons sit
        // in columns 0, 2 and 4, and the text spans all five.
        var exitDialog = new Window
        {
            Title = "Lời giảng đã lưu",
            Width = 340,
            Height = 120,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,8,*,8,*"),
                RowDefinitions = new RowDefinitions("Auto,*"),
                Margin = new Thickness(16),
                Children =
                {
                    new TextBlock
                    {
                        Text = "Lời giảng đã lưu đang được tải lên. Bạn muốn thoát?\n" +
                               "Thoát lúc này lời giảng có thể không được hoàn tất.\n" +
                               "Toàn bộ thoại vẫn được giữ lại trên máy.",
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        [Grid.ColumnSpanProperty] = 5
                    },
                    new Button { Content = "Tải bài vào portal", [Grid.RowProperty] = 1, [Grid.ColumnProperty] = 0 },
                    new Button { Content = "Lưu bài trên máy", [Grid.RowProperty] = 1, [Grid.ColumnProperty] = 2 },
                    new Button { Content = "Không thoát", [Grid.RowProperty] = 1, [Grid.ColumnProperty] = 4 }
                }
            }
        };
        // Guards the button wiring below, which reads its buttons from this grid's children.
        if (exitDialog.Content is not Grid exitGrid)
        {
            throw new InvalidOperationException("Exit Confirmation Layout sai kiểu.");
        }
        var exitChoice = ExitConfirmationChoice.Cancel;
        // Records the choice and closes the dialog, which completes the awaited ShowDialog.
        void SetChoice(ExitConfirmationChoice choice)
        {
            exitChoice = choice;
            exitDialog.Close();
        }

        // Buttons are bound by their order in Children: first Upload, second Save, third Cancel.
        // Reordering the initializer changes which choice each label triggers.
        var exitOptions = exitGrid.Children.OfType<Button>().ToArray();
        if (exitOptions.Length != 3)
        {
            throw new InvalidOperationException("Exit Confirmation cần đúng 3 nút.");
        }
        exitOptions[0].Click += (_, _) => SetChoice(ExitConfirmationChoice.Upload);
        exitOptions[1].Click += (_, _) => SetChoice(ExitConfirmationChoice.Save);
        exitOptions[2].Click += (_, _) => SetChoice(ExitConfirmationChoice.Cancel);
        await exitDialog.ShowDialog(this);
        // Cancel covers both the third button and closing the dialog any other way.
        if (exitChoice == ExitConfirmationChoice.Cancel)
        {
            return;
        }

        // The model finishes the preserved session with the chosen Upload or Save. If it reports
        // Cancelled, the app stays open; otherwise it shuts down with exit code 0.
        if (await observedModel.FinishPreservedSessionForAppLifecycleAsync(exitChoice)
            == PreservedSessionCloseResult.Cancelled)
        {
            return;
        }

        CloseApplication(0);
    }

    /// <summary>
    /// The surface is either the first Border with class configurationModalSurface under a root
    /// Grid, or the modal's direct Border child. It throws unless that surface has the class and
    /// its laid-out bounds are at most 981 by 701, so a width of 981 passes and 982 throws. A
    /// UserControl inside must carry configurationModalContent; any other child skips that check.
    /// </summary>
    internal static void AssertStandardModalDimensions(Border modal, string name)
    {
        var surface = modal.Child is Grid rootGrid
            ? rootGrid.Children.OfType<Border>()
                .FirstOrDefault(border => border.Classes.Contains("configurationModalSurface"))
            : modal.Child as Border;

        if (surface is null
            || !surface.Classes.Contains("configurationModalSurface")
            || surface.Bounds.Width > 981
            || surface.Bounds.Height > 701
            || (surface.Child is UserControl content
                && !content.Classes.Contains("configurationModalContent")))
        {
            throw new InvalidOperationException($"Modal {name} không theo quy chuẩn kích thước chung.");
        }
    }

    bool IsDomainConfigurationSurface(Visual item) => ReferenceEquals(item, DomainConfigurationModal);

    /// <summary>The script view and its sidebar that AssertLiveScriptSection looks into.</summary>
    private struct ScriptSectionState
    {
        internal Control scriptSidebar;
        internal Control scriptView;
    }

    /// <summary>
    /// Uses the Script prefix when the full sidebar is visible and CompactScript otherwise. For a
    /// section named S with the sidebar hidden, it looks for CompactScriptSTab. Single throws
    /// unless exactly one such button exists. A hidden tab, or one without a command, throws;
    /// otherwise the command runs with its parameter, without a CanExecute check.
    /// </summary>
    static void AssertLiveScriptSection(string section, ref ScriptSectionState state)
    {
        var prefix = state.scriptSidebar.IsEffectivelyVisible ? "Script" : "CompactScript";
        var tab = state.scriptView.GetVisualDescendants().OfType<Button>()
            .Single(item => item.Name == $"{prefix}{section}Tab");
        if (!tab.IsEffectivelyVisible
            || tab.Command is not { } command)
        {
            throw new InvalidOperationException($"Tab {section} không hoạt động.");
        }
        command.Execute(tab.CommandParameter);
    }

    /// <summary>
    /// Builds one Final snapshot per line, with revision 1 and the given projection generation.
    /// Each capture time is 12:14 plus 6 seconds per index: for prefix p and three lines, the ids
    /// are p-0, p-1 and p-2 at 12:14, 12:20 and 12:26. Empty lines yield an empty array.
    /// </summary>
    internal static TranscriptSegmentSnapshot[] BuildUiSmokeTranscriptWords(
        string prefix,
        string[] lines,
        long generation) =>
        lines.Select((line, index) => new TranscriptSegmentSnapshot(
            $"{prefix}-{index}",
            Revision: 1,
            Transcript: line,
            State: TranscriptSegmentState.Final,
            CapturedAt: TimeSpan.FromMinutes(12) + TimeSpan.FromSeconds(14 + index * 6),
            AsrFinalReceived: false,
            ProjectionGeneration: generation,
            RecognitionProjectionVersion: 0)).ToArray();
}
