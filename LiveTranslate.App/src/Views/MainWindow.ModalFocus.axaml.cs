/*
 * Moves keyboard focus when a modal, alert or guide opens or closes. Each Focus method reads one
 * open flag from observedModel at call time. If the flag is set, focus goes to that surface's
 * close or acknowledge button, and for some surfaces the scroll position is reset first. If the
 * flag is not set, focus returns to the matching focusBefore field, provided that control is still
 * visible and enabled. Because the flag is read when the method runs, the method should be called
 * after the flag changes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace LiveTranslate.App.Views;

public partial class MainWindow : Window
{
    private void FocusLoginField()
    {
        // If LoginView or the named text box is not found, the null-conditional chain does
        // nothing.
        LoginView?.FindControl<TextBox>("LoginUsernameTextBox")?.Focus();
    }

    private void FocusReleaseHighlightsSurface()
    {
        // Comparing with true treats a null model the same as a closed surface, so the restore
        // branch runs.
        if (observedModel?.IsReleaseHighlightsOpen == true)
        {
            // The null-forgiving operator assumes this scroll viewer exists. Setting Offset to
            // default (0,0) scrolls back to the top, so the surface reopens at its start.
            this.FindControl<ScrollViewer>("ReleaseHighlightsScroll")!.Offset = default;
            this.FindControl<Button>("ReleaseHighlightsUnderstood")?.Focus();
            return;
        }

        // The property pattern matches only a non-null control that is both effectively visible
        // and effectively enabled. Otherwise focus stays where it is, because a hidden or disabled
        // control cannot usefully take it.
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

    /// <summary>
    /// Sets the window state only and does not touch focus.
    /// </summary>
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
            // Unlike the release-highlights scroll, this lookup is guarded, so a missing scroll
            // viewer only skips the reset. The search is scoped to AudioDiagnosticsModal, not the
            // whole window.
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
            // The close button is looked up inside TranscriptModal rather than through the window.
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

        // This is the same restore rule as every other surface, applied to the control saved for
        // this alert.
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
