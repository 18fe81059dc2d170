/*
 * Runs the account check, usage-history paging, and the device-test lifecycle, and ends test and
 * paid sessions with the backend. A device test starts in RequestAiTest, which checks the current
 * state and hands off to CheckBeforeStartAsync. StartAiTestAfterConsentAsync then gets a backend
 * test session, starts the local session and starts a countdown. The countdown, a user stop or a
 * fault all lead to EndAiTestInternalAsync. That method stops the local session first, then asks
 * TryEndAiBackendAsync to end the backend session, then runs a cooldown. The countdown and the
 * cooldown share one aiTimer, and their times are read from server clocks that are rebased and
 * then advanced by a Stopwatch.
 */
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Audio.Windows;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Providers.OpenAI;
using LiveTranslate.Providers.Gemini;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Throws AuthenticationException when there is no authentication service or a sign-out cleanup
    /// is still pending. When no valid session comes back, it clears the cached session and profile
    /// library, turns device tests off, shows the login view and throws AUTH_EXPIRED. On success it
    /// caches the session in currentAuthentication, which other guards in this class check.
    /// </summary>
    private async Task<AuthenticationSession> RequireValidAuthenticationAsync(CancellationToken cancellationToken = default)
    {
        if (authentication is null) throw new AuthenticationException("AUTH_REQUIRED", "Hãy đăng nhập để tiếp tục.");
        if (credentialCleanupPending) throw new AuthenticationException("CREDENTIAL_CLEANUP_FAILED", "Chưa hoàn tất đăng xuất. Hãy thử đăng xuất lại trước khi bắt đầu phiên mới.");
        var session = await authentication.GetValidSessionAsync(cancellationToken);
        if (session is null)
        {
            currentAuthentication = null;
            sessionProfileLibrary = null;
            IsAiTestEnabled = false;
            OnPropertyChanged(nameof(CanRequestAiTest));
            IsLoginVisible = true;
            throw new AuthenticationException("AUTH_EXPIRED", "Phiên đăng nhập đã hết hạn. Vui lòng đăng nhập lại.");
        }
        currentAuthentication = session;
        return session;
    }

    [RelayCommand]
    private void OpenUsageDetails()
    {
        IsUsageDetailsOpen = true;
    }

    [RelayCommand]
    private void CloseUsageDetails()
    {
        IsUsageDetailsOpen = false;
    }

    [RelayCommand]
    private void ShowUsageInformation()
    {
        IsUsageHistorySelected = false;
    }

    [RelayCommand]
    private async Task ShowUsageHistory()
    {
        IsUsageHistorySelected = true;
        if (translationAuthorization is null || IsUsageHistoryLoading) return;
        usageHistoryPageCursors.Clear();
        usageHistoryPageCursors.Add(null);
        await LoadUsageHistoryPageAsync(1, null);
    }

    [RelayCommand]
    private async Task ShowPreviousUsageHistoryPage()
    {
        if (IsUsageHistoryLoading || !HasPreviousUsageHistoryPage) return;
        var previousPage = UsageHistoryPageNumber - 1;
        // With page 3 showing, previousPage is 2 and index 1 holds the cursor saved when page 1
        // loaded, so page 2 is fetched again from the backend.
        await LoadUsageHistoryPageAsync(previousPage, usageHistoryPageCursors[previousPage - 1]);
    }

    [RelayCommand]
    private async Task ShowNextUsageHistoryPage()
    {
        if (IsUsageHistoryLoading || !HasNextUsageHistoryPage) return;
        await LoadUsageHistoryPageAsync(UsageHistoryPageNumber + 1, UsageHistoryNextCursor);
    }

    /// <summary>
    /// Fetches up to 10 sessions after the given cursor and replaces the visible list. It stores
    /// the page's next cursor at index pageNumber, so both forward and backward navigation can find
    /// it later. IsUsageHistoryLoading is set here and cleared in finally, which keeps the
    /// navigation commands from overlapping.
    /// </summary>
    private async Task LoadUsageHistoryPageAsync(int pageNumber, string? after)
    {
        IsUsageHistoryLoading = true;
        UsageHistoryMessage = "Đang tải lịch sử...";
        try
        {
            var session = await RequireValidAuthenticationAsync();
            var page = await translationAuthorization!.GetHistoryPageAsync(session.IdToken, after, 10);
            UsageHistory.Clear();
            foreach (var item in page.Sessions) UsageHistory.Add(new UsageHistoryItemViewModel(item));
            UsageHistoryPageNumber = pageNumber;
            // An empty page records no next cursor, even if the backend sent one.
            UsageHistoryNextCursor = UsageHistory.Count == 0 ? null : page.NextCursor;
            // The list grows only when a page is reached for the first time. For example, loading
            // page 1 on the list [null] appends to give [null, c1]. Reloading an earlier page
            // overwrites its slot instead.
            if (usageHistoryPageCursors.Count == pageNumber) usageHistoryPageCursors.Add(UsageHistoryNextCursor);
            else usageHistoryPageCursors[pageNumber] = UsageHistoryNextCursor;
            // For page 3 with 4 items, firstNumber is 21 and the label reads 21–24.
            var firstNumber = (pageNumber - 1) * 10 + 1;
            UsageHistoryMessage = UsageHistory.Count == 0 ? "Chưa có phiên sử dụng nào." : $"Phiên {firstNumber}–{firstNumber + UsageHistory.Count - 1}";
        }
        catch (Exception error)
        {
            UsageHistoryMessage = "Không tải được lịch sử.";
            // Only AuthenticationException messages reach the user; any other error gets a generic
            // text.
            ShowErrorAlert("Không tải được lịch sử sử dụng", error is AuthenticationException auth ? auth.Message : "Không thể tải lịch sử sử dụng. Vui lòng thử lại.");
        }
        finally { IsUsageHistoryLoading = false; }
    }

    [RelayCommand]
    private async Task RequestAiTest()
    {
        if (IsChromeOriginalAudioUpdating) return;
        // Ignores the request while a backend test session is held but the test is not marked
        // active.
        if (activeBackendSession?.Purpose == "test" && !IsAiTestActive) return;
        // Busy states return silently. The checks below show an alert instead, in a fixed order:
        // login, enabled, already active, cooldown, then a running paid session.
        if (IsStartRequestBusy || IsDomainBusy || IsScriptBusy || IsScriptTranslationsOpen) return;
        if (translationAuthorization is null || currentAuthentication is null)
        {
            ShowErrorAlert("Không thể Test thiết bị", "Hãy đăng nhập trước khi Test thiết bị.");
            return;
        }
        if (!IsAiTestEnabled)
        {
            ShowErrorAlert("Không thể Test thiết bị", "Test thiết bị đang bị tắt cho tài khoản này.");
            return;
        }
        if (IsAiTestActive)
        {
            ShowErrorAlert("Không thể Test thiết bị", "Một phiên Test thiết bị đang chạy.");
            return;
        }
        if (IsAiTestCooldown)
        {
            ShowErrorAlert("Chưa thể Test thiết bị", $"Bạn có thể test lại sau {AiTestCooldownLabel}.");
            return;
        }
        if (IsRunning)
        {
            ShowErrorAlert("Không thể Test thiết bị", "Hãy dừng phiên dịch hiện tại trước khi Test thiết bị.");
            return;
        }
        IsAiTestResultOpen = false;
        // pendingAiTestStart tells the following pre-start flow that it belongs to a device test.
        // The flag is cleared both when the test starts and when the start fails.
        pendingAiTestStart = true;
        SetStartRequestBusy(isDeviceTest: true);
        await CheckBeforeStartAsync();
    }

    private void SetStartRequestBusy(bool isDeviceTest)
    {
        // Exactly one of the two busy flags is set, so the UI can tell which start button is
        // waiting.
        IsPaidStartBusy = !isDeviceTest;
        IsDeviceTestStartBusy = isDeviceTest;
    }

    private void ClearStartRequestBusy()
    {
        IsPaidStartBusy = false;
        IsDeviceTestStartBusy = false;
    }

    // Starts a Test request after the consent dialog with the fixed quick profile.
    private async Task StartAiTestAfterConsentAsync(CancellationToken cancellationToken)
    {
        // The enabled routes are read once, so the log entry, the authorization request and the
        // local session request all use the same list.
        var activeRoutes = Routes.Where(route => route.Enabled).ToArray();
        var authorizationService = translationAuthorization ??
            throw new AuthenticationException("AUTH_REQUIRED", "Backend cấp quyền dịch chưa được cấu hình.");
        try
        {
            // The Chrome input is prepared and reserved before any backend call. The reservation
            // is checked again right before authorization and right before the local start, so
            // input lost during an await fails before either call.
            await PrepareSelectedChromeInputAsync(false, cancellationToken);
            var inputAdmission = BeginInputAdmission();
            diagnosticLog.Write(DiagnosticLogLevel.Information, "authorization.test_start_requested", new Dictionary<string, object?> { ["outputCount"] = activeRoutes.Length, ["targetLanguageCount"] = activeRoutes.Select(route => ProviderLanguageCode(route.Language)).Distinct().Count() });
            StatusMessage = "Đang xin quyền Test thiết bị...";
            var session = await RequireValidAuthenticationAsync(cancellationToken);
            inputAdmission.ValidateReady();
            // Target languages are deduplicated while the output count is not. For example, routes
            // en, en and ja send 2 languages and an outputCount of 3. The mode is always "quick"
            // for a test.
            var authorization = await authorizationService.StartTestAsync(session.IdToken, new TranslationAuthorizationRequest(
                DeviceId, SourceLanguage, activeRoutes.Select(route => ProviderLanguageCode(route.Language)).Distinct().ToArray(), activeRoutes.Length, activeAccountSession?.SessionId,
                TranslationMode: "quick", AiProvider: AiProviders.Id(SelectedAiProvider)), cancellationToken);
            // The session is stored before the cancellation check. If cancellation lands now, the
            // catch block still sees activeBackendSession and ends the backend test.
            activeBackendSession = authorization;
            cancellationToken.ThrowIfCancellationRequested();
            // Rebases the AI server clock to the backend's ServerNow, so the countdown is measured
            // against server time.
            SetAiServerBaseline(activeBackendSession.ServerNow);
            diagnosticLog.Write(DiagnosticLogLevel.Information, "authorization.test_granted");

            IsPreflightOpen = false;
            AudioConsent = false;
            pendingAiTestStart = false;
            IsAiTestActive = true;
            IsAiTestCooldown = false;
            IsAiTestResultOpen = false;
            CurrentPage = "Dịch trực tiếp";
            // IsRunning is set before the local start; the catch block sets it back to false on
            // failure.
            IsRunning = true;

            var request = new SessionStartRequest(
                inputAdmission.Selection.Source.Selection.SourceId,
                activeRoutes.Select(SessionRoute).ToArray(), true, ProviderLanguageCode(SourceLanguage), InputSource: inputAdmission.Selection, InputReservation: inputAdmission);
            if (this.session is ModeSessionCoordinator modeCoordinator) await ConfigureQuickCoordinatorAsync(modeCoordinator);
            cancellationToken.ThrowIfCancellationRequested();
            inputAdmission.ValidateReady();
            // ResolveProviderCredential can throw here. That lands in the catch block, which
            // releases the input and the backend session.
            await this.session.StartAsync(request, ResolveProviderCredential(activeBackendSession), cancellationToken);
            // The prepared Chrome input is committed only after the local session has started.
            CommitPreparedChromeInput();
            cancellationToken.ThrowIfCancellationRequested();
            diagnosticLog.Write(DiagnosticLogLevel.Information, "device_test.started", new Dictionary<string, object?> { ["outputCount"] = activeRoutes.Length });
            StartAiTimer();
        }
        catch (Exception error)
        {
            diagnosticLog.Write(
                DiagnosticLogLevel.Error,
                "device_test.start_failed",
                exception: error);
            // A local session is stopped only when cancellation arrived after it reached a live or
            // faulted state.
            if (cancellationToken.IsCancellationRequested &&
                session.State is SessionState.Connecting or SessionState.Running or SessionState.Stopping or SessionState.Faulted)
            {
                await StopLocalSessionAsync("cancelled_test_start");
            }
            // The backend test is ended only when the prepared input closes successfully and a
            // backend session exists. The returned result is not used.
            if (await ClosePreparedChromeInputAsync() && activeBackendSession is not null)
            {
                _ = await TryEndAiBackendAsync("start_error");
            }
            IsAiTestActive = false;
            IsRunning = false;
            pendingAiTestStart = false;
            CurrentPage = "Cấu hình phiên";
            // A start cancelled by the caller resets the state without showing an alert.
            if (error is OperationCanceledException && cancellationToken.IsCancellationRequested) return;
            MarkInputStartupFailurePresented(error);
            // Picks the message in order: a known audio-input message, then a mapped
            // authentication message, then a generic hint.
            ShowErrorAlert(
                "Không bắt đầu được Test thiết bị",
                KnownAudioInputStartupMessage(error)
                ?? (error is AuthenticationException auth
                    ? AiProviderLabels.Message(auth.Message)
                    : "Kiểm tra thiết bị, dịch vụ AI và mạng."));
        }
    }

    [RelayCommand]
    private async Task EndAiTest() => await EndAiTestInternalAsync("stopped");

    /// <summary>
    /// Replaces any previous timer and ticks every 250 ms. aiTimer is also used by the cooldown, so
    /// starting either one stops the other.
    /// </summary>
    private void StartAiTimer()
    {
        aiTimer?.Stop();
        aiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        aiTimer.Tick += async (_, _) => await UpdateAiTestTimerAsync(CurrentAiServerTime());
        aiTimer.Start();
    }

    internal async Task UpdateAiTestTimerAsync(DateTimeOffset serverNow)
    {
        // Does nothing unless a test is active with a backend session. This makes stray ticks
        // after an end harmless.
        if (!IsAiTestActive || activeBackendSession is null) return;
        // Ends the test 5 seconds before the backend expiry. For example, with ExpiresAt at
        // 10:00:00 and server time 09:58:30, remaining is 1:25 and the label reads 01:25. At
        // 09:59:55 the test ends with "expired".
        var remaining = activeBackendSession.ExpiresAt - serverNow - TimeSpan.FromSeconds(5);
        if (remaining <= TimeSpan.Zero)
        {
            aiTimer?.Stop();
            await EndAiTestInternalAsync("expired");
            return;
        }
        AiTestRemainingLabel = $"{(int)remaining.TotalMinutes:00}:{remaining.Seconds:00}";
    }

    /// <summary>
    /// Only a backend session whose Purpose is "test" is ended here. The aiTestEnding flag drops
    /// calls that arrive while an end is already running, for example a fault during a stop. The
    /// backend is told only after the local session has confirmed it stopped.
    /// </summary>
    private async Task EndAiTestInternalAsync(string reason)
    {
        if (activeBackendSession?.Purpose != "test" || aiTestEnding) return;
        aiTestEnding = true;
        try
        {
        diagnosticLog.Write(DiagnosticLogLevel.Information, "device_test.stop_requested", new Dictionary<string, object?> { ["reason"] = reason });
        aiTimer?.Stop();
        var localStopped = await StopLocalSessionAsync(reason);
        var confirmedEnd = localStopped ? await TryEndAiBackendAsync(reason) : null;
        IsAiTestActive = false;
        IsRunning = false;
        // Cooldown is entered on every end path, including unconfirmed ones.
        IsAiTestCooldown = true;
        // The result view opens only when both the local stop and the backend end are confirmed.
        // Otherwise the alert below explains which step failed.
        IsAiTestResultOpen = localStopped && confirmedEnd is not null;
        if (!localStopped || confirmedEnd is null)
            ShowErrorAlert(
                "Chưa xác nhận được việc kết thúc Test thiết bị",
                !localStopped
                    ? "Không xác nhận được việc đóng thiết bị và kết nối dịch. Hãy đóng và mở lại ứng dụng."
                    : "Test đã dừng trên máy nhưng backend chưa xác nhận kết thúc. Hãy kiểm tra kết nối trước khi thử lại.");
        // Without a backend confirmation, the cooldown lasts 30 seconds measured from local UTC
        // now, which also serves as the server baseline.
        StartCooldownTimer(confirmedEnd?.NextTestAllowedAt ?? DateTimeOffset.UtcNow.AddSeconds(30), confirmedEnd?.ServerNow ?? DateTimeOffset.UtcNow);
        diagnosticLog.Write(
            localStopped && confirmedEnd is not null ? DiagnosticLogLevel.Information : DiagnosticLogLevel.Warning,
            localStopped && confirmedEnd is not null ? "device_test.stopped" : "device_test.stop_unconfirmed",
            new Dictionary<string, object?>
            {
                ["backendConfirmed"] = confirmedEnd is not null,
                ["localStopped"] = localStopped,
                ["reason"] = reason
            });
        }
        finally { aiTestEnding = false; }
    }

    /// <summary>
    /// Ignores faults when no test is active or an end is already in progress.
    /// </summary>
    private async Task HandleAiTestFaultAsync(SessionFailureOrigin failureOrigin = SessionFailureOrigin.Unspecified)
    {
        if (!IsAiTestActive || aiTestEnding) return;
        var sourceFault = failureOrigin is SessionFailureOrigin.AudioInput or SessionFailureOrigin.Cleanup;
        // A fault that did not come from the audio input or cleanup, arriving within 10 seconds of
        // expiry, is treated as a normal expiry with no alert.
        if (!sourceFault && activeBackendSession is { } activeTest &&
            activeTest.ExpiresAt - CurrentAiServerTime() <= TimeSpan.FromSeconds(10))
        {
            await EndAiTestInternalAsync("expired");
            return;
        }
        // The alert text depends on where the fault came from: the audio input, cleanup, or the
        // provider connection. Every path then ends the test with "session_faulted".
        ShowErrorAlert(
            "Test thiết bị bị gián đoạn",
            failureOrigin == SessionFailureOrigin.AudioInput
                ? $"{SourceFailureKind(PresentedSessionSourceType)} đã ngắt. Hãy kiểm tra và chọn lại nguồn trước khi test lại."
                : failureOrigin == SessionFailureOrigin.Cleanup
                    ? "Chưa xác nhận đóng tài nguyên của Test thiết bị. Hãy khởi động lại ứng dụng."
                : $"{AiProviderDisplayName}: Không duy trì được kết nối dịch. Hãy kiểm tra nguồn âm thanh, thiết bị phát và kết nối mạng rồi thử lại.");
        await EndAiTestInternalAsync("session_faulted");
    }

    /// <summary>
    /// Returns the backend's end result, or null when nothing was ended or the end could not be
    /// confirmed. The session is read before waiting on testBackendEndGate. After the wait, that
    /// snapshot shows whether another caller already ended the same session while this one waited.
    /// </summary>
    private async Task<TranslationAuthorizationSession?> TryEndAiBackendAsync(string reason)
    {
        var requested = activeBackendSession;
        await testBackendEndGate.WaitAsync();
        try
        {
            // Only test sessions are ended here; paid sessions go through EndPaidBackendAsync.
            if (requested?.Purpose != "test") return null;
            var authorization = activeBackendSession;
            // A concurrent stop must not submit a second terminal request.
            if (authorization?.SessionId != requested.SessionId) return confirmedTestEnd?.SessionId == requested.SessionId ? confirmedTestEnd : null;
            if (authorization?.Purpose != "test" ||
                translationAuthorization is null || currentAuthentication is null) return null;
            // While a session cleanup is unconfirmed, the backend is not told and the caller sees
            // an unconfirmed end.
            if (HasUnconfirmedSessionCleanup) return null;
            var session = await RequireValidAuthenticationAsync();
            var ended = await translationAuthorization.EndTestAsync(session.IdToken, authorization.SessionId, reason);
            // Clears the active session only if it was not replaced while EndTestAsync was
            // awaited.
            if (activeBackendSession?.SessionId == authorization.SessionId)
            {
                activeBackendSession = null;
                // The cached result keeps no provider credentials.
                confirmedTestEnd = ended with
                {
                    ProviderCredentials = null,
                    ProviderCredentialIssued = false,
                    ProviderCredentialExpiresAt = null
                };
            }
            diagnosticLog.Write(DiagnosticLogLevel.Information, "authorization.test_ended", new Dictionary<string, object?> { ["reason"] = reason });
            return ended;
        }
        catch (Exception error)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "authorization.test_end_failed", new Dictionary<string, object?> { ["reason"] = reason }, error);
            return null;
        }
        finally
        {
            // Runs on every path, including the early returns. It frees the gate and the input
            // reservation and refreshes the controls that depend on the session state.
            testBackendEndGate.Release();
            ReleaseInputAdmission(false);
            OnPropertyChanged(nameof(CanChangeAiProvider));
            OnPropertyChanged(nameof(ShowAiTestEndControl));
            OnPropertyChanged(nameof(ShowIdleSessionControls));
            OnPropertyChanged(nameof(CanRequestAiTest));
            OnPropertyChanged(nameof(CanStartPaidTranslation));
        }
    }

    /// <summary>
    /// Rebases the AI clock to the given server time and replaces the countdown timer with a 250 ms
    /// cooldown timer. It resets the retest label and clears IsAiTestCooldown once nextAllowedAt
    /// passes.
    /// </summary>
    private void StartCooldownTimer(DateTimeOffset nextAllowedAt, DateTimeOffset serverNow)
    {
        SetAiServerBaseline(serverNow);
        aiTimer?.Stop();
        aiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        aiTimer.Tick += (_, _) =>
        {
            var remaining = nextAllowedAt - CurrentAiServerTime();
            if (remaining <= TimeSpan.Zero)
            {
                aiTimer?.Stop();
                IsAiTestCooldown = false;
                AiTestCooldownLabel = "00:00";
                AiRetestButtonLabel = "Test lại";
                return;
            }
            // Seconds are rounded up. For example, 12.3 s left shows 00:13 and a 13-second button
            // label, so the label never reaches 0 before the cooldown ends.
            AiTestCooldownLabel = $"00:{Math.Ceiling(remaining.TotalSeconds):00}";
            AiRetestButtonLabel = $"Test lại sau {Math.Ceiling(remaining.TotalSeconds):0} giây";
        };
        aiTimer.Start();
    }

    /// <summary>
    /// Pairs a server time with a monotonic Stopwatch timestamp. CurrentAiServerTime then advances
    /// that server time by the elapsed Stopwatch time, so changes to the local wall clock do not
    /// shift the countdown.
    /// </summary>
    private void SetAiServerBaseline(DateTimeOffset serverNow)
    {
        aiServerBaseline = serverNow;
        aiMonotonicBaseline = Stopwatch.GetTimestamp();
    }

    private DateTimeOffset CurrentAiServerTime() =>
        aiServerBaseline + Stopwatch.GetElapsedTime(aiMonotonicBaseline);

    [RelayCommand]
    private void CloseAiTestResult()
    {
        IsAiTestResultOpen = false;
        CurrentPage = "Cấu hình phiên";
    }

    private void SetEntitlementServerBaseline(DateTimeOffset serverNow)
    {
        // The entitlement clock is kept apart from the AI test clock, so each can be rebased from
        // its own backend response.
        entitlementServerBaseline = serverNow;
        entitlementMonotonicBaseline = Stopwatch.GetTimestamp();
    }

    private DateTimeOffset CurrentEntitlementServerTime() =>
        entitlementServerBaseline + Stopwatch.GetElapsedTime(entitlementMonotonicBaseline);

    /// <summary>
    /// Builds a paid-session request with the same deduplicated languages and enabled-route count
    /// as the test start. It passes SelectedTranslationModel.Id and the selected provider's id.
    /// </summary>
    private TranslationAuthorizationRequest CreateAuthorizationRequest() =>
        new(
            DeviceId,
            SourceLanguage,
            [.. Routes.Where(route => route.Enabled).Select(route => ProviderLanguageCode(route.Language)).Distinct()],
            Routes.Count(route => route.Enabled),
            activeAccountSession?.SessionId,
            SelectedTranslationModel.Id,
            AiProviders.Id(SelectedAiProvider));

    private string ResolveProviderCredential(TranslationAuthorizationSession? authorization)
    {
        // Without managed credentials, the trimmed API key typed by the user is used as is.
        if (!UsesManagedProviderCredentials) return ApiKeyInput.Trim();
        // Managed credentials are checked in order: issued and non-empty, not yet expired, then
        // issued for the selected provider.
        if (authorization is null || !authorization.ProviderCredentialIssued || authorization.ProviderCredentials is not { Count: > 0 })
            throw new AuthenticationException("PROVIDER_CREDENTIAL_MISSING", "Backend không cấp quyền truy cập dịch vụ AI.");
        // Expiry is compared with the ServerNow in the same response, not the local clock. An
        // expiry equal to ServerNow counts as expired.
        if (authorization.ProviderCredentialExpiresAt is { } expiresAt && expiresAt <= authorization.ServerNow)
            throw new AuthenticationException("PROVIDER_CREDENTIAL_EXPIRED", "Quyền truy cập dịch vụ AI đã hết hạn.");
        if (authorization.AiProvider != AiProviders.Id(SelectedAiProvider))
            throw new AuthenticationException("PROVIDER_MISMATCH", "Nhà cung cấp được cấp quyền không khớp với cấu hình phiên.");
        // OpenAI credentials become a ProviderCredentialBundle; any other provider gets a Gemini
        // ephemeral bundle.
        return SelectedAiProvider == AiProvider.OpenAI
            ? ProviderCredentialBundle.Create(authorization.ProviderCredentials)
            : GeminiClientCredential.CreateEphemeralBundle(authorization.ProviderCredentials);
    }

    /// <summary>
    /// Returns true when no paid backend session exists, or when the backend confirms the end. It
    /// returns false while a cleanup is unconfirmed or when any step fails, and the failure path
    /// also shows an alert. paidBackendEndGate serializes these calls separately from the test
    /// gate.
    /// </summary>
    private async Task<bool> EndPaidBackendAsync(string reason)
    {
        await paidBackendEndGate.WaitAsync();
        try
        {
            var authorization = activeBackendSession;
            if (authorization?.Purpose != "paid" || translationAuthorization is null) return true;
            if (HasUnconfirmedSessionCleanup) return false;
            // This throw lands in the catch below, so the result is an alert and false rather than
            // an exception to the caller.
            if (currentAuthentication is null)
                throw new AuthenticationException("AUTH_REQUIRED", "Chưa xác nhận được việc kết thúc phiên với backend.");
            diagnosticLog.Write(DiagnosticLogLevel.Information, "authorization.paid_end_requested", new Dictionary<string, object?> { ["reason"] = reason });
            var session = await RequireValidAuthenticationAsync();
            var ended = await translationAuthorization.EndPaidAsync(session.IdToken, authorization.SessionId, reason);
            // The session is cleared and the entitlement frozen only if no other session replaced
            // it during the await.
            if (activeBackendSession?.SessionId == authorization.SessionId)
            {
                activeBackendSession = null;
                paidSessionStartSucceeded = false;
                FreezePaidEntitlement(authorization, ended);
                OnPropertyChanged(nameof(CanChangeAiProvider));
            }
            diagnosticLog.Write(DiagnosticLogLevel.Information, "authorization.paid_ended", new Dictionary<string, object?> { ["reason"] = reason });
            return true;
        }
        catch (Exception error)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "authorization.paid_end_failed", new Dictionary<string, object?> { ["reason"] = reason }, error);
            ShowErrorAlert(
                "Backend chưa xác nhận kết thúc",
                SessionNeedsRestart
                    ? "Chưa xác nhận được việc dừng phiên trên máy và kết thúc phiên với backend. Hãy đóng và mở lại ứng dụng."
                    : "Phiên dịch đã dừng trên máy nhưng backend chưa xác nhận kết thúc.");
            return false;
        }
        finally
        {
            // Always frees the gate and the input reservation, and refreshes the stop and session
            // controls.
            paidBackendEndGate.Release();
            ReleaseInputAdmission(false);
            OnPropertyChanged(nameof(CanRequestStop));
            OnPropertyChanged(nameof(ShowPaidSessionControls));
            OnPropertyChanged(nameof(ShowIdleSessionControls));
        }
    }

    // Freezes the elapsed remaining time without making the local countdown authoritative.
    private void FreezePaidEntitlement(
        TranslationAuthorizationSession started,
        TranslationAuthorizationSession? ended)
    {
        var snapshot = entitlementSnapshot;
        // Only activation_duration entitlements are frozen; any other mode is left unchanged.
        if (snapshot is null || snapshot.Mode != "activation_duration") return;
        // Prefers the backend's ServerNow and falls back to the entitlement clock.
        var observed = ended?.ServerNow ?? CurrentEntitlementServerTime();
        // Without a backend figure, the remainder is the whole seconds left before the session's
        // expiry, floored and never below 0. For example, an expiry of 10:00:00 observed at
        // 09:57:29.6 leaves 150.4 s, which gives 150.
        var remaining = ended?.RemainingSeconds ??
            Math.Max(0, (long)Math.Floor((started.ExpiresAt - observed).TotalSeconds));
        // Rebasing at the observed time makes later entitlement readings count from the moment of
        // the freeze.
        SetEntitlementServerBaseline(observed);
        entitlementSnapshot = snapshot with
        {
            ExpiresAt = null,
            ServerNow = observed,
            RemainingSeconds = remaining,
            PaidSessionActive = false
        };
        EntitlementExpiresAtLabel = "Đang tạm dừng";
        UpdateEntitlementPresentation();
    }
}
