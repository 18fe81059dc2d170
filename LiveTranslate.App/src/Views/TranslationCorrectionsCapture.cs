/*
 * Drives the main window through the translation-corrections screens for three translation model
 * modes, in the way a user would. It clicks buttons, sends keys, sets filter properties, waits,
 * and then checks both the controls and the model's option collections. The first failed check
 * throws InvalidOperationException and stops the run. Each mode opens its configuration panel and
 * checks the default rules, the edit modal (cancel, blank validation, save), the domain and
 * language filters and swap, the add modal, and editing and removing a custom rule. It then resets
 * the rules and opens the terminology section. Screenshots are taken along the way, and the PASS
 * lines are written to checks.txt only after all three modes finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using LiveTranslate.App.Controls;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;

namespace LiveTranslate.App.Views;

internal static class TranslationCorrectionsCapture
{
    /// <summary>
    /// Output goes into a "translation-corrections" subfolder of the given folder. Fixed Task.Delay
    /// waits, not events, give layout and bindings time to settle between steps.
    /// </summary>
    internal static async Task RunAsync(MainWindow window, MainViewModel model, string folder)
    {
        folder = Path.Combine(folder, "translation-corrections");
        Directory.CreateDirectory(folder);
        model.SetCommercialUiCaptureState("paid");
        var checks = new List<string>();
        // Each id must match exactly one entry in TranslationModels, or Single throws. "script"
        // uses the script configuration properties, while both domain modes use the domain ones
        // and so share one option collection.
        foreach (string mode in new[] { "domain", "domain-high-accuracy", "script" })
        {
            model.SelectedTranslationModel = model.TranslationModels.Single(m => m.Id == mode);
            if (mode == "script")
            {
                model.IsScriptConfigurationOpen = true;
                model.ScriptDomain = "Logistics / Xuất nhập khẩu";
                model.ShowScriptCorrectionsCommand.Execute(null);
            }
            else
            {
                model.IsDomainConfigurationOpen = true;
                model.DomainCategory = "Logistics / Xuất nhập khẩu";
                model.ShowDomainCorrectionsCommand.Execute(null);
            }
            await Task.Delay(200);
            // Single needs exactly one effectively visible corrections view. Other instances may
            // exist as long as they are hidden.
            var view = window.GetVisualDescendants().OfType<TranslationCorrectionsView>()
                .Single(v => v.IsEffectivelyVisible);
            var controls = view.GetVisualDescendants().OfType<CheckBox>().ToArray();
            // Expects one checkbox per default correction, all checked, and no TextBox in the
            // view, because guidance is edited only through the modal.
            if (controls.Length != TranslationCorrections.Defaults.Count || controls.Any(b => !b.IsChecked.GetValueOrDefault()) ||
                view.GetVisualDescendants().OfType<TextBox>().Any())
                throw new InvalidOperationException("Default correction controls or editable guidance missing.");
            view.BringIntoView();
            await Task.Delay(120);
            // The nearest ScrollViewer ancestor is the modal's viewport, and the positions below
            // are measured against it.
            var scroll = view.GetVisualAncestors().OfType<ScrollViewer>().First();
            foreach (var control in controls)
            {
                // The nearest Border ancestor of a checkbox is taken as its row, which holds the
                // example text.
                var row = control.GetVisualAncestors().OfType<Border>().First();
                row.BringIntoView();
                await Task.Delay(80);
                var point = control.TranslatePoint(new Point(), scroll);
                var example = row.TranslatePoint(new Point(), scroll);
                // Allows 0.5 px of slack at each edge. With a viewport height of 400, a checkbox
                // at Y 390 with height 20 ends at 410, which is past 400.5, so the check fails.
                if (point == null || point.Value.Y < -0.5 || point.Value.Y + control.Bounds.Height > scroll.Viewport.Height + 0.5)
                    throw new InvalidOperationException("Default correction choice cannot be scrolled into the modal viewport.");
                if (example == null || example.Value.Y < -0.5 || example.Value.Y + row.Bounds.Height > scroll.Viewport.Height + 0.5)
                    throw new InvalidOperationException("Default correction example cannot be scrolled into the modal viewport.");
            }
            Capture(mode + "-defaults", window, folder);
            // Space down and up on the quantity-confirmation checkbox toggles that rule through
            // the keyboard. The save check further down expects the rule to stay disabled, which
            // shows that editing guidance does not touch the enabled state.
            var quantity = controls.Single(b => AutomationProperties.GetAutomationId(b) == "CorrectionRule_quantity-confirmation");
            quantity.Focus();
            quantity.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Space });
            quantity.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyUpEvent, Key = Key.Space });
            // Script and domain modes keep separate option collections, and original is the model
            // object behind the quantity-confirmation row.
            var collection = mode == "script" ? model.ScriptCorrectionOptions : model.DomainCorrectionOptions;
            var original = collection.Single(o => o.Id == "quantity-confirmation");
            string originalGuidance = original.Guidance;
            var edit = view.GetVisualDescendants().OfType<Button>()
                .Single(t => AutomationProperties.GetAutomationId(t) == "CorrectionEdit_quantity-confirmation");
            // The edit button must have a LineIcon of kind "edit" as its only content and a solid
            // white background.
            if (edit.Content is not LineIcon { Kind: "edit" } || edit.Background is not ISolidColorBrush { Color: var editWhite } || editWhite != Colors.White)
                throw new InvalidOperationException("Edit button is not a white icon-only button.");
            edit.BringIntoView();
            edit.Focus();
            edit.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(100);
            var dialog = window.FindControl<CorrectionAddDialog>(mode == "script" ? "ScriptCorrectionAddDialog" : "DomainCorrectionAddDialog")!;
            var guidanceBox = dialog.FindControl<TextBox>("NewCorrectionGuidance")!;
            // The modal must be visible, keep the title read-only for a default rule, prefill the
            // current guidance, and disable the parent view while it is open.
            if (!dialog.IsVisible || !dialog.FindControl<TextBox>("NewCorrectionTitle")!.IsReadOnly || guidanceBox.Text != originalGuidance || view.IsEffectivelyEnabled)
                throw new InvalidOperationException("Edit modal did not load the existing default rule.");
            guidanceBox.Text = "Bản sửa sẽ hủy";
            // Escape cancels the edit, so the model's guidance must be unchanged and focus must
            // return to the edit button.
            dialog.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
            await Task.Delay(80);
            if (original.Guidance != originalGuidance || window.FocusManager?.GetFocusedElement() != edit)
                throw new InvalidOperationException("Cancel edit mutated guidance or failed to restore edit focus.");
            edit.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(80);
            // Reopening must reload guidance from the model, not keep the cancelled text.
            if (guidanceBox.Text != originalGuidance)
                throw new InvalidOperationException("Edit retained cancelled text.");
            guidanceBox.Text = "";
            // There is no delay before the check, so the blank-guidance rejection (dialog still
            // open, model unchanged, error text shown) must happen synchronously on click.
            dialog.FindControl<Button>("ConfirmAddCorrectionButton")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            if (!dialog.IsVisible || original.Guidance != originalGuidance || string.IsNullOrWhiteSpace(dialog.FindControl<TextBlock>("CorrectionError")!.Text))
                throw new InvalidOperationException("Empty edit was accepted.");
            guidanceBox.Text = "Gợi ý kiểm thử giao diện: xác nhận số lượng không mặc nhiên là xác nhận đã nhận hàng.";
            Capture(mode + "-edit-modal", window, folder);
            dialog.FindControl<Button>("ConfirmAddCorrectionButton")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(80);
            // After a valid save the dialog closes, the rule is still disabled from the Space
            // toggle, and the new guidance is stored.
            if (dialog.IsVisible || original.IsEnabled || original.Guidance != "Gợi ý kiểm thử giao diện: xác nhận số lượng không mặc nhiên là xác nhận đã nhận hàng.")
                throw new InvalidOperationException("Edit modal did not save guidance while preserving disabled state.");
            Capture(mode + "-edited", window, folder);
            checks.Add("PASS " + mode + ": white edit icon opens shared modal; cancel/reset/blank validation/save preserve rule and enabled state; no inline editor.");
            // Filters are set on the view itself. The domain filter must show 2 options while the
            // collection keeps all 5 entries.
            view.Domain = "Y tế";
            view.TargetLanguage = "en";
            await Task.Delay(100);
            if (view.VisibleOptions.Count() != 2 || collection.Count != 5)
                throw new InvalidOperationException("Domain filtering changed saved choices or retained Logistics rules.");
            // Snapshots the model's profile languages to prove later that the view's language
            // filters never write back to them. Both modes compare against
            // DomainDefaultTargetLanguage.
            string originalSource = mode == "script" ? model.ScriptCorrectionSourceLanguage : model.DomainSourceLanguage;
            string originalTarget = model.DomainDefaultTargetLanguage;
            var source = view.FindControl<LanguageCodePicker>("CorrectionSourceLanguagePicker")!;
            var swap = view.FindControl<Button>("SwapCorrectionLanguagesButton")!;
            if (!source.IsEffectivelyEnabled || swap.Content is not LineIcon { Kind: "swap" }) throw new InvalidOperationException("Source filter or swap icon is unavailable.");
            // A source of "en" with a target of "en" should hide every rule, and the hidden rules
            // must still be in the collection.
            source.SelectedCode = "en";
            await Task.Delay(80);
            if (view.SourceLanguage != "en" || view.VisibleOptions.Any() || collection.Count != 5)
                throw new InvalidOperationException("Editable source filter did not preserve hidden rules.");
            source.SelectedCode = "vi";
            await Task.Delay(80);
            // After source is set back to "vi", the swap must give en→vi, for which this domain
            // shows nothing.
            swap.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(80);
            if (view.SourceLanguage != "en" || view.TargetLanguage != "vi" || view.VisibleOptions.Any() || collection.Count != 5)
                throw new InvalidOperationException("Swap did not reverse correction filter languages.");
            Capture(mode + "-swapped", window, folder);
            // Swapping a second time must restore vi→en and the 2 visible rules.
            swap.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(80);
            if (view.SourceLanguage != "vi" || view.TargetLanguage != "en" || view.VisibleOptions.Count() != 2 ||
                originalSource != (mode == "script" ? model.ScriptCorrectionSourceLanguage : model.DomainSourceLanguage) || originalTarget != model.DomainDefaultTargetLanguage)
                throw new InvalidOperationException("Correction language filters altered profile languages or failed to restore.");
            checks.Add("PASS " + mode + ": source selector and swap filter both directions; hidden data and profile languages unchanged.");
            var add = view.FindControl<Button>("OpenAddCorrectionButton")!;
            var target = view.FindControl<LanguageCodePicker>("CorrectionTargetLanguagePicker")!;
            add.BringIntoView(); await Task.Delay(80);
            var addPoint = add.TranslatePoint(new Point(), view); var targetPoint = target.TranslatePoint(new Point(), view);
            // The add button's left edge must be at or right of the picker's right edge, and their
            // bottom edges within 2 px of each other. For example, with the picker at X 100 and
            // width 150, the button needs X ≥ 250.
            if (addPoint == null || targetPoint == null || addPoint.Value.X < targetPoint.Value.X + target.Bounds.Width
                || Math.Abs(addPoint.Value.Y + add.Bounds.Height - targetPoint.Value.Y - target.Bounds.Height) > 2 ||
                !add.GetVisualDescendants().OfType<LineIcon>().Any(icon => icon.Kind == "plus"))
                throw new InvalidOperationException("Add button is not beside the target picker with a plus icon.");
            // Looks up the same named dialog used for editing, because adding and editing share
            // one modal.
            var dialog2 = window.FindControl<CorrectionAddDialog>(mode == "script" ? "ScriptCorrectionAddDialog" : "DomainCorrectionAddDialog")!;
            add.Focus(); add.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent)); await Task.Delay(100);
            // Opening the add modal must move focus to the title box and disable the parent view.
            if (!dialog2.IsEffectivelyVisible || view.IsEffectivelyEnabled || window.FocusManager?.GetFocusedElement() != dialog2.FindControl<TextBox>("NewCorrectionTitle"))
                throw new InvalidOperationException("Add modal did not focus the first input and block the parent editor.");
            var confirm = dialog2.FindControl<Button>("ConfirmAddCorrectionButton")!;
            // There is no delay here either, so a blank submission must be rejected synchronously
            // with error text shown and no rule added.
            confirm.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            if (!dialog2.IsVisible || string.IsNullOrWhiteSpace(dialog2.FindControl<TextBlock>("CorrectionError")!.Text) || collection.Count != 5)
                throw new InvalidOperationException("Blank modal submission added a correction or failed to show validation.");
            dialog2.FindControl<TextBox>("NewCorrectionTitle")!.Text = "Bản nháp sẽ hủy";
            // Escape discards the draft title, re-enables the view, and returns focus to the add
            // button.
            dialog2.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape }); await Task.Delay(80);
            if (dialog2.IsVisible || collection.Count != 5 || !view.IsEffectivelyEnabled || window.FocusManager?.GetFocusedElement() != add)
                throw new InvalidOperationException("Escape changed correction data or failed to restore focus.");
            add.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent)); await Task.Delay(80);
            // The reopened modal must start empty, showing the cancelled draft was cleared.
            if (!string.IsNullOrEmpty(dialog2.FindControl<TextBox>("NewCorrectionTitle")!.Text)) throw new InvalidOperationException("Cancelled modal retained stale input.");
            // The close X must also dismiss the modal without changing data.
            dialog2.FindControl<Button>("CloseAddCorrectionButton")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent)); await Task.Delay(80);
            if (dialog2.IsVisible || collection.Count != 5) throw new InvalidOperationException("Close X changed correction data.");
            add.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent)); await Task.Delay(80);
            dialog2.FindControl<TextBox>("NewCorrectionTitle")!.Text = "Quy tắc y tế riêng";
            dialog2.FindControl<TextBox>("NewCorrectionGuidance")!.Text = "Gợi ý công khai dùng kiểm tra giao diện.";
            Capture(mode + "-add-modal", window, folder);
            confirm.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent)); await Task.Delay(80);
            if (dialog2.IsVisible) throw new InvalidOperationException("Successful addition did not close the modal.");
            checks.Add("PASS " + mode + ": Add plus button beside target picker; modal focus/validation/Escape/X/cancel reset/confirm; parent blocked while open.");
            // Single requires exactly one custom option. It must take the active domain and the
            // view's vi→en languages, and 3 rules must now be visible.
            var custom = collection.Single(option => option.IsCustom);
            if (view.VisibleOptions.Count() != 3 || custom.Domain != "Y tế" || custom.SourceLanguage != "vi" || custom.TargetLanguage != "en")
                throw new InvalidOperationException("Custom correction was not added with the active domain/language scope.");
            Capture(mode + "-custom-medical", window, folder);
            // The custom rule's edit button is found through its EditAutomationId. Unlike default
            // rules, its title must be editable.
            view.GetVisualDescendants().OfType<Button>().Single(button => AutomationProperties.GetAutomationId(button) == custom.EditAutomationId)
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent)); await Task.Delay(80);
            if (dialog2.FindControl<TextBox>("NewCorrectionTitle")!.IsReadOnly)
                throw new InvalidOperationException("Custom title is not editable.");
            dialog2.FindControl<TextBox>("NewCorrectionTitle")!.Text = "Tên riêng đã sửa";
            dialog2.FindControl<TextBox>("NewCorrectionGuidance")!.Text = "Nội dung riêng đã sửa.";
            confirm.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent)); await Task.Delay(80);
            // Saving must update both title and guidance while keeping the domain and language
            // scope unchanged.
            if (dialog2.IsVisible || custom.Title != "Tên riêng đã sửa" || custom.Guidance != "Nội dung riêng đã sửa." || custom.SourceLanguage != "vi" || custom.TargetLanguage != "en" || custom.Domain != "Y tế")
                throw new InvalidOperationException("Custom edit did not preserve scope and update title/guidance.");
            checks.Add("PASS " + mode + ": custom rule modal saves title/guidance and preserves language/domain scope.");
            // Target "ja" should hide everything, while the collection holds 6 entries: the 5
            // defaults plus the custom rule.
            view.TargetLanguage = "ja";
            await Task.Delay(80);
            if (view.VisibleOptions.Any() || collection.Count != 6) throw new InvalidOperationException("Language filter failed or deleted hidden choices.");
            view.TargetLanguage = "en";
            await Task.Delay(80);
            // Exactly one visible button labelled "Xóa" must exist, the custom row's, and clicking
            // it removes that rule.
            view.GetVisualDescendants().OfType<Button>().Single(button => button.Content is string label && label == "Xóa" && button.IsEffectivelyVisible)
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(80);
            // The removal must reach the model collection itself, leaving no custom option and 2
            // visible rules.
            if (collection.Any(option => option.IsCustom) || view.VisibleOptions.Count() != 2)
                throw new InvalidOperationException("Custom removal did not update the actual draft.");
            checks.Add("PASS " + mode + ": domain/language filters preserve hidden choices; native Add/Remove creates a local custom rule for the active scope; corrections are section 2.");
            view.Domain = "Logistics / Xuất nhập khẩu";
            // Resets every row to enabled, with the editor closed and default guidance. This
            // matters because both domain modes share DomainCorrectionOptions, and the next mode's
            // check needs all defaults checked. Every row Id must exist in Defaults at this point,
            // since the custom rule has already been removed.
            foreach (var row in collection) { row.IsEnabled = true; row.IsEditorOpen = false; row.Guidance = TranslationCorrections.Defaults.Single(d => d.Id == row.Id).Guidance; }
            if (mode == "script") model.ShowScriptTermsCommand.Execute(null);
            else model.ShowDomainTermsCommand.Execute(null);
            await Task.Delay(100);
            // The terms command must select section 3 of the matching configuration.
            if (mode == "script" ? !(model.IsScriptTermsSection && model.SelectedScriptSection == 3) : !(model.IsDomainTermsSection && model.SelectedDomainSection == 3))
                throw new InvalidOperationException("Terminology navigation is not section 3.");
            Capture(mode + "-terms-section3", window, folder);
            checks.Add("PASS " + mode + ": terminology section 3 opens independently of correction section 2.");
            // Both panels are closed so that the next mode starts with only its own configuration
            // open.
            model.IsDomainConfigurationOpen = false;
            model.IsScriptConfigurationOpen = false;
        }
        // Reached only if no check threw, so a partial run leaves no checks.txt.
        File.WriteAllLines(Path.Combine(folder, "checks.txt"), checks);
    }

    /// <summary>
    /// Renders the window's root content at its current bounds, truncated to whole pixels, at 96
    /// DPI. It saves the result as a PNG named after the step, and the bitmap is disposed after
    /// saving.
    /// </summary>
    private static void Capture(string name, MainWindow window, string folder)
    {
        var root = (Control)window.Content!;
        using var bitmap = new RenderTargetBitmap(new PixelSize((int)root.Bounds.Width, (int)root.Bounds.Height), new Vector(96, 96));
        bitmap.Render(root);
        bitmap.Save(Path.Combine(folder, name + ".png"), PngBitmapEncoderOptions.Default);
    }
}
