/*
 * Runs an inline form inside a corrections view for adding a new translation correction or editing
 * an existing one. Open copies the owner's options, languages and domain, disables the owner and
 * moves focus into the form. Confirm checks that copy against the owner again, then adds or edits
 * through the owner. A failed attempt shows its error and leaves the form open. Every way of
 * closing goes through Cancel, which re-enables the owner and returns focus to the control that
 * opened the form.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using LiveTranslate.Core;
using ViewModelTranslationCorrectionOption = LiveTranslate.App.ViewModels.TranslationCorrectionOption;

namespace LiveTranslate.App.Views;

/// <summary>
/// Inline dialog for adding or editing a translation correction. The owning view can change while
/// the dialog is open, so confirming revalidates the owner and its scope before changing anything.
/// </summary>
public partial class CorrectionAddDialog : UserControl
{
    private TranslationCorrectionsView? owner;
    /// <summary>
    /// This keeps the Options reference, and ConfirmClicked compares it by identity.
    /// </summary>
    private object? originalOptions;
    private ViewModelTranslationCorrectionOption? editedOption;
    private Control? returnFocus;
    private string source = "", target = "", domain = "";

    public CorrectionAddDialog()
    {
        InitializeComponent();
    }

    internal void Open(TranslationCorrectionsView view, ViewModelTranslationCorrectionOption? option = null, Control? trigger = null)
    {
        owner = view;
        originalOptions = view.Options;
        editedOption = option;
        // When no trigger is passed, focus returns to the view's add button.
        returnFocus = trigger ?? view.FindControl<Button>("OpenAddCorrectionButton");
        DialogTitle.Text = option is null ? "Thêm hiệu chỉnh" : "Sửa hiệu chỉnh";
        ConfirmLabel.Text = option is null ? "Thêm" : "Lưu";
        ConfirmIcon.Kind = option is null ? "plus" : "check";
        AutomationProperties.SetName(ConfirmAddCorrectionButton,
            option is null ? "Xác nhận thêm hiệu chỉnh" : "Lưu hiệu chỉnh");
        AutomationProperties.SetName(CloseAddCorrectionButton,
            option is null ? "Đóng thêm hiệu chỉnh" : "Đóng sửa hiệu chỉnh");
        // The title can be edited for new and custom corrections, but not for built-in ones that
        // are being edited.
        NewCorrectionTitle.IsReadOnly = option is not null && !option.IsCustom;
        source = view.SourceLanguage;
        target = view.TargetLanguage;
        domain = view.Domain;
        NewCorrectionTitle.Text = option?.Title ?? "";
        NewCorrectionGuidance.Text = option?.Guidance ?? "";
        CorrectionError.Text = "";
        CorrectionScopeText.Text = $"Lĩnh vực: {domain} · {Language(source)} → {Language(target)}";
        // The list behind the dialog stays disabled until the dialog closes.
        view.IsEnabled = false;
        IsVisible = true;
        // Focus is set later, at Input priority, and only if the form has not been closed before
        // then.
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsVisible) return;
            if (NewCorrectionTitle.IsReadOnly) NewCorrectionGuidance.Focus();
            else NewCorrectionTitle.Focus();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// When a code is not in the catalog, the code itself is shown.
    /// </summary>
    private static string Language(string code) => SupportedLanguageCatalog.ByCode(code)?.DisplayName ?? code;

    internal void Cancel(bool restoreFocus = true)
    {
        // The owner and the focus target are copied before the fields are cleared, because the
        // posted focus callback still needs them.
        var previous = owner;
        var focus = returnFocus;
        IsVisible = false;
        if (previous is not null) previous.IsEnabled = true;
        owner = null;
        originalOptions = null;
        editedOption = null;
        returnFocus = null;
        NewCorrectionTitle.Text = ""; NewCorrectionGuidance.Text = ""; CorrectionError.Text = "";
        if (restoreFocus)
            Dispatcher.UIThread.Post(() =>
            {
                // Focus is restored only when the owner is still shown and enabled.
                if (previous is { IsEffectivelyVisible: true, IsEffectivelyEnabled: true }) focus?.Focus();
            }, DispatcherPriority.Input);
    }
    private void CancelClicked(object? sender, RoutedEventArgs args) => Cancel();
    private void DialogKeyDown(object? sender, KeyEventArgs args)
    {
        if (args.Key != Key.Escape || !IsVisible) return;
        Cancel();
        args.Handled = true;
    }
    private void ConfirmClicked(object? sender, RoutedEventArgs args)
    {
        // If the owner's options object, languages or domain changed, or the owner is hidden, the
        // form closes without saving anything.
        if (owner is not { } view || !view.IsEffectivelyVisible || originalOptions != view.Options || source != view.SourceLanguage ||
            target != view.TargetLanguage || domain != view.Domain) { Cancel(); return; }
        if (editedOption is { } edited
                ? !view.TryEditCorrection(edited, NewCorrectionTitle.Text ?? "", NewCorrectionGuidance.Text ?? "", out var error)
                : !view.TryAddCorrection(NewCorrectionTitle.Text ?? "", NewCorrectionGuidance.Text ?? "", out error))
        { CorrectionError.Text = error; return; }
        Cancel();
    }
}
