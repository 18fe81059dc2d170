/*
 * Connects the main window's keyboard, pointer and size events to the observed MainViewModel and
 * adjusts the window's own surfaces, size and position. Each Escape handler checks the matching
 * "is open" flag on the model, runs the close or cancel command, and marks the key handled; an
 * Escape that matches no flag keeps routing. Several steps go through the UI dispatcher so they
 * run after the current event, layout or input work. The presentation coordinator is created on
 * first use and then reused.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Model whose flags and commands the handlers use; while it is null, every check of the form
    /// "?.IsXOpen != true" is true, so those handlers return early.
    /// </summary>
    private MainViewModel? observedModel;
    private PresentationCoordinator? presentation;
    private bool closing;
    private bool shuttingDown;
    private bool captureStarted;
    private bool? lastLoginVisible;
    private Control? focusBeforeExit;
    private Control? focusBeforeReleaseHighlights;
    /// <summary>
    /// Set while a background post is pending, so repeated calls before it runs add only one post.
    /// </summary>
    private bool releaseHighlightsPresentationQueued;
    private Control? focusBeforeScriptContentPreview;
    private Control? focusBeforeHelp;
    private Control? focusBeforeTranscript;
    private Control? focusBeforeAudioDiagnostics;
    private Control? focusBeforeOutputLimitAlert;
    private Control? focusBeforeStartErrorAlert;
    private Control? focusBeforeErrorAlert;
    private Control? focusBeforeSettingsModal;
    private Control? focusBeforeAudioInputChooser;
    private Control? focusBeforeChromeChooserGuide;
    private readonly DispatcherTimer chromeChooserPresentationTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(100)
    };
    private Control? focusBeforeDomainConfiguration;
    private Control? focusBeforeDomainMemoryEditor;
    private Control? focusBeforeDomainMemoryDelete;
    private Control? focusBeforeDomainUnsavedConfirmation;
    private Control? focusBeforeDomainDeleteConfirmation;
    private Control? focusBeforeDomainRename;
    private Control? focusBeforeScriptRename;
    private Control? focusBeforePresentationManager;
    private Control? focusBeforeRecordingsModal;
    private Control? focusBeforeRecordingUploadWarning;
    private Control? focusBeforePauseConfirmation;
    private Control? focusBeforeStopConfirmation;
    private Control? focusBeforeSwapConfirmation;

    /// <summary>
    /// Stays null until the first PresentationClick that passes its login check.
    /// </summary>
    internal PresentationCoordinator? PresentationForVerification => presentation;

    private void ReleaseHighlightsKeyDown(object? sender, KeyEventArgs args)
    {
        // A null model and a closed overlay both return here, so observedModel is known to be
        // non-null below.
        if (args.Key != Key.Escape || observedModel?.IsReleaseHighlightsOpen != true)
            return;
        observedModel.CloseReleaseHighlightsCommand.Execute(null);
        args.Handled = true;
    }

    private void QueueReleaseHighlightsPresentation()
    {
        if (!IsVisible || releaseHighlightsPresentationQueued)
            return;

        releaseHighlightsPresentationQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Cleared before the checks, so a later call can queue again even when this run does
            // not notify.
            releaseHighlightsPresentationQueued = false;
            // Background priority runs after layout, and the height check makes sure home is
            // reported only once MainContent is laid out and actually visible.
            if (IsVisible
                && MainContent.IsEffectivelyVisible
                && MainContent.Bounds.Height > 0)
            {
                observedModel?.NotifyHomePresented();
            }
        }, DispatcherPriority.Background);
    }

    private void AudioInputSourceSelectionChanged(
        object? sender,
        SelectionChangedEventArgs args)
    {
        if (sender is not ListBox list)
            return;

        // Deferred so the current selection change completes first; a Chrome entry that is
        // available but cannot be selected is then swapped back to the model's draft choice while
        // the chooser is open.
        Dispatcher.UIThread.Post(() =>
        {
            if (list.SelectedItem is AudioInputChoice
                    { IsChrome: true, Available: true, CanSelect: false } &&
                observedModel is { IsAudioInputChooserOpen: true } model)
            {
                list.SelectedItem = model.DraftAudioInputChoice;
            }
        });
    }

    private void AudioInputChooserKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key != Key.Escape || observedModel?.IsAudioInputChooserOpen != true)
            return;
        // The guide sits on top of the chooser, so one Escape closes only the guide and a second
        // Escape closes the chooser.
        if (observedModel.IsChromeChooserGuideOpen)
            observedModel.CloseChromeChooserGuideCommand.Execute(null);
        else
            observedModel.CloseAudioInputChooserCommand.Execute(null);
        args.Handled = true;
    }

    internal void OpenCorrectionAddDialog(
        TranslationCorrectionsView source,
        TranslationCorrectionOption? option = null,
        Control? trigger = null)
    {
        // The dialog is chosen by which configuration surface contains the source; a source under
        // neither surface opens nothing.
        if (source.GetVisualAncestors().Contains(DomainConfigurationSurface))
            DomainCorrectionAddDialog.Open(source, option, trigger);
        else if (source.GetVisualAncestors().Contains(ScriptConfigurationSurface))
            ScriptCorrectionAddDialog.Open(source, option, trigger);
    }

    private void ChromeChooserGuideKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key != Key.Escape || observedModel?.IsChromeChooserGuideOpen != true)
            return;
        observedModel.CloseChromeChooserGuideCommand.Execute(null);
        args.Handled = true;
    }

    private void DomainAnalysisOverlaySizeChanged(
        object? sender,
        SizeChangedEventArgs args)
    {
        // Leaves 28.8 units of margin and caps the height at 620: a 700-high overlay gives 620, a
        // 300-high one gives 271.2, and a 20-high one gives 0. Below 900 wide, the review switches
        // to compact mode.
        DomainAnalysisSurface.Height = Math.Clamp(
            args.NewSize.Height - 28.8,
            0,
            620);
        if (DataContext is MainViewModel model)
            model.IsDomainReviewCompact = args.NewSize.Width <
                900;
    }

    private void ScriptConfigurationModalSizeChanged(
        object? sender,
        SizeChangedEventArgs args)
    {
        // Leaves 32 units of margin with a cap of 700 and a floor of 0: 500 gives 468, 800 gives
        // 700, and 20 gives 0.
        ScriptConfigurationSurface.Height = Math.Min(
            700,
            Math.Max(0, args.NewSize.Height - 32));
    }

    private void ScriptContentPreviewKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key != Key.Escape || observedModel?.IsScriptContentPreviewOpen != true)
            return;
        observedModel.CloseScriptContentPreviewCommand.Execute(null);
        args.Handled = true;
    }

    private void PresentationClick(object? sender, RoutedEventArgs args)
    {
        if (observedModel is not null && !observedModel.IsLoginVisible)
        {
            // Built with the model present at the first click; later clicks reuse the same
            // coordinator even if observedModel has changed since.
            presentation ??= new PresentationCoordinator(this, observedModel);
            presentation.OpenManager();
        }
    }

    private void HeaderPointerPressed(object? sender, PointerPressedEventArgs args)
    {
        // Dragging starts only on a single left-button press while the window is in the Normal
        // state, so double clicks and a maximized window are ignored.
        if (WindowState != WindowState.Normal ||
            args.ClickCount != 1 ||
            !args.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Presses on a button or anything inside one are left for the button to handle.
        if (args.Source is Visual sourceVisual &&
            (sourceVisual is Button ||
             sourceVisual.GetVisualAncestors().Any(visual => visual is Button)))
        {
            return;
        }

        BeginMoveDrag(args);
        args.Handled = true;
    }

    private void RestoreLoginWindow()
    {
        WindowState = WindowState.Normal;
        // Both resources are expected to be doubles; the cast throws if a resource is missing or
        // has another type.
        Width = (double)this.FindResource("UiLoginWindowWidth")!;
        Height = (double)this.FindResource("UiLoginWindowHeight")!;
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        // With no screen, the new size is kept and the position is left unchanged.
        if (screen is null) return;
        // Width and Height are device-independent while WorkingArea is in pixels, so the size is
        // scaled. For example, width 400 at scaling 1.5 gives 600 px, and a 1920-wide area puts X
        // at its left plus 660. Max(0, …) pins an oversized window to the area's top-left.
        var widthPixels = (int)Math.Ceiling(Width * screen.Scaling);
        var heightPixels = (int)Math.Ceiling(Height * screen.Scaling);
        Position = new PixelPoint(
            screen.WorkingArea.X + Math.Max(0, (screen.WorkingArea.Width - widthPixels) / 2),
            screen.WorkingArea.Y + Math.Max(0, (screen.WorkingArea.Height - heightPixels) / 2));
    }

    /// <summary>
    /// Posted at Loaded priority so focus is requested after the current layout work rather than
    /// during it.
    /// </summary>
    private void FocusLoginUsername() => Dispatcher.UIThread.Post(
        () => LoginView.LoginUsernameTextBox.Focus(), DispatcherPriority.Loaded);
    private void FocusTranscriptModal() => Dispatcher.UIThread.Post(
        () =>
        {
            TranscriptModal.KeyboardSurface.Focus();
        },
        DispatcherPriority.Input);

    private void HelpOverlayKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key == Key.Escape && observedModel?.IsHelpOpen == true)
        {
            observedModel.CloseHelpCommand.Execute(null);
            args.Handled = true;
        }
    }

    private void ExitOverlayKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key == Key.Escape && observedModel?.IsExitConfirmationOpen == true)
        {
            observedModel.CancelExitCommand.Execute(null);
            args.Handled = true;
        }
    }

    private void DomainConfigurationKeyDown(object? sender, KeyEventArgs args)
    {
        if (observedModel?.IsDomainConfigurationOpen != true)
            return;
        // While a rename is open, Enter confirms and Escape cancels; other keys reach the Escape
        // check below and are ignored.
        if (observedModel.IsDomainRenameOpen
            && args.Key is Key.Enter or Key.Escape)
        {
            if (args.Key == Key.Enter)
                observedModel.ConfirmRenameDomainProfileCommand.Execute(null);
            else
                observedModel.CancelRenameDomainProfileCommand.Execute(null);
            args.Handled = true;
            return;
        }
        if (args.Key != Key.Escape)
            return;
        // The checks run from the innermost layer outwards, so each Escape closes one layer, for
        // example a memory delete confirmation before its editor. The whole configuration closes
        // only when no inner layer is open.
        if (observedModel.IsDomainMemoryDeleteConfirmationOpen)
            observedModel.CancelDeleteDomainMemoryEntryCommand.Execute(null);
        else if (observedModel.IsDomainMemoryEditorOpen)
            observedModel.CloseDomainMemoryEditorCommand.Execute(null);
        else if (observedModel.IsDomainDeleteConfirmationOpen)
            observedModel.CancelDeleteDomainProfileCommand.Execute(null);
        else if (observedModel.IsDomainUnsavedConfirmationOpen)
            observedModel.KeepEditingDomainConfigurationCommand.Execute(null);
        else if (observedModel.IsDomainGlossaryEditorOpen)
            observedModel.CloseDomainGlossaryEditorCommand.Execute(null);
        else if (observedModel.IsDomainAnalysisOpen)
            observedModel.CloseDomainAnalysisCommand.Execute(null);
        else if (observedModel.IsDomainProperNameEditorOpen)
            observedModel.CloseDomainProperNameEditorCommand.Execute(null);
        else if (observedModel.IsDomainDoNotTranslateEditorOpen)
            observedModel.CloseDomainDoNotTranslateEditorCommand.Execute(null);
        else if (observedModel.IsDomainVocabularyEditorOpen)
            observedModel.CloseDomainVocabularyEditorCommand.Execute(null);
        else
            observedModel.CloseDomainConfigurationCommand.Execute(null);
        args.Handled = true;
    }
}
