/*
 * Checks, on a live window, that the main header takes pointer presses. It hit-tests a blank
 * header point and sends a synthetic left-button press to whatever was hit, then confirms that a
 * tunnel handler on the header saw it. It also checks that points near the frame's top edge land
 * on the header and that every visible header button still gets its own hit. Only after every
 * check passes does it render the window content to a PNG and write a summary text file to the
 * given folder; any failed check throws InvalidOperationException first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views;

internal static class HeaderDragVerification
{
    public static async Task RunAsync(MainWindow window, MainViewModel model, string folder)
    {
        model.SetCommercialUiCaptureState("idle");
        // The short delay after restoring the window gives layout time to settle before bounds and
        // hit tests are read.
        window.WindowState = WindowState.Normal;
        await Task.Delay(160);
        var header = window.FindControl<Grid>("MainHeader")!;
        // The same header-local point (350, 10) is hit-tested in header coordinates, but the press
        // event needs its position in window coordinates.
        var point = header.TranslatePoint(new Point(350, 10), window)!.Value;
        var hit = header.InputHitTest(new Point(350, 10)) as Visual;
        // A hit passes when it is the header itself or any visual descendant of it.
        if (hit is null || (hit != header && !hit.GetVisualAncestors().Contains(header)))
        {
            throw new InvalidOperationException($"Blank header misses drag handler: hit {hit?.GetType().Name}/{(hit as Control)?.Name}.");
        }
        bool reachedHeader = false;
        EventHandler<PointerPressedEventArgs> handler = (_, args) =>
        {
            reachedHeader = true;
            args.Handled = true;
        };
        // As a tunnel handler on an ancestor, this runs before the hit element's own handlers.
        // Setting Handled stops later handlers that skip handled events.
        header.AddHandler(InputElement.PointerPressedEvent!, handler, global::Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: false);
        try
        {
            // The pointer gets a fresh id and is disposed once the event has been raised.
            using var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, isPrimary: true);
            ((InputElement)hit).RaiseEvent(new PointerPressedEventArgs(hit, pointer, window, point, 1, new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None, 1));
        }
        finally
        {
            // The handler is removed in finally, so it stops marking presses handled even if
            // RaiseEvent throws.
            header.RemoveHandler(InputElement.PointerPressedEvent!, handler);
        }
        if (!reachedHeader) throw new InvalidOperationException("Header does not receive the routed pointer press.");

        var frame = window.FindControl<Border>("ShellFrame")!;
        // These y values are in ShellFrame coordinates. At x = 350, each of the rows 2, 8 and 13
        // px must resolve to the header or a descendant.
        foreach (var y in new double[] { 2, 8, 13 })
        {
            var edgeHit = frame.InputHitTest(new Point(350, y)) as Visual;
            if (edgeHit is null || (edgeHit != header && !edgeHit.GetVisualAncestors().Contains(header)))
            {
                throw new InvalidOperationException($"Top header edge at {y}px misses drag handler: hit {edgeHit?.GetType().Name}/{(edgeHit as Control)?.Name}.");
            }
        }

        foreach (var button in header.GetVisualDescendants().OfType<Button>().Where(button => button.IsEffectivelyVisible))
        {
            // A button's centre is mapped into header space. A 32×32 button, for example, is
            // tested at its local (16, 16) translated into the header.
            var center = button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), header)!.Value;
            var buttonHit = header.InputHitTest(center) as Visual;
            if (buttonHit is null || (buttonHit != button && !buttonHit.GetVisualAncestors().Contains(button)))
                throw new InvalidOperationException($"Header button lost pointer hit area: {button.Name}.");
        }

        var target = (Control)window.Content!;
        // Bounds are truncated to whole pixels; at 96 DPI one pixel equals one device-independent
        // unit.
        using var bitmap = new RenderTargetBitmap(new PixelSize((int)target.Bounds.Width, (int)target.Bounds.Height), new Vector(96, 96));
        bitmap.Render(target);
        bitmap.Save(Path.Combine(folder, "header-drag.png"), PngBitmapEncoderOptions.Default);
        File.WriteAllText(Path.Combine(folder, "header-drag-checks.txt"), "PASS: blank header and top edge at 2/8/13px hit header; pointer press reaches header; visible header buttons retain hit areas.\nNative mouse movement not injected.");
    }
}
