/*
 * Takes screenshots and checks that the unsaved-changes confirmation in the domain configuration
 * dialog stays inside that dialog, for the "domain" and "domain-high-accuracy" translation models
 * in turn. For each model it opens the configuration and records the surface bounds. It then opens
 * the confirmation, checks where the confirmation sits and that the editor underneath is disabled,
 * and sends Escape. Any failed check throws, so the whole run stops there. The local Save helper
 * writes each PNG into the shared "unsaved-backdrop" folder.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views;

internal static class UnsavedBackdropCapture
{
    internal static async Task RunAsync(MainWindow window, MainViewModel model, string folder)
    {
        folder = Path.Combine(folder, "unsaved-backdrop");
        Directory.CreateDirectory(folder);
        model.SetCommercialUiCaptureState("paid");
        var checks = new List<string>();
        foreach (var mode in new[] { "domain", "domain-high-accuracy" })
        {
            model.SelectedTranslationModel = model.TranslationModels.Single(item => item.Id == mode);
            model.IsDomainConfigurationOpen = true;
            model.ShowDomainGeneralCommand.Execute(null);
            // Waits so the opened surface is laid out before its controls and bounds are read.
            await Task.Delay(150);
            var surface = window.FindControl<Border>("DomainConfigurationSurface");
            var confirmation = window.FindControl<Border>("DomainUnsavedConfirmationOverlay");
            var host = surface!.GetVisualDescendants().OfType<DomainConfigurationView>().Single();
            var close = host.GetVisualDescendants().OfType<Button>().Single(button => AutomationProperties.GetAutomationId(button) == "CloseDomainConfiguration");
            // Focus starts on the close button so the Escape check below can confirm focus comes
            // back to that same button.
            close.Focus(NavigationMethod.Unspecified);
            Save($"{mode}-before");
            // Bounds are taken before the confirmation opens, so the check below can detect
            // whether opening it resized the surface.
            var hostBounds = surface.Bounds;
            model.IsDomainUnsavedConfirmationOpen = true;
            await Task.Delay(100);
            var position = confirmation!.TranslatePoint(default, surface);
            // The overlay must be visible, clipped, a visual descendant of the surface, and fully
            // inside it with 1px slack. It must also match the surface size within 3px. For
            // example, a 800x600 surface with the overlay at (0,0) sized 798x600 passes, but a
            // 796-wide overlay fails because 4 > 3.
            if (!confirmation.IsEffectivelyVisible || !surface.ClipToBounds || !confirmation.ClipToBounds ||
                !confirmation.GetVisualAncestors().Contains(surface) || position is null || position.Value.X < 0 || position.Value.Y < 0 ||
                position.Value.X + confirmation.Bounds.Width > surface.Bounds.Width + 1 ||
                position.Value.Y + confirmation.Bounds.Height > surface.Bounds.Height + 1 ||
                Math.Abs(surface.Bounds.Width - confirmation.Bounds.Width) > 3 || Math.Abs(surface.Bounds.Height - confirmation.Bounds.Height) > 3 ||
                surface.Bounds != hostBounds)
                throw new InvalidOperationException("Unsaved backdrop escaped or resized the configuration surface.");
            // The editor counts as blocked only when it reports itself effectively disabled while
            // the confirmation is open.
            if (host.IsEffectivelyEnabled) throw new InvalidOperationException("Configuration remained interactive underneath confirmation.");
            Save($"{mode}-confirmation");
            // The Escape key-down is raised directly on the overlay, so it starts routing there
            // and not at whatever element has focus.
            confirmation.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Escape });
            await Task.Delay(100);
            // After Escape, only the confirmation may close. The configuration must stay open and
            // enabled, with focus back on the close button.
            if (model.IsDomainUnsavedConfirmationOpen || !model.IsDomainConfigurationOpen || !host.IsEffectivelyEnabled ||
                ((TopLevel)window).FocusManager?.GetFocusedElement() != close)
                throw new InvalidOperationException("Escape did not return to configuration and restore focus.");
            checks.Add($"PASS {mode}: backdrop contained and clipped inside unchanged modal bounds; underlying editor blocked; Escape keeps modal and restores focus.");
            // Closes the configuration so the next model starts from a freshly opened surface.
            model.IsDomainConfigurationOpen = false;
        }
        // Reached only when both models pass, because every failure throws before this line.
        File.WriteAllLines(Path.Combine(folder, "checks.txt"), checks);

        // Renders the window content at 96 DPI into a bitmap sized from its bounds, truncated to
        // whole pixels (1280.7 wide gives 1280). The bitmap is disposed even if rendering or
        // saving throws.
        void Save(string name)
        {
            var content = (Control)window.Content!;
            var bitmap = new RenderTargetBitmap(new PixelSize((int)content.Bounds.Width, (int)content.Bounds.Height), new Vector(96, 96));
            try
            {
                bitmap.Render(content);
                bitmap.Save(Path.Combine(folder, name + ".png"), PngBitmapEncoderOptions.Default);
            }
            finally { bitmap.Dispose(); }
        }
    }
}
