/*
 * Handles three areas: getting a Chrome tab ready for capture before a session starts, showing
 * guidance and actions when Chrome tab audio fails, and signing in, restoring a sign-in and
 * signing out. PrepareSelectedChromeInputAsync records a prepared tab in
 * preparedChromeStartSource. CommitPreparedChromeInput or ClosePreparedChromeInputAsync must then
 * clear it, depending on whether the start went ahead. chromeCaptureIntent allows only one
 * preparation at a time, and authenticationStartupAdmission allows only one of SubmitLogin and
 * RestoreLoginAsync to run at once. Logouts share one task in accountLogoutTask and run one at a
 * time behind accountTransitionGate. Many expression-bodied properties combine the same fields
 * into button visibility and enablement.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.NetworkInformation;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Puts the change through to Chrome and always ends the attempt in the finally block. Only
    /// InvalidOperationException is turned into a status message; any other exception still passes
    /// through FinishChromeOriginalAudioAttempt and then propagates.
    /// </summary>
    private async Task ChangeChromeOriginalAudioAsync(AudioInputSelection selection, Guid stream, bool enabled)
    {
        // Read before the await, so the finish step compares against the stream this attempt aimed
        // at, even if the share changes while Chrome answers.
        var targetStream = chromeInput.SharePresentation.CaptureStreamId;
        var succeeded = false;
        // Held until FinishChromeOriginalAudioAttempt, so the toggle and the start wait for Chrome.
        SetChromeOriginalAudioUpdating(true);
        try
        {
            await chromeInput.SetOriginalAudioAsync(selection, stream, enabled);
            succeeded = true;
        }
        catch (InvalidOperationException exception)
        {
            StatusMessage = exception.Message;
        }
        finally
        {
            // The current selection is read after the await, so the finish step sees any source
            // change made while Chrome was busy.
            FinishChromeOriginalAudioAttempt(selection, targetStream, succeeded, CurrentInputSelection());
        }
    }

    /// <summary>
    /// Defers capture only with automatic connection, a Chrome tab source whose capabilities report
    /// it available, and a tab that chromeInput still lists. A Chrome tab that is available but no
    /// longer listed returns false.
    /// </summary>
    private bool CanDeferChromeCapture(AudioInputSourceDescriptor source) =>
        automaticChromeConnection &&
        source is
        {
            Selection.Type: AudioInputSourceType.ChromeTab,
            Capabilities.Available: true
        } && chromeInput.IsTabListed(source.Selection);

    /// <summary>
    /// On resume, the tab comes from the session reservation; on a fresh start, it comes from the
    /// preflight snapshot. Non-tab sources, and manual Chrome connection, return at once with
    /// nothing prepared. A tab that can already start skips preparation and only refreshes the
    /// preflight snapshot.
    /// </summary>
    private async Task PrepareSelectedChromeInputAsync(bool resume, CancellationToken token)
    {
        var selected = resume
            ? sessionInputReservation?.Selection.Source.Selection
            : preflightInputSource?.Source.Selection;
        if (!automaticChromeConnection || selected?.Type != AudioInputSourceType.ChromeTab)
        {
            return;
        }
        // The tab must still be the current selection; otherwise the user changed it after the
        // checks, and the start is refused.
        if (selected != CurrentInputSelection() || (!resume && preflightInputSource?.Source.Selection != selected))
        {
            throw new ChromeInputPreparationException("Tab Chrome đã thay đổi sau kiểm tra cấu hình. Hãy chọn lại tab.");
        }
        var source = audioInputs.Describe(selected);
        if (!source.Capabilities.CanStart(selected.Type))
        {
            if (!CanDeferChromeCapture(source))
            {
                throw new ChromeInputPreparationException("Tab Chrome đã đóng hoặc thay đổi. Hãy chọn lại tab.");
            }
            // The owning user id is kept so it can be compared again after the awaited
            // preparation.
            var owner = currentAuthentication?.UserId;
            if (owner is null || IsLoginVisible || chromeClosureRequested ||
                applicationShutdownTask is not null || HasPendingAccountClosure)
            {
                throw new ChromeInputPreparationException("Tài khoản chưa sẵn sàng thu tab Chrome. Hãy kiểm tra trạng thái đăng nhập rồi thử lại.");
            }
            var intent = new ChromeCaptureIntent(selected, resume);
            // Publishes this intent only if no other intent is set. A second concurrent
            // preparation fails at once instead of waiting for the first.
            if (Interlocked.CompareExchange(ref chromeCaptureIntent, intent, null) is not null)
            {
                throw new ChromeInputPreparationException("Yêu cầu thu tab Chrome trước vẫn đang xử lý. Hãy chờ yêu cầu đó kết thúc.");
            }
            // Called once after the intent is published and again in finally after it is removed,
            // so the permission state follows both changes.
            RefreshChromeSharePermission();
            try
            {
                await chromeInput.PrepareCaptureAsync(selected, ContinueChromeOriginalAudio, token);
                // Recorded before the cancellation and state checks. If they throw, the prepared
                // capture stays known, and ClosePreparedChromeInputAsync can still close it.
                preparedChromeStartSource = selected;
                token.ThrowIfCancellationRequested();
                // The account, login screen, closure and shutdown state are checked again, since
                // any of them may have changed during the await.
                if (selected != CurrentInputSelection() ||
                    currentAuthentication?.UserId != owner || IsLoginVisible ||
                    chromeClosureRequested || applicationShutdownTask is not null ||
                    HasPendingAccountClosure)
                {
                    throw new OperationCanceledException("Tài khoản hoặc tab đã thay đổi trong lúc chuẩn bị.");
                }
            }
            finally
            {
                // Clears the slot only if it still holds this intent, so it never removes an
                // intent published by someone else.
                Interlocked.CompareExchange(ref chromeCaptureIntent, null, intent);
                RefreshChromeSharePermission();
            }
        }
        if (!resume)
        {
            // A fresh snapshot is taken after preparation, so the preflight reflects the tab as it
            // now stands.
            preflightInputSource = SnapshotInputSelection();
        }
    }

    /// <summary>
    /// Returns true when nothing was prepared or Chrome confirmed the close. Returns false while an
    /// audio capture owner exists, or when the close throws. On false, preparedChromeStartSource
    /// stays set so a later call can try again.
    /// </summary>
    private async Task<bool> ClosePreparedChromeInputAsync()
    {
        if (preparedChromeStartSource is null)
        {
            return true;
        }
        if (audioInputs.HasCaptureOwner)
        {
            return false;
        }
        try
        {
            await chromeInput.ClosePreparedCaptureAsync();
            preparedChromeStartSource = null;
            // Sharing is allowed again only with no closure pending and no restart needed, with a
            // signed-in account, no login screen, and no application or account shutdown under
            // way.
            if (!chromeClosureRequested && !chromeInput.HasPendingClosure && !chromeInput.RequiresRestart &&
                !IsLoginVisible && currentAuthentication is not null &&
                applicationShutdownTask is null && !HasPendingAccountClosure)
            {
                chromeInput.AllowSharingAfterConfirmedClosure();
            }
            return true;
        }
        catch (Exception exception)
        {
            // Only the exception type name is logged, not its message.
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "chrome.start_capture_close_unconfirmed", new Dictionary<string, object?>
            {
                ["errorType"] = exception.GetType().Name
            });
            return false;
        }
    }

    /// <summary>
    /// Once the session has taken over the prepared tab, forgetting it makes a later
    /// ClosePreparedChromeInputAsync return true without closing the capture.
    /// </summary>
    private void CommitPreparedChromeInput() => preparedChromeStartSource = null;

    /// <summary>
    /// The generic alert action is hidden while the alert is a Chrome source failure, which shows
    /// its own two actions instead.
    /// </summary>
    public bool IsGenericErrorAlertActionVisible =>
        !IsChromeSourceFailureAlert;

    /// <summary>
    /// Both failure actions are disabled while either one runs, and choosing a source also needs
    /// the chooser to be openable.
    /// </summary>
    public bool CanChooseChromeFailureSource =>
        IsChromeSourceFailureAlert && !IsChromeSourceFailureActionBusy && CanOpenAudioInputChooser;

    public bool CanStopChromeFailureSession =>
        IsChromeSourceFailureAlert && !IsChromeSourceFailureActionBusy;

    /// <summary>
    /// Picks one message by priority: restart needed, then recovery pending, then the plain stopped
    /// message. A disconnected extension both changes the recovery wording and adds a
    /// lost-connection prefix. For example, (false, true, false) gives the prefix followed by the
    /// wait-for-reconnect message.
    /// </summary>
    internal static string ChromeCaptureFailureMessage(
        bool requiresRestart,
        bool recoveryPending,
        bool extensionConnected = true)
    {
        var message = requiresRestart
            ? "Chưa xác nhận đã đóng nguồn âm thanh Chrome cũ. Hãy thoát và mở lại ZenleLor trước khi chia sẻ lại tab."
            : recoveryPending
                ? extensionConnected
                    ? "Đang chờ tiện ích xác nhận đóng nguồn cũ; phiên dịch đã dừng."
                    : "Đang chờ tiện ích kết nối lại và xác nhận đóng nguồn cũ; phiên dịch đã dừng."
                : "Nguồn thu âm tab Chrome đã dừng và đã đóng. Mở tiện ích trên tab muốn dùng, chọn “Chia sẻ âm thanh tab này”, rồi chọn nguồn trên App để bắt đầu phiên mới.";
        return extensionConnected ? message : "Mất kết nối với tiện ích Chrome. " + message;
    }

    internal void RefreshChromeSourceFailureGuidance()
    {
        // Guidance is refreshed only for an open Chrome failure alert while idle, with the share
        // disconnected or faulted. It is skipped when a closed-tab message applies to the selected
        // source.
        if (!IsChromeSourceFailureAlert || !IsErrorAlertOpen || IsRunning ||
            chromeInput.SharePresentation is not { State: AudioInputSourceState.Disconnected or AudioInputSourceState.Faulted } presentation ||
            SelectedAudioInputSource is not { } source ||
            chromeInput.ClosedTabMessage(source) is not null)
        {
            return;
        }
        // The extension counts as connected whenever it reports a version.
        var message = ChromeCaptureFailureMessage(
            AudioCleanupRequiresRestart,
            presentation.RecoveryPending,
            chromeInput.ConnectedExtensionVersion is not null);
        // Returns when the one shown message is already this text, so repeated refreshes do not
        // show the alert again.
        if (ErrorAlertMessages.Count == 1 && ErrorAlertMessages[0] == message)
        {
            return;
        }
        StatusMessage = message;
        ShowErrorAlert("Âm thanh tab Chrome bị ngắt", new[] { message });
        // Marks the alert as a Chrome failure, which enables the stop and choose-source actions
        // and hides the generic one.
        IsChromeSourceFailureAlert = true;
    }

    /// <summary>
    /// Checks CanStopChromeFailureSession again because the command can be invoked directly. The
    /// busy flag disables both failure actions during the await.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStopChromeFailureSession))]
    private async Task StopChromeFailureSession()
    {
        if (!CanStopChromeFailureSession)
        {
            return;
        }
        IsChromeSourceFailureActionBusy = true;
        try
        {
            // Stops when a stop can be requested, or when the source cannot be changed yet. The
            // alert closes only once changing the source is allowed; otherwise it stays open for
            // another try.
            if (CanRequestStop || !CanChangeAudioInputSource)
            {
                await Stop();
            }
            if (CanChangeAudioInputSource)
            {
                CloseErrorAlert();
            }
        }
        finally
        {
            IsChromeSourceFailureActionBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanChooseChromeFailureSource))]
    private async Task ChooseChromeFailureSource()
    {
        if (!CanChooseChromeFailureSource)
        {
            return;
        }
        IsChromeSourceFailureActionBusy = true;
        try
        {
            // The alert is closed before the chooser opens, so the chooser is not covered by it.
            CloseErrorAlert();
            await OpenAudioInputChooser();
        }
        finally
        {
            IsChromeSourceFailureActionBusy = false;
        }
    }

    /// <summary>
    /// A blank or whitespace device code is shown as a row of dashes.
    /// </summary>
    public string DeviceDisplayId =>
        !string.IsNullOrWhiteSpace(DeviceCode) ? DeviceCode : "------";

    public string DeviceFooterLabel => "Device ID: " + DeviceDisplayId;

    /// <summary>
    /// True while any bridge, session, pending closure or workspace write remains, or while the
    /// update check, the mode policy refresh or the shutdown task has not finished. Any one of
    /// these is enough to need a shutdown.
    /// </summary>
    public bool NeedsAccountSessionShutdown =>
        !chromeBridgeClosed || activeBackendSession is not null ||
        activeAccountSession is not null || HasPendingLocalClosure ||
        HasPendingAccountClosure || HasPendingWorkspaceWrites ||
        !updateCheckCompletion.IsCompleted || !translationModePolicyRefreshCompletion.IsCompleted ||
        applicationShutdownTask is { IsCompleted: false };

    public bool UsesManagedProviderCredentials => translationAuthorization is not null;

    public bool IsApplicationVisible => !IsLoginVisible;

    public bool IsStartRequestBusy =>
        IsPaidStartBusy || IsDeviceTestStartBusy;

    public string AccountFooterLabel =>
        "Tài khoản: " + AccountDisplayName + "/" + AccountUsername;

    public bool IsUsageInformationSelected => !IsUsageHistorySelected;

    public bool HasPreviousUsageHistoryPage => UsageHistoryPageNumber > 1;

    public bool HasNextUsageHistoryPage => !string.IsNullOrEmpty(UsageHistoryNextCursor);

    public bool CanShowPreviousUsageHistoryPage =>
        !IsUsageHistoryLoading && HasPreviousUsageHistoryPage;

    public bool CanShowNextUsageHistoryPage =>
        !IsUsageHistoryLoading && HasNextUsageHistoryPage;

    public string UsageHistoryPageLabel => $"Trang {UsageHistoryPageNumber}";

    public ObservableCollection<UsageHistoryItemViewModel> UsageHistory { get; }

    public bool IsAiTestPage => IsLive && IsAiTestResultOpen;

    public bool IsLiveDashboard => IsLive && !IsAiTestResultOpen;

    public string SessionHeaderTimeLabel => IsAiTestActive ? string.Empty : SessionElapsedLabel;

    public double LiveRouteCardHeight => IsAiTestActive ? 252 : 133;

    /// <summary>
    /// A running session or a paid backend session can be stopped, but never while an AI test is
    /// active.
    /// </summary>
    public bool CanRequestStop =>
        (IsRunning || activeBackendSession?.Purpose == "paid") && !IsAiTestActive;

    public bool ShowPaidSessionControls => CanRequestStop;

    public bool ShowAiTestEndControl => IsAiTestActive || activeBackendSession?.Purpose == "test";

    public bool ShowIdleSessionControls =>
        !CanRequestStop && !ShowAiTestEndControl && !IsAiTestResultOpen;

    /// <summary>
    /// With no authentication configured, no sign-in is needed. Otherwise a signed-in session is
    /// required, together with every busy, loading, closure and session condition below being
    /// clear.
    /// </summary>
    public bool CanRequestAiTest =>
        !IsChromeOriginalAudioUpdating &&
        !IsAudioInputDiscoveryBusy && !IsChromeBridgeBusy &&
        !chromeClosureRequested && !chromeInput.HasPendingClosure &&
        activeBackendSession is null && !IsConfigurationLoading &&
        !IsAudioDevicesLoading && !IsTranslationModeLoading &&
        !SessionNeedsRestart && !IsDomainBusy && !IsScriptBusy &&
        !IsScriptTranslationsOpen && (authentication is null || currentAuthentication is not null) && IsAiTestEnabled && !IsRunning &&
        !IsAiTestActive && !IsAiTestCooldown;

    /// <summary>
    /// Entitlement checks compare the displayed status label text directly.
    /// </summary>
    public bool IsEntitlementExpired => EntitlementStatusLabel == "Đã hết hạn";

    /// <summary>
    /// Paid start is allowed for two statuses, and is blocked by a test backend session unless an
    /// AI test is active.
    /// </summary>
    public bool CanStartPaidTranslation =>
        EntitlementStatusLabel is "Chưa kích hoạt" or "Đang hoạt động" &&
        (activeBackendSession?.Purpose != "test" || IsAiTestActive);

    /// <summary>
    /// Statuses not listed here, including the two that allow a start, show the start label.
    /// </summary>
    public string StartPaidButtonLabel => EntitlementStatusLabel switch
    {
        "Đã hết hạn" => "Quyền sử dụng đã hết hạn",
        "Chưa đến giờ" => "Chưa đến thời gian sử dụng",
        "Tạm khóa" or "Không hoạt động" => "Quyền sử dụng không khả dụng",
        _ => "Bắt đầu dịch"
    };
    [RelayCommand]
    private void TogglePasswordVisibility() => IsPasswordVisible = !IsPasswordVisible;

    /// <summary>
    /// Re-checks IsLoginBusy after the configuration await, because another attempt may have
    /// started meanwhile. Refuses while an earlier closure or shutdown is pending, and does nothing
    /// when already signed in unless credential cleanup is still owed.
    /// </summary>
    [RelayCommand]
    private async Task SubmitLogin()
    {
        if (authentication is null || IsLoginBusy)
        {
            return;
        }
        await InitializeConfigurationAsync();
        if (IsLoginBusy)
        {
            return;
        }
        if (HasPendingLocalClosure || HasUnconfirmedSessionCleanup || HasPendingAccountClosure || applicationShutdownTask is not null)
        {
            IsLoginError = true;
            LoginMessage = applicationShutdownTask?.IsCompleted == true
                ? "Ứng dụng đã bắt đầu đóng tài nguyên. Hãy đóng và mở lại ứng dụng trước khi đăng nhập."
                : "Phiên trước vẫn đang được đóng. Hãy chờ hoàn tất trước khi đăng nhập lại.";
            return;
        }
        if (!IsLoginVisible && !credentialCleanupPending)
        {
            return;
        }
        // A 0/1 flag shared with RestoreLoginAsync admits one sign-in at a time. The finally block
        // resets it to 0.
        if (Interlocked.CompareExchange(ref authenticationStartupAdmission, 1, 0) != 0)
        {
            return;
        }

        IsLoginBusy = true;
        IsLoginError = false;
        LoginMessage = string.Empty;
        AuthenticationSession? signedInSession = null;
        diagnosticLog.Write(DiagnosticLogLevel.Information, "auth.login_started", new Dictionary<string, object?>
        {
            ["rememberLogin"] = RememberLogin
        });
        try
        {
            // A failed earlier cleanup is retried before signing in, so old stored credentials are
            // not left beside new ones.
            if (credentialCleanupPending && !await TryClearAuthenticationAsync("login_cleanup_retry"))
            {
                throw new AuthenticationException("CREDENTIAL_CLEANUP_FAILED",
                    "Chưa xóa được thông tin đăng nhập cũ trên máy. Hãy kiểm tra quyền truy cập trước khi đăng nhập lại.");
            }
            signedInSession = await authentication.SignInAsync(LoginUsername, LoginPassword, RememberLogin);
            // Set right away, so if a later step throws, the non-null signedInSession makes the
            // catch blocks undo the sign-in.
            currentAuthentication = signedInSession;
            AccountUsername = signedInSession.Username;
            AccountDisplayName = signedInSession.Username;
            OnPropertyChanged(nameof(CanRequestAiTest));
            await LoadAccountAsync(signedInSession);
            await StartAccountSessionAsync(signedInSession);
            // The password is cleared only after the account session has started.
            LoginPassword = "";
            IsLoginVisible = false;
            await ScanHomeDevicesAsync();
            // Started without awaiting, so login finishes without waiting for the update check.
            CheckForUpdatesAsync();
            LoginMessage = "Đăng nhập thành công.";
            diagnosticLog.Write(DiagnosticLogLevel.Information, "auth.login_succeeded", new Dictionary<string, object?>
            {
                ["recordingAllowed"] = IsRecordingAllowed,
                ["deviceTestAllowed"] = IsAiTestEnabled,
                ["outputLimit"] = ServerOutputLanguageCount
            });
        }
        catch (AuthenticationException error)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "auth.login_rejected", new Dictionary<string, object?>
            {
                ["code"] = error.Code
            }, error);
            if (signedInSession is not null)
            {
                await ClearRejectedAuthenticationAsync();
            }
            IsLoginError = true;
            LoginMessage = error.Message;
            ShowErrorAlert("Không thể đăng nhập", new[] { error.Message });
        }
        catch (HttpRequestException exception)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "auth.login_network_failed", exception: exception);
            if (signedInSession is not null)
            {
                await ClearRejectedAuthenticationAsync();
            }
            IsLoginError = true;
            LoginMessage = "Không thể kết nối Firebase. Vui lòng kiểm tra Internet.";
            ShowErrorAlert("Không thể đăng nhập", new[] { LoginMessage });
        }
        catch (SecretStoreException exception)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Error, "auth.login_secret_store_failed", exception: exception);
            // A secret store failure always clears authentication, even when sign-in itself never
            // returned a session.
            await ClearRejectedAuthenticationAsync();
            IsLoginVisible = true;
            IsLoginError = true;
            LoginMessage = "Không thể cập nhật thông tin đăng nhập được bảo vệ trên máy. Hãy kiểm tra quyền truy cập thư mục ứng dụng rồi thử lại.";
            ShowErrorAlert("Không thể đăng nhập", new[] { LoginMessage });
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Error, "auth.login_failed", exception: exception);
            if (signedInSession is not null)
            {
                await ClearRejectedAuthenticationAsync();
            }
            IsLoginVisible = true;
            IsLoginError = true;
            LoginMessage = "Không thể hoàn tất đăng nhập. Vui lòng thử lại.";
            ShowErrorAlert("Không thể đăng nhập", new[] { LoginMessage });
        }
        finally
        {
            IsLoginBusy = false;
            Volatile.Write(ref authenticationStartupAdmission, 0);
        }
    }

    /// <summary>
    /// Works like SubmitLogin but without user input. It returns quietly, with no message, when a
    /// closure or shutdown is pending or another sign-in holds the admission flag.
    /// </summary>
    public async Task RestoreLoginAsync()
    {
        if (authentication is null || IsLoginBusy || !IsLoginVisible)
        {
            return;
        }
        await InitializeConfigurationAsync();
        if (IsLoginBusy || !IsLoginVisible)
        {
            return;
        }
        if (HasPendingLocalClosure || HasUnconfirmedSessionCleanup || HasPendingAccountClosure || applicationShutdownTask is not null)
        {
            return;
        }
        if (Interlocked.CompareExchange(ref authenticationStartupAdmission, 1, 0) != 0)
        {
            return;
        }
        IsLoginBusy = true;
        IsLoginError = false;
        LoginMessage = "Đang khôi phục phiên đăng nhập...";
        diagnosticLog.Write(DiagnosticLogLevel.Information, "auth.restore_started");
        try
        {
            var session = await authentication.TryRestoreAsync();
            if (session is not null)
            {
                currentAuthentication = session;
                AccountUsername = session.Username;
                AccountDisplayName = session.Username;
                OnPropertyChanged(nameof(CanRequestAiTest));
                await LoadAccountAsync(session);
                await StartAccountSessionAsync(session);
            }
            // A missing stored session simply leaves the login screen visible with an empty
            // message.
            IsLoginVisible = session is null;
            if (session is not null)
            {
                await ScanHomeDevicesAsync();
            }
            if (session is not null)
            {
                CheckForUpdatesAsync();
            }
            LoginMessage = session is null
                ? string.Empty
                : "Đã khôi phục phiên đăng nhập.";
            diagnosticLog.Write(DiagnosticLogLevel.Information, session is null ? "auth.restore_not_found" : "auth.restore_succeeded");
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Error, "auth.restore_failed", exception: exception);
            await ClearRejectedAuthenticationAsync();
            IsLoginVisible = true;
            IsLoginError = true;
            LoginMessage = "Không thể khôi phục phiên. Vui lòng đăng nhập lại.";
            ShowErrorAlert("Không thể khôi phục phiên", new[] { LoginMessage });
        }
        finally
        {
            IsLoginBusy = false;
            Volatile.Write(ref authenticationStartupAdmission, 0);
        }
    }

    /// <summary>
    /// Ends the account session first, then tries to clear stored credentials, then drops the
    /// in-memory account state. The credential-clearing result is not checked.
    /// </summary>
    private async Task ClearRejectedAuthenticationAsync()
    {
        await EndAccountSessionAsync("login_rejected");
        if (authentication is not null)
        {
            await TryClearAuthenticationAsync("login_rejected");
        }
        currentAuthentication = null;
        sessionProfileLibrary = null;
        IsAiTestEnabled = false;
        IsRecordingAllowed = false;
        OnPropertyChanged(nameof(CanRequestAiTest));
    }

    [RelayCommand]
    private void RequestLogout()
    {
        if (!IsLoginVisible)
        {
            IsLogoutConfirmationOpen = true;
        }
    }

    [RelayCommand]
    private void CancelLogout() => IsLogoutConfirmationOpen = false;

    /// <summary>
    /// Reuses a logout task that is still running instead of starting a second one.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmLogout()
    {
        if (!IsLogoutConfirmationOpen)
        {
            return;
        }
        IsLogoutConfirmationOpen = false;
        if (authentication is null)
        {
            return;
        }

        var joiningPrevious = accountLogoutTask is { IsCompleted: false };
        if (!joiningPrevious)
        {
            accountLogoutTask = ConfirmLogoutCoreAsync();
        }
        NotifyModePreferenceAvailability();
        // False means the logout did not finish in time. Only an alert is shown; the task keeps
        // running.
        if (!await WaitForClosureAsync(accountLogoutTask, "account_logout"))
        {
            ShowErrorAlert(
                "Chưa hoàn tất đăng xuất",
                new[] { "Tác vụ đăng xuất vẫn đang chạy. Hãy chờ hoặc thử lại sau ít giây; chưa thể bắt đầu phiên hay đăng nhập tài khoản khác." });
            return;
        }
        // After waiting on an earlier logout, a still signed-in account gets one more logout
        // attempt of its own.
        if (joiningPrevious && !IsLoginVisible && currentAuthentication is not null)
        {
            accountLogoutTask = ConfirmLogoutCoreAsync();
            NotifyModePreferenceAvailability();
            if (!await WaitForClosureAsync(accountLogoutTask, "account_logout_retry"))
            {
                ShowErrorAlert(
                    "Chưa hoàn tất đăng xuất",
                    new[] { "Tác vụ đăng xuất vẫn đang chạy. Hãy chờ hoặc thử lại sau ít giây; chưa thể bắt đầu phiên hay đăng nhập tài khoản khác." });
            }
        }
        NotifyModePreferenceAvailability();
    }

    /// <summary>
    /// Runs behind accountTransitionGate. It closes translation, then stops if local closure is
    /// unconfirmed, keeping credentials so the session can still be ended. Otherwise it ends the
    /// account session and clears credentials.
    /// </summary>
    private async Task ConfirmLogoutCoreAsync()
    {
        diagnosticLog.Write(DiagnosticLogLevel.Information, "auth.logout_started", new Dictionary<string, object?>
        {
            ["sessionActive"] = IsRunning
        });
        await accountTransitionGate.WaitAsync();
        try
        {
            // Already signed out: nothing to do.
            if (IsLoginVisible && currentAuthentication is null)
            {
                return;
            }
            var translationClosed = await CloseTranslationForAccountAsync("logout");
            if (HasPendingLocalClosure || HasUnconfirmedSessionCleanup)
            {
                ShowErrorAlert(
                    "Chưa hoàn tất đăng xuất",
                    new[] { "Chưa xác nhận phiên đã đóng. Chưa xóa thông tin đăng nhập để có thể kết thúc phiên an toàn. Hãy thử dừng hoặc đăng xuất lại; không bắt đầu phiên mới." });
                return;
            }
            var accountClosed = await EndAccountSessionAsync("logout");
            var cleared = await TryClearAuthenticationAsync("logout");
            // When credentials cannot be removed, the in-memory account is still dropped, but the
            // login screen is not shown, so the user can try logging out again.
            if (!cleared)
            {
                currentAuthentication = null;
                sessionProfileLibrary = null;
                IsAiTestEnabled = false;
                IsRecordingAllowed = false;
                OnPropertyChanged(nameof(CanRequestAiTest));
                ShowErrorAlert(
                    "Chưa hoàn tất đăng xuất",
                    new[] { "Chưa xóa được thông tin đăng nhập đã lưu trên máy. Hãy kiểm tra quyền truy cập và thử đăng xuất lại." });
                return;
            }
            ResetSignedOutPresentation();
            // Reaching here means credentials were cleared. The error flag then reflects only
            // unconfirmed translation or account closure.
            IsLoginError = !translationClosed || !accountClosed || !cleared;
            LoginMessage = translationClosed && accountClosed
                ? "Đã đăng xuất."
                : "Đã đăng xuất, nhưng chưa xác nhận được việc đóng toàn bộ phiên. Hãy đóng và mở lại ứng dụng trước khi tiếp tục.";
            diagnosticLog.Write(IsLoginError ? DiagnosticLogLevel.Warning : DiagnosticLogLevel.Information,
                IsLoginError ? "auth.logout_cleanup_unconfirmed" : "auth.logout_succeeded", new Dictionary<string, object?>
                {
                    ["translationClosed"] = translationClosed,
                    ["accountClosed"] = accountClosed,
                    ["credentialsCleared"] = cleared
                });
        }
        finally
        {
            accountTransitionGate.Release();
        }
    }

    /// <summary>
    /// Resets every signed-in view and session field to the logged-out state, ending with the login
    /// screen shown and the account labels and password reset.
    /// </summary>
    private void ResetSignedOutPresentation()
    {
        // Incrementing the scan version marks any home device scan begun under the old account as
        // out of date when compared.
        homeDeviceScanVersion++;
        InvalidateModePreferencePresentation();
        CloseScriptConfiguration();
        IsDomainConfigurationOpen = false;
        IsScriptPreparationDashboardOpen = false;
        ClearScriptAudioTargets();
        currentAuthentication = null;
        sessionProfileLibrary = null;
        IsAiTestEnabled = false;
        IsRecordingAllowed = false;
        OnPropertyChanged(nameof(CanRequestAiTest));
        activeBackendSession = null;
        entitlementSnapshot = null;
        IsRunning = false;
        IsAiTestActive = false;
        IsAiTestCooldown = false;
        IsAiTestResultOpen = false;
        IsUsageDetailsOpen = false;
        IsStartErrorAlertOpen = false;
        StartErrorMessages.Clear();
        IsSettingsModalOpen = false;
        ResetUpdateState();
        CloseRecordingsImmediately();
        IsLoginVisible = true;
        AccountDisplayName = "Người dùng ZenleLor";
        AccountUsername = "";
        LoginPassword = "";
    }
}
