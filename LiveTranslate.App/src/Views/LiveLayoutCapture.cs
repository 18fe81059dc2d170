/*
 * Drives the live page through a scripted layout self-test that uses locally generated PCM levels,
 * and saves screenshots and pass reports to a folder. RunAsync snapshots the view model's routes
 * and labels and fills the model with four fixture routes. After each change it waits a fixed
 * delay for layout, then inspects the visual tree and throws InvalidOperationException when an
 * expectation fails. MeasureFixture supplies the level arrays, and OutputContent reports which
 * route view models are currently rendered. The finally block restores the saved routes and labels
 * whether or not a check failed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Layout;
using LiveTranslate.App.ViewModels;
using LiveTranslate.App.Controls;
using LiveTranslate.Core;
using CoreAudioFrame = LiveTranslate.Core.AudioFrame;
using Path = System.IO.Path;
namespace LiveTranslate.App.Views;
internal static class LiveLayoutCapture
{
    public static async System.Threading.Tasks.Task RunAsync(MainWindow window, MainViewModel model, string folder)
    {
        // The routes are copied to an array before Routes.Clear so that the finally block can
        // re-add the same instances.
        var oldRoutes = model.Routes.ToArray();
        var oldPage = model.CurrentPage;
        var oldStatus = model.StatusMessage;
        var oldState = model.SessionStateLabel;
        var oldTranscript = model.SourceTranscript;
        var oldEnvelope = model.InputEnvelope;
        var oldOutputSearch = model.OutputSearch;
        try
        {
            model.CurrentPage = "Dịch trực tiếp"; model.SessionStateLabel = "Kiểm thử UI";
            model.StatusMessage = "KIỂM THỬ BỐ CỤC — PCM tạo cục bộ; không thu microphone, không phát loa, không gọi AI.";
            model.SourceTranscript = "Tín hiệu PCM kiểm thử bố cục — không phải phiên dịch thật.";
            // The input uses phase 0 and routes use phases 1 to 4, so each meter shows a
            // differently shifted envelope.
            model.InputEnvelope = MeasureFixture(0);
            model.Routes.Clear();
            var specs = new (string Code, string Name)[] { ("EN", "Tiếng Anh"), ("JA", "Tiếng Nhật"), ("KO", "Tiếng Hàn"), ("ZH", "Tiếng Trung") };
            for (int i = 0; i < specs.Length; i++) model.Routes.Add(new OutputRouteViewModel($"Đầu ra {i + 1}", specs[i].Code, specs[i].Name, "Chưa chọn thiết bị", "Unconfigured", 100) { Envelope = MeasureFixture(i + 1), Transcript = "PCM kiểm thử. Chưa có nội dung dịch từ AI." });
            // The delays give Avalonia time to apply bindings and layout, because the checks below
            // read Bounds, Extent and Offset values that only update after a layout pass.
            await Task.Delay(250);
            var content = (Control)window.Content!;
            var live = window.GetVisualDescendants().OfType<LiveView>().Single();
            var scroll = live.GetVisualDescendants().OfType<ScrollViewer>().First();
            // Overflow fails only when the content is at least 1396 by 1048, and only when the
            // scroll extent exceeds the viewport by more than 1 px. Smaller windows are allowed to
            // scroll.
            if (content.Bounds.Width >= 1396 && content.Bounds.Height >= 1048 && scroll.Extent.Height > scroll.Viewport.Height + 1) throw new InvalidOperationException($"Four-route reference layout overflows: extent={scroll.Extent.Height}, viewport={scroll.Viewport.Height}");
            // Bitmap size truncates the content bounds to whole pixels at 96 DPI.
            using var bitmap = new RenderTargetBitmap(new PixelSize((int)content.Bounds.Width, (int)content.Bounds.Height), new Vector(96, 96));
            bitmap.Render(content); bitmap.Save(Path.Combine(folder, "10_live_pcm_layout.png"));
            // Thirty lines are intended to exceed every transcript viewport, so each view has room
            // to scroll.
            var longTranscript = string.Join("\n", Enumerable.Range(1,30).Select(i=>$"Dòng PCM kiểm thử {i} — không phải nội dung dịch thật."));
            model.SourceTranscript = longTranscript;
            foreach (var route in model.Routes) route.Transcript = longTranscript;
            await Task.Delay(300);
            var transcriptViews = window.GetVisualDescendants().OfType<LiveTranslate.App.Controls.TranscriptView>().Where(view => view.IsEffectivelyVisible).ToArray();
            // Five visible views are expected: the source transcript plus one per route. Each must
            // have moved below the top (Offset.Y > 0), which shows it followed the appended text.
            if (transcriptViews.Length != 5 || transcriptViews.Any(view => view.Offset.Y <= 0)) throw new InvalidOperationException("Transcript layout did not follow newly appended text: " + string.Join("; ", transcriptViews.Select(view => $"offset={view.Offset.Y}, extent={view.Extent.Height}, viewport={view.Viewport.Height}, chars={view.Text.Length}")));
            // The first view in visual-tree order is taken as the source transcript.
            var source = transcriptViews[0];
            source.Offset = new Vector(0, 0);
            model.SourceTranscript += "\nDòng bổ sung";
            foreach (var route in model.Routes) route.Transcript += "\nDòng bổ sung";
            await Task.Delay(250);
            // After the source view is reset to the top and more text is appended, it must stay
            // within 1 px of the top rather than jump to the end.
            if (source.Offset.Y > 1) throw new InvalidOperationException("Transcript layout interrupted manual review position.");
            File.WriteAllText(Path.Combine(folder, "transcript-layout-checks.txt"), "PASS: five transcript views follow newly appended text; a view scrolled to the top stays there during updates. Programmatic layout checks only; no mouse injection or cloud.");
            model.SourceTranscript = "Kiểm thử bố cục: chỉ hiển thị các ngôn ngữ được bật dịch.";
            foreach (var route in model.Routes) route.Transcript = "Nội dung mô phỏng; không gọi AI.";
            // Only route 0 stays enabled and is put into a recovery-failed state. The search text
            // names the JA route, which is now disabled, so a search-driven filter would show the
            // wrong route.
            foreach (var route in model.Routes.Skip(1)) route.Enabled = false;
            model.Routes[0].Status = "RecoveryFailed";
            model.OutputSearch = "Tiếng Nhật";
            scroll.Offset = new Vector(0, 0);
            await Task.Delay(250);
            // The list pattern requires exactly one rendered route, and that route must be route
            // 0. All four routes must remain in the collection, and a visible button with content
            // "Thử lại" must exist.
            if (model.Routes.Count != 4 || OutputContent(live) is not [{ } visibleRoute] || visibleRoute != model.Routes[0] || !live.GetVisualDescendants().OfType<Button>().Any(button => button.IsEffectivelyVisible && Equals(button.Content, "Thử lại"))) throw new InvalidOperationException("Live layout must hide disabled languages, preserve configuration and show recovery controls independently of management search.");
            using (var disabled = new RenderTargetBitmap(new PixelSize((int)content.Bounds.Width, (int)content.Bounds.Height), new Vector(96, 96))) { disabled.Render(content); disabled.Save(Path.Combine(folder, "11_live_enabled_languages.png")); }
            // Re-enabling route 1 must bring the rendered count to two; disabling route 0 must
            // then leave only route 1.
            model.Routes[1].Enabled = true; await Task.Delay(250);
            if (OutputContent(live).Length != 2) throw new InvalidOperationException("Live layout did not restore a re-enabled language.");
            model.Routes[0].Enabled = false; await Task.Delay(250);
            if (OutputContent(live) is not [{ } rendered] || rendered != model.Routes[1]) throw new InvalidOperationException("Live layout did not remove a newly disabled language.");
            File.WriteAllText(Path.Combine(folder, "enabled-languages-layout-checks.txt"), "PASS: one enabled/recovery route rendered; three disabled routes absent without empty rows; all four configurations retained; management search independent; re-enable and disable update the rendered list.");
        }
        finally
        {
            // The original route instances are restored in their original order after the fixture
            // routes are cleared.
            model.Routes.Clear(); foreach (var route in oldRoutes) model.Routes.Add(route);
            model.CurrentPage = oldPage; model.StatusMessage = oldStatus; model.SessionStateLabel = oldState;
            model.SourceTranscript = oldTranscript; model.InputEnvelope = oldEnvelope; model.OutputSearch = oldOutputSearch;
        }
    }

    /// <summary>
    /// Builds an 80-point level envelope by encoding a synthetic frame for each point and taking
    /// the frame's peak. Phase shifts the envelope pattern.
    /// </summary>
    private static double[] MeasureFixture(int phase)
    {
        var samples = new double[80];
        for (int i = 0; i < samples.Length; i++)
        {
            var bytes = new byte[320];
            // The amplitude ranges from 0.001 to 0.601. For example, with i = 0 and phase = 0,
            // sin(0) = 0 gives 0.001, while points where |sin| approaches 1 approach 0.601.
            double amplitude = .001 + .6 * Math.Pow(Math.Abs(Math.Sin(i * .43 + phase)), 5);
            // This writes 160 signed 16-bit little-endian samples, which fill the 320-byte buffer.
            // Each sample is a sine with 0.17 rad per step, scaled by the amplitude to the short
            // range.
            for (int sample = 0; sample < 160; sample++) System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(sample * 2), (short)(Math.Sin(sample * .17) * amplitude * short.MaxValue));
            // The format is 16 kHz mono, so 160 samples make one 10 ms frame.
            var frame = new CoreAudioFrame(Guid.NewGuid(), new AudioGeneration(0, 0), 0, 0, 0, new PcmFormat(16000, 1, PcmEncoding.Signed16LittleEndian), bytes, null);
            samples[i] = frame.MeasurePeak();
        }
        return samples;
    }

    /// <summary>
    /// Collects the distinct route view models bound to visible borders with the "surface" class.
    /// Distinct keeps a route that backs several borders from being counted twice.
    /// </summary>
    private static OutputRouteViewModel[] OutputContent(LiveView live) =>
        live.GetVisualDescendants().OfType<Border>()
            .Where(border => border.IsEffectivelyVisible && border.Classes.Contains("surface") && border.DataContext is OutputRouteViewModel)
            .Select(border => (OutputRouteViewModel)border.DataContext!).Distinct().ToArray();
}
