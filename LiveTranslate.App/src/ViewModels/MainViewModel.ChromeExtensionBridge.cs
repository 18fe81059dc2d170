/*
 * Manages the local bridge between the app and a Chrome extension. It covers connecting, resetting
 * pairing, unlinking and closing the bridge, deciding whether a Chrome tab share may be accepted
 * or reserved, downloading the extension ZIP, building the Chrome status text and switching the
 * tab's original audio. PropertyChanged events feed RefreshChromeSharePermission, which publishes
 * an immutable ChromeSharePermission snapshot that CanAcceptChromeShare and ReserveChromeProducer
 * read. The commands route into RunChromeOperationAsync, which starts a background operation and
 * exposes its completion task. BeginChromeBridgeClosure cancels that operation and waits for it
 * before stopping the Chrome input, so connect and stop never overlap.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.App.Views;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using LiveTranslate.Providers.OpenAI;
using LiveTranslate.Security.Windows;
using NAudio.CoreAudioApi;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Accepts a share in one of two ways: as a fresh share when the snapshot is idle (or holds a
    /// non-resume request for this selection) and no capture owner, selection reservation or
    /// pending restart exists, or as a reshare when the snapshot is paused (or holds a resume
    /// request for this selection) and the audio inputs allow resharing the paused Chrome source.
    /// Example: Idle false, Requested = {Selection S, Resume false}, selection S, no owner: the
    /// first branch returns true.
    /// </summary>
    private bool CanAcceptChromeShare(AudioInputSelection? selection)
    {
        // The snapshot is read once, so both branches judge the same instance even if another
        // thread publishes a new one in the meantime.
        ChromeSharePermission permission = Volatile.Read(ref chromeSharePermission);
        bool requestMatches = permission.Requested?.Selection == selection;
        return ((permission.Idle || (requestMatches && !permission.Requested!.Resume)) && !audioInputs.HasCaptureOwner && !audioInputs.HasSelectionReservation && !audioInputs.RequiresRestart) ||
               ((permission.Paused || (requestMatches && permission.Requested!.Resume)) && audioInputs.CanResharePausedChrome(selection));
    }

    /// <summary>
    /// Uses the same fresh-share and reshare conditions as CanAcceptChromeShare and passes them as
    /// two flags, letting the audio inputs decide and reserve in one step; the possibly null lease
    /// is returned as is.
    /// </summary>
    private IAudioInputProducerLease? ReserveChromeProducer(AudioInputSelection selection)
    {
        ChromeSharePermission permission = Volatile.Read(ref chromeSharePermission);
        bool requestMatches = permission.Requested?.Selection == selection;
        return audioInputs.TryReserveChromeProducer(selection, permission.Idle || (requestMatches && !permission.Requested!.Resume), permission.Paused || (requestMatches && permission.Requested!.Resume));
    }

    /// <summary>
    /// Rebuilds the share permission snapshot, tells the Chrome service whether a session is
    /// active, updates the Chrome commands and may start an automatic connection attempt.
    /// </summary>
    private void RefreshChromeSharePermission()
    {
        // Guards against reentry, because the property and command notifications below can raise
        // PropertyChanged again and route back here; nested calls return at once.
        if (Interlocked.Exchange(ref refreshingChromePermission, 1) == 1)
        {
            return;
        }

        // Decided inside the guard but acted on after it is cleared, so any refresh raised while
        // the operation starts is not swallowed by the guard.
        bool runAutomaticAttempt = false;
        try
        {
            ChromeAudioInputService chrome = chromeInput;
            // Counts a session as active only when it is Running or Paused and no AI test, login
            // screen or shutdown is in progress.
            chrome.SetTranslationSessionActive(session.State is SessionState.Running or SessionState.Paused &&
                !IsAiTestActive && !IsLoginVisible && applicationShutdownTask is null);
            // When any account or lifecycle condition fails, every field of the new snapshot is
            // false or null, so no share can be accepted.
            bool idleAllowed = chromeAutomaticConnectionEnabled && !IsLoginVisible && currentAuthentication is not null &&
                !chromeClosureRequested && applicationShutdownTask is null && !HasPendingAccountClosure &&
                !SessionNeedsRestart && !IsChromeBridgeBusy;
            // The fields are: fresh share allowed (needs a changeable audio source), reshare
            // allowed (needs a settled pause with no start request), and the pending capture
            // intent. Example: idleAllowed true, IsPaused true, no transition, no start request,
            // source not changeable gives (false, true, intent).
            Volatile.Write(ref chromeSharePermission, new ChromeSharePermission(
                idleAllowed && CanChangeAudioInputSource,
                idleAllowed && IsPaused && !IsPauseTransition && !IsStartRequestBusy,
                idleAllowed ? Volatile.Read(ref chromeCaptureIntent) : null));
            OnPropertyChanged(nameof(CanConfigureChromeExtension));
            OpenChromeBridgeCommand.NotifyCanExecuteChanged();
            ResetChromeExtensionPairingCommand.NotifyCanExecuteChanged();
            UnlinkChromeExtensionCommand.NotifyCanExecuteChanged();
            // An automatic attempt needs the automatic flag, the saved preference, no login in
            // progress, a closed bridge and configuration being allowed.
            runAutomaticAttempt = automaticChromeConnection && chromeAutomaticConnectionEnabled && !IsLoginBusy &&
                chromeBridgeClosed && CanConfigureChromeExtension;
        }
        finally
        {
            Volatile.Write(ref refreshingChromePermission, 0);
        }

        if (runAutomaticAttempt)
        {
            // Not awaited; the operation reports its own failures through alerts.
            RunChromeOperationAsync(false);
        }
    }

    /// <summary>
    /// Subscribes to this view model's own PropertyChanged so Chrome state follows login, session
    /// and source changes.
    /// </summary>
    private void InitializeChromeNotifications()
    {
        PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(CanChangeAudioInputSource))
            {
                NotifyAudioInputChooserCommands();
                NotifyChromeOriginalAudio();
            }
            // The source chooser is closed when the login screen appears or a session starts
            // running.
            if ((args.PropertyName == nameof(IsLoginVisible) && IsLoginVisible) ||
                (args.PropertyName == nameof(IsRunning) && IsRunning))
            {
                if (IsAudioInputChooserOpen)
                {
                    CloseAudioInputChooser();
                }
            }
            // Chrome-prefixed and presentation property names return early, so the refreshes
            // below, which raise those names, do not start another round of permission refreshes.
            if (args.PropertyName is nameof(CanConfigureChromeExtension) or nameof(HomeAudioInputStatusLabel) or nameof(HomeAudioInputStatusColor) or nameof(SelectedAudioInputLabel) or nameof(SessionMicrophoneName)
            || args.PropertyName?.StartsWith("Chrome", StringComparison.Ordinal) == true)
            {
                return;
            }
            // Once login is hidden and the bridge closed cleanly without a pending restart, the
            // closure flag and cached task are reset so a new connection can be made and a later
            // closure builds a fresh task.
            if (args.PropertyName == nameof(IsLoginVisible) && !IsLoginVisible &&
                chromeBridgeClosed && !chromeInput.RequiresRestart)
            {
                chromeClosureRequested = false;
                chromeBridgeClosureTask = null;
            }
            // Showing the login screen starts closing an open bridge; the result is handled inside
            // the closure itself.
            if (args.PropertyName == nameof(IsLoginVisible) && IsLoginVisible && !chromeBridgeClosed)
            {
                _ = BeginChromeBridgeClosure();
            }
            RefreshChromeSharePermission();
        };
        // Publishes the first snapshot before any property has changed.
        RefreshChromeSharePermission();
    }

    [RelayCommand(CanExecute = nameof(CanConfigureChromeExtension))]
    private Task OpenChromeBridge() => RunChromeOperationAsync(false);

    /// <summary>
    /// Passing true asks the Chrome input for a new pairing instead of reusing the existing one.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanConfigureChromeExtension))]
    private Task ResetChromeExtensionPairing() => RunChromeOperationAsync(true);

    [RelayCommand(CanExecute = nameof(CanUnlinkChromeExtension))]
    private Task UnlinkChromeExtension() => RunChromeOperationAsync(false, true);

    /// <summary>
    /// Returns a completed task when configuring or unlinking is not allowed. Otherwise it creates
    /// a fresh cancellation source, marks the bridge open and busy, and captures the signed-in
    /// user, whom the core checks against the account it resolves.
    /// </summary>
    private Task RunChromeOperationAsync(bool reset, bool unlink = false)
    {
        if (!CanConfigureChromeExtension || (unlink && !CanUnlinkChromeExtension))
        {
            return Task.CompletedTask;
        }
        chromeOperationCancellation = new CancellationTokenSource();
        chromeBridgeClosed = false;
        // Continuations run asynchronously, so a closure awaiting this task does not run inline
        // inside TrySetResult.
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        // Stored before the work starts, so a closure begun at any moment waits for this operation
        // first.
        chromeBridgeOperationCompletion = completion.Task;
        IsChromeBridgeBusy = true;
        string requestedOwner = currentAuthentication!.UserId;
        _ = RunOwnedChromeOperationAsync(reset, unlink, requestedOwner, chromeOperationCancellation, completion);
        return completion.Task;
    }

    /// <summary>
    /// Wraps the core so the completion task always completes; any exception escaping the core
    /// faults the completion instead of being lost in the discarded task.
    /// </summary>
    private async Task RunOwnedChromeOperationAsync(bool reset, bool unlink, string requestedOwner, CancellationTokenSource cancellation, TaskCompletionSource completion)
    {
        try { await RunChromeOperationCoreAsync(reset, unlink, requestedOwner, cancellation); completion.TrySetResult(); }
        catch (Exception ex) { completion.TrySetException(ex); }
    }

    private async Task RunChromeOperationCoreAsync(bool reset, bool unlink, string requestedOwner, CancellationTokenSource cancellation)
    {
        try
        {
            // Unlink uses the current session without revalidating it and treats a missing session
            // as cancellation; connect validates the account first.
            AuthenticationSession account = unlink
                ? currentAuthentication ?? throw new OperationCanceledException(cancellation.Token)
                : await RequireValidAuthenticationAsync(cancellation.Token);
            // A different account than the one that started the operation closes the bridge, and
            // the fence cancels this operation's token.
            if (account.UserId != requestedOwner)
            {
                BeginChromeBridgeClosure();
            }
            // The OperationCanceledException is silent only when the token was cancelled, closure
            // was requested or shutdown began; otherwise it falls to the general handler, which
            // shows the alert.
            if (account.UserId != requestedOwner || IsLoginVisible || chromeClosureRequested ||
                HasPendingAccountClosure || applicationShutdownTask is not null)
            {
                throw new OperationCanceledException(cancellation.Token);
            }
            // Saving the preference comes first: connecting enables automatic connection and
            // unlinking disables it, and a failed save aborts the operation.
            await PersistChromeConnectionPreferenceAsync(!unlink);
            if (unlink)
            {
                // Runs with no cancellation token, so a closure fence cannot interrupt an unlink
                // that has started.
                await chromeInput.UnlinkAsync(requestedOwner, CancellationToken.None);
                chromeBridgeClosed = true;
                ChromePairingCode = string.Empty;
                ChromePairingExpiresAt = null;
                return;
            }
            // Rechecks after the awaits above, because closure, shutdown or an account change may
            // have happened while they ran.
            cancellation.Token.ThrowIfCancellationRequested();
            if (chromeClosureRequested || HasPendingAccountClosure ||
                applicationShutdownTask is not null || currentAuthentication?.UserId != requestedOwner)
            {
                throw new OperationCanceledException(cancellation.Token);
            }
            // A null pairing result clears the shown code and expiry.
            LiveTranslate.ChromeBridge.ChromePairingCode? pairing = await chromeInput.ConnectAsync(
                account.UserId, reset,
                automaticChromeConnection,
                cancellation.Token);
            ChromePairingCode = pairing?.Code ?? string.Empty;
            ChromePairingExpiresAt = pairing?.ExpiresAt;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested ||
            chromeClosureRequested || applicationShutdownTask is not null)
        {
        }
        catch (Exception)
        {
            // Any other failure clears the pairing code and shows a connect or unlink alert,
            // depending on the operation.
            ChromePairingCode = string.Empty;
            ChromePairingExpiresAt = null;
            ShowErrorAlert(unlink ? "Không thể hủy liên kết Chrome" : "Không thể kết nối tiện ích Chrome",
                unlink
                    ? "Không hoàn tất hủy liên kết cục bộ. Kiểm tra khả năng lưu cấu hình rồi thử lại. Nếu chưa xác nhận đóng capture, hãy khởi động lại ứng dụng."
                    : "Không mở được kết nối cục bộ. Kiểm tra kết nối mạng và khả năng lưu cấu hình rồi thử lại. Nếu chưa xác nhận đóng capture, hãy khởi động lại ứng dụng.");
        }
        finally
        {
            // Clears the shared field only if it still holds this operation's source, since a
            // newer operation may have replaced it; this source is disposed either way.
            if (ReferenceEquals(chromeOperationCancellation, cancellation))
            {
                chromeOperationCancellation = null;
            }
            cancellation.Dispose();
            // Whatever the outcome, busy is cleared and the port, pairing, presentation and
            // permission state are raised again.
            IsChromeBridgeBusy = false;
            OnPropertyChanged(nameof(ChromeBridgePort));
            OnPropertyChanged(nameof(IsChromeExtensionPaired));
            RefreshChromeExtensionPresentation();
            OnPropertyChanged(nameof(ChromeConnectionInstructions));
            RefreshChromeSharePermission();
        }
    }

    /// <summary>
    /// Sets the automatic-connection flag and saves the configuration, rolling the flag back if the
    /// save fails. Without settings only the field changes. The write counts as done only if
    /// starting it bumped configurationWriteVersion and the successful version reached that value.
    /// Example: before 7, requested 8, successful 7 throws; successful 8 passes.
    /// </summary>
    private async Task PersistChromeConnectionPreferenceAsync(bool enabled)
    {
        if (chromeAutomaticConnectionEnabled == enabled)
        {
            return;
        }
        bool previous = chromeAutomaticConnectionEnabled;
        // Set before the save so the written configuration contains the new value.
        chromeAutomaticConnectionEnabled = enabled;
        try
        {
            if (settings is not null)
            {
                long before = configurationWriteVersion;
                Task write = SaveConfigurationCoreAsync(false);
                long requested = configurationWriteVersion;
                await write;
                if (requested == before || successfulConfigurationWriteVersion < requested)
                {
                    throw new InvalidOperationException("Chưa lưu được tùy chọn kết nối Chrome.");
                }
            }
        }
        catch
        {
            chromeAutomaticConnectionEnabled = previous;
            throw;
        }
    }

    /// <summary>
    /// Marks closure as requested, publishes an all-false snapshot so no Chrome share can be
    /// accepted from now on, and cancels any running connect or unlink.
    /// </summary>
    private void FenceChromeBridgeClosure()
    {
        chromeClosureRequested = true;
        Volatile.Write(ref chromeSharePermission,
            new ChromeSharePermission(false, false, null));
        chromeOperationCancellation?.Cancel();
    }

    /// <summary>
    /// The fence runs on every call, but only the first call creates the closure task; later
    /// callers share it until the login handler clears it.
    /// </summary>
    private Task<bool> BeginChromeBridgeClosure()
    {
        FenceChromeBridgeClosure();
        return chromeBridgeClosureTask ??= CloseChromeBridgeCoreAsync();
    }

    /// <summary>
    /// Waits for any pending bridge operation before stopping the Chrome input, then waits for any
    /// original-audio change even if the stop throws. Only after all of that does it mark the
    /// bridge closed and clear pairing. Any failure, including a faulted pending operation, returns
    /// false.
    /// </summary>
    private async Task<bool> CloseChromeBridgeCoreAsync()
    {
        try
        {
            await chromeBridgeOperationCompletion;
            try
            {
                await chromeInput.StopAsync();
            }
            finally { await chromeOriginalAudioOperation; }
            chromeBridgeClosed = true;
            ChromePairingCode = string.Empty;
            ChromePairingExpiresAt = null;
            OnPropertyChanged(nameof(ChromeBridgePort));
            OnPropertyChanged(nameof(IsChromeExtensionPaired));
            RefreshChromeExtensionPresentation();
            return true;
        }
        catch (Exception)
        {
            // The bridge stays marked open and local cleanup is flagged as uncertain, so the
            // permission refresh and alert reflect that capture closure was not confirmed.
            localSessionCleanupUncertain = true;
            RefreshChromeSharePermission();
            ShowErrorAlert("Chưa xác nhận đóng Chrome", "Capture Chrome chưa xác nhận đóng. Chưa thể đổi nguồn hoặc đăng nhập tài khoản khác; hãy khởi động lại ứng dụng.");
            return false;
        }
    }

    public bool HasChromeExtensionsCopyStatus => ChromeExtensionsCopyStatus.Length > 0;
    public string ChromeExtensionDownloadLabel => IsChromeExtensionDownloading ? "Đang tải tiện ích…" : "Tải tiện ích (.zip)";
    /// <summary>
    /// A download needs a client, no download in progress and no shutdown.
    /// </summary>
    public bool CanDownloadChromeExtension => chromeExtensionDownloadClient is not null && !IsChromeExtensionDownloading && applicationShutdownTask is null;

    [RelayCommand]
    private void ToggleChromeChooserGuide() => IsChromeChooserGuideOpen = !IsChromeChooserGuideOpen;

    [RelayCommand]
    private void CloseChromeChooserGuide() => IsChromeChooserGuideOpen = false;

    /// <summary>
    /// Copies the extensions page address; a missing clipboard is thrown into the same catch, so
    /// the user sees the manual instruction.
    /// </summary>
    [RelayCommand]
    private async Task CopyChromeExtensionsAddress()
    {
        try
        {
            if (transcriptClipboard is null)
            {
                throw new InvalidOperationException();
            }
            await transcriptClipboard.SetTextAsync("chrome://extensions");
            ChromeExtensionsCopyStatus = "Đã sao chép địa chỉ.";
        }
        catch (Exception)
        {
            ChromeExtensionsCopyStatus = "Không sao chép được. Hãy nhập chrome://extensions vào thanh địa chỉ Chrome.";
        }
    }
    public string ChromeUnpackedGuideText => ChromeUnpackedGuide;
    public IReadOnlyList<ChromeGuideStep> ChromeUnpackedGuideSteps { get; } = GuideSteps(
        "Mở chrome://extensions.",
        "Nhập địa chỉ trên rồi nhấn Enter.");

    /// <summary>
    /// Rechecks the condition because the command can be invoked directly, and keeps the running
    /// task in chromeExtensionDownloadCompletion.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanDownloadChromeExtension))]
    private Task DownloadChromeExtension()
    {
        return CanDownloadChromeExtension
            ? chromeExtensionDownloadCompletion = DownloadChromeExtensionCoreAsync()
            : Task.CompletedTask;
    }

    /// <summary>
    /// The source cancels on its own after three minutes and is also published for
    /// CancelChromeExtensionDownload; a timeout and a manual cancel both end in the stopped
    /// message.
    /// </summary>
    private async Task DownloadChromeExtensionCoreAsync()
    {
        using CancellationTokenSource cancellation = new(TimeSpan.FromMinutes(3));
        try
        {
            chromeExtensionDownloadCancellation = cancellation;
            IsChromeExtensionDownloading = true;
            ChromeExtensionDownloadStatus = "Đang kiểm tra phiên bản tiện ích…";
            // A null release means no package is available to download.
            ChromeExtensionRelease? release = await chromeExtensionDownloadClient!.LatestAsync(cancellation.Token);
            if (release is not null)
            {
                ChromeExtensionDownloadStatus = $"Đang tải ZenleLor {release.Version}…";
                string destination = await chromeExtensionDownloadClient.DownloadAsync(release, cancellation.Token);
                // A cancellation that arrives just after the download finishes is still reported
                // as stopped.
                cancellation.Token.ThrowIfCancellationRequested();
                // During shutdown the folder is not opened and no status is shown, but the finally
                // block still resets the download state.
                if (applicationShutdownTask is not null)
                {
                    return;
                }
                // Counts as opened only if a folder interaction exists and Open returns true;
                // otherwise the status shows the file path.
                bool opened = logFolderInteraction?.Open(Path.GetDirectoryName(destination)) == true;
                ChromeExtensionDownloadStatus = $"Đã tải và kiểm tra ZIP phiên bản {release.Version}. "
                    + (opened ? "Thư mục tải đã mở. Giải nén ZIP rồi làm theo hướng dẫn." : $"File: {destination}");
                IsChromeChooserGuideOpen = true;
            }
            else
            {
                ChromeExtensionDownloadStatus = "Chưa có gói tiện ích để tải. Hãy thử lại sau.";
            }
        }
        catch (OperationCanceledException)
        {
            ChromeExtensionDownloadStatus = "Đã dừng tải tiện ích. Bạn có thể thử lại.";
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            ChromeExtensionDownloadStatus = $"Không tải được tiện ích. Kiểm tra kết nối rồi thử lại. {(ex is InvalidDataException ? ex.Message : string.Empty)}";
        }
        finally
        {
            // Clears the field only if it still holds this download's source.
            if (ReferenceEquals(chromeExtensionDownloadCancellation, cancellation))
            {
                chromeExtensionDownloadCancellation = null;
            }
            IsChromeExtensionDownloading = false;
        }
    }

    private void CancelChromeExtensionDownload() => chromeExtensionDownloadCancellation?.Cancel();

    /// <summary>
    /// Replaces the live share snapshot and peer version with fixed values for UI capture, and
    /// refuses to run unless the process was started with --capture-ui.
    /// </summary>
    internal void SetChromeSharePresentationCaptureFixture(ChromeSharePresentationSnapshot shared,
        string peerVersion, bool restart = false)
    {
        if (!Array.Exists(Environment.GetCommandLineArgs(), arg => arg == "--capture-ui"))
        {
            throw new InvalidOperationException("Synthetic Chrome Settings fixture requires --capture-ui.");
        }
        chromeSharePresentationCaptureEnabled = true;
        chromeSharePresentationCapture = shared;
        chromePeerVersionCapture = peerVersion;
        chromeSharePresentationCaptureRestart = restart;
        RefreshChromeExtensionPresentation();
    }

    internal void ClearChromeSharePresentationCaptureFixture()
    {
        chromeSharePresentationCaptureEnabled = chromeSharePresentationCaptureRestart = false;
        chromeSharePresentationCapture = null;
        chromePeerVersionCapture = null;
        RefreshChromeExtensionPresentation();
    }

    /// <summary>
    /// True when a share is presented, its capture is not confirmed closed, and its state is
    /// Disconnected or Faulted; false when there is no share presentation.
    /// </summary>
    private bool ChromeDisconnectedBeforeCaptureClosed =>
        chromeInput.SharePresentation is { RemoteCaptureClosed: false, State: AudioInputSourceState.Disconnected or AudioInputSourceState.Faulted };

    private bool ChromeCaptureRecoveryPending =>
        ChromeDisconnectedBeforeCaptureClosed &&
        chromeInput.SharePresentation?.RecoveryPending == true;

    /// <summary>
    /// Picks one of three messages: restart required when the input demands it or a disconnect has
    /// no pending recovery, waiting while recovery is pending, or the normal instructions worded by
    /// the automatic-connection preference. Example: no restart, disconnected, recovery pending
    /// gives the waiting message.
    /// </summary>
    public string ChromeConnectionInstructions
    {
        get
        {
            if (!chromeInput.RequiresRestart && (!ChromeDisconnectedBeforeCaptureClosed || ChromeCaptureRecoveryPending))
            {
                if (!ChromeDisconnectedBeforeCaptureClosed)
                {
                    return chromeAutomaticConnectionEnabled
                        ? "Tiện ích tự kết nối khi App đã mở và đăng nhập. Mở tiện ích ZenleLor trên tab cần dùng và chọn “Chia sẻ âm thanh tab này”. Sau đó chọn nguồn Tab Chrome trên App để Bắt đầu dịch hoặc Test thiết bị. Chia sẻ không tự bắt đầu phiên dịch."
                        : "Đã tắt kết nối tự động. Nhấn Thử kết nối lại, rồi mở tiện ích ZenleLor trên tab cần dùng và chọn “Chia sẻ âm thanh tab này”. Sau đó chọn nguồn Tab Chrome trên App.";
                }
                return "Đang chờ tiện ích kết nối lại và xác nhận đóng nguồn cũ. Chỉ chia sẻ lại khi App đã xác nhận nguồn cũ đóng; nếu không thể kết nối lại, hãy thoát và mở lại ZenleLor.";
            }
            return "Chrome đã ngắt kết nối trước khi xác nhận đóng thu âm. Hãy khởi động lại ứng dụng trước khi kết nối hoặc chọn nguồn khác.";
        }
    }

    /// <summary>
    /// Recomputes the Chrome status, version, tab, port and pairing text from the live input, or
    /// from the capture fixture when one is set; now lets callers fix the time used for pairing
    /// expiry.
    /// </summary>
    internal void RefreshChromeExtensionPresentation(DateTimeOffset? now = null)
    {
        session.RefreshClosedSourceHealth();
        NotifyChromeOriginalAudio();
        // Outside fixture mode, with a signed-in user, a changeable source and a closed chooser, a
        // tab shared from the extension popup is selected automatically, unless it is already
        // selected or its capture was dismissed in the chooser.
        if (!chromeSharePresentationCaptureEnabled && !IsLoginVisible && currentAuthentication is not null && CanChangeAudioInputSource &&
            !IsAudioInputChooserOpen)
        {
            AudioInputSourceDescriptor? popupShared = chromeInput.PopupSharedSource;
            if (popupShared is not null && popupShared.Capabilities.CanStart(AudioInputSourceType.ChromeTab) &&
                popupShared.Selection != SelectedAudioInputSource && popupShared.CaptureIdentity != dismissedChromeChooserCaptureIdentity)
            {
                try
                {
                    // A selection rejected with InvalidOperationException is ignored and the
                    // current source is kept.
                    SelectAudioInputSource(popupShared.Selection);
                }
                catch (InvalidOperationException)
                {
                }
            }
        }
        bool disconnected = ChromeDisconnectedBeforeCaptureClosed;
        RefreshChromeSourceFailureGuidance();
        // Guidance, mode availability and pause command state are updated only when the
        // disconnect-before-closure state flips; preview guidance is refreshed on recovery unless
        // a mic test is active.
        if (presentedChromeDisconnectWithoutClosure != disconnected)
        {
            presentedChromeDisconnectWithoutClosure = disconnected;
            if (!disconnected && !IsMicTestActive)
            {
                RefreshChromePreviewFailureGuidance();
            }
            NotifyModePreferenceAvailability();
            PauseResumeCommand.NotifyCanExecuteChanged();
        }
        OnPropertyChanged(nameof(ChromeConnectionInstructions));
        if (SelectedAudioInputSourceType == AudioInputSourceType.ChromeTab)
        {
            OnPropertyChanged(nameof(SelectedAudioInputLabel));
            OnPropertyChanged(nameof(HomeAudioInputStatusLabel));
            OnPropertyChanged(nameof(HomeAudioInputStatusColor));
        }
        // The session's device name is updated only when the live share matches the reserved
        // Chrome source in both selection and capture identity, so a newer capture cannot rename
        // the running session.
        AudioInputSourceDescriptor? reservedSource = sessionInputReservation?.Selection.Source;
        if (reservedSource?.Selection?.Type == AudioInputSourceType.ChromeTab)
        {
            AudioInputSourceDescriptor? currentShared = chromeInput.SharedSource;
            if (currentShared is not null && currentShared.Selection == reservedSource.Selection &&
                currentShared.CaptureIdentity == reservedSource.CaptureIdentity)
            {
                SessionMicrophoneName = currentShared.DisplayName;
            }
        }
        RefreshChromeDiagnosticDisplayName();
        string? peerVersion = chromeSharePresentationCaptureEnabled
            ? chromePeerVersionCapture
            : chromeInput.ConnectedExtensionVersion;
        ChromeSharePresentationSnapshot? shared = chromeSharePresentationCaptureEnabled
            ? chromeSharePresentationCapture
            : chromeInput.SharePresentation;
        // The conditions are checked in order and the first match wins. Example: while busy with a
        // connected peer, the preparing label is shown, because busy is checked before the peer
        // version.
        ChromeExtensionStatusLabel = chromeInput.RequiresRestart ||
            (ChromeDisconnectedBeforeCaptureClosed && !ChromeCaptureRecoveryPending) ||
            (chromeSharePresentationCaptureEnabled && chromeSharePresentationCaptureRestart)
            ? "Chưa xác nhận đóng — cần khởi động lại ứng dụng"
            : ChromeDisconnectedBeforeCaptureClosed
                ? "Đang chờ xác nhận đóng nguồn cũ"
            : IsChromeBridgeBusy
                ? "Đang chuẩn bị kết nối"
            : peerVersion is not null
                ? "Đã kết nối"
            : ChromeBridgePort is not null
                ? "Đang chờ tiện ích"
            : chromeAutomaticConnectionEnabled ? "Chưa kết nối" : "Đã hủy liên kết";
        RefreshOpenChromeDirectory();
        RefreshChromeEmptyDirectoryGuidance();
        RefreshAudioInputChooserPresentation();
        OnPropertyChanged(nameof(CanConfirmAudioInputChoice));
        ConfirmAudioInputChoiceCommand.NotifyCanExecuteChanged();
        // With no open share, the version shown is the connected peer's; with an open share, it is
        // the version that share reports.
        ChromeExtensionVersionLabel = shared is null || shared.RemoteCaptureClosed
            ? peerVersion ?? "Chưa có tiện ích kết nối"
            : shared.ExtensionVersion ?? "Chưa xác định phiên bản tiện ích đang chia sẻ";
        ChromeSharedTabLabel = shared is null || shared.RemoteCaptureClosed ? "Chưa chia sẻ tab" : shared.State switch
        {
            AudioInputSourceState.Starting or AudioInputSourceState.Active => $"Tab đang chia sẻ: {shared.DisplayName}",
            AudioInputSourceState.Stopping => $"Đang dừng chia sẻ tab: {shared.DisplayName}",
            _ => $"Chưa xác nhận trạng thái chia sẻ tab: {shared.DisplayName}"
        };
        int? port = ChromeBridgePort;
        ChromeConnectionPortLabel = port is null ? "Chưa mở kết nối" : $"Cổng kết nối: {port}";
        // The code is shown only while unpaired, before expiry and non-empty. Example: expiry
        // 10:00:30 with now 10:00:00 shows the code; at 10:00:31 the paired, no-port or expired
        // text is used instead.
        ChromePairingInstructions = !chromeInput.IsPaired &&
            ChromePairingExpiresAt is { } expiresAt && expiresAt > (now ?? DateTimeOffset.UtcNow) &&
            !string.IsNullOrEmpty(ChromePairingCode)
            ? $"Mã pairing: {ChromePairingCode} · Hết hạn lúc {expiresAt.ToLocalTime():HH:mm:ss}"
            : chromeInput.IsPaired ? "Đã liên kết. Trong tiện ích, để trống mã pairing và nhấn Kết nối desktop."
            : ChromeBridgePort is null ? "Nhấn Kết nối tiện ích để mở kết nối và lấy mã pairing."
            : "Mã pairing đã hết hạn hoặc chưa được tạo. Nhấn Kết nối tiện ích để lấy mã mới.";
    }

    internal Task ChromeOriginalAudioOperationForTests => chromeOriginalAudioOperation;
    public bool IsChromeOriginalAudioUpdating => isChromeOriginalAudioUpdating;

    /// <summary>
    /// Returns the live, not-closed share only when it belongs to the selected Chrome tab source;
    /// otherwise null.
    /// </summary>
    private ChromeSharePresentationSnapshot? SelectedChromeMonitor
    {
        get
        {
            AudioInputSelection? selected = SelectedAudioInputSource;
            if (selected?.Type == AudioInputSourceType.ChromeTab &&
                chromeInput.SharePresentation is { RemoteCaptureClosed: false } shared &&
                shared.SourceId == selected.SourceId)
            {
                return shared;
            }
            return null;
        }
    }

    /// <summary>
    /// Changing is allowed when the source can change and there is either no matching share or an
    /// active share whose original-audio state is known.
    /// </summary>
    public bool CanChangeChromeOriginalAudio
    {
        get
        {
            if (!CanChangeAudioInputSource)
            {
                return false;
            }
            ChromeSharePresentationSnapshot? shared = SelectedChromeMonitor;
            return shared is null || (shared.State == AudioInputSourceState.Active && shared.OriginalAudio.HasValue);
        }
    }

    public string ChromeOriginalAudioTooltip => IsChromeOriginalAudioUpdating
        ? "Đang chờ Chrome xác nhận thay đổi âm thanh gốc."
        : SelectedChromeMonitor?.OriginalAudio.HasValue == false
            ? "Chưa xác nhận trạng thái âm thanh gốc. Kiểm tra trong tiện ích ZenleLor hoặc cập nhật tiện ích."
            : "Cho phép nghe âm thanh gốc của tab trong khi ZenleLor nhận âm thanh.";

    public bool IsChromeOriginalAudioOptionVisible => PresentedSelectedSourceType == AudioInputSourceType.ChromeTab;

    public bool ContinueChromeOriginalAudio
    {
        // A live share's confirmed value takes precedence over the saved preference.
        get => SelectedChromeMonitor?.OriginalAudio ?? continueChromeOriginalAudio;
        set
        {
            // While the saved configuration loads, the value is stored without saving or
            // contacting Chrome.
            if (loadingSavedConfiguration)
            {
                SetProperty(ref continueChromeOriginalAudio, value);
                return;
            }
            if (value == ContinueChromeOriginalAudio)
            {
                return;
            }
            if (!CanChangeChromeOriginalAudio)
            {
                // Raising the change without storing anything makes a bound toggle return to the
                // effective value.
                OnPropertyChanged(nameof(ContinueChromeOriginalAudio));
                return;
            }
            if (SelectedChromeMonitor?.CaptureStreamId is Guid captureStreamId &&
                SelectedAudioInputSource is { } selected)
            {
                // With a live capture stream, the change is sent to Chrome, and the stored
                // operation is awaited by bridge closure before it completes.
                chromeOriginalAudioOperation = ChangeChromeOriginalAudioAsync(
                    selected, captureStreamId, value);
                return;
            }
            // Without a live share, only the saved preference changes and is written to the
            // configuration.
            if (SetProperty(ref continueChromeOriginalAudio, value))
            {
                SaveConfigurationCore(false);
            }
        }
    }

    private void NotifyChromeOriginalAudio()
    {
        OnPropertyChanged(nameof(ContinueChromeOriginalAudio));
        OnPropertyChanged(nameof(CanChangeChromeOriginalAudio));
        OnPropertyChanged(nameof(ChromeOriginalAudioTooltip));
    }

    /// <summary>
    /// The updating flag affects source changes, AI test, preflight and start, so all of them are
    /// raised along with the original-audio properties.
    /// </summary>
    private void SetChromeOriginalAudioUpdating(bool value)
    {
        isChromeOriginalAudioUpdating = value;
        OnPropertyChanged(nameof(IsChromeOriginalAudioUpdating));
        OnPropertyChanged(nameof(CanChangeAudioInputSource));
        OnPropertyChanged(nameof(CanRequestAiTest));
        OnPropertyChanged(nameof(IsPreflightReady));
        ConfirmStartCommand.NotifyCanExecuteChanged();
        NotifyChromeOriginalAudio();
    }
}
