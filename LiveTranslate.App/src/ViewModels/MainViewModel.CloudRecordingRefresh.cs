/*
 * Builds newline-joined text from either the source transcript or the translation timeline of the
 * selected stream and passes it to CopyTranscriptText. It also refreshes the cloud recording
 * library. The refresh pages through the archive list, revalidating the login session on every
 * page, then rebuilds CloudRecordingArchives. In doing so it reuses cached summaries, merges
 * display names, saves the cache and starts background summary loading. Shared state ties runs
 * together: cloudRecordingsCancellation, cloudSummariesCancellation, cloudLibraryGeneration and
 * currentAuthentication. After each await the refresh checks that it is still current before
 * touching the UI.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;
using Core = LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.OpenAI;
using LiveTranslate.Providers.Gemini;


namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    private async Task CopyTranscript()
    {
        // A missing source snapshot joins an empty sequence, so the copied text is an empty
        // string.
        string text = string.Join(
            Environment.NewLine,
            transcriptSnapshot.Source?.Segments.Select(item => item.Text) ?? []);
        await CopyTranscriptText(text);
    }


    private async Task CopyTranslation()
    {
        // Picks the translation whose StreamId matches the selected stream; with no selection or
        // no match, the copied text is empty.
        Core.TranscriptTimelineSnapshot? timeline = transcriptSnapshot.Translations.FirstOrDefault(item =>
            item.StreamId == SelectedTranscriptStream?.StreamId);
        string text = string.Join(
            Environment.NewLine,
            timeline?.Segments.Select(item => item.Text) ?? []);
        await CopyTranscriptText(text);
    }


    [RelayCommand]
    private async Task RefreshCloudRecordingsAsync()
    {
        // Refreshes only while the cloud tab of the recordings modal is open and both clients
        // exist.
        if (SessionNeedsRestart || !IsRecordingsModalOpen || !IsCloudRecordingsOpen ||
            recordingUploadClient is null || authentication is null)
        {
            return;
        }

        // The user id captured here is rechecked on every page and after every await, so a
        // sign-out or account switch mid-refresh stops the run.
        string? sessionUserId = currentAuthentication?.UserId;
        if (string.IsNullOrEmpty(sessionUserId))
        {
            return;
        }

        using IDisposable recordingIo = OwnRecordingIo(false);
        // This generation snapshot lets IsCurrent detect a library reset that happens while
        // requests are in flight.
        int generation = cloudLibraryGeneration;
        // Cancels any earlier list refresh and summary load so they cannot write over the rows
        // this run rebuilds.
        cloudRecordingsCancellation?.Cancel();
        cloudSummariesCancellation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        cloudRecordingsCancellation = cancellation;
        // The full loading state shows only for an empty list; otherwise cached rows stay visible
        // and are flagged as unverified.
        IsCloudRecordingsLoading = CloudRecordingArchives.Count == 0;
        IsCloudRecordingsRefreshing = true;
        if (CloudRecordingArchives.Count > 0)
        {
            IsCloudRecordingCacheUnverified = true;
        }
        CloudRecordingsMessage = "Đang đọc danh sách trên Storage…";

        try
        {
            diagnosticLog.Write(DiagnosticLogLevel.Information, "recording.cloud_list_started", null, null);
            var archives = new Dictionary<Guid, CloudRecordingArchiveItem>();
            string? pageToken = null;
            // The loop is capped at 100 pages: if page index 99 still returns a next token, the
            // refresh fails rather than showing a partial list.
            for (int page = 0; page < 100; page++)
            {
                // Fetching the session on each page lets a long listing pick up a refreshed
                // IdToken.
                AuthenticationSession? session = await authentication.GetValidSessionAsync(cancellation.Token);
                if (session is null || session.UserId != sessionUserId || currentAuthentication?.UserId != sessionUserId)
                {
                    throw new IOException("Phiên đăng nhập đã hết hạn.");
                }

                CloudArchivePage result = await recordingUploadClient.ListCloudArchivesAsync(
                    session.IdToken, pageToken, cancellation.Token);
                // Keying by ArchiveId means an id repeated across pages keeps its last entry;
                // archives with an empty Guid are dropped.
                foreach (CloudArchive archive in result.Archives ?? Array.Empty<CloudArchive>())
                {
                    if (archive.ArchiveId != Guid.Empty)
                    {
                        archives[archive.ArchiveId] = new CloudRecordingArchiveItem(archive.ArchiveId, archive.UploadedAtUtc);
                    }
                }

                pageToken = result.NextPageToken;
                if (string.IsNullOrEmpty(pageToken))
                {
                    break;
                }
                if (page == 99)
                {
                    throw new IOException("Danh sách cloud quá lớn để hiển thị cùng lúc.");
                }
            }

            if (!IsCurrent())
            {
                return;
            }

            // The old rows are indexed before Clear so their summaries can be carried over.
            Dictionary<Guid, CloudRecordingArchiveItem> previous = CloudRecordingArchives.ToDictionary(item => item.ArchiveId);
            HashSet<string> localNames = LocalRecordingDirectoryNames();
            CloudRecordingArchives.Clear();
            foreach (CloudRecordingArchiveItem archive in archives.Values.OrderByDescending(item => item.UploadedAtUtc))
            {
                previous.TryGetValue(archive.ArchiveId, out CloudRecordingArchiveItem? cached);
                // A cached summary survives only when both upload times are non-null and equal. An
                // archive re-uploaded with a newer time gets a null summary and is picked up by
                // the background load.
                CloudRecordingArchives.Add(archive with
                {
                    Ui = GetRecordingRowState(archive.ArchiveId.ToString("N")),
                    Summary = cached?.UploadedAtUtc is not null && cached.UploadedAtUtc == archive.UploadedAtUtc
                        ? cached.Summary
                        : null,
                    HasLocalCopy = localNames.Contains(archive.ArchiveId.ToString("N")),
                });
            }

            await LoadRecordingDisplayNamesAsync(sessionUserId, cancellation.Token);
            if (!IsCurrent())
            {
                return;
            }

            RefreshRecordingListUi();
            HasCloudRecordingArchives = CloudRecordingArchives.Count > 0;
            IsCloudRecordingCacheUnverified = false;
            CloudRecordingsMessage = $"{CloudRecordingArchives.Count} phiên";
            await SaveCloudCacheAsync(sessionUserId);
            if (!IsCurrent())
            {
                return;
            }

            // The summary load is started without awaiting it. Its token source is stored so that
            // the next refresh can cancel it.
            if (CloudRecordingArchives.Any(item => item.Summary is null))
            {
                cloudSummariesCancellation = new CancellationTokenSource();
                _ = LoadCloudRecordingSummariesAsync(cloudSummariesCancellation);
            }

            diagnosticLog.Write(
                DiagnosticLogLevel.Information,
                "recording.cloud_list_completed",
                new Dictionary<string, object> { ["archiveCount"] = CloudRecordingArchives.Count },
                null);
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation is expected when a newer refresh starts, so it is only logged and the
            // UI is left alone.
            diagnosticLog.Write(DiagnosticLogLevel.Information, "recording.cloud_list_cancelled", null, ex);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or HttpRequestException)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "recording.cloud_list_failed", null, ex);
            // On failure an existing list stays on screen; the alert appears only when there is
            // nothing to show.
            if (IsCurrent())
            {
                CloudRecordingsMessage = CloudRecordingArchives.Count > 0
                    ? "Đang hiển thị danh sách đã lưu; chưa đồng bộ được với cloud."
                    : "Không đọc được danh sách trên cloud.";
                if (CloudRecordingArchives.Count == 0)
                {
                    ShowErrorAlert("Không đọc được bản ghi trên cloud", ["Kiểm tra kết nối và phiên đăng nhập, rồi thử lại."]);
                }
            }
        }
        finally
        {
            // Only the run that still owns the field clears the busy flags. A newer run has
            // replaced the field and keeps its own flags set.
            if (cloudRecordingsCancellation == cancellation)
            {
                cloudRecordingsCancellation = null;
                IsCloudRecordingsLoading = false;
                IsCloudRecordingsRefreshing = false;
            }
        }

        // A run is stale once it is cancelled, once the library generation has moved on, or once
        // the signed-in user differs from the one captured at the start.
        bool IsCurrent() =>
            !cancellation.IsCancellationRequested &&
            generation == cloudLibraryGeneration &&
            currentAuthentication?.UserId == sessionUserId;
    }

}
