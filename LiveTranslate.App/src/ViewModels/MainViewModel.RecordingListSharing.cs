/*
 * Handles the side actions of the recording list: paging and checking cloud file listings,
 * tracking recording I/O and cancellable actions, loading each row's share status, the share panel
 * (open, copy link, toggle), copying session ids, and opening the info, rename and delete dialogs.
 * All I/O and action registrations are shared lists guarded by recordingIoGate, so the completion
 * tasks and the cancel methods see a consistent snapshot. Async results are only applied if a
 * generation, version or lifecycle value taken before the first await still matches afterwards, so
 * stale responses are dropped. recordingCloudMutationActive lets only one share toggle run at a
 * time and blocks opening the share panel while it runs.
 */
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Audio.Windows;
using LiveTranslate.Core;
using LiveTranslate.App.Controls;
using LiveTranslate.Infrastructure;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Controls;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Collects every file of one cloud archive page by page and rejects the whole listing if any
    /// single entry fails validation. Paths are keyed case-insensitively, so "A.wav" and "a.wav" on
    /// the same or different pages count as duplicates and raise InvalidDataException.
    /// </summary>
    private async Task<IReadOnlyList<CloudRecordingFile>> ListCloudFilesAsync(
        string uid, Guid archiveId, CancellationToken token)
    {
        var files = new Dictionary<string, CloudRecordingFile>(StringComparer.OrdinalIgnoreCase);
        string? page = null;
        // Paging stops after 1000 pages; a listing that still has a next-page token at that point
        // ends in the IOException below.
        for (var count = 0; count < 1000; count++)
        {
            // The session is re-fetched for each page, so signing out or switching accounts
            // partway through stops the listing instead of carrying on under another user.
            var session = await authentication.GetValidSessionAsync(token);
            if (session is null || session.UserId != uid)
                throw new IOException("Phiên đăng nhập đã hết hạn.");
            var listing = await recordingUploadClient.ListCloudFilesAsync(
                session.IdToken, archiveId, page, token);
            foreach (var file in listing.Files ?? Array.Empty<CloudRecordingFile>())
            {
                // An entry must have a path and hash, pass IsUploadFile, and have a size between 1
                // and 1_000_000_100 bytes. The completion marker may be at most 1024 bytes. The
                // hash must be exactly 64 lowercase hex characters, so an uppercase digest is
                // rejected. TryAdd failing on a repeated path also rejects the listing.
                if (file.RelativePath is null ||
                    file.Sha256 is null ||
                    !RecordingArchiveUploadState.IsUploadFile(file.RelativePath) ||
                    file.SizeBytes <= 0 ||
                    file.SizeBytes > 1_000_000_100L ||
                    (file.RelativePath == "cloud-complete.json" && file.SizeBytes > 1024) ||
                    !Regex.IsMatch(file.Sha256, "^[0-9a-f]{64}$", RegexOptions.CultureInvariant) ||
                    !files.TryAdd(file.RelativePath, file))
                    throw new InvalidDataException("Danh sách tệp cloud không hợp lệ.");
            }
            // A null or empty next-page token means the last page has been read.
            page = listing.NextPageToken;
            if (string.IsNullOrEmpty(page)) return files.Values.ToArray();
        }
        throw new IOException("Phiên có quá nhiều tệp để tải về cùng lúc.");
    }

    /// <summary>
    /// Pairs an I/O registration, so RecordingIoCompletion waits for the action, with a
    /// cancellation source that CancelRecordingActions can reach. The caller must dispose the
    /// returned owner; that removes the source from the list, disposes it, and then releases the
    /// I/O registration.
    /// </summary>
    private RecordingActionOwner OwnRecordingAction()
    {
        var operation = OwnRecordingIo();
        var token = new CancellationTokenSource();
        lock (recordingIoGate)
            recordingActionCancellations.Add(token);

        return new RecordingActionOwner(token, () =>
        {
            // The source is removed under the gate before it is disposed, but a canceller may
            // already hold it in its snapshot, which is why CancelRecordingActions tolerates
            // ObjectDisposedException.
            lock (recordingIoGate)
                recordingActionCancellations.Remove(token);
            token.Dispose();
            operation.Dispose();
        });
    }

    private void CancelRecordingActions()
    {
        CancellationTokenSource[] tokens;
        // The sources are copied under the lock and cancelled outside it, so cancellation
        // callbacks never run while recordingIoGate is held.
        lock (recordingIoGate)
            tokens = recordingActionCancellations.ToArray();
        foreach (var token in tokens)
        {
            // An owner can dispose its source between the snapshot and this call; that action is
            // already finished, so the exception is ignored.
            try { token.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Covers only the tasks registered when the getter runs; I/O registered after the read is not
    /// awaited by the returned task.
    /// </summary>
    internal Task RecordingIoCompletion
    {
        get
        {
            lock (recordingIoGate)
                return Task.WhenAll(recordingIoTasks);
        }
    }

    internal Task RecordingIndexIoCompletion
    {
        get
        {
            lock (recordingIoGate) return Task.WhenAll(recordingIndexIoTasks);
        }
    }

    private bool HasPendingRecordingIo
    {
        get
        {
            lock (recordingIoGate) return recordingIoTasks.Count > 0;
        }
    }

    /// <summary>
    /// True when at least one registration is not index-only. For example, 3 pending tasks of which
    /// 2 are index-only gives 3 &gt; 2, so true.
    /// </summary>
    private bool HasPendingRecordingIoForTranslation
    {
        get
        {
            lock (recordingIoGate)
                return recordingIoTasks.Count > recordingIndexIoTasks.Count;
        }
    }

    /// <summary>
    /// Registers a completion task in recordingIoTasks, and also in recordingIndexIoTasks when
    /// indexOnly is set. Disposing the owner completes the task and removes it from both lists.
    /// </summary>
    private IDisposable OwnRecordingIo(bool indexOnly = false)
    {
        // Continuations run asynchronously so that code awaiting RecordingIoCompletion does not
        // resume inline while the releasing thread holds recordingIoGate.
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (recordingIoGate)
        {
            recordingIoTasks.Add(completion.Task);
            if (indexOnly) recordingIndexIoTasks.Add(completion.Task);
        }
        return new RecordingIoOwner(() =>
        {
            lock (recordingIoGate)
            {
                completion.TrySetResult();
                recordingIoTasks.Remove(completion.Task);
                // Removing from the index list is a harmless no-op for registrations that were
                // never added to it.
                recordingIndexIoTasks.Remove(completion.Task);
            }
        });
    }

    private void CancelRecordingReads()
    {
        // Bumping the version makes in-flight index reads that compare against it treat their
        // results as stale, even if they ignore the cancellation.
        recordingIndexReadVersion++;
        recordingIndexReadCancellation?.Cancel();
        recordingsScanCancellation?.Cancel();
        CancelRecordingShareReads();
        CancelRecordingActions();
        recordingsUploadCancellation?.Cancel();
        activeRecordingUploadCancellation?.Cancel();
        CloseCloudRecordings();
        CloseRecordingReview();
    }

    public string RecordingListShareActionLabel =>
        IsRecordingListShareEnabled ? "Tắt chia sẻ" : "Bật chia sẻ";

    public string RecordingListShareStateWord =>
        IsRecordingListShareEnabled ? "bật" : "tắt";

    public string RecordingListShareStateExplanation =>
        IsRecordingListShareEnabled
            ? "Ai có liên kết đều có thể xem và nghe bản ghi này."
            : "Chỉ bạn có thể xem bản ghi này.";

    public string RecordingListShareCopyIcon =>
        IsRecordingListShareCopied ? "check" : "copy";

    public string RecordingListShareCopyColor =>
        IsRecordingListShareCopied ? "#078A42" :
        IsRecordingListShareEnabled ? "#0878F9" : "#9AA8BC";

    internal Action<string, string, string, string>? DeleteLocalRecordingFiles
    {
        get;
        set;
    }

    /// <summary>
    /// The source is cancelled, disposed and cleared, so the next LoadRecordingShareStatusAsync
    /// creates a fresh one instead of linking to a cancelled source.
    /// </summary>
    private void CancelRecordingShareReads()
    {
        recordingShareReadsCancellation?.Cancel();
        recordingShareReadsCancellation?.Dispose();
        recordingShareReadsCancellation = null;
    }

    /// <summary>
    /// Starts one background share-status read for each visible row that has a usable archive id
    /// and has not been checked yet. In the local list only uploaded rows that are not busy
    /// qualify. Their folder name must parse as a 32-digit "N" GUID; otherwise it maps to
    /// Guid.Empty and the row is skipped.
    /// </summary>
    private void LoadVisibleRecordingShareStates()
    {
        if (!IsRecordingsModalOpen ||
            recordingUploadClient is null ||
            authentication is null ||
            currentAuthentication is null)
            return;
        var rows = IsCloudRecordingsOpen
            ? VisibleCloudRecordingArchives.Select(item => (item.ArchiveId, item.Ui))
            : VisibleRecordingArchives
                .Where(item => item.IsUploaded && !item.UploadProgress.IsBusy)
                .Select(item => (
                    Guid.TryParseExact(Path.GetFileName(item.DirectoryPath), "N", out var id)
                        ? id : Guid.Empty,
                    item.Ui));
        foreach (var (archiveId, row) in rows)
        {
            if (archiveId == Guid.Empty ||
                row.ShareStatusChecked)
                continue;
            // Marking the row checked before the read starts stops repeated refreshes from
            // launching duplicate reads. A cancelled read clears the flag again so the row is
            // retried.
            row.ShareStatusChecked = true;
            row.IsShareStatusLoading = true;
            _ = LoadRecordingShareStatusAsync(
                archiveId, row, currentAuthentication.UserId);
        }
    }

    /// <summary>
    /// Reads one archive's share flag in the background and writes it to the row only if the user,
    /// the open modal, the list lifecycle and the row's ShareStatusVersion are all unchanged.
    /// ShareRecording and ToggleRecordingShare bump that version, so their newer value is never
    /// overwritten by this read.
    /// </summary>
    private async Task LoadRecordingShareStatusAsync(
        Guid archiveId, RecordingRowUiState row, string uid)
    {
        if (HasPendingAccountClosure || applicationShutdownTask is not null)
            return;
        using var operation = OwnRecordingIo();
        // The source is shared and created lazily, so CancelRecordingShareReads stops every
        // pending row read with a single Cancel.
        if (recordingShareReadsCancellation is null)
            recordingShareReadsCancellation = new CancellationTokenSource();
        using var cancellation = CancellationTokenSource
            .CreateLinkedTokenSource(recordingShareReadsCancellation.Token);
        var token = cancellation.Token;
        var lifecycle = recordingListLifecycle;
        var version = row.ShareStatusVersion;
        var entered = false;
        try
        {
            // The semaphore limits how many share reads reach the server at once; a cancelled wait
            // never enters it.
            await recordingShareStatusGate.WaitAsync(token);
            entered = true;
            if (currentAuthentication?.UserId != uid || !IsRecordingsModalOpen) return;
            var session = await authentication.GetValidSessionAsync(token);
            token.ThrowIfCancellationRequested();
            if (session is null || session.UserId != uid) return;
            var share = await recordingUploadClient.GetShareAsync(
                session.IdToken, archiveId, token);
            token.ThrowIfCancellationRequested();
            if (currentAuthentication?.UserId == uid && IsRecordingsModalOpen &&
                lifecycle == recordingListLifecycle && row.ShareStatusVersion == version)
            {
                row.IsShareEnabled = share.Enabled;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is HttpRequestException ||
            exception is InvalidDataException)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning,
                "recording.share_status_failed", null, exception);
        }
        finally
        {
            // Loading is reset only while this read still owns the row's version. A cancelled read
            // clears the checked flag so the next visible-row pass asks again.
            if (row.ShareStatusVersion == version)
            {
                row.IsShareStatusLoading = false;
                if (token.IsCancellationRequested) row.ShareStatusChecked = false;
            }
            // The semaphore is released only if WaitAsync succeeded, so a cancelled wait cannot
            // over-release it.
            if (entered) recordingShareStatusGate.Release();
        }
    }

    [RelayCommand]
    private async Task CopyLocalRecordingId(RecordingArchiveItem item)
    {
        if (item is null || transcriptClipboard is null) return;
        // The local folder name is the same "N"-format archive id that the cloud copy command
        // writes.
        await transcriptClipboard.SetTextAsync(Path.GetFileName(item.DirectoryPath));
        ShowSessionIdCopied(item.Ui);
    }

    [RelayCommand]
    private async Task CopyCloudRecordingId(CloudRecordingArchiveItem item)
    {
        if (item is null || transcriptClipboard is null) return;
        await transcriptClipboard.SetTextAsync(item.ArchiveId.ToString("N"));
        ShowSessionIdCopied(item.Ui);
    }

    private void ShowSessionIdCopied(RecordingRowUiState row)
    {
        row.IsSessionIdCopied = true;
        // Each copy increments the row's generation, so only the latest timer clears the mark.
        // Copies at 0 s and 3 s give generations 1 and 2; the first timer at 5 s sees 2 and leaves
        // the mark, and the second clears it at 8 s.
        _ = ClearSessionIdCopiedAsync(row, ++row.SessionIdCopyGeneration);
    }

    private static async Task ClearSessionIdCopiedAsync(RecordingRowUiState row, int generation)
    {
        await Task.Delay(TimeSpan.FromSeconds(5));
        if (generation == row.SessionIdCopyGeneration)
            row.IsSessionIdCopied = false;
    }

    [RelayCommand]
    private void OpenRecordingFolder(RecordingArchiveItem item)
    {
        if (item is null || !Directory.Exists(item.DirectoryPath))
            return;
        // The folder path is passed as a separate argument without the shell, so spaces or special
        // characters in it are not reinterpreted.
        Process.Start(new ProcessStartInfo("explorer.exe")
        {
            UseShellExecute = false,
            ArgumentList = { item.DirectoryPath }
        });
    }

    [RelayCommand]
    private void ShowLocalRecordingInfo(RecordingArchiveItem item)
    {
        if (item is null) return;
        RecordingListInfoTitle = "Thông tin bản ghi trên máy";
        RecordingListInfoText =
            $"Tạo: {item.StartedAtLabel}\nThời lượng nguồn: {item.ShortDurationLabel}\n{item.LanguageDetailLabel}\n{item.DetailsLabel}\nVị trí: {item.DirectoryPath}\nCloud: {item.CloudStatusLabel}";
        IsRecordingListInfoOpen = true;
    }

    [RelayCommand]
    private void ShowCloudRecordingInfo(CloudRecordingArchiveItem item)
    {
        if (item is null) return;
        RecordingListInfoTitle = "Thông tin bản ghi trên cloud";
        RecordingListInfoText =
            $"Tạo: {item.DateLabel}\nThời lượng: {item.DurationLabel}\n{item.LanguageDetailLabel}\n{item.DetailsLabel}\nVị trí: Cloud · {item.SessionIdLabel}";
        IsRecordingListInfoOpen = true;
    }

    [RelayCommand]
    private void CloseRecordingListInfo()
    {
        IsRecordingListInfoOpen = false;
    }

    /// <summary>
    /// Opens the share panel in its loading state and then fills it from the server. Local items
    /// qualify only when uploaded, not busy, and named by an "N" GUID; cloud items always qualify,
    /// and anything else is ignored.
    /// </summary>
    [RelayCommand]
    private async Task ShareRecording(object item)
    {
        Guid archiveId;
        switch (item)
        {
            case RecordingArchiveItem local when local.IsUploaded &&
                !local.UploadProgress.IsBusy &&
                Guid.TryParseExact(Path.GetFileName(local.DirectoryPath), "N",
                    out archiveId):
                break;
            case CloudRecordingArchiveItem cloud:
                archiveId = cloud.ArchiveId;
                break;
            default:
                return;
        }
        if (recordingUploadClient is null || authentication is null ||
            currentAuthentication is null || HasPendingAccountClosure ||
            applicationShutdownTask is not null ||
            recordingCloudMutationActive) return;
        // A previous panel read is cancelled so only the most recent open can populate the panel.
        recordingShareRead?.Cancel();
        using var operation = OwnRecordingAction();
        recordingShareRead = operation;
        var token = operation.Token;
        var uid = currentAuthentication.UserId;
        recordingListShareArchiveId = archiveId;
        // The generation identifies this opening; closing the panel or opening it again bumps it,
        // so this read's result or error is ignored afterwards.
        var generation = ++recordingListShareGeneration;
        // The panel is cleared before the first await so it never shows the previous archive's
        // link or state.
        RecordingListShareUrl = "";
        IsRecordingListShareEnabled = false;
        IsRecordingListShareCopied = false;
        recordingListShareCopyGeneration++;
        IsRecordingListShareLoading = true;
        IsRecordingListShareOpen = true;
        try
        {
            var session = await authentication.GetValidSessionAsync(token);
            token.ThrowIfCancellationRequested();
            if (session is null || session.UserId != uid)
                throw new IOException("Phiên đăng nhập đã hết hạn.");
            var share = await recordingUploadClient.GetShareAsync(
                session.IdToken, archiveId, token);
            token.ThrowIfCancellationRequested();
            if (IsRecordingListShareOpen &&
                recordingListShareGeneration == generation &&
                recordingListShareArchiveId == archiveId)
            {
                if (currentAuthentication?.UserId == uid)
                {
                    RecordingListShareUrl = share.Url;
                    IsRecordingListShareEnabled = share.Enabled;
                    // Bumping the row version makes any background status read for this row
                    // discard its older answer.
                    var row = GetRecordingRowState(archiveId.ToString("N"));
                    row.ShareStatusVersion++;
                    row.ShareStatusChecked = true;
                    row.IsShareStatusLoading = false;
                    row.IsShareEnabled = share.Enabled;
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Sign-out or lifecycle cancellation already closed this flow.
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is HttpRequestException ||
            exception is InvalidDataException)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning,
                "recording.share_enable_failed", null, exception);
            // The panel is closed with an error only if this is still the current opening for the
            // same user and it was not cancelled.
            if (!token.IsCancellationRequested &&
                currentAuthentication?.UserId == uid &&
                recordingListShareGeneration == generation)
            {
                IsRecordingListShareOpen = false;
                ShowErrorAlert(
                    "Không đọc được trạng thái chia sẻ",
                    "Kiểm tra bản ghi đã tải đủ và kết nối mạng, rồi thử lại.");
            }
        }
        finally
        {
            // The field is cleared only if a newer ShareRecording has not already replaced it.
            if (ReferenceEquals(recordingShareRead, operation))
                recordingShareRead = null;
            if (recordingListShareGeneration == generation)
                IsRecordingListShareLoading = false;
        }
    }

    [RelayCommand]
    private void CloseRecordingListShare()
    {
        recordingShareRead?.Cancel();
        // The generation bump makes pending reads and toggles skip their panel updates, and the
        // copy-generation bump stops the pending copied-mark timer.
        recordingListShareGeneration++;
        recordingShareMutation?.Cancel();
        recordingListShareCopyGeneration++;
        IsRecordingListShareCopied = false;
        IsRecordingListShareOpen = false;
        IsRecordingListShareLoading = false;
    }

    [RelayCommand]
    private async Task CopyRecordingShareLink()
    {
        // Clipboard content requires an explicit user gesture; opening the panel does not copy data.
        if (!IsRecordingListShareEnabled || IsRecordingListShareLoading ||
            RecordingListShareUrl.Length == 0 || transcriptClipboard is null)
            return;
        // The generation and link are captured because the panel can close, reopen or switch off
        // sharing while the clipboard call is awaited; the mark is set only if none of that
        // happened.
        var generation = recordingListShareGeneration;
        var url = RecordingListShareUrl;
        await transcriptClipboard.SetTextAsync(url);
        if (!IsRecordingListShareOpen ||
            generation != recordingListShareGeneration ||
            !IsRecordingListShareEnabled ||
            RecordingListShareUrl != url)
            return;
        IsRecordingListShareCopied = true;
        // The copy generation is incremented so that an older five-second timer cannot clear this
        // newer mark early.
        _ = ClearRecordingShareCopiedAsync(++recordingListShareCopyGeneration);
    }

    private async Task ClearRecordingShareCopiedAsync(int generation)
    {
        await Task.Delay(TimeSpan.FromSeconds(5));
        if (generation == recordingListShareCopyGeneration)
            IsRecordingListShareCopied = false;
    }

    /// <summary>
    /// Turns sharing on or off for the archive in the open panel, based on the state shown when the
    /// command started. Enabling takes the link the server returns; disabling keeps the current
    /// one. The mutation flag blocks a second toggle and new panel opens until the finally block
    /// clears it.
    /// </summary>
    [RelayCommand]
    private async Task ToggleRecordingShare()
    {
        if (recordingListShareArchiveId == Guid.Empty ||
            recordingUploadClient is null || authentication is null ||
            currentAuthentication is null || IsRecordingListShareLoading ||
            !IsRecordingListShareOpen || HasPendingAccountClosure ||
            applicationShutdownTask is not null || recordingCloudMutationActive) return;
        using var operation = OwnRecordingAction();
        var token = operation.Token;
        var uid = currentAuthentication.UserId;
        var lifecycle = recordingListLifecycle;
        recordingCloudMutationActive = true;
        recordingShareMutation = operation;
        var archiveId = recordingListShareArchiveId;
        var generation = recordingListShareGeneration;
        var wasEnabled = IsRecordingListShareEnabled;
        IsRecordingListShareLoading = true;
        try
        {
            var session = await authentication.GetValidSessionAsync(token);
            token.ThrowIfCancellationRequested();
            if (session is null || session.UserId != uid)
                throw new IOException("Phiên đăng nhập đã hết hạn.");
            var url = RecordingListShareUrl;
            if (wasEnabled)
                await recordingUploadClient.DisableShareAsync(
                    session.IdToken, archiveId, token);
            else
                url = (await recordingUploadClient.EnableShareAsync(
                    session.IdToken, archiveId, token)).Url;
            token.ThrowIfCancellationRequested();
            // Nothing is updated if the user, the list lifecycle or the panel generation changed
            // during the call, so closing the panel also skips the row update.
            if (currentAuthentication?.UserId != uid ||
                lifecycle != recordingListLifecycle ||
                generation != recordingListShareGeneration) return;
            // The row version bump makes in-flight background status reads drop their now outdated
            // values.
            var row = GetRecordingRowState(archiveId.ToString("N"));
            row.ShareStatusVersion++;
            row.ShareStatusChecked = true;
            row.IsShareStatusLoading = false;
            row.IsShareEnabled = !wasEnabled;
            if (IsRecordingListShareOpen &&
                recordingListShareGeneration == generation &&
                recordingListShareArchiveId == archiveId)
            {
                if (currentAuthentication?.UserId == uid)
                {
                    RecordingListShareUrl = url;
                    IsRecordingListShareEnabled = !wasEnabled;
                    // Turning sharing off removes the copied mark and cancels its timer, since the
                    // copied link no longer works.
                    if (wasEnabled)
                    {
                        recordingListShareCopyGeneration++;
                        IsRecordingListShareCopied = false;
                    }
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Cloud or local sign-out cancelled this global owner.
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is HttpRequestException ||
            exception is InvalidDataException)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning,
                "recording.share_toggle_failed", null, exception);
            if (!token.IsCancellationRequested &&
                currentAuthentication?.UserId == uid &&
                lifecycle == recordingListLifecycle &&
                generation == recordingListShareGeneration)
            {
                ShowErrorAlert(
                    "Không đổi được trạng thái chia sẻ",
                    "Kiểm tra bản ghi đã tải đủ và kết nối mạng, rồi thử lại.");
            }
        }
        finally
        {
            // These are cleared on success, error and cancellation alike, so a failed toggle never
            // leaves the panel locked.
            recordingShareMutation = null;
            recordingCloudMutationActive = false;
            if (recordingListShareGeneration == generation)
                IsRecordingListShareLoading = false;
        }
    }

    [RelayCommand]
    private void RenameLocalRecording(RecordingArchiveItem item)
    {
        if (item is null || item.UploadProgress.IsBusy) return;
        // Only one rename target is kept at a time; setting one clears the other kind.
        pendingLocalRecording = item;
        pendingCloudRecording = null;
        RecordingListRenameText = item.Ui.DisplayName;
        IsRecordingListRenameOpen = true;
    }

    [RelayCommand]
    private void RenameCloudRecording(CloudRecordingArchiveItem item)
    {
        if (item is null) return;
        pendingLocalRecording = null;
        pendingCloudRecording = item;
        RecordingListRenameText = item.Ui.DisplayName;
        IsRecordingListRenameOpen = true;
    }

    [RelayCommand]
    private void CancelRecordingListRename()
    {
        // Cancels an in-flight rename request as well as closing the dialog.
        recordingRenameMutation?.Cancel();
        IsRecordingListRenameOpen = false;
    }

    /// <summary>
    /// Replaces every row's display name with the server's list. All names are cleared first, so an
    /// archive the server no longer names falls back to an empty name. Cancellation is rethrown to
    /// the caller; network or data errors are only logged and leave the names as they were.
    /// </summary>
    private async Task LoadRecordingDisplayNamesAsync(
        string? uid, CancellationToken token)
    {
        if (uid is null || recordingUploadClient is null || authentication is null) return;
        try
        {
            var session = await authentication.GetValidSessionAsync(token);
            if (session is null || session.UserId != uid || currentAuthentication?.UserId != uid) return;
            var names = await recordingUploadClient.ListDisplayNamesAsync(session.IdToken, token);
            // Checked again after the await, so a sign-out during the request does not write
            // another user's names.
            if (token.IsCancellationRequested || currentAuthentication?.UserId != uid) return;
            foreach (var item in RecordingArchives)
                item.Ui.DisplayName = "";
            foreach (var item in CloudRecordingArchives)
                item.Ui.DisplayName = "";
            foreach (var name in names)
                GetRecordingRowState(name.ArchiveId.ToString("N")).DisplayName = name.Name;
            RefreshRecordingListUi();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is HttpRequestException ||
            exception is InvalidDataException)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning,
                "recording.names_load_failed", null, exception);
        }
    }

    [RelayCommand]
    private void RequestDeleteLocalRecording(RecordingArchiveItem item)
    {
        // Deletion is refused while another local delete or a cloud download runs, while the
        // item's upload is busy, or while the session is still recording.
        if (item is null || localRecordingDeleteActive || IsCloudRecordingDownloading ||
            item.UploadProgress.IsBusy || item.StatusLabel == "Đang ghi") return;
        pendingLocalDeletions = new[] { item };
        pendingCloudDeletions = Array.Empty<CloudRecordingArchiveItem>();
        RecordingListDeleteTitle = "Xóa bản ghi khỏi máy?";
        RecordingListDeleteButtonLabel = "Xóa khỏi máy";
        // The warning depends on the upload state: uploaded recordings can be downloaded again,
        // while a partly uploaded one would lose its unsent files for good.
        RecordingListDeleteMessage = item.IsUploaded
            ? "Bản ghi đã lưu đầy đủ trên cloud. Xóa khỏi máy sẽ giải phóng " +
              FormatRecordingListSize(item.SizeBytes) + ". Bạn vẫn có thể tải lại sau."
            : "Một số tệp của phiên chưa được tải lên cloud. Xóa khỏi máy sẽ làm mất vĩnh viễn các tệp đó (" +
              FormatRecordingListSize(item.SizeBytes) + ").";
        IsRecordingListDeleteOpen = true;
    }
}
