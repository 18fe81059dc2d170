/*
 * Runs the recordings review modal through every audio source type, with and without a source
 * track and on both review tabs. It saves a screenshot at the top and bottom of the shared scroll
 * for each combination and asserts provenance, metadata visibility and scroll reachability. The
 * model is first filled with fixed synthetic values. Each pass then rebuilds the track list,
 * switches tab through the command and waits before checking. A failed check throws at once, so
 * checks.txt is written only when every check passes.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using System.Threading.Tasks;

using Avalonia;

using Avalonia.Controls;

using Avalonia.Media.Imaging;

using Avalonia.VisualTree;

using LiveTranslate.App.ViewModels;

using LiveTranslate.Core;

using static System.Environment;

using static System.IO.Directory;

using static System.IO.Path;

using static System.IO.File;

using static System.Math;

namespace LiveTranslate.App.Views;

internal static class RecordingSourceCapture
{
    internal static async Task RunAsync(MainWindow window, MainViewModel model, string root)
    {
        // Throws unless the process was started with the --capture-ui argument.
        if (!GetCommandLineArgs().Contains("--capture-ui")) throw new InvalidOperationException("Synthetic capture only.");
        string folder = Combine(root, "recording-source"); CreateDirectory(folder);
        var content = (Control)window.Content!;
        var modal = window.FindControl<RecordingArchivesView>("RecordingsModal")!;
        var checks = new List<string>();
        // Both flags are set before any control is looked up or rendered, so the modal and its
        // review panel are shown.
        model.IsRecordingsModalOpen = true;
        model.IsRecordingReviewOpen = true;
        model.RecordingReviewTitle = "KIỂM THỬ BỐ CỤC · metadata nguồn mô phỏng";
        model.RecordingReviewMessage = "Không phải bản ghi native/cloud hoặc bằng chứng chất lượng âm thanh.";
        model.RecordingReviewDateLabel = "06/10/2026 00:00";
        model.RecordingReviewDurationLabel = "00:01:00";
        model.RecordingReviewDurationSeconds = 60;
        model.RecordingReviewLanguageLabel = "Nguồn: Tiếng Việt · 1 ngôn ngữ đầu ra";
        model.RecordingReviewHasAudio = true;
        model.RecordingReviewOutputDevice = null;
        // Each source type is paired with its own processing profile; any type other than
        // microphone or physical input device uses the digital profile.
        foreach (AudioInputSourceType type in Enum.GetValues<AudioInputSourceType>())
        {
            var profile = type == AudioInputSourceType.Microphone ? AudioSourceProcessingProfile.Microphone
                : type == AudioInputSourceType.PhysicalInputDevice ? AudioSourceProcessingProfile.LineInput : AudioSourceProcessingProfile.Digital;
            // Every track in a pass shares this one metadata instance, which the provenance check
            // later finds with Contains.
            var source = RecordingAudioSourceMetadata.FromSource(new(new(type, "synthetic", profile),
                type + " (mô phỏng) — Tên nguồn dài để kiểm tra xuống dòng và xem đủ thông tin ở cửa sổ nhỏ", new(true, true, false, false),
                "synthetic-identity"));
            foreach (bool translationOnly in new[] { false, true })
            {
                // Clearing each pass leaves a translation-only run with only the English track;
                // without it, tracks from earlier passes would accumulate.
                model.RecordingReviewTracks.Clear();
                if (!translationOnly) model.RecordingReviewTracks.Add(new("source", true, "vi", "Tiếng Việt", Array.Empty<RecordingReviewClip>(), "#0785FF", "source.wav", "120 KB", source));
                model.RecordingReviewTracks.Add(new("en", false, "en", "Tiếng Anh", Array.Empty<RecordingReviewClip>(), "#8B4CF5", "translation.wav", "120 KB", source));
                foreach (string tab in new[] { "Trình phát", "Thông tin phiên" })
                {
                    model.SelectRecordingReviewTabCommand.Execute(tab);
                    // The delay lets the UI apply the tab change and layout before the scroll
                    // viewer is looked up and captured.
                    await Task.Delay(100);
                    var scroll = modal.FindControl<ScrollViewer>("RecordingReviewTabScroll")!;
                    // Resetting to the top makes each tab's first screenshot start at offset zero,
                    // whatever the previous pass left.
                    scroll.Offset = new Vector(0, 0); await Task.Delay(60);
                    Check(model.RecordingReviewTracks.All(track => track.Sources.Contains(source)), $"{type} preserves provenance for every displayed track");
                    // On the info tab only, the visible text blocks must show the source display
                    // name, even when no source track exists.
                    if (tab == "Thông tin phiên") Check(modal.GetVisualDescendants().OfType<TextBlock>().Any(text => text.IsEffectivelyVisible && (text.Text?.Contains(source.SourceDisplayName) ?? false)), $"{type} info shows source metadata even for translation-only recording");
                    // For example, Microphone with translationOnly true on the info tab saves
                    // "Microphone-translation-only-info".
                    Save($"{type}{(translationOnly ? "-translation-only" : "-both")}{(tab == "Trình phát" ? "-player" : "-info")}");
                    scroll.Offset = new Vector(0, scroll.Extent.Height); await Task.Delay(60);
                    // One pixel of slack is allowed: offset 400 plus viewport 300 passes against
                    // an extent of 701.
                    Check(scroll.Offset.Y + scroll.Viewport.Height >= scroll.Extent.Height - 1, $"{type} source details remain reachable in shared scroll");
                    Save($"{type}{(translationOnly ? "-translation-only" : "-both")}{(tab == "Trình phát" ? "-player-bottom" : "-info-bottom")}");
                }
            }
        }
        // This is reached only after all combinations pass, because Check throws on the first
        // failure.
        WriteAllLines(Combine(folder, "checks.txt"), checks);

        void Save(string name)
        {
            // Content bounds are rounded up at 96 DPI, so a width of 800.4 gives an 801-pixel
            // bitmap.
            using var bitmap = new RenderTargetBitmap(new PixelSize((int)Ceiling(content.Bounds.Width), (int)Ceiling(content.Bounds.Height)), new Vector(96, 96));
            bitmap.Render(content); bitmap.Save(Combine(folder, $"{name}.png"));
        }

        void Check(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
            // Each passing check adds one PASS line, in the order the checks ran.
            checks.Add($"PASS {message}");
        }
    }
}
