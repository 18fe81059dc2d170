using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace LiveTranslate.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Binds each named control from the loaded XAML into its field. Find returns null when a name
    /// is missing, so every field may be null; passing loadXaml false skips loading and leaves
    /// lookups to whatever tree already exists.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }

        var resources = this.FindNameScope();
        ShellFrame = resources?.Find<Border>("ShellFrame");
        MainContent = resources?.Find<Grid>("MainContent");
        MainHeader = resources?.Find<Grid>("MainHeader");
        DiagnosticLogProblemBanner = resources?.Find<Border>("DiagnosticLogProblemBanner");
        HomeAccountDeviceFooter = resources?.Find<WrapPanel>("HomeAccountDeviceFooter");
        HomeAccountFooterText = resources?.Find<TextBlock>("HomeAccountFooterText");
        HomeDeviceFooterText = resources?.Find<TextBlock>("HomeDeviceFooterText");
        HomeModelFooterText = resources?.Find<TextBlock>("HomeModelFooterText");
        HomeConnectionFooter = resources?.Find<StackPanel>("HomeConnectionFooter");
        HomeConnectionFooterText = resources?.Find<TextBlock>("HomeConnectionFooterText");
        LoginView = resources?.Find<LoginView>("LoginView");
        ConfigurationInitializationOverlay = resources?.Find<Border>("ConfigurationInitializationOverlay");
        PresentationManager = resources?.Find<PresentationManagerView>("PresentationManager");
        TranscriptModal = resources?.Find<TranscriptModalView>("TranscriptModal");
        AudioDiagnosticsModal = resources?.Find<AudioDiagnosticsView>("AudioDiagnosticsModal");
        RecordingsModal = resources?.Find<RecordingArchivesView>("RecordingsModal");
        CloseRecordingUploadConfirmationButton = resources?.Find<Button>("CloseRecordingUploadConfirmationButton");
        ReleaseHighlightsOverlay = resources?.Find<Border>("ReleaseHighlightsOverlay");
        CloseReleaseHighlightsButton = resources?.Find<Button>("CloseReleaseHighlightsButton");
        ReleaseHighlightsScroll = resources?.Find<ScrollViewer>("ReleaseHighlightsScroll");
        HideReleaseHighlightsCheckBox = resources?.Find<CheckBox>("HideReleaseHighlightsCheckBox");
        ReleaseHighlightsUnderstood = resources?.Find<Button>("ReleaseHighlightsUnderstood");
        UpdateCandidatePicker = resources?.Find<ComboBox>("UpdateCandidatePicker");
        CloseSwapConfirmationButton = resources?.Find<Button>("CloseSwapConfirmationButton");
        ClosePauseConfirmationButton = resources?.Find<Button>("ClosePauseConfirmationButton");
        CloseStopConfirmationButton = resources?.Find<Button>("CloseStopConfirmationButton");
        SettingsModal = resources?.Find<Border>("SettingsModal");
        CloseSettingsModalButton = resources?.Find<Button>("CloseSettingsModalButton");
        DomainConfigurationModal = resources?.Find<Border>("DomainConfigurationModal");
        DomainConfigurationSurface = resources?.Find<Border>("DomainConfigurationSurface");
        DomainCorrectionAddDialog = resources?.Find<CorrectionAddDialog>("DomainCorrectionAddDialog");
        DomainUnsavedConfirmationOverlay = resources?.Find<Border>("DomainUnsavedConfirmationOverlay");
        DomainUnsavedConfirmationSurface = resources?.Find<Border>("DomainUnsavedConfirmationSurface");
        DomainAnalysisOverlay = resources?.Find<Border>("DomainAnalysisOverlay");
        DomainAnalysisSurface = resources?.Find<Border>("DomainAnalysisSurface");
        DomainReviewScroll = resources?.Find<ScrollViewer>("DomainReviewScroll");
        DomainReviewCompactFilter = resources?.Find<ComboBox>("DomainReviewCompactFilter");
        DomainReviewTable = resources?.Find<Border>("DomainReviewTable");
        DomainReviewCompactCards = resources?.Find<Border>("DomainReviewCompactCards");
        DomainGlossaryEditorOverlay = resources?.Find<Border>("DomainGlossaryEditorOverlay");
        DomainProperNameEditorSurface = resources?.Find<Border>("DomainProperNameEditorSurface");
        DomainRenameOverlay = resources?.Find<Border>("DomainRenameOverlay");
        DomainRenameInput = resources?.Find<TextBox>("DomainRenameInput");
        DomainMemoryEditorOverlay = resources?.Find<Border>("DomainMemoryEditorOverlay");
        DomainMemorySourceInput = resources?.Find<TextBox>("DomainMemorySourceInput");
        DomainMemoryDeleteOverlay = resources?.Find<Border>("DomainMemoryDeleteOverlay");
        CancelDeleteDomainMemoryButton = resources?.Find<Button>("CancelDeleteDomainMemoryButton");
        ScriptConfigurationModal = resources?.Find<Border>("ScriptConfigurationModal");
        ScriptConfigurationSurface = resources?.Find<Border>("ScriptConfigurationSurface");
        ScriptCorrectionAddDialog = resources?.Find<CorrectionAddDialog>("ScriptCorrectionAddDialog");
        ScriptContentPreviewOverlay = resources?.Find<Border>("ScriptContentPreviewOverlay");
        ScriptSourcePreviewText = resources?.Find<TextBox>("ScriptSourcePreviewText");
        ScriptRenameOverlay = resources?.Find<Border>("ScriptRenameOverlay");
        ScriptRenameInput = resources?.Find<TextBox>("ScriptRenameInput");
        DomainGlossaryImportModal = resources?.Find<Border>("DomainGlossaryImportModal");
        ScriptTranslationsModal = resources?.Find<Border>("ScriptTranslationsModal");
        ScriptTranslationsConfigurationBackdrop = resources?.Find<Border>("ScriptTranslationsConfigurationBackdrop");
        ScriptTranslationsPreparationBackdrop = resources?.Find<Border>("ScriptTranslationsPreparationBackdrop");
        ScriptTranslationsSurface = resources?.Find<Border>("ScriptTranslationsSurface");
        ScriptTranslationsList = resources?.Find<ListBox>("ScriptTranslationsList");
        ScriptTranslationsSave = resources?.Find<Button>("ScriptTranslationsSave");
        LogoutConfirmation = resources?.Find<Border>("LogoutConfirmation");
        CloseLogoutConfirmationButton = resources?.Find<Button>("CloseLogoutConfirmationButton");
        OutputLimitAlert = resources?.Find<Border>("OutputLimitAlert");
        CloseOutputLimitAlertButton = resources?.Find<Button>("CloseOutputLimitAlertButton");
        StartErrorAlert = resources?.Find<Border>("StartErrorAlert");
        CloseStartErrorAlertButton = resources?.Find<Button>("CloseStartErrorAlertButton");
        SessionPreparationModal = resources?.Find<Border>("SessionPreparationModal");
        ScriptPreparationDashboardModal = resources?.Find<Border>("ScriptPreparationDashboardModal");
        ScriptPreparationDashboardSurface = resources?.Find<Border>("ScriptPreparationDashboardSurface");
        ScriptPreparationBody = resources?.Find<ScrollViewer>("ScriptPreparationBody");
        ErrorAlert = resources?.Find<Border>("ErrorAlert");
        CloseErrorAlertButton = resources?.Find<Button>("CloseErrorAlertButton");
        StopChromeFailureSessionButton = resources?.Find<Button>("StopChromeFailureSessionButton");
        ChooseChromeFailureSourceButton = resources?.Find<Button>("ChooseChromeFailureSourceButton");
        AudioInputChooserModal = resources?.Find<Border>("AudioInputChooserModal");
        AudioInputChooserAvailableArea = resources?.Find<Grid>("AudioInputChooserAvailableArea");
        AudioInputChooserSurface = resources?.Find<Border>("AudioInputChooserSurface");
        CloseAudioInputChooserButton = resources?.Find<Button>("CloseAudioInputChooserButton");
        AudioInputGroupComboBox = resources?.Find<ComboBox>("AudioInputGroupComboBox");
        RefreshAudioInputChooserButton = resources?.Find<Button>("RefreshAudioInputChooserButton");
        ChromeChooserConnectionStatus = resources?.Find<TextBlock>("ChromeChooserConnectionStatus");
        ChromeChooserEmpty = resources?.Find<Border>("ChromeChooserEmpty");
        ChromeChooserError = resources?.Find<Border>("ChromeChooserError");
        AudioInputChooserSourceList = resources?.Find<Grid>("AudioInputChooserSourceList");
        AudioInputSourceListBox = resources?.Find<ListBox>("AudioInputSourceListBox");
        DownloadChromeExtensionButton = resources?.Find<Button>("DownloadChromeExtensionButton");
        ChromeUnpackedGuideButton = resources?.Find<Button>("ChromeUnpackedGuideButton");
        ConfirmAudioInputChooserButton = resources?.Find<Button>("ConfirmAudioInputChooserButton");
        ChromeChooserGuideModal = resources?.Find<Border>("ChromeChooserGuideModal");
        ChromeChooserGuideAvailableArea = resources?.Find<Grid>("ChromeChooserGuideAvailableArea");
        ChromeChooserGuideSurface = resources?.Find<Border>("ChromeChooserGuideSurface");
        CloseChromeChooserGuideButton = resources?.Find<Button>("CloseChromeChooserGuideButton");
        ChromeUnpackedGuideScroll = resources?.Find<ScrollViewer>("ChromeUnpackedGuideScroll");
        ExitOverlay = resources?.Find<Border>("ExitOverlay");
        CloseExitButton = resources?.Find<Button>("CloseExitButton");
        ConfirmExitButton = resources?.Find<Button>("ConfirmExitButton");
    }

    private void FocusLoginField()
    {
        LoginView?.FindControl<TextBox>("LoginUsernameTextBox")?.Focus();
    }

    private void FocusTranscriptModal()
    {
        TranscriptModal?.FindControl<Button>("CloseTranscriptButton")?.Focus();
    }

    private void FocusReleaseHighlightsSurface()
    {
        // One method handles both transitions: when open it moves focus into the overlay, when
        // closed it restores the earlier control.
        if (observedModel?.IsReleaseHighlightsOpen == true)
        {
            // Resets the scroll to the top so each opening starts at the beginning; the
            // null-forgiving lookup throws if the scroll viewer is absent while the overlay is
            // open.
            this.FindControl<ScrollViewer>("ReleaseHighlightsScroll")!.Offset = default;
            this.FindControl<Button>("ReleaseHighlightsUnderstood")?.Focus();
            return;
        }

        // Focus returns to the control used before the overlay opened only if it can still take
        // focus; a control hidden or disabled meanwhile is skipped and focus stays where it is.
        if (focusBeforeReleaseHighlights is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true } focusedControl)
        {
            focusedControl.Focus();
        }
    }

    private void FocusChromeChooserGuideSurface()
    {
        if (observedModel?.IsChromeChooserGuideOpen == true)
        {
            this.FindControl<ScrollViewer>("ChromeUnpackedGuideScroll")!.Offset = default;
            this.FindControl<Button>("CloseChromeChooserGuideButton")?.Focus();
            return;
        }
        if (focusBeforeChromeChooserGuide is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true } focusedControl)
        {
            focusedControl.Focus();
        }
    }

    private void FocusAudioInputChooserSurface()
    {
        if (observedModel?.IsAudioInputChooserOpen == true)
        {
            this.FindControl<Button>("CloseAudioInputChooserButton")?.Focus();
            return;
        }
        if (focusBeforeAudioInputChooser is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true } focusedControl)
        {
            focusedControl.Focus();
        }
    }

    private void MaximizeWindow()
    {
        WindowState = WindowState.Maximized;
    }

    private void FocusHelpModal()
    {
        if (observedModel?.IsHelpOpen == true)
        {
            this.FindControl<Button>("CloseHelpButton")?.Focus();
            return;
        }
        if (focusBeforeHelp is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true } focusedControl)
        {
            focusedControl.Focus();
        }
    }

    private void FocusAudioDiagnosticsModal()
    {
        if (observedModel?.IsAudioDiagnosticsOpen == true)
        {
            // The scroll reset is skipped when the modal has no such scroll viewer.
            // AudioDiagnosticsModal itself is dereferenced without a null check, so it must have
            // been found while this modal is open.
            if (AudioDiagnosticsModal.FindControl<ScrollViewer>("AudioDiagnosticsScroll") is { } scroll)
            {
                scroll.Offset = default;
            }
            AudioDiagnosticsModal.FindControl<Button>("CloseAudioDiagnosticsButton")?.Focus();
            return;
        }
        if (focusBeforeAudioDiagnostics is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true } focusedControl)
        {
            focusedControl.Focus();
        }
    }

    private void FocusTranscriptLauncher()
    {
        if (observedModel?.IsTranscriptModalOpen == true)
        {
            // TranscriptModal is dereferenced directly here, unlike FocusTranscriptModal, so it
            // must be present whenever the transcript modal is open.
            TranscriptModal.FindControl<Button>("CloseTranscriptButton")?.Focus();
            return;
        }
        if (focusBeforeTranscript is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true } focusedControl)
        {
            focusedControl.Focus();
        }
    }

    private void FocusOutputLimitAlert()
    {
        if (observedModel?.IsOutputLimitAlertOpen == true)
        {
            this.FindControl<Button>("CloseOutputLimitAlertButton")?.Focus();
            return;
        }

        if (focusBeforeOutputLimitAlert is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true } focusedControl)
        {
            focusedControl.Focus();
        }
    }

    private void FocusStartErrorAlert()
    {
        if (observedModel?.IsStartErrorAlertOpen == true)
        {
            this.FindControl<Button>("CloseStartErrorAlertButton")?.Focus();
            return;
        }

        if (focusBeforeStartErrorAlert is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true } focusedControl)
        {
            focusedControl.Focus();
        }
    }

    private void FocusErrorAlert()
    {
        if (observedModel?.IsErrorAlertOpen == true)
        {
            this.FindControl<Button>("CloseErrorAlertButton")?.Focus();
            return;
        }
        if (focusBeforeErrorAlert is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true } focusedControl)
        {
            focusedControl.Focus();
        }
    }

    private void FocusSettingsModal()
    {
        if (observedModel?.IsSettingsModalOpen == true)
        {
            this.FindControl<Button>("CloseSettingsModalButton")?.Focus();
            return;
        }
        if (focusBeforeSettingsModal is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true } focusedControl)
        {
            focusedControl.Focus();
        }
    }
}
