/*
 * Test helpers that drive and inspect a window's Buttons, found by automation id. Each lookup
 * walks the window's visual tree and uses Single, so it throws unless exactly one visible, enabled
 * Button carries the id. One helper raises the Click event, one runs the bound command, and one
 * checks that a hit test at the button's center lands on it. Another saves a PNG of the window
 * content, but only when the --small-window argument is present.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;
using System.IO;
using Avalonia.Layout;

namespace LiveTranslate.App.Views;

internal static partial class WindowControlVerification
{
    public static Task RunAsync(MainWindow main, MainViewModel model) => Run(main, model);

    internal static void ClickAutomationId(Window window, string id)
    {
        // The id identifies the specific control under test; hidden or
        // disabled buttons sharing it are ignored.
        var button = window.GetVisualDescendants().OfType<Button>()
            .Single(button => AutomationProperties.GetAutomationId(button) == id
                              && button.IsEffectivelyVisible
                              && button.IsEffectivelyEnabled);
        // Raises the routed Click event directly on the button, without any pointer input.
        button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
    }

    internal static void ExecuteAutomationId(Window window, string id)
    {
        var button = window.GetVisualDescendants().OfType<Button>()
            .Single(button => AutomationProperties.GetAutomationId(button) == id
                              && button.IsEffectivelyVisible
                              && button.IsEffectivelyEnabled);
        // Throws if there is no command or CanExecute returns false, so the step fails loudly
        // instead of doing nothing.
        if (button.Command is null
            || !button.Command.CanExecute(button.CommandParameter))
            throw new InvalidOperationException("Missing or disabled button command: " + id);
        button.Command.Execute(button.CommandParameter);
    }

    internal static bool AutomationButtonIsRenderedEnabled(Window window, string id)
    {
        var button = window.GetVisualDescendants().OfType<Button>()
            .Single(control => AutomationProperties.GetAutomationId(control) == id
                               && control.IsEffectivelyVisible
                               && control.IsEffectivelyEnabled);
        // Map the center into window coordinates and prove that InputHitTest
        // reaches this Button or one of its visual descendants. An unrelated
        // overlay covering the target fails this check.
        var centerInWindow = button.TranslatePoint(
            new Point(button.Bounds.Width / 2, button.Bounds.Height / 2),
            window);
        // TranslatePoint returns null when the two visuals share no root, so hit stays null and
        // the method returns false. For a 120x40 button, the point tested is (60,20) in button
        // coordinates, mapped into the window.
        var hit = centerInWindow is { } point
            ? window.InputHitTest(point) as Avalonia.Visual
            : null;
        return hit is not null
               && (hit == button
                   || hit.GetVisualAncestors().Any(visual => visual == button));
    }

    internal static void SaveVisualArtifact(Window window, string fileName)
    {
        // Without the argument the method does nothing, so callers may call it in every run.
        if (!Environment.GetCommandLineArgs().Contains("--small-window")) return;
        var root = (Avalonia.Controls.Control)window.Content!;
        // The path is relative to the current working directory, and CreateDirectory does not fail
        // if the folder already exists.
        var directory = Path.Combine(Directory.GetCurrentDirectory(), "artifacts", "screenshots", "small-window");
        Directory.CreateDirectory(directory);
        // Sizes are rounded up so the content is not clipped: 799.5x600.2 becomes 800x601 pixels,
        // and 96 DPI keeps one pixel per unit.
        using var bitmap = new RenderTargetBitmap(
            new PixelSize((int)Math.Ceiling(root.Bounds.Width), (int)Math.Ceiling(root.Bounds.Height)),
            new Vector(96, 96));
        bitmap.Render(root);
        bitmap.Save(Path.Combine(directory, fileName), PngBitmapEncoderOptions.Default);
    }
}
