/*
 * Manages the recordings dialog's cloud upload queue and its playback review panel.
 * EnqueueRecordingUploads filters archives into a shared FIFO queue and starts a single
 * DrainRecordingUploadQueueAsync loop. That loop hands one archive at a time to
 * UploadOneRecordingAsync, which hashes, starts, uploads, verifies and locally marks each pending
 * file. The queue, the set of queued paths, the per-archive progress objects and the cancellation
 * sources are shared state, reset by the loop's finally block and by CloseRecordingsImmediately.
 * Review loading uses a generation counter so a stale load cannot fill the panel after a row
 * switch or close, and playback runs through one reviewPlayer plus a 250 ms timer.
 */
using System.Security.Cryptography;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Tears down every recording-dialog activity at once. Bumping recordingListLifecycle first
    /// means a drain loop that finishes later sees a different lifecycle and skips reloading the
    /// list. The three cancellation sources stop scanning, the whole drain loop and the one active
    /// archive. Clearing the queue and the queued-path set leaves any still-running loop with
    /// nothing more to dequeue. Progress flags are reset here directly because the loop's own
    /// cleanup may run later.
    /// </summary>
    private void CloseRecordingsImmediately()
    {
        recordingListLifecycle++;
        CancelRecordingActions();
        CancelRecordingShareReads();
        IsRecordingUploadCloseConfirmationOpen = false;
        IsRecordingListInfoOpen = false;
        CloseRecordingListShare();
        IsRecordingListRenameOpen = false;
        IsRecordingListDeleteOpen = false;
        recordingsScanCancellation?.Cancel();
        recordingsUploadCancellation?.Cancel();
        activeRecordingUploadCancellation?.Cancel();
        recordingsUploadQueue.Clear();
        recordingsUploadQueuedPaths.Clear();
        foreach (var progress in recordingsUploadProgress.Values)
        {
            progress.IsQueued = false;
            progress.IsActive = false;
        }
        CloseCloudRecordings();
        CloseRecordingReview();
        IsRecordingsModalOpen = false;
    }

    /// <summary>
    /// Single-row command; a null argument is ignored, otherwise the archive passes through the
    /// same checks as a batch.
    /// </summary>
    [RelayCommand]
    private void UploadRecording(RecordingArchiveItem? archive)
    {
        if (archive != null)
            EnqueueRecordingUploads([archive]);
    }

    /// <summary>
    /// Returns without queuing anything while a local delete, a cloud mutation, account closure or
    /// shutdown is under way. It also returns when the dialog is closed or no one is signed in, and
    /// while a canceled drain loop has not yet cleaned up.
    /// </summary>
    private void EnqueueRecordingUploads(IEnumerable<RecordingArchiveItem> archives)
    {
        if (localRecordingDeleteActive || recordingCloudMutationActive || HasPendingAccountClosure
            || applicationShutdownTask != null)
            return;
        if (!IsRecordingsModalOpen || recordingUploadClient == null || authentication == null || currentAuthentication == null)
            return;
        if (recordingsUploadCancellation?.IsCancellationRequested == true)
            return;
        foreach (var archive in archives)
        {
            // Skips rows no longer in the list, already uploaded, still recording or busy.
            // HashSet.Add returning false rejects a path that is already queued, so queuing the
            // same row twice adds it only once.
            if (!RecordingArchives.Contains(archive) || archive.IsUploaded || archive.StatusLabel == "Đang ghi"
                || archive.UploadProgress.IsBusy || !recordingsUploadQueuedPaths.Add(archive.DirectoryPath))
                continue;
            archive.UploadProgress.IsQueued = true;
            recordingsUploadQueue.Enqueue(archive);
        }
        OnPropertyChanged(nameof(HasUploadableRecordings));
        // A running loop picks new items up from the shared queue, so only the first enqueue
        // creates the cancellation source and starts draining. The task is not awaited; its own
        // try/finally does all the cleanup.
        if (IsRecordingsUploading || recordingsUploadQueue.Count == 0)
            return;
        recordingsUploadCancellation = new CancellationTokenSource();
        IsRecordingsUploading = true;
        DrainRecordingUploadQueueAsync(recordingsUploadCancellation);
    }

    /// <summary>
    /// uid and lifecycle are captured at the start so the final reload can tell whether the user or
    /// the dialog session changed during the upload. uploadedFiles counts files and failedArchives
    /// counts archives; both feed the completion log and the final message.
    /// </summary>
    private async Task DrainRecordingUploadQueueAsync(CancellationTokenSource cancellation)
    {
        using var operation = OwnRecordingIo();
        var uid = currentAuthentication!.UserId;
        var lifecycle = recordingListLifecycle;
        var uploadedFiles = 0;
        var failedArchives = 0;
        try
        {
            while (recordingsUploadQueue.TryDequeue(out var archive))
            {
                // Remove returns false when the path was dropped from the set after being queued,
                // for example by CloseRecordingsImmediately, so that stale entry is skipped.
                if (!recordingsUploadQueuedPaths.Remove(archive.DirectoryPath))
                    continue;
                var progress = archive.UploadProgress;
                // A per-archive source linked to the loop's token. Canceling it through
                // activeRecordingUploadCancellation stops only this archive, while canceling the
                // loop's source also cancels it.
                using var archiveCancellation = CancellationTokenSource
                    .CreateLinkedTokenSource(cancellation.Token);
                activeRecordingUploadCancellation = archiveCancellation;
                activeRecordingUploadPath = archive.DirectoryPath;
                progress.IsQueued = false;
                progress.IsActive = true;
                progress.Percent = 0;
                progress.FileName = "";
                progress.ConfirmedFilesLabel = "Đang tải lên";
                OnPropertyChanged(nameof(HasUploadableRecordings));
                try
                {
                    uploadedFiles += await UploadOneRecordingAsync(
                        archive, uid, progress, archiveCancellation.Token);
                }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
                {
                    // Canceling one row removes only that archive; neighboring
                    // uploads continue.
                }
                catch (OperationCanceledException)
                {
                    // Cancellation of the whole loop propagates to the outer catch, which ends the
                    // drain.
                    throw;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or InvalidDataException or HttpRequestException)
                {
                    // A failed archive is counted and logged, and the loop moves on to the next
                    // one; the user can queue it again later.
                    failedArchives++;
                    diagnosticLog.Write(
                        DiagnosticLogLevel.Error,
                        "recording.cloud_upload_failed",
                        exception: ex);
                }
                finally
                {
                    // Clears the active markers before the next archive. It then refreshes this
                    // archive's index entry off the UI thread so the recorded upload state shows.
                    // If that refresh throws, a flag requests a later refresh instead of aborting
                    // the loop.
                    activeRecordingUploadCancellation = null;
                    activeRecordingUploadPath = null;
                    progress.IsActive = false;
                    progress.FileName = "";
                    try
                    {
                        await Task.Run(
                            () => recordingArchiveIndex.UpdateArchiveAsync(archive.DirectoryPath));
                    }
                    catch (Exception)
                    {
                        recordingArchiveIndexNeedsRefresh = true;
                    }
                }
            }
            // Reached only when the queue emptied without the whole loop being canceled.
            diagnosticLog.Write(
                DiagnosticLogLevel.Information,
                "recording.cloud_upload_completed",
                new Dictionary<string, object?>
                {
                    ["uploadedFileCount"] = uploadedFiles,
                    ["failedArchiveCount"] = failedArchives
                });
        }
        catch (OperationCanceledException ex)
        {
            diagnosticLog.Write(
                DiagnosticLogLevel.Information,
                "recording.cloud_upload_cancelled",
                exception: ex);
        }
        finally
        {
            // Runs after both completion and cancellation and resets all shared queue state, so a
            // later enqueue starts from an empty queue.
            recordingsUploadQueue.Clear();
            activeRecordingUploadCancellation = null;
            activeRecordingUploadPath = null;
            recordingsUploadQueuedPaths.Clear();
            foreach (var progress in recordingsUploadProgress.Values)
                progress.IsQueued = false;
            // Clears the field only if it still holds this loop's source, because a newer loop may
            // already have replaced it.
            if (recordingsUploadCancellation == cancellation)
                recordingsUploadCancellation = null;
            cancellation.Dispose();
            try
            {
                // Reloads the list only for the same user, the same dialog lifecycle, an open
                // dialog and a loop that was not canceled. The checks are repeated after the await
                // because any of them can change while loading. With failedArchives = 2 the
                // message reports two failures; otherwise it shows the archive count.
                if (currentAuthentication?.UserId == uid && lifecycle == recordingListLifecycle
                    && IsRecordingsModalOpen && !cancellation.IsCancellationRequested)
                {
                    await LoadRecordingsAsync(false);
                    if (currentAuthentication?.UserId == uid && lifecycle == recordingListLifecycle
                        && IsRecordingsModalOpen)
                        RecordingsMessage = failedArchives > 0
                            ? $"{failedArchives} phiên tải lên thất bại. Có thể bấm Tải lên để thử lại."
                            : $"{RecordingArchives.Count} phiên";
                }
                else if (currentAuthentication?.UserId == uid && !HasPendingAccountClosure
                    && applicationShutdownTask == null)
                {
                    // When the list is not reloaded, the pending-recordings count is still
                    // refreshed for the same user, unless account closure or shutdown is under
                    // way.
                    await RefreshPendingRecordingCountAsync();
                }
            }
            finally
            {
                // Cleared last, in a nested finally, so no second loop can start while this one is
                // still reloading, and the flag is reset even if the reload throws.
                IsRecordingsUploading = false;
            }
        }
    }

    /// <summary>
    /// Returns the number of files sent or confirmed in this call. It returns 0 without uploading
    /// when the archive's upload-state owner is not uid, including when no state exists. It also
    /// returns 0 when the directory name does not parse as an "N"-format GUID.
    /// </summary>
    private async Task<int> UploadOneRecordingAsync(
        RecordingArchiveItem archive, string uid,
        RecordingUploadProgress progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // On a worker thread, this checks the owner, ensures the completion marker exists,
        // re-reads the archive and lists the files still pending for uid.
        var preparation = await Task.Run(async () =>
        {
            var markerOwner = RecordingArchiveUploadState.Read(archive.DirectoryPath)?.OwnerUid;
            if (markerOwner != uid)
                return null;
            await RecordingArchiveUploadState
                .EnsureCompleteMarkerAsync(archive, token).ConfigureAwait(false);
            var preparedArchive = RecordingArchiveCatalog.ReadOne(
                    archive.DirectoryPath, archive.IsLegacy, null, token)
                ?? throw new IOException("Không đọc được bản ghi sau khi chuẩn bị tải lên.");
            // Zero-byte files are dropped. OrderBy gives cloud-complete.json key 1 and every other
            // file key 0, so that marker is uploaded last, after all the data files.
            var pending = RecordingArchiveUploadState.PendingFiles(preparedArchive, uid)
                .Where(file => file.SizeBytes > 0)
                .OrderBy(file => file.RelativePath == "cloud-complete.json" ? 1 : 0)
                .ToArray();
            return new { Archive = preparedArchive, Files = pending };
        }, token);
        token.ThrowIfCancellationRequested();
        if (preparation == null)
            return 0;
        var currentArchive = preparation.Archive;
        var pendingFiles = preparation.Files;
        // Counts the non-empty upload files. For example, 5 such files with 2 pending gives
        // confirmedFiles = 3, shown as 3/5 before any upload starts.
        var totalFiles = currentArchive.Files.Count(file => file.SizeBytes > 0
            && RecordingArchiveUploadState.IsUploadFile(file.RelativePath));
        var confirmedFiles = totalFiles - pendingFiles.Length;
        UpdateConfirmedUploadStatus(archive.DirectoryPath, confirmedFiles, totalFiles, progress);
        if (!Guid.TryParseExact(Path.GetFileName(archive.DirectoryPath), "N", out var archiveId))
            return 0;

        // Math.Max keeps the divisor at 1 or more when nothing is pending. Percent is capped at 99
        // until the loop ends; for example, 300 of 400 bytes finished gives 75.
        var totalBytes = Math.Max(1L, pendingFiles.Sum(file => file.SizeBytes));
        long finishedBytes = 0;
        var completed = 0;
        foreach (var file in pendingFiles)
        {
            token.ThrowIfCancellationRequested();
            var full = Path.GetFullPath(Path.Combine(archive.DirectoryPath, file.RelativePath));
            progress.FileName = Path.GetFileName(file.RelativePath);
            progress.Percent = (int)Math.Min(99, finishedBytes * 100 / totalBytes);
            var prepared = await Task.Run(async () =>
            {
                // The resolved path must stay inside the archive directory. Adding the separator
                // stops a sibling folder that shares the prefix from matching. The file must also
                // exist and must not be a reparse point.
                if (!full.StartsWith(archive.DirectoryPath + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase)
                    || !File.Exists(full)
                    || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Tệp bản ghi không hợp lệ hoặc đã bị xóa.");
                // FileShare.Read blocks other writers while the stream is open. The length must
                // still equal the catalog size before hashing. The open stream is returned with
                // the hash and disposed by the await using below, so it stays open through the
                // upload. On any failure it is disposed here and the exception is rethrown.
                FileStream stream = new(full, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan);
                try
                {
                    if (stream.Length != file.SizeBytes)
                        throw new IOException("Tệp bản ghi đã thay đổi kích thước.");
                    var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, token))
                        .ToLowerInvariant();
                    return (Stream: stream, Hash: hash);
                }
                catch
                {
                    await stream.DisposeAsync();
                    throw;
                }
            }, token);
            await using var hashFile = prepared.Stream;
            var sha256 = prepared.Hash;
            // A session is fetched for each file and must still belong to uid; a missing session
            // or a different user fails this archive.
            var session = await authentication!.GetValidSessionAsync(token);
            if (session == null || session.UserId != uid)
                throw new IOException("Phiên đăng nhập đã hết hạn.");
            // Backslashes become forward slashes, so Start and Verify receive the same relative
            // path on any platform.
            var relative = file.RelativePath.Replace('\\', '/');
            var ticket = await recordingUploadClient!.StartAsync(
                session.IdToken, archiveId, relative, file.SizeBytes, sha256, token);
            // When the server reports the file as already present, the byte transfer is skipped,
            // but the file is still verified and marked below.
            if (!ticket.AlreadyUploaded)
            {
                var completedBeforeFile = finishedBytes;
                // Bytes sent are clamped to the file size and added to the bytes already finished.
                // Math.Max keeps the shown percent from moving backwards. With totalBytes 1000,
                // completedBeforeFile 400 and sent 300, the result is 70.
                var fileProgress = new Progress<long>(sent =>
                    progress.Percent = Math.Max(progress.Percent,
                        (int)Math.Min(99, (completedBeforeFile + Math.Clamp(sent, 0L, file.SizeBytes))
                            * 100 / totalBytes)));
                await Task.Run(() => recordingUploadClient.UploadAsync(
                    ticket.SessionUri, full, file.SizeBytes, fileProgress, token), token);
            }
            // A file counts as uploaded only when the server confirms it; a false result fails the
            // archive with an IOException.
            if (!await recordingUploadClient.VerifyAsync(
                    session.IdToken, archiveId, relative, file.SizeBytes, sha256, token))
                throw new IOException("Máy chủ chưa xác nhận tệp bản ghi đã tải lên.");
            // The local upload state is written only after verification, so an interrupted upload
            // leaves the file pending for the next attempt.
            await Task.Run(() => RecordingArchiveUploadState.MarkUploadedAsync(
                archive.DirectoryPath, uid, file.RelativePath, file.SizeBytes, sha256, token), token);
            confirmedFiles++;
            UpdateConfirmedUploadStatus(
                archive.DirectoryPath, confirmedFiles, totalFiles, progress);
            finishedBytes += file.SizeBytes;
            progress.Percent = (int)Math.Min(99, finishedBytes * 100 / totalBytes);
            completed++;
        }
        // Reaches 100 only after every pending file has been verified and marked.
        progress.Percent = 100;
        return completed;
    }

    /// <summary>
    /// If total &gt; 0 and every file is confirmed, the label is the fully-uploaded text; if some
    /// are, it is "n/total"; otherwise it is the not-uploaded text. The progress label keeps the
    /// generic uploading text while nothing is confirmed. The first row with a case-insensitive
    /// path match is replaced with a copy only when its label differs, which avoids needless list
    /// refreshes.
    /// </summary>
    private void UpdateConfirmedUploadStatus(
        string directory, int confirmedFiles, int totalFiles,
        RecordingUploadProgress progress)
    {
        var label = totalFiles > 0 && confirmedFiles == totalFiles
            ? "Đã tải lên Firebase Storage"
            : confirmedFiles > 0 ? $"Đã tải {confirmedFiles}/{totalFiles} tệp"
            : "Chưa tải lên cloud";
        progress.ConfirmedFilesLabel = confirmedFiles > 0 ? label : "Đang tải lên";
        for (var index = 0; index < RecordingArchives.Count; index++)
        {
            var row = RecordingArchives[index];
            if (!row.DirectoryPath.Equals(directory, StringComparison.OrdinalIgnoreCase))
                continue;
            if (row.CloudStatusLabel == label)
                break;
            RecordingArchives[index] = row with { CloudStatusLabel = label };
            RefreshRecordingListUi();
            OnPropertyChanged(nameof(HasUploadableRecordings));
            break;
        }
    }

    /// <summary>
    /// Ignored when the session needs a restart, the dialog is closed, or the row is null or no
    /// longer listed. Each new open takes a new generation, and every check after an await compares
    /// against it. A load overtaken by another open or a close then returns without touching the
    /// panel.
    /// </summary>
    [RelayCommand]
    private async Task OpenRecordingReview(RecordingArchiveItem? archive)
    {
        if (SessionNeedsRestart || !IsRecordingsModalOpen
            || archive == null
            || !RecordingArchives.Contains(archive)) return;
        using var operation = OwnRecordingIo();
        // Switching rows ends the old asynchronous request first.
        recordingReviewLoadCancellation?.Cancel();
        StopReviewPlayback();
        ReleaseRecordingReviewCloudCache();
        var loadCancellation = new CancellationTokenSource();
        recordingReviewLoadCancellation = loadCancellation;
        var generation = Interlocked.Increment(ref recordingReviewLoadGeneration);
        reviewData = null;
        RecordingReviewHasAudio = false;
        RecordingReviewHasTranscript = false;
        IsRecordingReviewOpen = true;
        IsRecordingReviewLoading = true;
        RecordingReviewTitle = archive.ArchiveLabel + " · " + archive.StartedAtLabel;
        RecordingReviewMessage = "Đang đọc bản ghi…";
        RecordingReviewTab = "Trình phát";
        RecordingReviewPositionSeconds = 0;
        RecordingReviewPosition = "00:00";
        // Old tracks are unsubscribed before the list is cleared so they can no longer drive the
        // player.
        foreach (var old in RecordingReviewTracks)
            old.PropertyChanged -= ReviewTrackChanged;
        RecordingReviewTracks.Clear();
        RecordingReviewTranscriptRows.Clear();
        try
        {
            diagnosticLog.Write(DiagnosticLogLevel.Information,
                "recording.review_load_started");
            // The archive is read on a worker thread; the token only stops the work if it has not
            // yet started.
            var data = await Task.Run(() => RecordingArchiveReviewReader.Read(archive),
                loadCancellation.Token);
            if (!IsRecordingsModalOpen || !IsRecordingReviewOpen || generation != recordingReviewLoadGeneration)
                return;
            // Waveforms are built only when the start time is known and the duration is positive,
            // at 720 points per track.
            if (data.StartedAtUtc is { } originUtc && data.Duration > TimeSpan.Zero)
            {
                await Task.Run(() =>
                {
                    foreach (var track in data.Tracks)
                        track.Waveform = RecordingWaveformBuilder.Build(
                            track, originUtc, data.Duration, 720, loadCancellation.Token);
                }, loadCancellation.Token);
            }
            if (!IsRecordingsModalOpen || !IsRecordingReviewOpen || generation != recordingReviewLoadGeneration)
                return;
            reviewData = data;
            foreach (var track in data.Tracks)
            {
                // Track changes update the running player instead of rebuilding rows.
                track.PropertyChanged += ReviewTrackChanged;
                RecordingReviewTracks.Add(track);
            }
            foreach (var row in data.TranscriptRows) RecordingReviewTranscriptRows.Add(row);
            // Transcript/Translation is an additional artifact; loss of one
            // file must not disable playback for a valid WAV-only archive.
            RecordingReviewHasTranscript = RecordingReviewTranscriptRows.Count > 0;
            RecordingReviewDurationSeconds = data.Duration.TotalSeconds;
            RecordingReviewDurationLabel = FormatReviewTime(data.Duration);
            RecordingReviewDateLabel = data.StartedAtUtc?.ToLocalTime()
                .ToString("dd/MM/yyyy HH:mm") ?? archive.StartedAtLabel;
            // The first track is not counted as an output language; for example, 3 tracks show 2,
            // and 0 tracks are floored at 0.
            RecordingReviewLanguageLabel = $"Nguồn: {data.SourceLanguage} · {Math.Max(0, data.Tracks.Count - 1)} ngôn ngữ đầu ra";
            // Restores the remembered output device by id; the device is null when that endpoint
            // is not among the current speakers.
            RecordingReviewOutputDevice = Speakers.FirstOrDefault(endpoint =>
                endpoint.Id == rememberedRecordingReviewOutputEndpointId);
            // Audio is allowed only when clips exist and the session is no longer recording.
            RecordingReviewHasAudio = data.Clips.Count > 0 && archive.StatusLabel != "Đang ghi";
            RecordingReviewMessage = archive.StatusLabel == "Đang ghi"
                ? "Hãy kết thúc phiên ghi trước khi phát lại."
                : data.Clips.Count == 0 ? "Không tìm thấy WAV hoàn chỉnh để phát."
                : $"{data.Tracks.Count} kênh · {data.Clips.Count} đoạn âm thanh · sẵn sàng phát lại.";
            diagnosticLog.Write(DiagnosticLogLevel.Information,
                "recording.review_load_completed",
                new Dictionary<string, object?> {
                    ["trackCount"] = data.Tracks.Count,
                    ["clipCount"] = data.Clips.Count,
                    ["hasTranscript"] = data.TranscriptRows.Count > 0
                });
        }
        catch (OperationCanceledException ex)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Debug,
                "recording.review_load_cancelled",
                exception: ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            System.Text.Json.JsonException or InvalidDataException)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning,
                "recording.review_load_failed", exception: ex);
            // Only the current load may clear the panel and show an error; an overtaken load just
            // logs.
            if (generation == recordingReviewLoadGeneration)
            {
                reviewData = null;
                RecordingReviewHasAudio = false;
                RecordingReviewMessage = "Không có dữ liệu xem lại.";
                ShowErrorAlert("Không đọc được bản ghi", "Hãy kiểm tra các tệp trong thư mục phiên.");
            }
        }
        finally
        {
            // The loading flag and the shared source are released only if they still belong to
            // this load.
            if (generation == recordingReviewLoadGeneration)
                IsRecordingReviewLoading = false;
            if (recordingReviewLoadCancellation == loadCancellation)
                recordingReviewLoadCancellation = null;
            loadCancellation.Dispose();
        }
    }

    /// <summary>
    /// Toggles play and pause. Pausing keeps the player, so the next call resumes it without
    /// calling Configure again, because IsPaused is true. Returns early with a message when no
    /// usable output device is selected.
    /// </summary>
    [RelayCommand]
    private async Task PlayPauseRecordingReview()
    {
        if (!IsRecordingReviewOpen || !RecordingReviewHasAudio || reviewData == null)
            return;
        if (!CanPlayRecordingReview || RecordingReviewOutputDevice == null)
        {
            RecordingReviewMessage = "Hãy chọn một thiết bị phát đang hoạt động trước khi phát bản ghi.";
            return;
        }
        CancellationTokenSource? playbackCancellation = null;
        try
        {
            if (reviewPlayer?.IsPlaying == true)
            {
                reviewPlayer.Pause();
                IsReviewPlaying = false;
                return;
            }
            // Cancels any earlier prepare that is still running before this call takes over.
            recordingReviewPlaybackCancellation?.Cancel();
            playbackCancellation = new CancellationTokenSource();
            recordingReviewPlaybackCancellation = playbackCancellation;
            // The player is created lazily. The handler is removed before being added so repeated
            // plays never attach it twice.
            reviewPlayer ??= new RecordingReviewPlayer(DesktopAudio.Playback(diagnosticLog, false, null));
            reviewPlayer.PlaybackEnded -= ReviewPlaybackEnded;
            reviewPlayer.PlaybackEnded += ReviewPlaybackEnded;
            // A fresh player saves the configuration and is configured with the tracks, speed,
            // volume and cloud cache. It is then moved to the last shown position.
            if (!reviewPlayer.IsPaused)
            {
                SaveConfigurationCore(false);
                reviewPlayer.Configure(
                    RecordingReviewTracks.ToArray(),
                    reviewData.StartedAtUtc ?? DateTimeOffset.UtcNow,
                    reviewData.Duration,
                    RecordingReviewOutputDevice.Id,
                    RecordingReviewSpeed,
                    RecordingReviewMasterVolume,
                    recordingReviewCloudCache);
                if (RecordingReviewPositionSeconds > 0)
                    reviewPlayer.Seek(TimeSpan.FromSeconds(RecordingReviewPositionSeconds));
            }
            // After preparing, playback starts only if the review is still open and no newer call
            // has canceled this one.
            await reviewPlayer.PrepareAsync(reviewPlayer.Position, playbackCancellation.Token);
            if (!IsRecordingReviewOpen || playbackCancellation.IsCancellationRequested) return;
            await reviewPlayer.PlayAsync();
            IsReviewPlaying = true;
            // A single 250 ms timer mirrors the position into the UI; the unsubscribe and
            // subscribe pair keeps exactly one Tick handler.
            reviewTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            reviewTimer.Tick -= ReviewTimerTick;
            reviewTimer.Tick += ReviewTimerTick;
            reviewTimer.Start();
        }
        catch (OperationCanceledException)
        {
            // A canceled prepare means another play or stop took over, so it ends quietly.
            return;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or
            InvalidOperationException or HttpRequestException or System.Runtime.InteropServices.COMException)
        {
            StopReviewPlayback();
            ShowErrorAlert("Không phát được bản ghi", "Kiểm tra tệp WAV và thiết bị phát của Windows.");
        }
        finally
        {
            if (recordingReviewPlaybackCancellation == playbackCancellation)
                recordingReviewPlaybackCancellation = null;
            playbackCancellation?.Dispose();
        }
    }

    /// <summary>
    /// The player is read into a local so a stop during the tick cannot leave a null reference
    /// halfway through. If the device fails, playback stops with an alert.
    /// </summary>
    private void ReviewTimerTick(object? sender, EventArgs e)
    {
        var player = reviewPlayer;
        if (player == null) return;
        try
        {
            var position = player.Position;
            RecordingReviewPositionSeconds = position.TotalSeconds;
            RecordingReviewPosition = FormatReviewTime(position);
            // Show a waiting indicator while the player is buffering so it
            // does not look like a playback stop.
            if (player.IsBuffering)
                RecordingReviewMessage = "Đang nạp thêm âm thanh từ cloud...";
            else if (RecordingReviewMessage == "Đang nạp thêm âm thanh từ cloud...")
                RecordingReviewMessage = "Đang phát bản ghi.";
        }
        catch (Exception ex) when (ex is InvalidOperationException or
            System.Runtime.InteropServices.COMException)
        {
            StopReviewPlayback();
            ShowErrorAlert("Bản ghi đã dừng", "Thiết bị phát không còn khả dụng.");
        }
    }

    /// <summary>
    /// The end event is posted to the UI thread, where the panel state may safely change.
    /// </summary>
    private void ReviewPlaybackEnded(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // A stale player can publish its end event after a cancel/dispose
            // but before Avalonia delivers it on the UI thread. Only the
            // currently active player may reset the review mixer.
            if (IsRecordingReviewOpen && sender is RecordingReviewPlayer endedPlayer
                && reviewPlayer == endedPlayer)
            {
                var playbackError = endedPlayer.LastPlaybackError;
                StopReviewPlayback();
                if (playbackError == null)
                    RecordingReviewMessage = "Đã phát xong bản ghi.";
                else
                    ShowErrorAlert("Phát bản ghi bị gián đoạn",
                        "Không đọc kịp âm thanh từ cloud hoặc thiết bị phát đã ngắt kết nối.");
            }
        });
    }

    /// <summary>
    /// Cancels any pending prepare, stops the timer and disposes the player. The next play
    /// therefore builds and configures a new player, starting from position zero.
    /// </summary>
    [RelayCommand]
    private void StopReviewPlayback()
    {
        recordingReviewPlaybackCancellation?.Cancel();
        reviewTimer?.Stop();
        reviewPlayer?.Dispose();
        reviewPlayer = null;
        IsReviewPlaying = false;
        OnPropertyChanged(nameof(ReviewPlayPauseLabel));
        RecordingReviewPosition = "00:00";
        RecordingReviewPositionSeconds = 0;
    }

    /// <summary>
    /// Incrementing the generation first makes the checks of any in-flight load fail, so it cannot
    /// reopen or fill the panel after it closes.
    /// </summary>
    [RelayCommand]
    private void CloseRecordingReview()
    {
        Interlocked.Increment(ref recordingReviewLoadGeneration);
        recordingReviewLoadCancellation?.Cancel();
        StopReviewPlayback();
        ReleaseRecordingReviewCloudCache();
        foreach (var row in RecordingReviewTracks)
            row.PropertyChanged -= ReviewTrackChanged;
        reviewData = null;
        RecordingReviewTracks.Clear();
        RecordingReviewTranscriptRows.Clear();
        IsRecordingReviewOpen = false;
        IsRecordingReviewLoading = false;
        RecordingReviewHasAudio = false;
        RecordingReviewHasTranscript = false;
    }

    /// <summary>
    /// Only enable and volume changes reach the player; other track property changes are ignored.
    /// </summary>
    private void ReviewTrackChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(RecordingReviewTrack.IsEnabled)
            or nameof(RecordingReviewTrack.Volume))
            reviewPlayer?.RefreshVolumes();
    }

    /// <summary>
    /// Only the three known tab names are accepted; anything else, including null, leaves the tab
    /// unchanged.
    /// </summary>
    [RelayCommand]
    private void SelectRecordingReviewTab(string? tab)
    {
        if (tab is "Trình phát" or "Văn bản & Bản dịch" or "Thông tin phiên")
            RecordingReviewTab = tab;
    }

    /// <summary>
    /// Each IsEnabled change fires ReviewTrackChanged, so a running player refreshes its volumes
    /// for every track.
    /// </summary>
    [RelayCommand]
    private void SelectAllRecordingReviewTracks()
    {
        foreach (var track in RecordingReviewTracks)
            track.IsEnabled = true;
    }

    [RelayCommand]
    private void ClearRecordingReviewTracks()
    {
        foreach (var track in RecordingReviewTracks)
            track.IsEnabled = false;
    }
}
