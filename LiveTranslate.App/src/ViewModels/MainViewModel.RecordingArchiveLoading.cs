/*
 * Part of the main view model that handles several things: the account's translation-mode policy,
 * noise-gate display values, the diagnostic log folder, the provider connection test, and the
 * local recording archive list with its pending-upload count. Each async path takes a snapshot
 * before it awaits: the signed-in user id, a revision or version counter, and its own
 * CancellationTokenSource. After the await it compares these again, so a result from a superseded
 * run or a different account is dropped. Translation-mode refreshes chain onto one shared
 * completion task. Index reads and list loads share the recordingArchiveIndexNeedsRefresh flag,
 * which decides whether the next read does a full rescan or a plain load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Audio.Windows;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Providers.OpenAI;
using LiveTranslate.Security.Windows;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Applies an account's translation-mode policy. An invalid default falls back to "quick". The
    /// requested mode is chosen by id if a model has that id; otherwise the default's model is
    /// used. The applyingAccountTranslationMode flag is set only while SelectedTranslationModel is
    /// assigned, so code that reads it during that change sees an account-driven update.
    /// </summary>
    private void ApplyAccountTranslationMode(
        string defaultMode,
        bool canChange,
        string selectedMode)
    {
        accountDefaultTranslationMode = TranslationModes.IsValid(defaultMode)
            ? defaultMode
            : "quick";
        CanChangeTranslationModel = canChange;
        applyingAccountTranslationMode = true;
        // First throws if TranslationModels has no entry whose id equals the resolved default. For
        // example, selectedMode "x" with default "quick" selects the "quick" model.
        SelectedTranslationModel = TranslationModels.FirstOrDefault(model => model.Id == selectedMode)
            ?? TranslationModels.First(model => model.Id == accountDefaultTranslationMode);
        lastAcceptedTranslationModel = SelectedTranslationModel;
        applyingAccountTranslationMode = false;
    }

    /// <summary>
    /// Returns a completed task when no account or services are present, or during account closure
    /// or shutdown. Otherwise it publishes a completion task that settles when this refresh ends.
    /// </summary>
    [RelayCommand]
    private Task RefreshTranslationModePolicy()
    {
        if (currentAuthentication is null
            || authentication is null
            || accountBootstrap is null
            || HasPendingAccountClosure
            || applicationShutdownTask is not null)
        {
            return Task.CompletedTask;
        }
        // RunContinuationsAsynchronously keeps code that awaits the shared completion from running
        // inline inside TrySetResult.
        var settled = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // If refresh A is still pending when refresh B starts, the shared task becomes WhenAll(A,
        // B), so awaiting it covers every refresh in flight.
        translationModePolicyRefreshCompletion = translationModePolicyRefreshCompletion.IsCompleted
            ? settled.Task
            : Task.WhenAll(translationModePolicyRefreshCompletion, settled.Task);
        return RefreshAndSettleAsync();

        async Task RefreshAndSettleAsync()
        {
            try
            {
                await RefreshTranslationModePolicyCoreAsync();
            }
            finally
            {
                // Settling in finally guarantees that awaiters of the shared completion are
                // released even if the core refresh fails.
                settled.TrySetResult();
            }
        }
    }

    private async Task RefreshTranslationModePolicyCoreAsync()
    {
        if (currentAuthentication is null
            || authentication is null
            || accountBootstrap is null)
        {
            return;
        }
        // The user id is captured before any await so each later step can confirm the same account
        // is still signed in.
        var userId = currentAuthentication.UserId;
        try
        {
            var session = await authentication
                .GetValidSessionAsync(CancellationToken.None);
            // A missing session, or one belonging to another user, ends the refresh without
            // applying or reporting anything.
            if (session is null || session.UserId != userId)
            {
                return;
            }
            var refreshed = await accountBootstrap
                .LoadAsync(session.IdToken, CancellationToken.None);
            // This is checked again after the network load, because the account may have changed,
            // or closure or shutdown may have begun, while it ran.
            if (currentAuthentication?.UserId != userId
                || HasPendingAccountClosure
                || applicationShutdownTask is not null)
            {
                return;
            }
            // While translation is running, the policy is only stored, and
            // ApplyPendingTranslationModePolicy applies it later. A newer refresh overwrites an
            // older stored one.
            if (IsRunning)
            {
                pendingTranslationModePolicy = (
                    userId,
                    refreshed.Entitlement.TranslationMode,
                    refreshed.Entitlement.CanChangeTranslationMode);
            }
            else
            {
                await ApplyAccountTranslationModeAsync(
                    userId,
                    refreshed.Entitlement.TranslationMode,
                    refreshed.Entitlement.CanChangeTranslationMode);
            }
            diagnosticLog.Write(
                DiagnosticLogLevel.Information,
                "translation_mode.policy_refreshed");
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(
                DiagnosticLogLevel.Warning,
                "translation_mode.policy_refresh_failed",
                exception: exception);
            // The error alert appears only if the same account is still active and the app is not
            // closing, so a stale failure stays silent.
            if (!HasPendingAccountClosure
                && applicationShutdownTask is null
                && currentAuthentication?.UserId == userId)
            {
                ShowErrorAlert(
                    "Không cập nhật được quyền chế độ dịch",
                    "Hãy kiểm tra kết nối rồi đóng và mở lại Cài đặt.");
            }
        }
    }

    /// <summary>
    /// Consumes the stored policy once: the field is cleared before applying, and the policy is
    /// discarded if its owner is no longer the signed-in user. The apply task is not awaited.
    /// </summary>
    private void ApplyPendingTranslationModePolicy()
    {
        if (HasPendingAccountClosure || applicationShutdownTask is not null
            || pendingTranslationModePolicy is not { } pending)
        {
            return;
        }
        pendingTranslationModePolicy = null;
        if (currentAuthentication?.UserId == pending.OwnerUid)
        {
            _ = ApplyAccountTranslationModeAsync(
                pending.OwnerUid,
                pending.MaxMode,
                pending.Flexible);
        }
    }

    public ObservableCollection<NoiseGateModeOption> NoiseGateModes { get; }

    public bool IsCustomNoiseGate => SelectedNoiseGateMode.Id == NoiseGateMode.Custom;

    /// <summary>
    /// The custom format "0" rounds to a whole number, so -42.6 shows as "-43 dBFS".
    /// </summary>
    public string CustomNoiseGateThresholdLabel => $"{CustomNoiseGateThresholdDb:0} dBFS";

    public double MinimumNoiseGateThresholdDb => NoiseGateSettings.MinimumThresholdDb;

    public double MaximumNoiseGateThresholdDb => NoiseGateSettings.MaximumThresholdDb;

    [RelayCommand]
    private void OpenDiagnosticLogs()
    {
        // An alert is shown when the folder is unknown, when there is no folder interaction, or
        // when Open does not return true. The success entry is logged only when the folder opened.
        if (diagnosticLogFolder is null
            || logFolderInteraction?.Open(diagnosticLogFolder) != true)
        {
            ShowErrorAlert(
                "Không mở được thư mục nhật ký",
                "Hãy kiểm tra quyền truy cập thư mục AppData của tài khoản Windows hiện tại.");
            return;
        }
        diagnosticLog.Write(
            DiagnosticLogLevel.Information,
            "diagnostic.folder_opened");
    }

    /// <summary>
    /// Also serves as the command's CanExecute. A test needs a user-entered key, no managed
    /// credentials, no busy secret store, no running session, and no test already in progress.
    /// </summary>
    private bool CanTestProviderConnection()
        => !UsesManagedProviderCredentials
            && !IsSecretStoreBusy
            && !IsRunning
            && !IsProviderTestRunning
            && !string.IsNullOrWhiteSpace(ApiKeyInput);

    /// <summary>
    /// Incrementing providerRevision makes any in-flight test see a mismatch and discard its
    /// result. Cancelling the token then stops that test.
    /// </summary>
    private void InvalidateProviderCheck()
    {
        Interlocked.Increment(ref providerRevision);
        ProviderConnectionValidated = false;
        providerTestCancellation?.Cancel();
        ProviderMessage = "Cấu hình đã thay đổi. Hãy kiểm tra kết nối lại.";
    }

    /// <summary>
    /// The catalog code is preferred. Otherwise the generic LanguageCode result is lowercased.
    /// </summary>
    private static string ProviderLanguageCode(string name)
        => SupportedLanguageCatalog.ByDisplayName(name)?.Code
            ?? LanguageCode(name).ToLowerInvariant();

    [RelayCommand(CanExecute = nameof(CanTestProviderConnection))]
    private async Task TestProviderConnection()
    {
        // The guard is repeated because the method can be invoked directly, not only through the
        // command.
        if (!CanTestProviderConnection())
        {
            return;
        }
        var completion = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // providerTestCompletion lets other code await the end of this test. It settles in finally
        // whatever the outcome.
        providerTestCompletion = completion.Task;
        IsProviderTestRunning = true;
        ProviderConnectionValidated = false;
        // The revision snapshot identifies this test. InvalidateProviderCheck or ClearApiKey
        // bumping it makes the outcome stale.
        var revision = providerRevision;
        // The 20-second timeout cancels the same token that CancelProviderTest cancels, so a
        // timeout and a user cancel are reported alike.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        providerTestCancellation = cancellation;
        ProviderMessage = "Đang mở phiên kiểm tra Server 1… Không thu hoặc gửi âm thanh.";
        try
        {
            diagnosticLog.Write(DiagnosticLogLevel.Information, "provider.connection_test_started",
                new Dictionary<string,object?>{["targetLanguage"]=ProviderLanguageCode(ConnectionTestLanguage)});
            await connectionProbe.ValidateAsync(
                ApiKeyInput.Trim(),
                ProviderLanguageCode(ConnectionTestLanguage),
                cancellation.Token);
            // After a configuration change, the message set by the invalidation is left in place
            // and nothing is marked validated.
            if (revision != providerRevision)
            {
                return;
            }
            // ValidateAsync can return normally after the token fired. That case counts as
            // cancelled, not validated.
            if (cancellation.IsCancellationRequested)
            {
                ProviderMessage = "Đã hủy hoặc hết thời gian kiểm tra kết nối.";
            }
            else
            {
                ProviderConnectionValidated = true;
                diagnosticLog.Write(DiagnosticLogLevel.Information, "provider.connection_test_succeeded");
                ProviderMessage = "Server 1 đã xác nhận setup. Phiên kiểm tra đã đóng; chưa kiểm thử dịch âm thanh hoặc độ trễ.";
            }
        }
        catch (OperationCanceledException exception)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Information, "provider.connection_test_cancelled",
                exception: exception);
            if (revision == providerRevision)
            {
                ProviderMessage = "Đã hủy hoặc hết thời gian kiểm tra kết nối.";
            }
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Error, "provider.connection_test_failed",
                exception: exception);
            // A stale failure is still logged, but it neither clears the message nor raises an
            // alert.
            if (revision == providerRevision)
            {
                ProviderMessage = string.Empty;
                ShowErrorAlert(
                    "Không xác nhận được kết nối",
                    "Kiểm tra API key, quyền model, quota và mạng. Key không được ghi vào nhật ký.");
            }
        }
        finally
        {
            // A newer test may already have replaced the field, so only this test's own source is
            // cleared.
            if (providerTestCancellation == cancellation)
            {
                providerTestCancellation = null;
            }
            IsProviderTestRunning = false;
            cancellation.Dispose();
            completion.TrySetResult();
            NotifyModePreferenceAvailability();
        }
    }

    [RelayCommand]
    private void CancelProviderTest()
    {
        providerTestCancellation?.Cancel();
    }

    [RelayCommand]
    private void ClearApiKey()
    {
        // The revision is bumped before cancelling, so a test that completes in between cannot
        // mark the cleared key as validated.
        Interlocked.Increment(ref providerRevision);
        providerTestCancellation?.Cancel();
        ApiKeyInput = "";
        ProviderConnectionValidated = false;
        ProviderMessage = "Đã bỏ key khỏi phiên. Nếu đã lưu key trên máy, dùng Xóa key đã lưu để xóa bản đó.";
    }

    /// <summary>
    /// Counts pending archives for a user. It is called on a worker thread inside
    /// ReadRecordingIndexAsync, with the loaded archives, the captured user id and the read's
    /// token. CountPendingOwnedArchives matches this signature.
    /// </summary>
    internal Func<IReadOnlyList<RecordingArchiveItem>, string?, CancellationToken, int> CountPendingRecordingArchives { get; set; }

    public ObservableCollection<RecordingArchiveItem> RecordingArchives { get; }

    /// <summary>
    /// Uploadable means not uploaded, not still recording (judged by the status label), and not
    /// mid-upload. LoadRecordingsAsync raises the change for it manually.
    /// </summary>
    public bool HasUploadableRecordings => RecordingArchives.Any(archive =>
        !archive.IsUploaded
        && archive.StatusLabel != "Đang ghi"
        && !archive.UploadProgress.IsBusy);

    /// <summary>
    /// There are three states: unknown, a positive pending count, or zero, which shows as synced.
    /// </summary>
    public string PendingRecordingLabel => IsPendingRecordingCountKnown
        ? (PendingRecordingCount > 0
            ? $"{PendingRecordingCount} chưa tải lên"
            : "Đã đồng bộ")
        : "Chưa xác định đồng bộ";

    public string PendingRecordingColor => IsPendingRecordingCountKnown
        ? (PendingRecordingCount > 0 ? "#B4233E" : "#0A9E49")
        : "#71819A";

    /// <summary>
    /// The label is pause while playing, resume when the player reports paused, and play otherwise,
    /// including when there is no player.
    /// </summary>
    public string ReviewPlayPauseLabel => IsReviewPlaying ? "Tạm dừng"
        : reviewPlayer?.IsPaused == true ? "Tiếp tục" : "Phát";

    public string ReviewPlayPauseIcon => IsReviewPlaying ? "pause" : "play";

    public bool IsRecordingReviewPlayerTab => RecordingReviewTab == "Trình phát";

    public bool IsRecordingReviewTranscriptTab => RecordingReviewTab == "Văn bản & Bản dịch";

    public bool IsRecordingReviewInfoTab => RecordingReviewTab == "Thông tin phiên";

    /// <summary>
    /// Gives the playback fraction, clamped to 0..1 and 0 for a zero or negative duration. Position
    /// 30 s of 120 s gives 0.25, and 150 s of 120 s gives 1.
    /// </summary>
    public double RecordingReviewProgress => RecordingReviewDurationSeconds <= 0 ? 0
        : Math.Clamp(RecordingReviewPositionSeconds / RecordingReviewDurationSeconds, 0, 1);

    /// <summary>
    /// The quarter, half and three-quarter tick labels scale with the duration. For 120 s they show
    /// 30, 60 and 90 seconds.
    /// </summary>
    public string RecordingReviewQuarterLabel =>
        FormatReviewTime(TimeSpan.FromSeconds(RecordingReviewDurationSeconds * .25));

    public string RecordingReviewHalfLabel =>
        FormatReviewTime(TimeSpan.FromSeconds(RecordingReviewDurationSeconds * .5));

    public string RecordingReviewThreeQuarterLabel =>
        FormatReviewTime(TimeSpan.FromSeconds(RecordingReviewDurationSeconds * .75));

    /// <summary>
    /// The trimmed search text is matched case-insensitively against timestamp, language and text
    /// joined by spaces, so a query can span fields, such as a language followed by words. A blank
    /// query shows all rows.
    /// </summary>
    public IEnumerable<RecordingReviewTranscriptRow> VisibleRecordingReviewTranscriptRows =>
        string.IsNullOrWhiteSpace(RecordingReviewSearch) ? RecordingReviewTranscriptRows
        : RecordingReviewTranscriptRows.Where(row =>
            $"{row.TimestampLabel} {row.Language} {row.Text}".Contains(
                RecordingReviewSearch.Trim(), StringComparison.CurrentCultureIgnoreCase));

    public IReadOnlyList<double> RecordingReviewSpeeds { get; } = [0.5, 0.75, 1, 1.25, 1.5, 2];

    /// <summary>
    /// Playback needs audio and a selected output device that is still listed as active among
    /// Speakers, matched by Id.
    /// </summary>
    public bool CanPlayRecordingReview => RecordingReviewHasAudio
        && RecordingReviewOutputDevice is { } selected
        && Speakers.Any(endpoint => endpoint.IsActive && endpoint.Id == selected.Id);

    public bool RecordingReviewNeedsOutputDevice => RecordingReviewHasAudio && !CanPlayRecordingReview;

    public ObservableCollection<RecordingReviewTrack> RecordingReviewTracks { get; }

    public ObservableCollection<RecordingReviewTranscriptRow> RecordingReviewTranscriptRows { get; }

    /// <summary>
    /// The field is detached before disposal so new work cannot pick up the old cache. Disposal
    /// runs on the thread pool and is chained onto recordingReviewCloudCleanup, so awaiting that
    /// task covers every pending disposal.
    /// </summary>
    private void ReleaseRecordingReviewCloudCache()
    {
        var cache = recordingReviewCloudCache;
        recordingReviewCloudCache = null;
        if (cache is not null)
        {
            recordingReviewCloudCleanup = Task.WhenAll(
                recordingReviewCloudCleanup, Task.Run(cache.Dispose));
        }
    }

    [RelayCommand]
    private async Task OpenRecordings()
    {
        // The recordings modal will not open over login, settings, transcript, an error alert or
        // any confirmation dialog.
        if (IsLoginVisible || IsSettingsModalOpen || IsTranscriptModalOpen || IsErrorAlertOpen
            || IsExitConfirmationOpen || IsLogoutConfirmationOpen || IsPauseConfirmationOpen
            || IsStopConfirmationOpen || IsSwapConfirmationOpen) return;
        IsRecordingsModalOpen = true;
        await LoadRecordingsAsync(false);
    }

    [RelayCommand]
    private Task RefreshRecordings() => LoadRecordingsAsync(true);

    public Task InitializeRecordingArchivesAsync() => ReadRecordingIndexAsync(true);

    private Task RefreshPendingRecordingCountAsync() => ReadRecordingIndexAsync(false);

    private async Task ReadRecordingIndexAsync(bool initialize)
    {
        // Reads are skipped during local recording deletion, account closure or shutdown.
        if (localRecordingDeleteActive || HasPendingAccountClosure || applicationShutdownTask is not null)
        {
            return;
        }
        using var operation = OwnRecordingIo(true);
        var uid = currentAuthentication?.UserId;
        // Each read takes a new version and cancels the previous read, so only the latest read may
        // publish a count.
        var version = ++recordingIndexReadVersion;
        recordingIndexReadCancellation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        recordingIndexReadCancellation = cancellation;
        var counter = CountPendingRecordingArchives;
        // The refresh flag is sampled before the gate. A read that waits at the gate still uses
        // the value seen when it started.
        var forceScan = recordingArchiveIndexNeedsRefresh;
        // One index transaction at a time. The newest disk snapshot is
        // asked under the gate, so a previous generation cannot finish later.
        var entered = false;
        try
        {
            await recordingIndexReadGate.WaitAsync(cancellation.Token);
            entered = true;
            // Index access and counting run on the thread pool. The counter delegate was captured
            // earlier, so a later reassignment does not affect this read.
            var count = await Task.Run(async () =>
            {
                // The choice is a rescan when flagged, then initialization, then a cached load.
                // For example, initialize=true with the flag set still does RefreshAsync.
                var archives = forceScan
                    ? await recordingArchiveIndex.RefreshAsync(null, cancellation.Token)
                        .ConfigureAwait(false)
                    : initialize
                        ? await recordingArchiveIndex.InitializeAsync(null, cancellation.Token)
                            .ConfigureAwait(false)
                        : await recordingArchiveIndex.LoadAsync(null, cancellation.Token)
                            .ConfigureAwait(false);
                cancellation.Token.ThrowIfCancellationRequested();
                var pending = counter(archives, uid, cancellation.Token);
                cancellation.Token.ThrowIfCancellationRequested();
                return pending;
            }, cancellation.Token);
            // Results are dropped if this read was cancelled, superseded by a newer version, or
            // started for a different user.
            if (cancellation.IsCancellationRequested || version != recordingIndexReadVersion
                || currentAuthentication?.UserId != uid)
            {
                return;
            }
            // The refresh flag is cleared only after a full scan or initialization has published
            // its result.
            if (initialize || forceScan) recordingArchiveIndexNeedsRefresh = false;
            PendingRecordingCount = count;
            // With no signed-in user the count is published, but it stays marked unknown.
            IsPendingRecordingCountKnown = uid is not null;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            if (initialize || forceScan) recordingArchiveIndexNeedsRefresh = true;
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(
                DiagnosticLogLevel.Warning,
                initialize ? "recording.archive_index_initialize_failed" : "recording.pending_count_refresh_failed",
                exception: exception);
            // Only a failed initialization requests a rescan. The count is marked unknown only if
            // this is still the latest read for the same user.
            if (initialize) recordingArchiveIndexNeedsRefresh = true;
            if (version == recordingIndexReadVersion && currentAuthentication?.UserId == uid)
            {
                IsPendingRecordingCountKnown = false;
            }
        }
        finally
        {
            // The gate is released only if WaitAsync succeeded. A read cancelled while waiting
            // never entered it.
            if (entered) recordingIndexReadGate.Release();
            if (recordingIndexReadCancellation == cancellation)
            {
                recordingIndexReadCancellation = null;
            }
        }
    }

    /// <summary>
    /// Pending means not still recording, not uploaded, and holding at least one non-empty file
    /// that RecordingArchiveUploadState treats as an upload file.
    /// </summary>
    private static bool IsPendingRecordingArchive(RecordingArchiveItem archive) =>
        archive.StatusLabel != "Đang ghi" && !archive.IsUploaded
        && archive.Files.Any(file => file.SizeBytes > 0 && RecordingArchiveUploadState.IsUploadFile(file.RelativePath));

    /// <summary>
    /// Returns 0 for no user. Otherwise it counts pending archives whose upload state names this
    /// user as owner, reading that state per archive and checking the token on every iteration.
    /// </summary>
    internal static int CountPendingOwnedArchives(
        IReadOnlyList<RecordingArchiveItem> archives,
        string? uid,
        CancellationToken token)
    {
        if (uid is null)
        {
            return 0;
        }
        var count = 0;
        foreach (var archive in archives)
        {
            token.ThrowIfCancellationRequested();
            if (IsPendingRecordingArchive(archive)
                && RecordingArchiveUploadState.Read(archive.DirectoryPath)?.OwnerUid == uid)
            {
                count++;
            }
        }
        return count;
    }

    private async Task LoadRecordingsAsync(bool forceScan)
    {
        // Nothing loads unless the modal is open and the session does not need a restart.
        if (SessionNeedsRestart || !IsRecordingsModalOpen) return;
        using var operation = OwnRecordingIo(false);
        var requestedUid = currentAuthentication?.UserId;
        // Owner filtering applies only when an authentication service exists. Without one, every
        // archive is shown.
        var ownershipRequired = authentication is not null;
        recordingsScanCancellation?.Cancel();
        using var cancellation = new CancellationTokenSource();
        recordingsScanCancellation = cancellation;
        IsRecordingsLoading = true;
        RecordingsMessage = "Đang đọc bản ghi trên máy…";
        try
        {
            diagnosticLog.Write(DiagnosticLogLevel.Debug, "recording.archive_list_started",
                new Dictionary<string, object?> { ["forceScan"] = forceScan });
            // The directory of the recording in progress is passed to the index.
            var activeArchive = recording?.Status.IsRecording == true
                ? recording.Status.DirectoryPath : null;
            var scan = forceScan || recordingArchiveIndexNeedsRefresh;
            var archives = await Task.Run(
                () => scan
                    ? recordingArchiveIndex.RefreshAsync(activeArchive, cancellation.Token)
                    : recordingArchiveIndex.LoadAsync(activeArchive, cancellation.Token),
                cancellation.Token);
            if (cancellation.IsCancellationRequested || !IsRecordingsModalOpen)
            {
                return;
            }
            // A result that arrives after an account switch is discarded and not shown to the new
            // user.
            if (ownershipRequired && currentAuthentication?.UserId != requestedUid)
            {
                return;
            }
            if (scan) recordingArchiveIndexNeedsRefresh = false;

            // Filtering reads each archive's upload state, so it runs off the UI thread, and its
            // result is rechecked afterwards.
            var visibleArchives = await Task.Run(
                () => FilterRecordingArchivesForOwner(archives, requestedUid, ownershipRequired),
                cancellation.Token);
            if (cancellation.IsCancellationRequested || !IsRecordingsModalOpen
                || (ownershipRequired && currentAuthentication?.UserId != requestedUid))
            {
                return;
            }
            RecordingArchives.Clear();
            foreach (var archive in visibleArchives)
            {
                // Progress objects are cached per directory path across reloads. The change
                // handler is attached only when the object is first created, so reloads do not add
                // duplicate handlers.
                if (!recordingsUploadProgress.TryGetValue(archive.DirectoryPath, out var progress))
                {
                    recordingsUploadProgress[archive.DirectoryPath] = progress = new RecordingUploadProgress();
                    progress.PropertyChanged += (_, _) => RefreshRecordingListUi();
                }
                var ui = GetRecordingRowState(Path.GetFileName(archive.DirectoryPath));
                // For uploaded archives, share state is reset to unknown and its version counter
                // is incremented.
                if (archive.IsUploaded)
                {
                    ui.ShareStatusVersion++;
                    ui.IsShareEnabled = null;
                    ui.ShareStatusChecked = false;
                }
                // The with-expression yields a copy of the record carrying the shared progress
                // object and row state.
                RecordingArchives.Add(archive with { UploadProgress = progress, Ui = ui });
            }
            await LoadRecordingDisplayNamesAsync(requestedUid, cancellation.Token);
            // This check compares the user id even when ownership is not required.
            if (cancellation.IsCancellationRequested || !IsRecordingsModalOpen
                || currentAuthentication?.UserId != requestedUid)
            {
                return;
            }
            RefreshRecordingListUi();
            // An explicit refresh supersedes a count read started before it.
            recordingIndexReadVersion++;
            recordingIndexReadCancellation?.Cancel();
            // The count comes from the already-filtered list, so no second disk read is needed.
            // With no user it is 0 and marked unknown.
            PendingRecordingCount = requestedUid is null ? 0 : visibleArchives.Count(IsPendingRecordingArchive);
            IsPendingRecordingCountKnown = requestedUid is not null;
            HasRecordingArchives = RecordingArchives.Count > 0;
            OnPropertyChanged(nameof(HasUploadableRecordings));
            RecordingsMessage = $"{RecordingArchives.Count} phiên";
            diagnosticLog.Write(DiagnosticLogLevel.Information, "recording.archive_list_completed",
                new Dictionary<string, object?>
                {
                    ["archiveCount"] = visibleArchives.Count,
                    ["hiddenArchiveCount"] = archives.Count - visibleArchives.Count,
                    ["scanned"] = scan
                });
        }
        catch (OperationCanceledException exception)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Debug, "recording.archive_list_cancelled",
                exception: exception);
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "recording.archive_list_failed",
                exception: exception);
            // The failure message is shown only if this load was not cancelled and the modal is
            // still open.
            if (!cancellation.IsCancellationRequested && IsRecordingsModalOpen)
            {
                RecordingsMessage = "Không đọc được danh sách bản ghi. Kiểm tra quyền truy cập thư mục dữ liệu App.";
            }
        }
        finally
        {
            // Only the latest load clears the loading flag, so an older load finishing late does
            // not hide the spinner of a newer one.
            if (recordingsScanCancellation == cancellation)
            {
                recordingsScanCancellation = null;
                IsRecordingsLoading = false;
            }
        }
    }

    /// <summary>
    /// Ownership off returns the input unchanged, and a blank user returns an empty list. Otherwise
    /// archives are kept only when their stored owner equals the user with an ordinal,
    /// case-sensitive comparison, so owner "Ab" does not match "ab".
    /// </summary>
    internal static IReadOnlyList<RecordingArchiveItem> FilterRecordingArchivesForOwner(
        IReadOnlyList<RecordingArchiveItem> archives,
        string? uid,
        bool ownershipRequired)
    {
        if (!ownershipRequired)
        {
            return archives;
        }
        return string.IsNullOrWhiteSpace(uid)
            ? []
            : archives.Where(archive => string.Equals(
                    RecordingArchiveUploadState.Read(archive.DirectoryPath)?.OwnerUid,
                    uid, StringComparison.Ordinal))
                .ToArray();
    }

    [RelayCommand]
    private void CloseRecordings()
    {
        // While uploads run, closing asks for confirmation first instead of closing.
        if (IsRecordingsUploading)
        {
            IsRecordingUploadCloseConfirmationOpen = true;
            return;
        }
        CloseRecordingsImmediately();
    }

    [RelayCommand]
    private void KeepRecordingUploadsOpen() => IsRecordingUploadCloseConfirmationOpen = false;

    [RelayCommand]
    private void StopRecordingUploadsAndClose()
    {
        // The confirmation is hidden before closing, so it does not remain open over the closed
        // modal.
        IsRecordingUploadCloseConfirmationOpen = false;
        CloseRecordingsImmediately();
    }
}
