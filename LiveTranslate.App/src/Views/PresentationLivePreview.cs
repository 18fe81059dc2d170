/*
 * Drives a two-minute scripted subtitle preview in a presentation window and records what it
 * shows. RunAsync checks for both capture flags and builds the window from the main view model. It
 * then feeds up to 60 sample cues on a two-second schedule through a local PublishState helper,
 * which rebuilds the whole transcript snapshot each time. Progress goes to live-progress.json
 * after every cue. At the end it takes a screenshot, reads the visible English subtitle from the
 * visual tree, writes checks to live-result.json, and returns only once the window is closed.
 */
using System.Diagnostics;
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;

namespace LiveTranslate.App.Views;

internal static class PresentationLivePreview
{
    /// <summary>
    /// folder receives the progress, result and screenshot files and is never created here, so it
    /// must already exist or the writes throw.
    /// </summary>
    internal static async Task RunAsync(MainViewModel model, string folder)
    {
        var arguments = Environment.GetCommandLineArgs();
        // Both flags must be present; either one alone throws, so an ordinary launch never reaches
        // the preview.
        if (!arguments.Contains("--capture-ui") || !arguments.Contains("--preview-presentation-full-subtitles"))
        {
            throw new InvalidOperationException("The live preview requires explicit capture UI flags.");
        }

        var lifetime = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        // Single throws if no model or more than one has the id quick; First below likewise throws
        // if no EN route exists.
        model.SelectedTranslationModel = model.TranslationModels.Single(item => item.Id == "quick");
        var route = model.Routes.First(item => item.LanguageCode == "EN");
        var configuration = new PresentationConfiguration(
            "XEM THỬ UI · PHỤ ĐỀ MẪU · 2 PHÚT", 0, 1, ["EN"], true, 3,
            1,
            true,
            null,
            null,
            [route.Id],
            false,
            null,
            true,
            false,
            true);
        // Both callbacks are no-ops, so anything the window reports through them is ignored during
        // the preview.
        var window = new PresentationWindow(
            configuration, _ => { }, _ => { }, model.PresentationPreferences);
        if (lifetime.MainWindow!.Screens.Primary is { } screen)
        {
            window.PlaceOnScreen(screen);
        }

        // RunContinuationsAsynchronously keeps code awaiting closed from running inline inside the
        // Closed event handler.
        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        window.Closed += (_, _) => closed.TrySetResult();
        var session = Guid.NewGuid();
        var stream = Guid.NewGuid();
        var startedAt = DateTimeOffset.UtcNow;
        var segments = new List<TranscriptSegmentSnapshot>();
        var cues = new[]
        {
            ("Xin chào mọi người, đây là phần xem thử giao diện trình chiếu.", "Welcome everyone. This is a preview of the subtitle presentation interface."),
            ("Mỗi câu phụ đề mới sẽ được nối vào phía sau nội dung trước đó.", "Each new subtitle is appended after the earlier text without removing it."),
            ("Bạn có thể cuộn lên để đọc lại những câu đã xuất hiện.", "You can scroll upward to read the subtitles that appeared earlier."),
            ("Khi có nội dung mới, màn hình sẽ theo xuống phần cuối.", "When a new subtitle arrives, the presentation follows the latest text at the bottom."),
            ("Phần lịch sử bên cạnh vẫn hiển thị theo cách cũ.", "The history panel beside the subtitles continues to display previous sentences as before."),
            ("Hãy thử thay đổi cỡ chữ để kiểm tra việc xuống dòng.", "Try changing the font size to inspect how the complete subtitles wrap across lines."),
            ("Bạn cũng có thể thay đổi kích thước cửa sổ trình chiếu.", "You can also resize the presentation window while the subtitle preview is running."),
            ("Các ô bố cục cho phép chuyển vị trí phụ đề và lịch sử.", "The layout tiles let you change the positions of the subtitles and the history panel."),
            ("Đây là văn bản mẫu, không phải một phiên dịch âm thanh thật.", "These are sample captions for UI inspection, rather than a live audio translation session."),
            ("Các câu cũ vẫn được giữ lại trong vùng phụ đề đầy đủ.", "The earlier sentences remain available in the complete subtitle area for you to review.")
        };

        // Each call sends a complete snapshot: a fresh source timeline holding only the current
        // Vietnamese line, plus the EN timeline under the fixed stream id with a copy of segments,
        // so later Adds don't alter what was already published.
        void PublishState(SessionState state, string source) => window.Refresh(
            new SessionTranscriptSnapshot(
                session, 1, startedAt, state,
                new TranscriptTimelineSnapshot(Guid.NewGuid(), "vi", "source", [], [
                    new TranscriptSegmentSnapshot(
                        "source", segments.Count, source, TranscriptSegmentState.Final,
                        TimeSpan.Zero, false, 1, 0)
                ], false),
                [new TranscriptTimelineSnapshot(
                    stream, "EN", "EN", [route.Id], [.. segments], false)], false), model);

        void SaveScreenshot(string name)
        {
            using var bitmap = new RenderTargetBitmap(
                new PixelSize((int)window.Bounds.Width, (int)window.Bounds.Height));
            bitmap.Render(window);
            bitmap.Save(Path.Combine(folder, name), PngBitmapEncoderOptions.Default);
        }

        // The main window is hidden only after the preview is shown and activated; the short delay
        // lets the preview appear before the clock starts.
        window.Show();
        window.Activate();
        lifetime.MainWindow!.Hide();
        await Task.Delay(300);
        var clock = Stopwatch.StartNew();
        // The loop stops after 60 cues or as soon as the window is no longer visible.
        for (var cue = 0; cue < 60 && window.IsVisible; cue++)
        {
            // The ten pairs cycle, so each appears six times over 60 cues.
            var pair = cues[cue % cues.Length];
            segments.Add(new TranscriptSegmentSnapshot(
                Guid.NewGuid().ToString("N"), 1L, pair.Item2,
                TranscriptSegmentState.Final, clock.Elapsed, false, 1, 0));
            var subtitle = $"[UI MẪU · {clock.Elapsed:mm\\:ss}/02:00] {pair.Item1}";
            window.Title = $"Xem thử UI phụ đề mẫu — {clock.Elapsed:mm\\:ss}/02:00";
            PublishState(SessionState.Running, subtitle);
            File.WriteAllText(Path.Combine(folder, "live-progress.json"), JsonSerializer.Serialize(new
            {
                state = "RUNNING", seconds = clock.Elapsed.TotalSeconds,
                segments = segments.Count, processId = Environment.ProcessId,
                startedAt
            }));
            // Deadlines are fixed points on the clock rather than gaps after each step: cue 0 ends
            // at 2 s and cue 59 at 120 s, so slow publishing or file writes don't accumulate. If a
            // deadline has already passed, the next cue goes out at once.
            var remaining = TimeSpan.FromSeconds((cue + 1) * 2) - clock.Elapsed;
            if (remaining > TimeSpan.Zero)
            {
                // Closing the window completes closed.Task and ends the wait early.
                await Task.WhenAny(Task.Delay(remaining), closed.Task);
            }
        }

        clock.Stop();
        // Only when the window is still open is the Stopped snapshot published; the 250 ms pause
        // lets it render before the screenshot.
        if (window.IsVisible)
        {
            window.Title = "Đã hoàn tất 120 giây xem thử UI phụ đề mẫu — có thể cuộn xem lại";
            PublishState(SessionState.Stopped, "[UI MẪU · HOÀN TẤT 120 GIÂY] Bạn có thể cuộn xem lại phụ đề và đóng cửa sổ khi kiểm tra xong.");
            await Task.Delay(250);
            SaveScreenshot("live-preview-complete.png");
        }
        // Finds the current EN subtitle by its automation id. If it has no plain Text, its Run
        // texts are joined; if no block is found, the result is an empty string.
        var visibleText = window.GetVisualDescendants()
            .OfType<TextBlock>().FirstOrDefault(text => AutomationProperties.GetAutomationId(text)
                == "PresentationCurrentEN");
        var visibleSubtitle = visibleText?.Text
            ?? string.Concat(visibleText?.Inlines?.OfType<Run>().Select(run => run.Text) ?? []);
        File.WriteAllText(Path.Combine(folder, "live-result.json"), JsonSerializer.Serialize(new
        {
            state = segments.Count == 60 && clock.Elapsed.TotalSeconds >= 119.5 ? "COMPLETED" : "CLOSED_EARLY",
            proof = "Visible native UI with sample captions; no audio/provider translation.",
            seconds = clock.Elapsed.TotalSeconds, segments = segments.Count,
            allCuesAppended = visibleSubtitle == string.Join(" ", segments.Select(segment => segment.Text)),
            noRollingCueLabel = !visibleSubtitle.Contains("[01]"),
            window.Configuration.ShowFullSubtitles, window.Configuration.ShowHistory,
            windowVisible = window.IsVisible, processId = Environment.ProcessId
        }, new JsonSerializerOptions { WriteIndented = true }));
        // The result is written before this wait, so the method stays pending until the user
        // closes the window.
        await closed.Task;
    }
}
