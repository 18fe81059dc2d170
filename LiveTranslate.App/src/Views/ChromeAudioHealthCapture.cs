// Deterministic, tool-only Chrome audio-health geometry/screenshot capture.
// The production app never executes this unless the explicit capture argument
// is present. Values are synthetic and never proof of real Chrome audio.

namespace LiveTranslate.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;
using System.Linq;
using Avalonia.VisualTree;

/// <summary>
/// Drives the main view model through synthetic Chrome-tab audio-health fixtures, checks the labels
/// and metric rows each one produces, and saves PNG screenshots of the window plus a checks.txt log
/// under root/chrome-health. For every estimate mode and every variant in the chosen set, it
/// applies the fixture, waits for the UI to settle, runs the checks, opens the diagnostics modal,
/// and captures tabs 0, 1 and 3 at the top, at targeted rows and at the bottom before closing the
/// modal again. The local Check and Capture functions share the checks list, the output folder and
/// the window content control. The first failed check throws and ends the run, so checks.txt is
/// written only when every check passed.
/// </summary>
internal static class ChromeAudioHealthCapture
{
    internal static async Task RunAsync(MainWindow window, MainViewModel model, string root)
    {
        // The guard runs before any folder is created or fixture is set, so without --capture-ui
        // nothing on the model is touched.
        if (!Environment.GetCommandLineArgs().Contains("--capture-ui"))
            throw new InvalidOperationException("Synthetic capture only.");
        var folder = Path.Combine(root, "chrome-health");
        Directory.CreateDirectory(folder);
        var content = (Control)window.Content!;
        var modal = window.FindControl<AudioDiagnosticsView>("AudioDiagnosticsModal")!;
        var checks = new List<string>();
        // If both flags are given, the skew set wins over the silence set. With neither flag, the
        // nine-variant default set runs, which makes 4 modes × 9 variants = 36 fixture passes.
        bool silenceOnly = Environment.GetCommandLineArgs().Contains("--capture-chrome-silence");
        bool skewOnly = Environment.GetCommandLineArgs().Contains("--capture-chrome-skew");
        var variants = skewOnly
            ? new[] { "skew", "skew-waiting", "skew-expired" }
            : silenceOnly
                ? new[] { "silent", "silent-missing", "silent-expired-frame", "silent-closed" }
                : new[] { "healthy", "missing", "expired", "capture-failed", "buffer", "sync-expired", "sync-missing",
                    "latency-waiting", "latency-expired" };
        // A null mode is written as "quick" in screenshot names.
        foreach (var mode in new string?[] { null, "domain", "domain-high-accuracy", "script" })
        {
            foreach (var variant in variants)
            {
            model.SetDigitalAudioHealthCaptureFixture(AudioInputSourceType.ChromeTab, mode, variant);
            // The fixed delays give bindings time to update before values and layout are read. The
            // checks depend on this timing and not on any completion signal.
            await Task.Delay(100);
            Check(model.AudioEchoStateLabel == "Không áp dụng", "Chrome " + variant + " keeps AEC inapplicable");
            if (silenceOnly)
            {
                // This compares two booleans, so the silent label must appear for "silent" and
                // must not appear for the other silence variants.
                Check(model.AudioInputStateLabel == "Đang im lặng" == (variant == "silent"),
                    "Silent label requires fresh measured PCM and connected Chrome reports");
                Check(model.AudioInputMetrics.Single(row => row.Name == "Mức âm thanh").Value.Contains("-120"),
                    "Synthetic zero PCM keeps the existing measured digital level floor");
            }
            Check(model.AudioAdvancedGroups.Any(group => group.Name == "Nguồn Chrome và bridge local"), "Chrome has a separate bridge group");
            Check(model.AudioTechnicalProcessing.Any(row => row.Name == "Chrome · RTT / clock offset"), "Chrome estimates are visible outside provider metrics");
            Check(model.AudioTechnicalProcessing.Any(row => row.Name == "Chrome · Tuổi phép sync tối thiểu"), "Chrome sync age has explicit lower-bound scope");
            var estimate = model.AudioAdvancedMetrics.Single(row => row.Name == "Chrome · Mẫu đầu tiên → desktop P50/P95").Value;
            // The || binds tighter than ?:, so in a skew run every variant expects the qualified
            // estimate. Outside a skew run, only healthy, buffer and silent expect it.
            Check(variant is "healthy" or "buffer" or "silent" || skewOnly ? estimate.Contains("ước tính") : estimate == "Chưa xác định",
                "Chrome delay estimate requires a qualified live window");
            if (skewOnly)
            {
                var skew = model.AudioTechnicalProcessing.Single(row => row.Name == "Chrome · Clock skew").Value;
                Check(variant == "skew" ? skew.Contains("ppm") : skew == "Chưa xác định",
                    "Clock skew requires a fresh warmed window");
                Check(model.AudioTechnicalProcessing.Single(row => row.Name == "Chrome · Phạm vi clock skew")
                    .Value.Contains("không phải khoảng tin cậy"), "Clock skew keeps uncertainty limits visible");
                Check(model.BuildAudioDiagnosticsText().Contains("Chrome · Clock skew: " + skew),
                    "Copy preserves qualified clock skew");
            }
            Check(model.AudioTechnicalProcessing.Single(row => row.Name == "Chrome · Mẫu đầu tiên → desktop P50/P95").Value == estimate,
                "Technical presentation preserves the Chrome estimate qualification");
            if (variant is "sync-expired" or "sync-missing")
                Check(model.AudioAdvancedMetrics.Single(row => row.Name == "Chrome · RTT / clock offset").Value == "Chưa xác định",
                    "Fresh HEALTH cannot qualify an old or unknown-age clock estimate");
            if (variant is "missing" or "expired")
                Check(model.AudioAdvancedMetrics.Single(row => row.Name == "Chrome · Frame capture / sent").Value == "Chưa xác định",
                    "Absent/stale producer counters stay unknown");
            if (variant is "capture-failed" or "silent-closed")
            {
                Check(model.HasAudioHealthWarnings, "Stopped Chrome capture has a visible warning");
                Check(model.IsErrorAlertOpen, "Confirmed Chrome capture failure opens the existing alert");
            }
            // The alert is closed before the modal opens so that the visibility check below is not
            // blocked by a fixture that opened it, such as capture-failed.
            model.IsErrorAlertOpen = false;
            model.OpenAudioDiagnosticsCommand.Execute(null);
            await Task.Delay(100);
            Check(model.IsAudioDiagnosticsOpen && modal.IsEffectivelyVisible, "Chrome diagnostics is actually visible after dismissing any capture alert");
            // Tab 2 is skipped. Each listed tab is captured from the top and from the bottom.
            foreach (int tab in new[] { 0, 1, 3 })
            {
                modal.ShowTab(tab);
                await Task.Delay(70);
                var scroll = modal.FindControl<ScrollViewer>("AudioDiagnosticsScroll")!;
                // Resets the scroll position so the top screenshot does not keep the offset left
                // by the previous tab or fixture.
                scroll.Offset = new Vector(0, 0);
                await Task.Delay(50);
                Check(!modal.GetVisualDescendants().OfType<TextBlock>()
                    .Any(text => text.IsEffectivelyVisible && text.Text == "Microphone"), "Chrome tab " + tab + " uses source heading");
                // For example, a null mode with the healthy variant on tab 0 gives
                // quick-healthy-tab-0.
                string name = (mode ?? "quick") + "-" + variant + "-tab-" + tab;
                Capture(name);
                if (tab == 3)
                {
                    var estimateLabel = modal.GetVisualDescendants().OfType<TextBlock>()
                        .Single(text => text.IsEffectivelyVisible && text.Text == "Chrome · Mẫu đầu tiên → desktop P50/P95");
                    // The label position is read relative to the scroll viewer and added to the
                    // current offset, leaving a 12 px margin above the row and never going below
                    // 0. For example, an offset of 200 and a label at Y 340 give a new offset of
                    // 528.
                    var estimatePosition = estimateLabel.TranslatePoint(new Point(0, 0), scroll)!.Value;
                    scroll.Offset = new Vector(0, Math.Max(0, scroll.Offset.Y + estimatePosition.Y - 12));
                    await Task.Delay(50);
                    // The position is measured again after the scroll so the check tests the
                    // settled layout and not the requested offset.
                    estimatePosition = estimateLabel.TranslatePoint(new Point(0, 0), scroll)!.Value;
                    // One pixel of tolerance at each edge absorbs layout rounding.
                    Check(estimatePosition.Y >= -1 && estimatePosition.Y + estimateLabel.Bounds.Height <= scroll.Viewport.Height + 1,
                        "Chrome delay estimate row is visible within the diagnostics viewport");
                    Capture(name + "-delay");
                    if (skewOnly)
                    {
                        var skewLabel = modal.GetVisualDescendants().OfType<TextBlock>()
                            .Single(text => text.IsEffectivelyVisible && text.Text == "Chrome · Clock skew");
                        var skewPosition = skewLabel.TranslatePoint(new Point(0, 0), scroll)!.Value;
                        scroll.Offset = new Vector(0, Math.Max(0, scroll.Offset.Y + skewPosition.Y - 12));
                        await Task.Delay(50);
                        skewPosition = skewLabel.TranslatePoint(new Point(0, 0), scroll)!.Value;
                        Check(skewPosition.Y >= -1 && skewPosition.Y + skewLabel.Bounds.Height <= scroll.Viewport.Height + 1,
                            "Clock skew row is reachable inside the viewport");
                        Capture(name + "-skew");
                    }
                }
                // Asks for an offset equal to the full extent. The check then accepts any final
                // position whose viewport reaches within one pixel of the end.
                scroll.Offset = new Vector(0, scroll.Extent.Height);
                await Task.Delay(50);
                Check(scroll.Offset.Y + scroll.Viewport.Height >= scroll.Extent.Height - 1,
                    "Chrome tab " + tab + " last metric remains reachable");
                Capture(name + "-bottom");
            }
            model.CloseAudioDiagnosticsCommand.Execute(null);
            }
        }
        // This line runs only after every mode, variant and tab has passed. Each line in the file
        // is a PASS message in check order.
        File.WriteAllLines(Path.Combine(folder, "checks.txt"), checks);

        void Check(bool condition, string message)
        {
            // A failure throws before anything is recorded, and the PASS lines gathered so far are
            // never written.
            if (!condition) throw new InvalidOperationException(message);
            checks.Add("PASS " + message);
        }
        void Capture(string name)
        {
            // The bitmap size is the content bounds rounded up at 96 DPI, so one pixel matches one
            // device-independent unit.
            var target = new RenderTargetBitmap(
                new Avalonia.PixelSize((int)Math.Ceiling(content.Bounds.Width), (int)Math.Ceiling(content.Bounds.Height)),
                new Vector(96, 96));
            // The using block disposes the bitmap once the PNG has been saved.
            using (target) { target.Render(content); target.Save(Path.Combine(folder, name + ".png"), PngBitmapEncoderOptions.Default); }
        }
    }
}
