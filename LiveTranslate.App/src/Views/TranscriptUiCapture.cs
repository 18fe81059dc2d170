/*
 * Drives the main view model through four transcript fixture states and saves a PNG of the
 * window's content for each into artifacts/transcript-ui under the current directory, then writes
 * a README next to them. Each step loads a fixture or opens or closes the transcript, waits a
 * fixed delay, then captures, so the order of calls sets what each image shows.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Controls;
using LiveTranslate.App.ViewModels;
namespace LiveTranslate.App.Views;
internal static class TranscriptUiCapture
{
    public static async Task RunAsync(MainWindow window, MainViewModel model)
    {
        var folder = Path.Combine(Directory.GetCurrentDirectory(), "artifacts", "transcript-ui");
        Directory.CreateDirectory(folder);
        model.CurrentPage = "Dịch trực tiếp";
        model.LoadTranscriptCaptureFixture(2, false);
        // The waits give the window time to update before the next step or capture.
        await Task.Delay(180);
        // Closing the transcript after loading leaves only the page preview for the first image.
        model.CloseTranscriptCommand.Execute(null);
        await Task.Delay(80);
        Save(window, Path.Combine(folder, "01-live-preview-simulator.png"));
        model.OpenTranscriptCommand.Execute(null);
        await Task.Delay(120);
        Save(window, Path.Combine(folder, "02-modal-source-translations-simulator.png"));
        model.CloseTranscriptCommand.Execute(null);
        model.LoadTranscriptCaptureFixture(8, false);
        await Task.Delay(300);
        if (model.TranscriptStreams.Count != 8 || !model.TranscriptUsesDropdown)
        {
            throw new InvalidOperationException($"Transcript fixture expected 8 dropdown streams, got {model.TranscriptStreams.Count}.");
        }
        Save(window, Path.Combine(folder, "03-modal-many-languages-simulator.png"));
        model.CloseTranscriptCommand.Execute(null);
        model.LoadTranscriptCaptureFixture(0, true);
        await Task.Delay(120);
        Save(window, Path.Combine(folder, "04-modal-unavailable-simulator.png"));
        model.CloseTranscriptCommand.Execute(null);
        File.WriteAllText(Path.Combine(folder, "README.txt"), "SIMULATOR ONLY: các ảnh dùng dữ liệu bố cục cục bộ; không microphone, loa hoặc cloud.\n01 trang Live có preview/nút modal; 02 modal nguồn+bản dịch; 03 modal 8 luồng dùng dropdown; 04 trạng thái provider chưa có transcript.");
    }

    private static void Save(MainWindow window, string path)
    {
        // The window's Content must be a non-null Control, or this cast throws.
        var root = (Control)((ContentControl)window).Content!;
        // Bounds are cut to whole pixels at 96 DPI, so a root 800.6 wide gives an 800-pixel
        // bitmap.
        using var bitmap = new RenderTargetBitmap(new PixelSize((int)root.Bounds.Width, (int)root.Bounds.Height), new Vector(96, 96));
        bitmap.Render(root);
        bitmap.Save(path, PngBitmapEncoderOptions.Default);
    }
}
