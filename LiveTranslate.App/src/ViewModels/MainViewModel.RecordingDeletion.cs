/*
 * Stages local or cloud recordings for deletion behind a confirmation dialog, runs the confirmed
 * deletion, and derives the filtered, paged views, counts and labels of the recording list. The
 * request commands fill exactly one of pendingLocalDeletions or pendingCloudDeletions, empty the
 * other, and open the dialog. ConfirmRecordingListDelete then takes the cloud branch if any cloud
 * item is staged, and otherwise deletes local folders on the thread pool. Both deletion paths
 * capture the user id and recordingListLifecycle before their first await, and touch list state
 * afterwards only while those still match. List properties are recomputed on every read, and
 * RefreshRecordingListUi clamps the page and raises their change notifications.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Security.Windows;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Only stages items and opens the dialog; the open tab decides whether the cloud or the local
    /// selection is staged.
    /// </summary>
    [RelayCommand]
    private void RequestDeleteSelectedRecordings()
    {
        // While a local deletion runs, no new confirmation is opened.
        if (localRecordingDeleteActive)
        {
            return;
        }
        if (IsCloudRecordingsOpen)
        {
            if (IsCloudRecordingDownloading)
            {
                return;
            }
            CloudRecordingArchiveItem[] selectedCloud = CloudRecordingArchives
                .Where(static item => item.Ui.IsSelected)
                .ToArray();
            if (selectedCloud.Length == 0)
            {
                return;
            }

            // Emptying the local set and filling the cloud set makes ConfirmRecordingListDelete
            // take its cloud branch.
            pendingLocalDeletions = [];
            pendingCloudDeletions = selectedCloud;
            RecordingListDeleteTitle = "Xóa bản ghi khỏi cloud?";
            RecordingListDeleteButtonLabel = "Xóa vĩnh viễn khỏi cloud";
            RecordingListDeleteMessage = $"Xóa vĩnh viễn {selectedCloud.Length} phiên trên cloud. Bản trên máy, nếu có, vẫn được giữ. Không thể khôi phục các bản cloud sau khi xóa.";
            IsRecordingListDeleteOpen = true;
            return;
        }
        // Ticked rows that are uploading or whose status is "Đang ghi" are left out, so the count
        // and size in the message cover only rows that will be deleted.
        RecordingArchiveItem[] selected = RecordingArchives
            .Where(static item =>
                item.Ui.IsSelected
                && !item.UploadProgress.IsBusy
                && item.StatusLabel != "Đang ghi")
            .ToArray();
        if (selected.Length == 0)
        {
            return;
        }

        pendingLocalDeletions = selected;
        pendingCloudDeletions = [];
        RecordingListDeleteTitle = "Xóa bản ghi khỏi máy?";
        RecordingListDeleteButtonLabel = "Xóa khỏi máy";
        // Rows not fully uploaded decide the warning; for example, 3 selected with 1 not uploaded
        // warns that 1 session is lost for good, while 0 says the cloud copies remain.
        int unsynced = selected.Count(static item => !item.IsUploaded);
        RecordingListDeleteMessage =
            $"Xóa {selected.Length} phiên khỏi máy, giải phóng {FormatRecordingListSize(selected.Sum(static item => item.SizeBytes))}. " +
            (unsynced > 0
                ? $"{unsynced} phiên chưa tải lên đầy đủ; các tệp này sẽ mất vĩnh viễn."
                : "Các bản cloud vẫn còn và có thể tải lại.");
        IsRecordingListDeleteOpen = true;
    }

    [RelayCommand]
    private void CancelRecordingListDelete() => IsRecordingListDeleteOpen = false;

    /// <summary>
    /// Refuses to run while the dialog is closed, a local or cloud deletion is in progress, an
    /// account closure is pending, or shutdown has begun; the dialog closes before any await.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmRecordingListDelete()
    {
        if (!IsRecordingListDeleteOpen
            || localRecordingDeleteActive
            || HasPendingAccountClosure
            || applicationShutdownTask is not null
            || recordingCloudMutationActive)
        {
            return;
        }
        IsRecordingListDeleteOpen = false;
        // The staged cloud set is checked first, so a staged cloud set always wins over local
        // items.
        if (pendingCloudDeletions.Length > 0)
        {
            if (IsRecordingsUploading || IsCloudRecordingDownloading)
            {
                return;
            }
            await DeletePendingCloudRecordingsAsync();
            return;
        }
        // Copying and then clearing the staged set keeps later requests from changing the set this
        // run works on.
        RecordingArchiveItem[] selected = pendingLocalDeletions.ToArray();
        pendingLocalDeletions = [];
        // Re-checks eligibility, because a row may have started uploading or recording between the
        // request and the confirmation.
        if (selected.Length == 0
            || IsCloudRecordingDownloading
            || selected.Any(static item => item.UploadProgress.IsBusy || item.StatusLabel == "Đang ghi"))
        {
            return;
        }
        // The user id, lifecycle counter and root folders are captured before the first await;
        // later comparisons against them detect a sign-out or list reset during the deletion.
        string? uid = currentAuthentication?.UserId;
        int lifecycle = recordingListLifecycle;
        string recordingRoot = automaticRecordingRootDirectory;
        string legacyRoot = legacyRecordingRootDirectory;
        Action<string, string, string, string> deleteFiles = DeleteLocalRecordingFiles;
        // The flag blocks new requests and confirmations until the finally block clears it;
        // incrementing the read version and cancelling the current index read stop an index read
        // started earlier, and the refresh flag makes the next load reread the index.
        localRecordingDeleteActive = true;
        recordingIndexReadVersion++;
        recordingIndexReadCancellation?.Cancel();
        recordingArchiveIndexNeedsRefresh = true;
        using IDisposable operation = OwnRecordingIo();
        try
        {
            // Waits for pending index IO to finish before any folder is removed.
            await RecordingIndexIoCompletion;
            foreach (RecordingArchiveItem item in selected)
            {
                // Each folder is deleted on the thread pool; the first IO or permission failure is
                // logged and stops the loop, so later items are not tried and folders already
                // removed stay removed.
                try
                {
                    await Task.Run(() =>
                        deleteFiles(item.DirectoryPath, recordingRoot, legacyRoot, uid!));
                    recordingArchiveIndexNeedsRefresh = true;
                    // Row UI state is keyed by folder name and is dropped only while the same user
                    // and list lifecycle are still current.
                    if (currentAuthentication?.UserId == uid
                        && lifecycle == recordingListLifecycle)
                    {
                        recordingRowStates.Remove(Path.GetFileName(item.DirectoryPath));
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    diagnosticLog.Write(
                        DiagnosticLogLevel.Warning,
                        "recording.local_delete_failed",
                        exception: exception);
                    if (currentAuthentication?.UserId == uid
                        && lifecycle == recordingListLifecycle
                        && IsRecordingsModalOpen)
                    {
                        ShowErrorAlert(
                            "Không xóa được bản ghi",
                            ["Kiểm tra thư mục và thử lại."]);
                    }
                    break;
                }
            }
            // The list is reloaded only if the user, lifecycle and open modal are unchanged since
            // the deletion started.
            if (currentAuthentication?.UserId == uid
                && lifecycle == recordingListLifecycle
                && IsRecordingsModalOpen)
            {
                await LoadRecordingsAsync(false);
            }
        }
        finally
        {
            // Cleared in finally so that an exception the catch does not handle still unblocks
            // later deletions.
            localRecordingDeleteActive = false;
        }
    }

    /// <summary>
    /// Deletes a recording folder only after checking where it lives, its name, its owner, and
    /// every entry in its tree. A separator is appended to each root, so a root of C:\Rec becomes
    /// C:\Rec\ and does not match C:\Recordings2\x; the comparison ignores case.
    /// </summary>
    internal static void DeleteLocalRecordingDirectory(
        string path,
        string recordingRoot,
        string legacyRecordingRoot,
        string uid)
    {
        string rootPrefix = Path.GetFullPath(recordingRoot).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        string legacyPrefix = Path.GetFullPath(legacyRecordingRoot)
            .TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(path);
        if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
            && !fullPath.StartsWith(legacyPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Đường dẫn bản ghi nằm ngoài thư mục dữ liệu.");
        }
        // The folder name must be a 32-digit GUID in "N" format, the folder must not be a reparse
        // point, and the upload state's OwnerUid must equal uid; a null state gives a null owner,
        // which fails for any non-null uid.
        if (!Guid.TryParseExact(Path.GetFileName(fullPath), "N", out _)
            || (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0
            || RecordingArchiveUploadState.Read(fullPath)?.OwnerUid != uid)
        {
            throw new IOException("Không thể xác minh chủ sở hữu hoặc thư mục bản ghi.");
        }

        // Walks the whole tree with an explicit stack before deleting anything; any reparse point
        // throws before Directory.Delete runs, and reparse directories are never pushed because
        // the throw comes first.
        Stack<string> pending = new();
        pending.Push(fullPath);
        while (pending.TryPop(out string? directory))
        {
            foreach (string child in Directory.EnumerateFileSystemEntries(directory))
            {
                FileAttributes attributes = File.GetAttributes(child);
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("Thư mục bản ghi chứa liên kết không an toàn.");
                }
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    pending.Push(child);
                }
            }
        }
        // Reached only after every entry in the tree passed the check.
        Directory.Delete(fullPath, recursive: true);
    }

    /// <summary>
    /// Stages a single cloud archive; the guards in ConfirmRecordingListDelete still apply when it
    /// is confirmed.
    /// </summary>
    [RelayCommand]
    private void RequestDeleteCloudRecording(CloudRecordingArchiveItem? item)
    {
        if (item is null || IsCloudRecordingDownloading)
        {
            return;
        }
        pendingLocalDeletions = [];
        pendingCloudDeletions = [item];
        RecordingListDeleteTitle = "Xóa bản ghi khỏi cloud?";
        RecordingListDeleteButtonLabel = "Xóa vĩnh viễn khỏi cloud";
        RecordingListDeleteMessage = $"Phiên {item.ArchiveId:N} sẽ bị xóa vĩnh viễn khỏi cloud. Bản trên máy, nếu có, vẫn được giữ. Không thể khôi phục bản cloud sau khi xóa.";
        IsRecordingListDeleteOpen = true;
    }

    /// <summary>
    /// Deletes the staged archives from the cloud one at a time, then clears the upload state of
    /// any matching local copy so that copy is kept but no longer counted as uploaded.
    /// </summary>
    private async Task DeletePendingCloudRecordingsAsync()
    {
        if (recordingUploadClient is null || authentication is null || currentAuthentication is null)
        {
            return;
        }
        using RecordingActionOwner operation = OwnRecordingAction();
        CancellationToken token = operation.Token;
        string uid = currentAuthentication.UserId;
        int lifecycle = recordingListLifecycle;
        CloudRecordingArchiveItem[] archives = pendingCloudDeletions.ToArray();
        pendingCloudDeletions = [];
        // Local copies are matched against this snapshot, taken before the first await.
        RecordingArchiveItem[] localCopies = RecordingArchives.ToArray();
        recordingCloudMutationActive = true;
        try
        {
            foreach (CloudRecordingArchiveItem item in archives)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    // A session is fetched for each archive; a missing session or a different user
                    // raises IOException, which the catch below logs before stopping the loop.
                    AuthenticationSession? session = await authentication.GetValidSessionAsync(token);
                    token.ThrowIfCancellationRequested();
                    if (session is null || session.UserId != uid || currentAuthentication?.UserId != uid)
                    {
                        throw new IOException("Phiên đăng nhập đã hết hạn.");
                    }
                    await recordingUploadClient.DeleteCloudArchiveAsync(session.IdToken, item.ArchiveId, token);
                    // A local copy matches when its folder name equals the archive id in "N"
                    // format, ignoring case; its upload state and index entry are updated on the
                    // thread pool.
                    RecordingArchiveItem? local = localCopies.FirstOrDefault(archive =>
                        Path.GetFileName(archive.DirectoryPath).Equals(
                            item.ArchiveId.ToString("N"),
                            StringComparison.OrdinalIgnoreCase));
                    if (local is not null)
                    {
                        await Task.Run(async () =>
                        {
                            await RecordingArchiveUploadState.ClearUploadedAsync(local.DirectoryPath, uid)
                                .ConfigureAwait(false);
                            await recordingArchiveIndex.UpdateArchiveAsync(local.DirectoryPath, null)
                                .ConfigureAwait(false);
                        });
                    }
                    // The row leaves the visible cloud list only while the token, user and
                    // lifecycle are still current.
                    if (!token.IsCancellationRequested
                        && currentAuthentication?.UserId == uid
                        && lifecycle == recordingListLifecycle)
                    {
                        CloudRecordingArchiveItem? visible = CloudRecordingArchives.FirstOrDefault(archive =>
                            archive.ArchiveId == item.ArchiveId);
                        if (visible is not null)
                        {
                            CloudRecordingArchives.Remove(visible);
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception exception) when (exception is IOException or HttpRequestException or InvalidDataException)
                {
                    diagnosticLog.Write(
                        DiagnosticLogLevel.Warning,
                        "recording.cloud_delete_failed",
                        exception: exception);
                    if (!token.IsCancellationRequested
                        && currentAuthentication?.UserId == uid
                        && lifecycle == recordingListLifecycle
                        && IsRecordingsModalOpen)
                    {
                        ShowErrorAlert(
                            "Không xóa được bản ghi cloud",
                            ["Kiểm tra kết nối hoặc quyền Storage và thử lại."]);
                    }
                    break;
                }
            }

            // Follow-up updates are skipped if the operation was cancelled, the user or lifecycle
            // changed, or the modal closed.
            if (token.IsCancellationRequested
                || currentAuthentication?.UserId != uid
                || lifecycle != recordingListLifecycle
                || !IsRecordingsModalOpen)
            {
                return;
            }
            // Updates the flag and the cloud cache first, then reloads the local list, whose
            // uploaded states may have changed, then refreshes the derived properties.
            HasCloudRecordingArchives = CloudRecordingArchives.Count > 0;
            if (IsCloudRecordingsOpen)
            {
                await SaveCloudCacheAsync(uid);
            }
            if (token.IsCancellationRequested
                || currentAuthentication?.UserId != uid
                || lifecycle != recordingListLifecycle)
            {
                return;
            }
            await LoadRecordingsAsync(false);
            if (!token.IsCancellationRequested
                && currentAuthentication?.UserId == uid
                && lifecycle == recordingListLifecycle)
            {
                RefreshRecordingListUi();
            }
        }
        finally
        {
            recordingCloudMutationActive = false;
        }
    }

    /// <summary>
    /// The active upload is cancelled through its token; a queued one is just removed from the
    /// queue, and path matching ignores case.
    /// </summary>
    [RelayCommand]
    private void CancelRecordingUpload(RecordingArchiveItem? item)
    {
        if (item is null || !item.UploadProgress.IsBusy)
        {
            return;
        }
        if (string.Equals(activeRecordingUploadPath, item.DirectoryPath, StringComparison.OrdinalIgnoreCase))
        {
            activeRecordingUploadCancellation?.Cancel();
            return;
        }
        recordingsUploadQueuedPaths.Remove(item.DirectoryPath);
        item.UploadProgress.IsQueued = false;
    }

    /// <summary>
    /// These strings must match those tested in IsWithinRecordingPeriod.
    /// </summary>
    public IReadOnlyList<string> RecordingListPeriods { get; } =
        ["Tất cả", "Hôm nay", "7 ngày", "30 ngày", "Mọi thời gian"];
    public IReadOnlyList<int> RecordingListPageSizes { get; } = [15, 30, 50, 100];

    public double RecordingListAllFilterWidth => IsRecordingListCompact ? 80d : 100d;
    public double RecordingListRowSpacing => IsRecordingListCompact ? 6d : 12d;
    public double RecordingListPendingFilterWidth => IsRecordingListCompact ? 130d : 145d;
    public double RecordingListUploadingFilterWidth => IsRecordingListCompact ? 110d : 125d;
    public double RecordingListUploadedFilterWidth => IsRecordingListCompact ? 110d : 125d;
    public double RecordingListDateFilterWidth => IsRecordingListCompact ? 160d : 190d;

    /// <summary>
    /// Pages are 1-based; page 2 with a size of 15 skips 15 rows and takes rows 16 to 30, and the
    /// list is re-filtered on each read.
    /// </summary>
    public IReadOnlyList<RecordingArchiveItem> VisibleRecordingArchives =>
        FilterLocal()
            .Skip((RecordingListPage - 1) * RecordingListPageSize)
            .Take(RecordingListPageSize)
            .ToArray();

    public IReadOnlyList<CloudRecordingArchiveItem> VisibleCloudRecordingArchives =>
        FilterCloud()
            .Skip((RecordingListPage - 1) * RecordingListPageSize)
            .Take(RecordingListPageSize)
            .ToArray();

    public bool ShowLocalRecordingListEmptyState =>
        !IsRecordingsLoading && FilterLocal().Count() == 0;

    public bool ShowCloudRecordingListEmptyState =>
        !IsCloudRecordingsLoading && FilterCloud().Count() == 0;

    public int RecordingListTotalCount =>
        IsCloudRecordingsOpen
            ? FilterCloud().Count()
            : FilterLocal().Count();

    /// <summary>
    /// Integer division that rounds up; 31 rows at a size of 15 give (31 + 14) / 15 = 3, and 0 rows
    /// give 1, so there is never less than one page.
    /// </summary>
    public int RecordingListPageCount =>
        Math.Max(1, (RecordingListTotalCount + RecordingListPageSize - 1) / RecordingListPageSize);

    public bool CanRecordingListPageBack => RecordingListPage > 1;
    public bool CanRecordingListPageForward => RecordingListPage < RecordingListPageCount;

    /// <summary>
    /// The not-uploaded count leaves out busy rows, and the uploading count uses IsActive, while
    /// the uploading filter label below counts IsBusy.
    /// </summary>
    public string RecordingListSummary =>
        IsCloudRecordingsOpen
            ? $"{CloudRecordingArchives.Count} phiên trên cloud{(IsCloudRecordingCacheUnverified ? " · dữ liệu đã lưu, chưa đồng bộ" : "")}"
        : $"{RecordingArchives.Count} phiên · {RecordingArchives.Count(item => !item.IsUploaded && !item.UploadProgress.IsBusy)} chưa tải lên · {RecordingArchives.Count(item => item.UploadProgress.IsActive)} đang tải · {RecordingArchives.Count(item => item.IsUploaded)} đã tải đủ";

    public string RecordingListFooter =>
        IsCloudRecordingsOpen
            ? $"Hiển thị {RecordingListTotalCount} phiên trên cloud"
        : $"Hiển thị {RecordingListTotalCount} phiên · Tổng dung lượng: {FormatRecordingListSize(RecordingArchives.Sum(item => item.SizeBytes))} (trên máy)";

    public string RecordingListPageLabel => $"{RecordingListPage} / {RecordingListPageCount}";
    public string RecordingListCurrentPageLabel => RecordingListPage.ToString();
    /// <summary>
    /// Filter strings must match those in SetRecordingListFilter and FilterLocal.
    /// </summary>
    public bool IsRecordingFilterAll => RecordingListFilter == "Tất cả";
    public bool IsRecordingFilterPending => RecordingListFilter == "Chưa tải lên";
    public bool IsRecordingFilterUploading => RecordingListFilter == "Đang tải";
    public bool IsRecordingFilterUploaded => RecordingListFilter == "Đã tải đủ";
    /// <summary>
    /// Only the "all" label follows the open tab; the other three always count local rows.
    /// </summary>
    public string RecordingFilterAllLabel => $"Tất cả ({(IsCloudRecordingsOpen ? CloudRecordingArchives.Count : RecordingArchives.Count)})";
    public string RecordingFilterPendingLabel => $"Chưa tải lên ({RecordingArchives.Count(item => !item.IsUploaded && !item.UploadProgress.IsBusy)})";
    public string RecordingFilterUploadingLabel => $"Đang tải ({RecordingArchives.Count(item => item.UploadProgress.IsBusy)})";
    public string RecordingFilterUploadedLabel => $"Đã tải đủ ({RecordingArchives.Count(item => item.IsUploaded)})";
    public int RecordingListSelectedCount =>
        IsCloudRecordingsOpen
            ? CloudRecordingArchives.Count(static item => item.Ui.IsSelected)
            : RecordingArchives.Count(static item => item.Ui.IsSelected);
    public bool HasRecordingListSelection => RecordingListSelectedCount > 0;
    public string RecordingListSelectedLabel => $"Đã chọn {RecordingListSelectedCount} phiên";
    public string RecordingListSelectedDeleteLabel =>
        IsCloudRecordingsOpen ? "Xóa khỏi cloud" : "Xóa khỏi máy";

    /// <summary>
    /// Uses the same exclusions as the local delete request, plus rows that are already uploaded.
    /// </summary>
    public bool CanUploadSelectedRecordings =>
        !IsCloudRecordingsOpen
        && RecordingArchives.Any(static item =>
            item.Ui.IsSelected
            && !item.IsUploaded
            && item.StatusLabel != "Đang ghi"
            && !item.UploadProgress.IsBusy);

    /// <summary>
    /// Creates the state for a key on first use and subscribes to it once; the state is kept in
    /// recordingRowStates, so selection is held by folder name rather than by row object.
    /// </summary>
    private RecordingRowUiState GetRecordingRowState(string key)
    {
        if (recordingRowStates.TryGetValue(key, out RecordingRowUiState? state))
        {
            return state;
        }
        state = new RecordingRowUiState();
        state.PropertyChanged += RecordingRowSelectionChanged;
        recordingRowStates.Add(key, state);
        return state;
    }

    /// <summary>
    /// Any selection change refreshes counts and labels; setting many rows, as select-all does,
    /// runs one refresh per row.
    /// </summary>
    private void RecordingRowSelectionChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(RecordingRowUiState.IsSelected))
        {
            RefreshRecordingListUi();
        }
    }

    /// <summary>
    /// Folder names are matched ordinally and labels by culture, both ignoring case; the search,
    /// period and status filters must all pass. The query is deferred, so each property that calls
    /// it filters again, and a filter value outside the four known strings matches no row.
    /// </summary>
    private IEnumerable<RecordingArchiveItem> FilterLocal()
    {
        string search = RecordingListSearch.Trim();
        return RecordingArchives.Where(item =>
            (search.Length == 0
                || Path.GetFileName(item.DirectoryPath).Contains(search, StringComparison.OrdinalIgnoreCase)
                || item.Ui.DisplayName.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || item.StartedAtLabel.Contains(search, StringComparison.CurrentCultureIgnoreCase))
            && IsWithinRecordingPeriod(item.StartedAtUtc)
            && (RecordingListFilter == "Tất cả"
                || (RecordingListFilter == "Chưa tải lên" && !item.IsUploaded && !item.UploadProgress.IsBusy)
                || (RecordingListFilter == "Đang tải" && item.UploadProgress.IsBusy)
                || (RecordingListFilter == "Đã tải đủ" && item.IsUploaded)));
    }

    /// <summary>
    /// The status filter does not apply to cloud rows; the date falls back to UploadedAtUtc when
    /// there is no summary start time.
    /// </summary>
    private IEnumerable<CloudRecordingArchiveItem> FilterCloud()
    {
        string search = RecordingListSearch.Trim();
        return CloudRecordingArchives.Where(item =>
            (search.Length == 0
                || item.ArchiveId.ToString("N").Contains(search, StringComparison.OrdinalIgnoreCase)
                || item.Ui.DisplayName.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || item.DateLabel.Contains(search, StringComparison.CurrentCultureIgnoreCase))
            && IsWithinRecordingPeriod(item.Summary?.StartedAtUtc ?? item.UploadedAtUtc));
    }

    /// <summary>
    /// Compares local calendar dates: with today the 10th, "7 ngày" keeps the 4th onward and "30
    /// ngày" keeps 29 days back. A null date passes only under "Mọi thời gian"; under "Tất cả" it
    /// fails, and a dated row passes through the default arm.
    /// </summary>
    private bool IsWithinRecordingPeriod(DateTimeOffset? value)
    {
        if (RecordingListPeriod == "Mọi thời gian")
        {
            return true;
        }
        if (value is null)
        {
            return false;
        }
        DateTime localDate = value.Value.ToLocalTime().Date;
        DateTime today = DateTime.Today;
        return RecordingListPeriod switch
        {
            "Hôm nay" => localDate == today,
            "7 ngày" => localDate >= today.AddDays(-6),
            "30 ngày" => localDate >= today.AddDays(-29),
            _ => true
        };
    }

    /// <summary>
    /// The page is clamped before notifying, so bindings never read an empty page past the end; for
    /// example, page 3 drops to 2 when only 2 pages remain.
    /// </summary>
    private void RefreshRecordingListUi()
    {
        if (RecordingListPage > RecordingListPageCount)
        {
            RecordingListPage = RecordingListPageCount;
        }
        OnPropertyChanged(nameof(VisibleRecordingArchives));
        OnPropertyChanged(nameof(VisibleCloudRecordingArchives));
        OnPropertyChanged(nameof(ShowLocalRecordingListEmptyState));
        OnPropertyChanged(nameof(ShowCloudRecordingListEmptyState));
        OnPropertyChanged(nameof(RecordingListTotalCount));
        OnPropertyChanged(nameof(RecordingListPageCount));
        OnPropertyChanged(nameof(CanRecordingListPageBack));
        OnPropertyChanged(nameof(CanRecordingListPageForward));
        OnPropertyChanged(nameof(RecordingListSummary));
        OnPropertyChanged(nameof(RecordingListFooter));
        OnPropertyChanged(nameof(RecordingListPageLabel));
        OnPropertyChanged(nameof(RecordingListCurrentPageLabel));
        OnPropertyChanged(nameof(RecordingFilterAllLabel));
        OnPropertyChanged(nameof(RecordingFilterPendingLabel));
        OnPropertyChanged(nameof(RecordingFilterUploadingLabel));
        OnPropertyChanged(nameof(RecordingFilterUploadedLabel));
        OnPropertyChanged(nameof(RecordingListSelectedCount));
        OnPropertyChanged(nameof(HasRecordingListSelection));
        OnPropertyChanged(nameof(RecordingListSelectedLabel));
        OnPropertyChanged(nameof(RecordingListSelectedDeleteLabel));
        OnPropertyChanged(nameof(CanUploadSelectedRecordings));
        LoadVisibleRecordingShareStates();
    }

    /// <summary>
    /// Selects only rows on the current page of the open tab.
    /// </summary>
    [RelayCommand]
    private void SelectAllVisibleRecordings()
    {
        if (IsCloudRecordingsOpen)
        {
            foreach (CloudRecordingArchiveItem item in VisibleCloudRecordingArchives)
            {
                item.Ui.IsSelected = true;
            }
        }
        else
        {
            foreach (RecordingArchiveItem item in VisibleRecordingArchives)
            {
                item.Ui.IsSelected = true;
            }
        }
    }

    /// <summary>
    /// Clears the selection in both lists, whatever tab is open.
    /// </summary>
    [RelayCommand]
    private void ClearRecordingListSelection()
    {
        foreach (RecordingArchiveItem item in RecordingArchives)
        {
            item.Ui.IsSelected = false;
        }
        foreach (CloudRecordingArchiveItem item in CloudRecordingArchives)
        {
            item.Ui.IsSelected = false;
        }
    }

    /// <summary>
    /// Passes every selected local row, without the narrowing that CanUploadSelectedRecordings
    /// applies.
    /// </summary>
    [RelayCommand]
    private void UploadSelectedRecordings() =>
        EnqueueRecordingUploads(RecordingArchives.Where(static item => item.Ui.IsSelected).ToArray());

    /// <summary>
    /// Paging stays between 1 and RecordingListPageCount through the Can properties.
    /// </summary>
    [RelayCommand]
    private void RecordingListNextPage()
    {
        if (CanRecordingListPageForward)
        {
            RecordingListPage++;
        }
    }

    [RelayCommand]
    private void RecordingListPreviousPage()
    {
        if (CanRecordingListPageBack)
        {
            RecordingListPage--;
        }
    }

    /// <summary>
    /// Other values are ignored, so the filter stays one of the four strings FilterLocal
    /// understands.
    /// </summary>
    [RelayCommand]
    private void SetRecordingListFilter(string? value)
    {
        if (value is "Tất cả" or "Chưa tải lên" or "Đang tải" or "Đã tải đủ")
        {
            RecordingListFilter = value;
        }
    }
}
