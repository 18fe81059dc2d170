using System.IO;
using System.Net.Http;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.App.Views;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

/// <summary>
/// Members that only the window, its views and the --capture-ui scripts use.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// What the --capture-ui run of the window steps through, in order: the two pages, the
    /// start-error alert with a sample cause, and the presentation manager.
    /// </summary>
    internal IReadOnlyList<string> PresentationStages { get; } =
        ["Cấu hình phiên", "Dịch trực tiếp", StartErrorPreview.Stage, PresentationManagerView.PreviewStage];

    /// <summary>
    /// Shows the start-error alert for a microphone that could not be opened, with a made-up
    /// driver cause that the alert must not show.
    /// </summary>
    [RelayCommand]
    private void ShowStartErrorSample() =>
        SetInputStartupFailureCaptureFixture(AudioInputSourceType.Microphone);

    /// <summary>
    /// Drag and drop in the outputs table: moves an output just before or after another one. The
    /// output itself moves, so its device, volume and translations go with it.
    /// </summary>
    internal void MoveRouteRelative(OutputRouteViewModel route, OutputRouteViewModel target, bool after)
    {
        if (ReferenceEquals(route, target) || RejectRouteChangeWhileRunning())
        {
            return;
        }
        var index = Routes.IndexOf(route);
        var targetIndex = Routes.IndexOf(target);
        if (index < 0 || targetIndex < 0)
        {
            return;
        }
        // Removing the route first shifts every later index down by one.
        var destination = targetIndex + (after ? 1 : 0) - (index < targetIndex ? 1 : 0);
        if (destination == index)
        {
            return;
        }
        Routes.Move(index, destination);
        CommitRouteChange();
    }

    /// <summary>
    /// True until an application shutdown has closed the diagnostic log, when the log is one that
    /// still writes its queued entries out on close.
    /// </summary>
    public bool NeedsDiagnosticShutdown =>
        diagnosticLog is IAsyncDisposable && applicationShutdownTask is not { IsCompletedSuccessfully: true };

    /// <summary>
    /// Closes what must not outlive the window, in order: the session with its recording and
    /// backend end, the Chrome bridge, the account session, the pending account closure, profile
    /// writes, update checks and policy refreshes, and last the diagnostic log. Calls share one
    /// attempt; a failed attempt is dropped, so the model stays usable and closing again retries.
    /// </summary>
    public async Task ShutdownApplicationAsync()
    {
        var attempt = applicationShutdownTask ??= ShutdownApplicationCoreAsync();
        try
        {
            await attempt;
        }
        catch
        {
            if (ReferenceEquals(applicationShutdownTask, attempt))
            {
                applicationShutdownTask = null;
            }
            throw;
        }
    }

    private async Task ShutdownApplicationCoreAsync()
    {
        // Yielding first lets applicationShutdownTask be set before any step checks it, so no new
        // work starts while the shutdown runs.
        await Task.Yield();
        StopPeriodicUpdateChecks();
        await ShutdownSessionAsync();
        if (!chromeBridgeClosed && !await BeginChromeBridgeClosure())
        {
            throw new InvalidOperationException("Chưa xác nhận đóng kết nối Chrome.");
        }
        // The local account session is dropped even when the backend did not confirm its end.
        await EndAccountSessionAsync("application_exit");
        if (accountLogoutTask is { } logout) await logout;
        if (accountExpiryTask is { } expiry) await expiry;
        await WorkspaceWriteCompletion;
        await updateCheckCompletion;
        await translationModePolicyRefreshCompletion;
        diagnosticLog.Write(DiagnosticLogLevel.Information, "app.shutdown_completed");
        if (diagnosticLog is IAsyncDisposable closingLog)
        {
            await closingLog.DisposeAsync();
        }
    }

    /// <summary>
    /// Opens the cloud list over the recordings. The local list is read first, so sessions that
    /// already have a copy on this machine are marked; the user's cached cloud list shows at once,
    /// marked unverified, while the cloud is asked again.
    /// </summary>
    [RelayCommand]
    private async Task OpenCloudRecordings()
    {
        await OpenRecordings();
        if (!IsRecordingsModalOpen || currentAuthentication is not { } account)
        {
            return;
        }
        IsCloudRecordingsOpen = true;
        var uid = account.UserId;
        var generation = cloudLibraryGeneration;
        if (CloudRecordingArchives.Count == 0 && await CloudRecordingCache(uid).LoadAsync() is { } cached
            && generation == cloudLibraryGeneration && IsCloudRecordingsOpen && currentAuthentication?.UserId == uid)
        {
            var localNames = LocalRecordingDirectoryNames();
            foreach (var entry in cached)
            {
                var key = entry.ArchiveId.ToString("N");
                var ui = GetRecordingRowState(key);
                if (!string.IsNullOrEmpty(entry.DisplayName))
                {
                    ui.DisplayName = entry.DisplayName;
                }
                CloudRecordingArchives.Add(new CloudRecordingArchiveItem(entry.ArchiveId, entry.UploadedAtUtc)
                {
                    Ui = ui,
                    Summary = entry.Summary,
                    HasLocalCopy = localNames.Contains(key)
                });
            }
            HasCloudRecordingArchives = CloudRecordingArchives.Count > 0;
            IsCloudRecordingCacheUnverified = HasCloudRecordingArchives;
            RefreshRecordingListUi();
        }
        await RefreshCloudRecordingsAsync();
    }

    /// <summary>
    /// Moves the review to a time (seconds, clamped to the recording). A playing review goes on
    /// from there; otherwise the next play starts there.
    /// </summary>
    [RelayCommand]
    private async Task SeekRecordingReview(double seconds)
    {
        if (!IsRecordingReviewOpen)
        {
            return;
        }
        var position = TimeSpan.FromSeconds(Math.Clamp(seconds, 0, Math.Max(0, RecordingReviewDurationSeconds)));
        RecordingReviewPositionSeconds = position.TotalSeconds;
        RecordingReviewPosition = FormatReviewTime(position);
        if (reviewPlayer is not { } player)
        {
            return;
        }
        var wasPlaying = player.IsPlaying;
        // Seeking drops the player's prepared mix, so playing again configures it from the new
        // position.
        player.Seek(position);
        IsReviewPlaying = false;
        if (wasPlaying)
        {
            await PlayPauseRecordingReview();
        }
    }

    [RelayCommand]
    private Task ReviewBackTenSeconds() => SeekRecordingReview(RecordingReviewPositionSeconds - 10);

    [RelayCommand]
    private Task ReviewForwardTenSeconds() => SeekRecordingReview(RecordingReviewPositionSeconds + 10);

    /// <summary>
    /// Saves the name typed in the rename dialog. Names are kept on the server by session id, so
    /// the local and the cloud row of one session share it.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmRecordingListRename()
    {
        var ui = pendingCloudRecording?.Ui ?? pendingLocalRecording?.Ui;
        var folder = pendingLocalRecording is { } local ? Path.GetFileName(local.DirectoryPath) : null;
        if (folder?.StartsWith("session-recording-", StringComparison.OrdinalIgnoreCase) == true)
        {
            folder = folder["session-recording-".Length..];
        }
        Guid archiveId = pendingCloudRecording?.ArchiveId
            ?? (Guid.TryParseExact(folder, "N", out var parsed) ? parsed : Guid.Empty);
        var name = RecordingListRenameText.Trim();
        if (ui is null || archiveId == Guid.Empty || recordingRenameMutation is not null
            || recordingUploadClient is null || authentication is null || currentAuthentication is null
            || HasPendingAccountClosure || applicationShutdownTask is not null)
        {
            return;
        }
        if (name.Length == 0)
        {
            ShowErrorAlert("Chưa có tên phiên", "Hãy nhập tên cho phiên ghi.");
            return;
        }
        var cloud = pendingCloudRecording is not null;
        var uid = currentAuthentication.UserId;
        using var operation = OwnRecordingAction();
        recordingRenameMutation = operation;
        try
        {
            var session = await authentication.GetValidSessionAsync(operation.Token);
            if (session is null || session.UserId != uid)
            {
                throw new IOException("Phiên đăng nhập đã hết hạn.");
            }
            var saved = await recordingUploadClient.SetDisplayNameAsync(session.IdToken, archiveId, name, operation.Token);
            if (currentAuthentication?.UserId != uid)
            {
                return;
            }
            ui.DisplayName = saved.Name;
            IsRecordingListRenameOpen = false;
            RefreshRecordingListUi();
            if (cloud)
            {
                await SaveCloudCacheAsync(uid);
            }
        }
        catch (OperationCanceledException) when (operation.Token.IsCancellationRequested)
        {
            // Closing the dialog or signing out cancelled the rename.
        }
        catch (Exception exception) when (exception is IOException or HttpRequestException or InvalidDataException)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "recording.rename_failed", null, exception);
            if (currentAuthentication?.UserId == uid)
            {
                ShowErrorAlert("Không đổi được tên phiên", "Kiểm tra kết nối mạng và phiên đăng nhập, rồi thử lại.");
            }
        }
        finally
        {
            if (ReferenceEquals(recordingRenameMutation, operation))
            {
                recordingRenameMutation = null;
            }
        }
    }

    /// <summary>
    /// The route card's test button: plays the test tone on the route's device, or stops the tone
    /// when this route is the one playing.
    /// </summary>
    [RelayCommand]
    private Task ToggleSpeakerTest(OutputRouteViewModel route)
    {
        if (route.IsSpeakerTesting)
        {
            StopSpeakerTest();
            return Task.CompletedTask;
        }
        return RunSpeakerTestAsync(route.EndpointId, route);
    }

    /// <summary>The device list's test button: plays the test tone on that playback device.</summary>
    [RelayCommand]
    private Task TestAudioEndpoint(AudioEndpoint endpoint) => RunSpeakerTestAsync(endpoint.Id, null);

    /// <summary>
    /// One speaker test at a time: a new test stops the previous one. The tone ends by itself or
    /// through StopSpeakerTest; a device that cannot play shows an alert.
    /// </summary>
    private async Task RunSpeakerTestAsync(string endpointId, OutputRouteViewModel? route)
    {
        if (IsRunning || IsStartRequestBusy || string.IsNullOrWhiteSpace(endpointId))
        {
            return;
        }
        StopSpeakerTest();
        var cancellation = speakerTestCancellation = new CancellationTokenSource();
        if (route is not null)
        {
            route.IsSpeakerTesting = true;
        }
        IsSpeakerTestActive = true;
        try
        {
            await audio.TestSpeakerAsync(endpointId, cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "audio.speaker_test_failed", null, exception);
            if (ReferenceEquals(speakerTestCancellation, cancellation))
            {
                ShowErrorAlert("Không thể phát thử", "Kiểm tra thiết bị phát rồi thử lại.");
            }
        }
        finally
        {
            if (ReferenceEquals(speakerTestCancellation, cancellation))
            {
                StopSpeakerTest();
            }
            cancellation.Dispose();
        }
    }
}
