/*
 * Drives the main window through each modal in turn, seeding the view model with fixture data, and
 * verifies the shared scroll layout of each one. Every stage sets model flags or collections, then
 * awaits the local Check function, which waits for layout, asserts that exactly one visible
 * "modalScroll" viewport sits flush with its "modalSurface" border and that no inner scroller
 * overflows, and saves a PNG of the window. Stages depend on order: each modal is closed or its
 * flags are reset before the next is opened, because a second visible modal viewport would fail
 * the single-viewport assertion. PASS lines build up in a shared list that is written to
 * checks.txt only after every stage succeeds.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;
using System.Linq;

namespace LiveTranslate.App.Views;

/// <summary>Real-window capture of every revised modal's shared scroll geometry.</summary>
internal static class ModalScrollCapture
{
    /// <summary>
    /// Throws InvalidOperationException at the first failed assertion, so the screenshots of
    /// earlier stages stay on disk but checks.txt is not written.
    /// </summary>
    public static async Task RunAsync(MainWindow window, MainViewModel model, string folder)
    {
        folder = Path.Combine(folder, "modal-scroll");
        Directory.CreateDirectory(folder);
        var checks = new List<string>();
        model.SetCommercialUiCaptureState("usage-history");
        // Snapshot of the first page's rows, taken before the collection is cleared, so the second
        // page can be built from its last two entries.
        LiveTranslate.App.ViewModels.UsageHistoryItemViewModel[] pages = model.UsageHistory.ToArray();
        await Check("01-usage-history");
        // The first page is expected to hold 10 rows with only the next button enabled.
        AssertUsageHistoryPage(1, 10, canGoBack: false, canGoNext: true);
        // Exercise rendering of a second page
        // without issuing another read from the shared local service.
        model.UsageHistory.Clear();
        model.UsageHistory.Add(pages[^2]);
        model.UsageHistory.Add(pages[^1]);
        // A null next cursor together with page 2 is what the assertion below expects to disable
        // the next button.
        model.UsageHistoryPageNumber = 2;
        model.UsageHistoryNextCursor = null;
        model.UsageHistoryMessage = "Phiên 11–12";
        await Check("01b-usage-history-page2");
        AssertUsageHistoryPage(2, 2, canGoBack: true, canGoNext: false);
        // Deselecting usage history captures the other view of the same usage modal.
        model.IsUsageHistorySelected = false;
        await Check("02-usage-information");
        model.IsUsageDetailsOpen = false;
        model.IsSettingsModalOpen = true;
        // Checked when settings first opens, before any fixture changes the noise gate selection.
        if (model.SelectedNoiseGateMode.Id != NoiseGateMode.Disabled)
        {
            throw new InvalidOperationException(
                "Microphone filtering must default to disabled.");
        }
        await Check("03-settings");
        model.SelectedNoiseGateMode = model.NoiseGateModes.Single(static option =>
            option.Id == NoiseGateMode.Custom);
        model.CustomNoiseGateThresholdDb = -47.0d;
        await Check("03b-settings-custom");
        // Restores the disabled mode so the custom selection does not carry past this stage.
        model.SelectedNoiseGateMode = model.NoiseGateModes.Single(static option =>
            option.Id == NoiseGateMode.Disabled);
        model.IsSettingsModalOpen = false;
        model.ErrorAlertMessages.Clear();
        // Fourteen messages give the error alert enough content to overflow its viewport.
        for (int i = 0; i < 14; i++)
        {
            model.ErrorAlertMessages.Add(
                $"Thông báo kiểm thử bố cục {i + 1}. Không phải lỗi thiết bị hoặc dịch vụ thật.");
        }
        model.IsErrorAlertOpen = true;
        await Check("04-errors");
        model.IsErrorAlertOpen = false;
        model.StartErrorMessages.Clear();
        // Copies the same fourteen messages, so both alert modals are measured with identical
        // content.
        foreach (var message in model.ErrorAlertMessages)
        {
            model.StartErrorMessages.Add(message);
        }
        model.IsStartErrorAlertOpen = true;
        await Check("05-start-errors");
        model.IsStartErrorAlertOpen = false;
        model.PreflightIssues.Clear();
        for (int i = 0; i < 14; i++)
        {
            model.PreflightIssues.Add(new PreflightIssueViewModel(
                "Fixture",
                $"Điều kiện kiểm thử bố cục {i + 1}. Không mở microphone hoặc dịch cloud."));
        }
        model.IsPreflightOpen = true;
        await Check("06-preflight");
        model.IsPreflightOpen = false;

        // The fixture loader does not follow updates, so auto-follow is exercised by the view's
        // scroll handling.
        model.LoadTranscriptCaptureFixture(2);
        // TranscriptFixture builds a new item on each call, so the source list and every stream
        // receive separate instances.
        for (int i = 0; i < 25; i++)
        {
            model.TranscriptSourceSegments.Add(TranscriptFixture(i));
            foreach (var stream in model.TranscriptStreams)
            {
                stream.Segments.Add(TranscriptFixture(i));
            }
        }
        await Check("07-transcript-tail");
        var transcript = window.GetVisualDescendants()
            .OfType<TranscriptModalView>().Single();
        var body = transcript.FindControl<ScrollViewer>("TranscriptBodyScroll")!;
        // The offset must be positive and within 2px of its maximum, extent minus viewport; with
        // extent 3000 and viewport 600 the maximum is 2400, so 2398 passes and 2397 fails.
        if (body.Offset.Y <= 0 || body.Offset.Y < body.Extent.Height - body.Viewport.Height - 2)
        {
            throw new InvalidOperationException(
                "Transcript did not follow the shared viewport to its tail.");
        }
        // With auto-scroll off, the view is reset to the top and one more segment is added, and
        // the offset must stay within 1px of zero.
        model.TranscriptAutoScroll = false;
        body.Offset = new Vector(0, 0);
        model.TranscriptSourceSegments.Add(TranscriptFixture(26));
        await Check("08-transcript-review");
        if (body.Offset.Y > 1)
        {
            throw new InvalidOperationException("Transcript moved while auto-scroll was disabled.");
        }
        model.TranscriptAutoScroll = true;
        // A Click routed event is raised directly on the button; the 100ms delay lets the scroll
        // settle before the offset is checked against the tail again.
        transcript.FindControl<Button>("LatestTranscriptButton")!
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await Task.Delay(100);
        if (body.Offset.Y < body.Extent.Height - body.Viewport.Height - 2)
        {
            throw new InvalidOperationException(
                "Latest transcript action did not restore tail following.");
        }
        checks.Add("PASS transcript: shared tail following, stable review with auto-scroll off, latest action.");
        model.IsTranscriptModalOpen = false;

        model.IsRecordingsModalOpen = true;
        model.IsCloudRecordingsOpen = false;
        model.RecordingArchives.Clear();
        // Twelve local archives give the recordings list enough rows to overflow.
        for (int i = 0; i < 12; i++)
        {
            model.RecordingArchives.Add(new RecordingArchiveItem(
                $"fixture-{i}", DateTimeOffset.UtcNow, TimeSpan.FromMinutes(12),
                1_048_576, 1, 2, "Kiểm thử bố cục", false));
        }
        model.HasRecordingArchives = true;
        await Check("09-local-recordings");
        // The first archive shows an active upload at 42% and the second shows as queued, so the
        // capture covers both progress states.
        var recordingUpload = model.RecordingArchives[0].UploadProgress;
        recordingUpload.IsActive = true;
        recordingUpload.Percent = 42;
        recordingUpload.FileName = "part-01-source.wav";
        model.RecordingArchives[1].UploadProgress.IsQueued = true;
        await Check("09a-recording-upload-progress");
        // The close command runs while uploading is flagged, and the next capture records the
        // state that produces.
        model.IsRecordingsUploading = true;
        model.CloseRecordingsCommand.Execute(null);
        await Check("09b-recording-upload-close-warning");
        // The keep-open command runs before the upload flags are cleared, leaving the recordings
        // modal open for the cloud stage.
        model.KeepRecordingUploadsOpenCommand.Execute(null);
        model.IsRecordingsUploading = false;
        recordingUpload.IsActive = false;
        model.RecordingArchives[1].UploadProgress.IsQueued = false;
        model.CloudRecordingArchives.Clear();
        for (int i = 0; i < 12; i++)
        {
            model.CloudRecordingArchives.Add(new CloudRecordingArchiveItem(
                Guid.NewGuid(), DateTimeOffset.UtcNow));
        }
        model.HasCloudRecordingArchives = true;
        model.IsCloudRecordingsOpen = true;
        await Check("10-cloud-recordings");
        model.IsRecordingReviewOpen = true;
        model.RecordingReviewTitle = "KIỂM THỬ BỐ CỤC — không phải bản ghi thật";
        // 24 transcript rows and 12 tracks give every review tab enough content to overflow.
        for (int i = 0; i < 24; i++)
        {
            model.RecordingReviewTranscriptRows.Add(new RecordingReviewTranscriptRow(
                i, $"00:{i:00}", "vi", "Tiếng Việt",
                "Văn bản kiểm thử dài để xác minh cuộn bên ngoài tab xem lại bản ghi.", true, "#0785FF"));
        }
        for (int i = 0; i < 12; i++)
        {
            model.RecordingReviewTracks.Add(new RecordingReviewTrack(
                $"fixture-{i}", i == 0, "vi", $"Kênh kiểm thử {i + 1}",
                [], "#0785FF", $"fixture-{i}.wav", "1 MB", null));
        }
        // Each capture is named from RecordingReviewTab as the view model reports it after the
        // command runs, not from the label that was passed in.
        foreach (string tab in new[] { "Trình phát", "Văn bản & Bản dịch", "Thông tin phiên" })
        {
            model.SelectRecordingReviewTabCommand.Execute(tab);
            await Check("11-review-" + model.RecordingReviewTab);
        }
        File.WriteAllLines(Path.Combine(folder, "checks.txt"), checks);

        // Waits 160ms for layout and rendering to settle before reading bounds, offsets and
        // extents.
        async Task Check(string name)
        {
            await Task.Delay(160);
            var scrollers = window.GetVisualDescendants().OfType<ScrollViewer>()
                .Where(g => g.IsEffectivelyVisible && g.Classes.Contains("modalScroll"))
                .ToArray();
            // Zero viewports means the modal did not open; more than one means another modal is
            // still visible.
            if (scrollers.Length != 1)
            {
                throw new InvalidOperationException($"{name}: expected one modal viewport, got {scrollers.Length}.");
            }
            var scroll = scrollers[0];
            var surface = scroll.GetVisualAncestors().OfType<Border>()
                .First(border => border.Classes.Contains("modalSurface"));
            // Maps the viewport's right edge into the surface's coordinates. For example, with a
            // surface 600px wide and the edge at x = 599 the inset is 1 and passes; an edge at 590
            // gives an inset of 10 and fails.
            double viewportEdge = scroll.TranslatePoint(
                new Point(scroll.Bounds.Width, 0), surface)!.Value.X;
            double inset = surface.Bounds.Width - viewportEdge;
            if (inset < -0.5 || inset > 2)
            {
                throw new InvalidOperationException($"{name}: scrollbar viewport inset is {inset:0.0}px.");
            }
            // Any visible inner ScrollViewer whose extent exceeds its viewport by more than 1px
            // counts as a second scrolling region.
            if (scroll.GetVisualDescendants().OfType<ScrollViewer>().Any(inner =>
                inner.IsEffectivelyVisible && inner.Extent.Height > inner.Viewport.Height + 1))
            {
                throw new InvalidOperationException(name + ": nested scrolling remains.");
            }
            // Keeps the scrollbar from auto-hiding so it appears in the screenshot; the 60ms wait
            // lets that change render.
            scroll.AllowAutoHide = false;
            await Task.Delay(60);
            var root = (Control)window.Content!;
            // At 96 DPI the bitmap maps one pixel to one unit, sized to the window content's
            // bounds with fractions truncated.
            var bitmap = new RenderTargetBitmap(
                new PixelSize((int)root.Bounds.Width, (int)root.Bounds.Height),
                new Vector(96, 96));
            try
            {
                bitmap.Render(root);
                bitmap.Save(Path.Combine(folder, name + ".png"));
                checks.Add($"PASS {name}: one viewport, outer inset {inset:0.0}px; overflow {Math.Max(0, scroll.Extent.Height - scroll.Viewport.Height):0.0}px.");
            }
            finally
            {
                // The bitmap is disposed even when rendering or saving throws.
                bitmap.Dispose();
            }
        }
        // Requires exactly one visible modal surface and exactly one button with each automation
        // name inside it; Single throws if either count differs.
        void AssertUsageHistoryPage(
            int expectedPage,
            int expectedRecords,
            bool canGoBack,
            bool canGoNext)
        {
            Border surface = window.GetVisualDescendants().OfType<Border>().Single(border =>
                border.IsEffectivelyVisible && border.Classes.Contains("modalSurface"));
            Button[] buttons = surface.GetVisualDescendants().OfType<Button>().ToArray();
            Button back = buttons.Single(button =>
                AutomationProperties.GetName(button) == "Trang lịch sử trước");
            Button next = buttons.Single(button =>
                AutomationProperties.GetName(button) == "Trang lịch sử tiếp theo");
            // Page number, row count and both buttons' enabled states must all match together,
            // otherwise the stage fails.
            if (model.UsageHistoryPageNumber != expectedPage ||
                model.UsageHistory.Count != expectedRecords ||
                back.IsEnabled != canGoBack ||
                next.IsEnabled != canGoNext)
            {
                throw new InvalidOperationException("Usage history pagination state is incorrect.");
            }
            foreach (Button button in new[] { back, next })
            {
                // Each button must be visible and its bottom edge, mapped into the surface, may
                // lie at most 0.5px below the surface's height, so the controls are not pushed
                // outside the modal.
                bool contained = button.IsEffectivelyVisible &&
                    button.TranslatePoint(
                        new Point(0, button.Bounds.Height), surface) is Point position &&
                    position.Y <= surface.Bounds.Height + 0.5d;
                if (!contained)
                    throw new InvalidOperationException(
                        "Usage history pagination is outside the modal viewport.");
            }
            checks.Add(
                $"PASS usage history page {expectedPage}: {expectedRecords} rows " +
                "and visible pagination controls.");
        }
    }
    /// <summary>
    /// Builds a final-state segment whose id and text come from the index and whose start time is
    /// index seconds, so segment 3 starts at 3s. It passes a callback that completes at once and an
    /// empty string.
    /// </summary>
    internal static TranscriptSegmentItem TranscriptFixture(int index) =>
        new(new TranscriptSegmentSnapshot(
                $"fixture-{index}",
                1,
                $"Đoạn kiểm thử {index}: văn bản dài để xác minh cuộn chung hai cột. Không phải nội dung dịch thật.",
                TranscriptSegmentState.Final,
                TimeSpan.FromSeconds(index),
                false),
            _ => Task.CompletedTask,
            "");
}
