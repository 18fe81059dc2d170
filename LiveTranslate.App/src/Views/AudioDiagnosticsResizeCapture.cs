/*
 * Drives the main window through a fixed sequence of sizes and diagnostics states and checks the
 * layout of the audio diagnostics modal at each step. RunAsync runs only when the process was
 * started with --capture-ui. It finds the modal's surface, scroll area and tab grid, then defines
 * a local Capture routine that waits, measures named controls against the surface, optionally
 * saves a PNG and adds a report. Every capture adds to a shared report list and a shared pass
 * flag. Once the try block is entered, result.json is written whether the captures succeed or
 * throw, and a failed check then raises an exception.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;
using System.Text.Json;

namespace LiveTranslate.App.Views;

[SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification="The capture keeps the UI operations, geometry checks, report serialization and cleanup in one observable fixture; splitting further must not change the environment contract.")]
[SuppressMessage("Microsoft.Reliability", "CA2007:ConfigureAwait", Justification="This syntactic Avalonia capture stays on its UI scheduler; every continuation needs the UI synchronization context.")]
internal static class AudioDiagnosticsResizeCapture
{
    internal static async System.Threading.Tasks.Task RunAsync(MainWindow window, MainViewModel model, string root)
    {
        // The guard keeps the capture, which resizes the window and writes files, out of ordinary
        // runs.
        if (!Environment.GetCommandLineArgs().Contains("--capture-ui"))
            throw new System.InvalidOperationException();
        string folder = System.IO.Path.Combine(root, "audio-diagnostics-resize");
        System.IO.Directory.CreateDirectory(folder);
        // The null-forgiving lookups assume these named controls exist; a missing one shows up as
        // a NullReferenceException when its members are first read.
        var content = (Control)window.Content!;
        var modal = window.FindControl<AudioDiagnosticsView>("AudioDiagnosticsModal")!;
        var surface = modal.FindControl<Border>("AudioDiagnosticsSurface")!;
        var scroll = modal.FindControl<ScrollViewer>("AudioDiagnosticsScroll")!;
        var tabs = modal.FindControl<Grid>("DiagnosticsTabs")!;
        var reports = new System.Collections.Generic.List<object>();
        bool allPassed = true;
        try
        {
            // Each call reads the current layout, so callers must change sizes or state before
            // awaiting it.
            async Task Capture(string name, bool save = true, int settleMilliseconds = 500)
            {
                // The delay lets layout and rendering settle after the previous change; refresh
                // captures pass a shorter 100 ms.
                await System.Threading.Tasks.Task.Delay(settleMilliseconds);
                var items = new System.Collections.Generic.List<object>();
                bool passed = true;
                // surfaceBounds is the padded content area in the surface's own coordinates, for
                // example width 800 with 20 padding on each side gives x 20 and width 760.
                double surfaceX = surface.Padding.Left;
                double surfaceY = surface.Padding.Top;
                double surfaceWidth = surface.Bounds.Width - surface.Padding.Left - surface.Padding.Right;
                var surfaceBounds = new Rect(surfaceX, surfaceY, surfaceWidth, surface.Bounds.Height - surface.Padding.Top - surface.Padding.Bottom);
                // The tab grid's direct visual parent must be a Border, which serves as the
                // navigation strip; any other parent fails the capture.
                if (tabs.GetVisualParent() is not Border navigation)
                    throw new System.IO.InvalidDataException();
                foreach (string controlName in new[] { "DiagnosticsTab0", "DiagnosticsTab1", "DiagnosticsTab2", "DiagnosticsTab3", "DiagnosticsHelpButton", "DiagnosticsRecheckButton", "DiagnosticsCopyButton", "CloseAudioDiagnosticsButton" })
                {
                    var target = modal.FindControl<Control>(controlName)!;
                    var bounds = Relative(target, surface);
                    bool contained = surfaceBounds.Contains(bounds);
                    // Tabs must also fit inside the navigation border's own size, so a tab clipped
                    // by the strip fails; the buttons pass this check automatically.
                    bool visually = controlName.StartsWith("DiagnosticsTab", System.StringComparison.Ordinal)
                        ? new Rect(navigation.Bounds.Size).Contains(Relative(target, navigation))
                        : true;
                    items.Add(new { name = controlName, x = bounds.X, y = bounds.Y, width = bounds.Width, height = bounds.Height, contained, visually, visible = target.IsEffectivelyVisible });
                    passed &= contained && visually && target.IsEffectivelyVisible;
                }
                var navigationBounds = Relative(navigation, surface);
                var scrollBounds = Relative(scroll, surface);
                var footerBounds = Relative(modal.FindControl<Grid>("DiagnosticsFooter")!, surface);
                // Navigation, scroll area and footer must stack top to bottom without overlap;
                // shared edges are allowed because the comparison is <=.
                bool separate = navigationBounds.Bottom <= scrollBounds.Top
                    && scrollBounds.Bottom <= footerBounds.Top;
                // Besides the stacking order, the scroll viewport must keep at least 75 units of
                // height.
                passed &= separate && scroll.Viewport.Height >= 75;
                if (save)
                {
                    // The pixel size rounds the content size up at 96 DPI, so a width of 716.8
                    // renders 717 pixels wide.
                    var bitmap = new RenderTargetBitmap(new PixelSize((int)System.Math.Ceiling(content.Bounds.Width), (int)System.Math.Ceiling(content.Bounds.Height)), new Vector(96, 96));
                    try
                    {
                        bitmap.Render(content);
                        bitmap.Save(System.IO.Path.Combine(folder, name + ".png"), PngBitmapEncoderOptions.Default);
                    }
                    finally
                    {
                        if (bitmap is not null)
                            bitmap.Dispose();
                    }
                }
                reports.Add(new { name, passed, width = content.Bounds.Width, height = content.Bounds.Height,
                    actualWidth = window.Bounds.Width, actualHeight = window.Bounds.Height,
                    surfaceWidth = surface.Bounds.Width, surfaceHeight = surface.Bounds.Height,
                    navigationBottom = navigationBounds.Bottom, scrollTop = scrollBounds.Top,
                    scrollBottom = scrollBounds.Bottom, footerTop = footerBounds.Top,
                    footerBottom = footerBounds.Bottom, separate, viewportHeight = scroll.Viewport.Height, controls = items });
                allPassed &= passed;
            }
            // The first phase gives the content an explicit size, so the window itself is not
            // resized yet.
            content.Width = 1396;
            content.Height = 1048;
            // The fixture state is loaded before the modal opens, so the first capture already
            // shows it.
            model.SetDigitalAudioHealthCaptureFixture(AudioInputSourceType.SystemLoopback, "domain");
            model.OpenAudioDiagnosticsCommand.Execute(null);
            modal.ShowTab(3);
            await Capture("wide-open");
            content.Width = 716.8;
            content.Height = 490;
            await Capture("resized-open-minimum");
            // The view is scrolled to half its extent, then ten refreshes check that updates keep
            // the layout; only the last one saves an image.
            scroll.Offset = new Vector(0, scroll.Extent.Height / 2);
            for (int update = 0; update < 10; update++)
            {
                model.RefreshAudioHealthCaptureFixture();
                await Capture("minimum-refresh-" + update, save: update == 9, settleMilliseconds: 100);
            }
            // Closing and reopening checks the layout of a fresh open at the minimum size, not
            // only of a resize.
            model.CloseAudioDiagnosticsCommand.Execute(null);
            model.OpenAudioDiagnosticsCommand.Execute(null);
            modal.ShowTab(3);
            await Capture("fresh-open-minimum");
            content.Width = 1396;
            content.Height = 1048;
            await Capture("resized-open-wide");
            // Exercise independent native window bounds with the explicit synthetic capture seam.
            content.Width = double.NaN;
            content.Height = double.NaN;
            window.WindowState = WindowState.Normal;
            window.Width = 1100;
            window.Height = 850;
            await Capture("native-window-wide");
            window.Width = 716.8;
            window.Height = 490;
            await Capture("native-window-minimum");
        }
        finally
        {
            // The modal is closed here so it does not stay open after a failed capture.
            model.CloseAudioDiagnosticsCommand.Execute(null);
            System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "result.json"),
                System.Text.Json.JsonSerializer.Serialize(new { passed = allPassed ? "PASS_SYNTHETIC_RESIZE_GEOMETRY" : "FAIL_SYNTHETIC_RESIZE_GEOMETRY", reports,
                    fullUiAccepted = false,
                    notAcceptanceReason = "Explicit synthetic diagnostics resize/controls geometry; not native provider, hearing, source or full UI acceptance" }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        // The exception is raised only after result.json has been written, so the report exists
        // even on failure.
        if (!allPassed)
            throw new System.IO.InvalidDataException("Diagnostics resize controls overlap or leave the modal content.");
    }

    /// <summary>
    /// Translates the target's origin into the parent's coordinates and keeps the target's own
    /// size; a null translation, as when the two controls share no visual tree, throws.
    /// </summary>
    internal static Rect Relative(Control target, Control parent)
    {
        Point point;
        var translated = target.TranslatePoint(new Point(), parent);
        if (translated is Point value)
            point = value;
        else
            throw new System.IO.InvalidDataException();
        return new Rect(point, target.Bounds.Size);
    }
}
