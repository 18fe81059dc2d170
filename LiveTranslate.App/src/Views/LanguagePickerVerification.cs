/*
 * Runs an automated check of the language picker inside a live main window. It switches the view
 * model to a settings page, finds the visible picker bound to the source language, opens its
 * flyout with simulated keys, measures the popup, saves a PNG of it, and types search text to test
 * filtering and keyboard selection. Each passing check adds its label to the caller's list, and
 * the first failure throws. A finally block then hides the flyout and restores the source language
 * and the page. Short delays between steps give layout and filtering time to settle.
 */
using LiveTranslate.App.Controls;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views;

internal static class LanguagePickerVerification
{
    public static async Task RunAsync(
        MainWindow window,
        MainViewModel model,
        List<string> checks)
    {
        // Labels are added only after the result passes, so the list holds the passed checks in
        // order up to the first failure, which aborts the whole run.
        void Check(bool result, string label)
        {
            if (!result)
            {
                throw new InvalidOperationException("Language picker verification: " + label);
            }

            checks.Add(label);
        }

        // Saved so the finally block can return to the page that was showing before.
        string originalPage = model.CurrentPage;
        model.CurrentPage = "Cấu hình phiên";

        // The pause lets the new page build its visuals; without it the search below may find no
        // visible picker and First throws.
        await Task.Delay(150);

        // Matching on the selected language picks the picker bound to the source language when
        // more than one picker is visible.
        var picker = window.GetVisualDescendants()
            .OfType<LanguagePicker>()
            .First(control =>
                control.IsEffectivelyVisible &&
                control.SelectedLanguage == model.SourceLanguage);
        var sourceLanguage = model.SourceLanguage;
        // Single and the casts assume the template has one button and a StackPanel holding one
        // TextBox and one ListBox; any other shape throws.
        var button = picker.GetVisualDescendants().OfType<Button>().Single();
        var flyout = (Flyout)button.Flyout!;
        var content = (StackPanel)flyout.Content!;
        var search = content.Children.OfType<TextBox>().Single();
        var options = content.Children.OfType<ListBox>().Single();

        try
        {
            Check(model.TargetLanguages.Count == 79,
                "Quick mode lists all documented Gemini Live Translate languages");

            KeyDown(button, Key.F4);
            await Task.Delay(150);
            Check(flyout.IsOpen, "F4 opens the searchable language picker");
            // The tolerances absorb layout rounding: a width of 280.5 passes, 281 fails.
            Check(
                Math.Abs(content.Bounds.Width - 280) < 0.75
                && Math.Abs(search.FontSize - 13) < 0.1
                && Math.Abs(options.FontSize - 13) < 0.1
                && options.MaxHeight <= 224,
                $"Language popup uses compact width, typography and height ({content.Bounds.Width:0.#}, {search.FontSize:0.#}, {options.FontSize:0.#}, {options.MaxHeight:0.#})");

            var screenshotDirectory = Path.Combine(
                Directory.GetCurrentDirectory(), "artifacts", "screenshots");
            Directory.CreateDirectory(screenshotDirectory);
            // Bounds are rounded up at 96 DPI, so a 280.4 by 200.2 panel gives a 281 by 201
            // bitmap.
            using (var bitmap = new RenderTargetBitmap(
                new PixelSize(
                    (int)Math.Ceiling(content.Bounds.Width),
                    (int)Math.Ceiling(content.Bounds.Height)),
                new Vector(96, 96)))
            {
                bitmap.Render(content);
                bitmap.Save(Path.Combine(
                    screenshotDirectory, "language-picker-popup.png"),
                    PngBitmapEncoderOptions.Default);
            }

            search.Text = "EN";
            await Task.Delay(100);
            Check(options.ItemCount == 1, "Exact EN code takes precedence over the Vietnamese word Tiếng");
            search.Text = "phap";
            await Task.Delay(100);
            Check(
                options.ItemCount == 1 && model.SourceLanguage == sourceLanguage,
                "Language search ignores Vietnamese accents without changing selection");
            search.Text = "pt-BR";
            await Task.Delay(100);
            Check(options.ItemCount == 1, "Language search finds a new regional Gemini code");
            KeyDown(search, Key.Escape);
            Check(model.SourceLanguage == sourceLanguage, "Escape cancels language search without changing selection");

            // Reopens the popup for a fresh search after the Escape step.
            flyout.ShowAt(button);
            await Task.Delay(100);
            search.Text = "FR";
            await Task.Delay(100);
            Check(options.ItemCount == 1, "Language picker filters by language code");
            // Down moves into the filtered list, then Enter on the list commits the highlighted
            // item.
            KeyDown(search, Key.Down);
            KeyDown(options, Key.Enter);
            Check(model.SourceLanguage == "Tiếng Pháp", "Keyboard selection updates the bound source language");
            // Set through the model to confirm the change flows back into the picker.
            model.SourceLanguage = sourceLanguage;
            Check(picker.SelectedLanguage == sourceLanguage,
                "External language change refreshes picker without breaking two-way binding");

            flyout.ShowAt(button);
            await Task.Delay(100);
            search.Text = "no-such-language";
            await Task.Delay(100);
            KeyDown(search, Key.Enter);
            Check(options.ItemCount == 0 && model.SourceLanguage == sourceLanguage,
                "Empty language search cannot commit an unsupported value");
            KeyDown(search, Key.Escape);
        }
        finally
        {
            // Runs on failure as well, so a failed check never leaves the popup open or the
            // selection changed.
            flyout.Hide();
            model.SourceLanguage = sourceLanguage;
            model.CurrentPage = originalPage;
        }
    }

    /// <summary>
    /// Raises a synthetic KeyDown routed event straight on the given control, so its handlers run
    /// whether or not it has keyboard focus.
    /// </summary>
    private static void KeyDown(Control target, Key key)
    {
        target.RaiseEvent(new KeyEventArgs
        {
            RoutedEvent = InputElement.KeyDownEvent,
            Key = key
        });
    }
}
