/*
 * Handles four concerns that share this view model's state. It renews managed provider credentials
 * for quick Google translation and for contextual transcription. It works out whether the AI
 * provider may be switched. It checks for, downloads and verifies app updates. It also formats
 * audio-health diagnostics for display. Both credential refreshes run through the shared
 * providerCredentialRefreshGate and replace activeBackendSession with a validated `with` copy.
 * Update checks and downloads each capture a version counter and the user id, and drop their
 * results once either changes. An update runs in this order: a check fills the candidates,
 * OpenUpdate shows the modal, DownloadAndInstallUpdateAsync verifies the installer and then asks
 * the app to close.
 */
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Timers;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Returns the credential for quick (Google) translation. Without managed credentials it
    /// returns the typed API key. Otherwise it serializes on the refresh gate, spaces refreshes
    /// apart, asks the backend for new credentials, validates every field, and swaps in an updated
    /// session before resolving the credential from it.
    /// </summary>
    private async Task<string> RefreshCurrentGoogleQuickCredentialAsync(CancellationToken token)
    {
        if (!UsesManagedProviderCredentials)
        {
            return ApiKeyInput.Trim();
        }
        // The session id is captured before waiting on the gate, so a session replaced during the
        // wait is caught by the id comparison below instead of being refreshed under the wrong id.
        var expectedSessionId = activeBackendSession?.SessionId;
        // The same gate guards RefreshContextualTranscriptionCredentialAsync, so at most one
        // credential refresh from either path is in flight at a time.
        await providerCredentialRefreshGate.WaitAsync(token);
        try
        {
            var authorization = activeBackendSession;
            if (authorization == null || authorization.SessionId != expectedSessionId)
            {
                throw new InvalidOperationException("Không xác nhận được quyền Dịch nhanh Server 1 cho phiên hiện tại.");
            }
            if (translationAuthorization == null)
            {
                throw new InvalidOperationException("Dịch vụ gia hạn Server 1 chưa sẵn sàng.");
            }
            // Spacing applies only when the last finished refresh belonged to this same session.
            // Example: if it finished 2000 ms ago, the wait is 5100 − 2000 = 3100 ms. After 6000
            // ms the difference is negative and there is no wait.
            if (quickGoogleRefreshOwner == expectedSessionId && quickGoogleRefreshFinishedAt != 0)
            {
                var spacing = TimeSpan.FromMilliseconds(5100) - Stopwatch.GetElapsedTime(quickGoogleRefreshFinishedAt);
                if (spacing > TimeSpan.Zero)
                {
                    await Task.Delay(spacing, token);
                }
            }
            // Authentication is obtained after the spacing delay, so the id token sent is the one
            // current at request time.
            var authentication = await RequireValidAuthenticationAsync(token);
            token.ThrowIfCancellationRequested();
            diagnosticLog.Write(
                DiagnosticLogLevel.Information,
                "provider.credential_refresh_requested",
                new Dictionary<string, object?> { ["provider"] = "google", ["sessionId"] = expectedSessionId });
            ProviderCredentialRefresh refreshed;
            try
            {
                refreshed = await translationAuthorization.RefreshProviderCredentialsAsync(
                    authentication.IdToken, expectedSessionId!, token);
            }
            finally
            {
                // These are recorded in finally, so a failed or cancelled request also starts the
                // spacing window for the next attempt.
                quickGoogleRefreshOwner = expectedSessionId;
                quickGoogleRefreshFinishedAt = Stopwatch.GetTimestamp();
            }
            token.ThrowIfCancellationRequested();
            // The credential targets the session held before refreshing define what the response
            // must contain. A session with no credentials yields an empty array, which the check
            // below rejects.
            var expectedTargets = authorization.ProviderCredentials?.Keys.ToArray()
                ?? [];
            // The response is rejected if the session changed during the request, if it names
            // another session or provider, if its expiry is not strictly after server time, or if
            // any expected target is missing or blank.
            if (activeBackendSession?.SessionId != expectedSessionId ||
                refreshed.SessionId != expectedSessionId ||
                refreshed.AiProvider != "google" ||
                refreshed.ProviderCredentialExpiresAt <= refreshed.ServerNow ||
                expectedTargets.Length == 0 ||
                expectedTargets.Any(target => !refreshed.ProviderCredentials.TryGetValue(target, out var value) ||
                    string.IsNullOrWhiteSpace(value)))
            {
                throw new InvalidOperationException("Không xác nhận được quyền Dịch nhanh Server 1 cho phiên hiện tại.");
            }
            // The `with` copy keeps every other session field and replaces only the credential
            // fields. Readers of activeBackendSession therefore see either the old record or the
            // complete new one.
            activeBackendSession = authorization with
            {
                ProviderCredentials = refreshed.ProviderCredentials,
                ProviderCredentialExpiresAt = refreshed.ProviderCredentialExpiresAt,
                ServerNow = refreshed.ServerNow,
                ProviderCredentialIssued = true
            };
            diagnosticLog.Write(
                DiagnosticLogLevel.Information,
                "provider.credential_refreshed",
                new Dictionary<string, object?> { ["provider"] = "google", ["sessionId"] = expectedSessionId });
            return ResolveProviderCredential(activeBackendSession);
        }
        finally
        {
            // Released in finally, so a throw, a cancellation or a validation failure never leaves
            // the gate held for later refreshes.
            providerCredentialRefreshGate.Release();
        }
    }

    /// <summary>
    /// These four wrappers all pass the current session id, or an empty string when no session
    /// exists. They differ only in the scope and the two flags they hand to
    /// EnsureOpenAiProviderCredentialAsync.
    /// </summary>
    private Task<string> ResolveCurrentOpenAiCredentialAsync(CancellationToken token)
        => EnsureOpenAiProviderCredentialAsync(activeBackendSession?.SessionId ?? "", null, false, false, token);

    private Task<string> ResolveReopenedContextualOpenAiCredentialAsync(CancellationToken token)
        => EnsureOpenAiProviderCredentialAsync(activeBackendSession?.SessionId ?? "", null, false, true, token);

    /// <summary>
    /// Produces the uppercase hex SHA-256 of the secret's UTF-8 bytes: always 64 characters, and
    /// equal for equal secrets.
    /// </summary>
    private static string CredentialFingerprint(string secret)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(secret)));

    private Task<string> ClaimContextualOpenAiCredentialAsync(string scope, CancellationToken token)
        => EnsureOpenAiProviderCredentialAsync(activeBackendSession?.SessionId ?? "", scope, false, true, token);

    private Task<string> ClaimPreviewOpenAiCredentialAsync(string scope, CancellationToken token)
        => EnsureOpenAiProviderCredentialAsync(activeBackendSession?.SessionId ?? "", scope, true, true, token);

    /// <summary>
    /// Renews the speech-to-text credential for contextual (non-quick) mode. It fails fast if quick
    /// mode is on, or if the session or provider no longer matches the caller's expectation. For
    /// OpenAI it also resets per-session claim caches and spaces refreshes. The "stt" credential
    /// must come back non-blank.
    /// </summary>
    private async Task<string> RefreshContextualTranscriptionCredentialAsync(
        string expectedSessionId, string expectedProvider, CancellationToken token)
    {
        if (!UsesManagedProviderCredentials)
        {
            return ApiKeyInput.Trim();
        }
        await providerCredentialRefreshGate.WaitAsync(token);
        try
        {
            var authorization = activeBackendSession;
            // The expected provider must match both the active session and the provider currently
            // selected in the UI. A switch in either one ends the request.
            if (TranslationMode == "quick" || authorization == null ||
                authorization.SessionId != expectedSessionId ||
                authorization.AiProvider != expectedProvider ||
                AiProviders.Id(SelectedAiProvider) != expectedProvider)
            {
                throw new InvalidOperationException("Phiên nhận dạng đã kết thúc hoặc thay đổi.");
            }
            if (translationAuthorization == null)
            {
                throw new InvalidOperationException("Dịch vụ cấp quyền chưa sẵn sàng.");
            }
            if (expectedProvider == "openai")
            {
                // When a different session takes ownership, the claimed-secret, preview-scope and
                // healthy-playback caches are cleared and the timer is reset. Old entries are not
                // reused and the new session is not delayed by the old one's last refresh.
                if (contextualClaimOwner != expectedSessionId)
                {
                    contextualClaimedSecrets.Clear();
                    contextualPreviewScopes.Clear();
                    contextualHealthyPlayback.Clear();
                    contextualRefreshFinishedAt = 0;
                    contextualClaimOwner = expectedSessionId;
                }
                // This uses the same 5100 ms spacing as the quick path. The session is checked
                // again after the delay because the await may span a session change.
                if (contextualRefreshFinishedAt != 0)
                {
                    var spacing = TimeSpan.FromMilliseconds(5100) - Stopwatch.GetElapsedTime(contextualRefreshFinishedAt);
                    if (spacing > TimeSpan.Zero)
                    {
                        await Task.Delay(spacing, token);
                    }
                    if (activeBackendSession?.SessionId != expectedSessionId)
                    {
                        throw new InvalidOperationException("Phiên nhận dạng đã thay đổi.");
                    }
                }
            }
            var issued = await RequireValidAuthenticationAsync(token);
            ProviderCredentialRefresh refreshed;
            try
            {
                refreshed = await translationAuthorization.RefreshProviderCredentialsAsync(
                    issued.IdToken, expectedSessionId, token);
            }
            finally
            {
                // Only OpenAI refreshes stamp the timer, so other providers are never delayed by
                // this spacing.
                if (expectedProvider == "openai")
                {
                    contextualRefreshFinishedAt = Stopwatch.GetTimestamp();
                }
            }
            token.ThrowIfCancellationRequested();
            // State is validated again after the network await. The local and response session ids
            // and providers must still agree, the expiry must be strictly after server time, and
            // an "stt" entry with a non-blank value must be present.
            if (activeBackendSession?.SessionId != expectedSessionId ||
                activeBackendSession.AiProvider != expectedProvider ||
                AiProviders.Id(SelectedAiProvider) != expectedProvider ||
                refreshed.SessionId != expectedSessionId ||
                refreshed.AiProvider != expectedProvider ||
                refreshed.ProviderCredentialExpiresAt <= refreshed.ServerNow ||
                !refreshed.ProviderCredentials.TryGetValue(
                    "stt", out var value) ||
                string.IsNullOrWhiteSpace(value))
            {
                throw new InvalidOperationException("Không xác nhận được quyền nhận dạng cho phiên hiện tại.");
            }
            // The update is built from the session captured before the awaits. Its id was just
            // confirmed to equal the active session's.
            var validated = authorization with
            {
                ProviderCredentials = refreshed.ProviderCredentials,
                ProviderCredentialExpiresAt = refreshed.ProviderCredentialExpiresAt,
                ServerNow = refreshed.ServerNow,
                ProviderCredentialIssued = true
            };
            activeBackendSession = validated;
            return ResolveProviderCredential(activeBackendSession);
        }
        finally
        {
            providerCredentialRefreshGate.Release();
        }
    }
    /// <summary>
    /// CanChangeAiProvider is computed from many other properties, so any property change raises it
    /// again. The name check stops recursion, because that notification comes back through this
    /// same handler.
    /// </summary>
    private void InitializeAiProviderSettings()
    {
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(CanChangeAiProvider))
            {
                OnPropertyChanged(nameof(CanChangeAiProvider));
            }
        };
    }

    /// <summary>
    /// Maps a bool onto the provider: true selects OpenAI and false selects Google. Any provider
    /// other than OpenAI reads as false.
    /// </summary>
    public bool UseBackupServer
    {
        get => SelectedAiProvider == AiProvider.OpenAI;
        set => SelectedAiProvider = value ? AiProvider.OpenAI : AiProvider.Google;
    }

    public string AiProviderDisplayName => AiProviderLabels.Name(SelectedAiProvider);

    /// <summary>
    /// True only when there is no backend session and none of the listed activities, pending
    /// closures or open script views is active. Its change notifications come from the handler
    /// added in InitializeAiProviderSettings.
    /// </summary>
    public bool CanChangeAiProvider => activeBackendSession == null && !IsAiTestActive &&
        !IsRunning && !IsStartRequestBusy && !IsConfigurationLoading && !IsTranslationModeLoading &&
        !IsProviderTestRunning && providerTestCompletion.IsCompleted && !HasPendingRecordingIoForTranslation &&
        !HasPendingSessionRuntimeClosure && !HasPendingAccountClosure && !SessionNeedsRestart &&
        !IsDomainBusy && !IsScriptBusy && !IsScriptTranslationsOpen;
    public ObservableCollection<AppRelease> UpdateCandidates { get; } = [];
    public bool HasMultipleUpdateCandidates => UpdateCandidates.Count > 1;

    /// <summary>
    /// A dev build offered a prod or stable release gets the promotion message. A prod build
    /// offered a dev release gets the dev-channel message. Any other case returns an empty string,
    /// which makes HasUpdateMessage false.
    /// </summary>
    private string UpdateChannelMessage()
    {
        var promotesToProd = AppBuildIdentity.Channel == "dev" &&
            availableRelease?.Channel is "prod" or "stable";
        if (promotesToProd)
        {
            return "Bản PROD mới hơn đã được phát hành. Sau khi cài đặt, ứng dụng sẽ nhận cập nhật từ kênh PROD.";
        }
        return AppBuildIdentity.Channel == "prod" &&
               availableRelease?.Channel == "dev"
            ? "Bạn đang chọn bản thử nghiệm DEV. Sau khi cài đặt, ứng dụng sẽ theo kênh DEV."
            : "";
    }

    /// <summary>
    /// Clears the list and the selection, and also nulls availableRelease explicitly.
    /// </summary>
    private void ClearUpdateCandidates()
    {
        UpdateCandidates.Clear();
        SelectedUpdateCandidate = null;
        availableRelease = null;
    }
        public string? UpdateInstallerPath { get; private set; }
        public string? UpdateExpectedSha256 => availableRelease?.Sha256;
        public bool InstallUpdateOnExit { get; private set; }
        /// <summary>
        /// Only clears the install-on-exit flag; UpdateInstallerPath keeps its value.
        /// </summary>
        public void CancelUpdateInstall()
        {
            InstallUpdateOnExit = false;
        }
        public bool IsUpdateCurrent => IsUpdateCheckComplete && !IsUpdateAvailable;
        /// <summary>
        /// The "0" format rounds to a whole number, for example 42.6 gives "43%".
        /// </summary>
        public string UpdateProgressLabel => $"{UpdateProgress:0}%";
        public string UpdateCurrentVersionLabel => "Phiên bản hiện tại: " + AppVersionLabel;
        public bool HasUpdateMessage => !string.IsNullOrWhiteSpace(UpdateMessage);

        /// <summary>
        /// Does nothing when there is no update client. The timer is created once, and the handler
        /// is removed before it is added, so repeated calls leave exactly one subscription.
        /// </summary>
        public void StartPeriodicUpdateChecks()
        {
            if (appUpdateClient == null)
            {
                return;
            }
            updateCheckTimer ??= new DispatcherTimer
            {
                Interval = UpdateCheckInterval
            };
            updateCheckTimer.Tick -= OnPeriodicUpdateCheck;
            updateCheckTimer.Tick += OnPeriodicUpdateCheck;
            updateCheckTimer.Start();
        }

        /// <summary>
        /// Stopping also cancels an in-flight check and invalidates its result.
        /// </summary>
        public void StopPeriodicUpdateChecks()
        {
            updateCheckTimer?.Stop();
            CancelUpdateCheck();
        }

        /// <summary>
        /// Incrementing the version makes an in-flight check fail IsCurrentCheck even if it
        /// finishes before it observes the cancellation.
        /// </summary>
        private void CancelUpdateCheck()
        {
            updateCheckVersion++;
            updateCheckCancellation?.Cancel();
        }

        /// <summary>
        /// Fire-and-forget: the returned task is discarded, and failures inside the check are
        /// logged within CheckForUpdatesCoreAsync.
        /// </summary>
        private void OnPeriodicUpdateCheck(object? sender, EventArgs args)
        {
            _ = CheckForScheduledUpdatesAsync();
        }

        internal Task CheckForScheduledUpdatesAsync()
        {
            return CheckForUpdatesAsync();
        }

        public Task CheckForUpdatesAsync()
        {
            return CheckForUpdatesCoreAsync(manual: false);
        }

        [RelayCommand]
        private Task CheckForUpdatesManuallyAsync()
        {
            return CheckForUpdatesCoreAsync(manual: true);
        }

        /// <summary>
        /// Runs one update check. A manual check bypasses the skip for a running session and for
        /// pending release highlights, always opens the modal when an update exists, and reports
        /// both "up to date" and failures. Automatic checks prompt only for a version not already
        /// prompted.
        /// </summary>
        private async Task CheckForUpdatesCoreAsync(bool manual)
        {
            if (appUpdateClient == null || IsLoginVisible || HasPendingAccountClosure ||
                applicationShutdownTask != null ||
                IsUpdateDownloading || InstallUpdateOnExit || IsReleaseHighlightsOpen ||
                (!manual && HasPendingReleaseHighlights) ||
                (!manual && IsRunning) ||
                Interlocked.CompareExchange(ref updateCheckInProgress, 1, 0) != 0)
            {
                return;
            }
            IsCheckingForUpdates = true;
            using var cancellation = new CancellationTokenSource();
            updateCheckCancellation = cancellation;
            // The completion task is published so other code can await the check.
            // RunContinuationsAsynchronously keeps awaiters from running inline inside the finally
            // block.
            var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            updateCheckCompletion = completed.Task;
            var version = updateCheckVersion;
            var uid = currentAuthentication?.UserId;
            bool IsCurrentCheck() => version == updateCheckVersion && IsCurrentSession(uid);
            diagnosticLog.Write(DiagnosticLogLevel.Debug, "update.check_started");
            try
            {
                var releases = await appUpdateClient.AvailableAsync(cancellation.Token);
                // Conditions are checked again after the network await, because the user, the
                // session or the UI state may have changed meanwhile.
                if (!IsCurrentCheck() ||
                    !manual && IsRunning ||
                    IsLoginVisible || IsUpdateDownloading || InstallUpdateOnExit || IsReleaseHighlightsOpen)
                {
                    return;
                }
                // If the assembly has no version, no release qualifies and the check reports no
                // update.
                var current = typeof(MainViewModel).Assembly.GetName().Version;
                ClearUpdateCandidates();
                foreach (var release in releases)
                {
                    if (current != null &&
                        AppReleasePolicy.IsNewer(release.Channel, release.Version,
                        release.BuildNumber, AppBuildIdentity.Channel, current,
                        AppBuildIdentity.BuildNumber))
                    {
                        UpdateCandidates.Add(release);
                    }
                }
                // The first candidate in the order returned by the client becomes the selection.
                // Availability is then read from availableRelease.
                SelectedUpdateCandidate = UpdateCandidates.FirstOrDefault();
                IsUpdateAvailable = availableRelease != null;
                if (!IsUpdateAvailable)
                {
                    IsUpdateModalOpen = false;
                }
                IsUpdateCheckComplete = true;
                diagnosticLog.Write(DiagnosticLogLevel.Information, "update.check_completed",
                    new Dictionary<string, object?>
                    {
                        ["updateAvailable"] = availableRelease != null,
                        ["latestVersion"] = availableRelease?.Version
                    });
                // Example: an automatic check that finds the version already in
                // lastPromptedReleaseVersion opens nothing, while a manual check for the same
                // version opens the modal.
                if (availableRelease != null && !IsUpdateModalOpen &&
                    (manual || lastPromptedReleaseVersion != availableRelease.Version))
                {
                    OpenUpdate();
                }
                else if (manual && availableRelease == null)
                {
                    ShowInformationAlert("Đã là phiên bản mới nhất", "Bạn đang dùng " + AppVersionLabel + ".");
                }
                return;
            }
            catch (Exception exception)
            {
                diagnosticLog.Write(DiagnosticLogLevel.Warning, "update.check_failed", exception: exception);
                // The alert appears only for a manual check that is still current. An
                // UnauthorizedAccessException shows its own message; any other failure shows a
                // generic network hint.
                if (manual && IsCurrentCheck())
                {
                    ShowErrorAlert("Không kiểm tra được phiên bản",
                        [exception is UnauthorizedAccessException
                            ? exception.Message
                            : "Kiểm tra kết nối mạng rồi thử lại."]);
                }
                return;
            }
            finally
            {
                // The field is cleared only if it still refers to this check's source, because
                // `using` disposes that source when the method exits.
                if (ReferenceEquals(updateCheckCancellation, cancellation))
                {
                    updateCheckCancellation = null;
                }
                IsCheckingForUpdates = false;
                // The flag is released last, after the UI flags, and completion follows, so a new
                // check can start only once this one has fully wound down.
                Volatile.Write(ref updateCheckInProgress, 0);
                completed.TrySetResult();
            }
        }

        [RelayCommand]
        private void OpenUpdate()
        {
            // Nothing opens while there is no update, while login or release highlights are
            // showing, or while a download is running.
            if (!IsUpdateAvailable || IsLoginVisible ||
                IsReleaseHighlightsOpen)
            {
                return;
            }
            if (IsUpdateDownloading)
            {
                return;
            }
            // Unsaved language configuration blocks the update and shows an alert, because
            // installing closes the app.
            if (HasLanguageChanges)
            {
                ShowErrorAlert("Chưa thể cập nhật",
                    ["Hãy lưu hoặc bỏ thay đổi cấu hình trước khi cập nhật ứng dụng."]);
                return;
            }
            // Bắt đầu từ trạng thái menu: người dùng phải chủ động xác nhận thì mới tải bản cập nhật.
            UpdateProgress = 0;
            UpdateMessage = UpdateChannelMessage();
            IsUpdateFailed = false;
            IsUpdateDownloadStarted = false;
            IsSettingsModalOpen = false;
            IsUpdateModalOpen = true;
            // Recording the version here is what stops automatic checks from prompting for it
            // again.
            lastPromptedReleaseVersion = availableRelease?.Version;
        }

        [RelayCommand]
        private void CloseUpdate()
        {
            // Closing the modal also cancels and invalidates any download in progress.
            CancelUpdateDownload();
            IsUpdateModalOpen = false;
        }

        private void CancelUpdateDownload()
        {
            updateDownloadVersion++;
            updateDownloadCancellation?.Cancel();
        }

        /// <summary>
        /// Fully resets update state: it cancels both the check and the download, clears every
        /// flag, the installer path and the candidates.
        /// </summary>
        private void ResetUpdateState()
        {
            CancelUpdateCheck();
            CancelUpdateDownload();
            IsUpdateModalOpen = false;
            IsUpdateAvailable = false;
            IsUpdateCheckComplete = false;
            IsUpdateFailed = false;
            IsUpdateDownloadStarted = false;
            UpdateProgress = 0;
            UpdateInstallerPath = null;
            InstallUpdateOnExit = false;
            ClearUpdateCandidates();
        }

        /// <summary>
        /// Downloads the selected release with progress, verifies its hash, stores the installer
        /// path and sets install-on-exit, then approves exit and asks the window to close. Every
        /// step after an await first confirms this download is still current for the same user.
        /// </summary>
        [RelayCommand]
        private async Task DownloadAndInstallUpdateAsync()
        {
            if (IsUpdateDownloading || !IsUpdateModalOpen || HasPendingAccountClosure || applicationShutdownTask != null ||
                appUpdateClient == null || availableRelease == null)
            {
                return;
            }
            using var cancellation = new CancellationTokenSource();
            updateDownloadCancellation = cancellation;
            var token = cancellation.Token;
            var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            updateDownloadCompletion = completed.Task;
            var version = updateDownloadVersion;
            var uid = currentAuthentication?.UserId;
            bool IsCurrentDownload() => version == updateDownloadVersion && IsCurrentSession(uid);
            // The release is captured so a later change of availableRelease does not affect which
            // file is verified.
            var release = availableRelease;
            var requestExit = false;
            IsUpdateDownloading = true;
            IsUpdateDownloadStarted = true;
            IsUpdateFailed = false;
            UpdateProgress = 0;
            try
            {
                diagnosticLog.Write(DiagnosticLogLevel.Information, "update.download_started", new Dictionary<string, object?>
                {
                    ["version"] = release.Version
                });
                UpdateMessage = "Đang tải bộ cài…";
                // Progress<T> posts callbacks to the context captured here. The clamp keeps the
                // value in 0–100, for example 104.2 becomes 100 and −1 becomes 0.
                var progress = new Progress<double>(value => UpdateProgress = Math.Clamp(value, 0, 100));
                var path = await appUpdateClient.DownloadAsync(release, progress, token);
                token.ThrowIfCancellationRequested();
                if (!IsCurrentDownload())
                {
                    return;
                }
                UpdateMessage = "Đang xác minh bộ cài…";
                // A hash mismatch throws InvalidDataException, whose own message is then shown to
                // the user.
                if (!await AppUpdateClient.VerifyHashAsync(path, release, token))
                {
                    throw new InvalidDataException("Bộ cài đã thay đổi. Hãy tải lại bản cập nhật.");
                }
                token.ThrowIfCancellationRequested();
                if (!IsCurrentDownload())
                {
                    return;
                }
                UpdateInstallerPath = path;
                UpdateProgress = 100;
                UpdateMessage = "Đang kết thúc phiên và đóng ứng dụng để cài đặt…";
                InstallUpdateOnExit = true;
                diagnosticLog.Write(DiagnosticLogLevel.Information, "update.download_verified",
                    new Dictionary<string, object?> { ["version"] = release.Version });
                IsUpdateModalOpen = false;
                // Exit is approved before the modal state is settled, but the close request itself
                // waits until after the finally block.
                ApproveExitForUpdate();
                requestExit = true;
            }
            catch (OperationCanceledException)
            {
                diagnosticLog.Write(DiagnosticLogLevel.Information, "update.download_cancelled");
                // A cancelled download that is still current is marked failed with a retry
                // message. A stale one changes nothing.
                if (IsCurrentDownload())
                {
                    IsUpdateFailed = true;
                    UpdateMessage = "Đã hủy tải bản cập nhật. Bạn có thể thử lại.";
                }
            }
            catch (Exception exception)
            {
                diagnosticLog.Write(DiagnosticLogLevel.Error, "update.download_failed", exception: exception);
                if (IsCurrentDownload())
                {
                    UpdateInstallerPath = null;
                    InstallUpdateOnExit = false;
                    IsUpdateFailed = true;
                    // Only InvalidDataException and UnauthorizedAccessException messages are shown
                    // as they are. Every other error shows the generic retry message.
                    UpdateMessage = exception is InvalidDataException or UnauthorizedAccessException
                        ? exception.Message
                        : "Không tải hoặc xác minh được bản cập nhật. Vui lòng thử lại.";
                }
            }
            finally
            {
                if (ReferenceEquals(updateDownloadCancellation, cancellation))
                {
                    updateDownloadCancellation = null;
                }
                IsUpdateDownloading = false;
                completed.TrySetResult();
            }
            // This runs after the finally block, so the downloading flag is already cleared and
            // completion signalled before the close request. It fires only for a download that is
            // still current.
            if (requestExit && IsCurrentDownload())
            {
                CloseAfterDraftRequested?.Invoke();
            }
        }

        /// <summary>
        /// Prefers the source type from the latest health snapshot and falls back to the presented
        /// session source.
        /// </summary>
        private AudioInputSourceType DiagnosticSourceType
            => audioHealthSnapshot?.Health.Source?.Selection.Type ?? PresentedSessionSourceType;
        public string AudioHealthSourceIcon => SourceIcon(DiagnosticSourceType);
        public string AudioHealthSourceTypeLabel => DiagnosticSourceType switch
        {
            AudioInputSourceType.Microphone => "Microphone",
            AudioInputSourceType.PhysicalInputDevice => "Thiết bị đầu vào",
            AudioInputSourceType.ApplicationLoopback => "Ứng dụng Windows",
            AudioInputSourceType.SystemLoopback => "Âm thanh hệ thống",
            AudioInputSourceType.ChromeTab => "Tab Chrome",
            _ => "Nguồn âm thanh"
        };

        /// <summary>
        /// True for application and system loopback sources; their capture timing labels are
        /// renamed by CaptureProcessingLabel.
        /// </summary>
        private bool UsesProcessPacketClock
            => audioHealthSnapshot?.Health.Source?.Selection.Type is AudioInputSourceType.ApplicationLoopback or AudioInputSourceType.SystemLoopback;

        /// <summary>
        /// Example: "Capture → buffer" becomes "QPC packet → buffer" for loopback sources and stays
        /// unchanged otherwise.
        /// </summary>
        private string CaptureProcessingLabel(string name)
            => UsesProcessPacketClock ? name.Replace("Capture →", "QPC packet →", StringComparison.Ordinal) : name;

        /// <summary>
        /// Builds a display row from the first metric whose name matches exactly or ends with " · "
        /// plus the name. It normalizes placeholder values and trims some values to their first " ·
        /// " segment. The tooltip is built from the raw row. Labels and values pass through
        /// ServerDiagnosticLabel, except the device row's value and tooltip.
        /// </summary>
        private AudioHealthMetricRow Present(IEnumerable<AudioHealthMetricRow> source,
            string name, string? label = null)
        {
            var row = source.FirstOrDefault(item =>
                item.Name == name || item.Name.EndsWith(" · " + name));
            var value = row?.Value ?? "Chưa xác định";
            if (value.StartsWith("Chưa xác định /") || value.StartsWith("Chưa đủ dữ liệu /"))
            {
                value = "Đang chờ dữ liệu";
            }
            if (name == "Căn chỉnh tham chiếu" && value.StartsWith("Timeline thiết bị đã ổn định"))
            {
                value = "Ổn định theo timing thiết bị";
            }
            if (!name.StartsWith("Chrome · ", StringComparison.Ordinal) &&
                value.Contains(" · ", StringComparison.Ordinal) &&
                (name.Contains("P50/P95", StringComparison.Ordinal) || name == "Độ trễ hệ thống ước tính"))
            {
                // Example: a non-Chrome percentile value "a · b" is shown as "a", while the full
                // text stays in the tooltip.
                value = value.Split(" · ", StringSplitOptions.None)[0];
            }
            if (name is "APM · likelihood echo còn lại" or "APM · ERL/ERLE" or "Cờ discontinuity / lỗi timestamp")
            {
                value = value.Split(" · ", StringSplitOptions.None)[0];
            }
            // The device row keeps its value and tooltip as they are; only its label is relabeled.
            var technical = name == "Thiết bị";
            var tooltip = row == null ? "Chưa có phép đo cho chỉ số này." : row.Name + ": " + row.Value;
            if (!string.IsNullOrWhiteSpace(row?.Detail))
            {
                tooltip = tooltip + " · " + row.Detail;
            }
            return new AudioHealthMetricRow(
                ServerDiagnosticLabel(label ?? name),
                technical ? value : ServerDiagnosticLabel(value),
                technical ? tooltip : ServerDiagnosticLabel(tooltip));
        }

        /// <summary>
        /// Replaces "Gemini" with the selected provider's display name before passing the text
        /// through AiProviderLabels.Message.
        /// </summary>
        private string ServerDiagnosticLabel(string text)
            => AiProviderLabels.Message(text.Replace("Gemini", AiProviderDisplayName,
                StringComparison.Ordinal));

        /// <summary>
        /// Formats the capture format, for example 48000 Hz stereo Float32 as "48 kHz · Stereo ·
        /// Float32" and 44100 Hz as "44.1 kHz". Invariant culture keeps the dot as the decimal
        /// separator. Any encoding other than Float32 is shown as PCM16. A format that Validate
        /// rejects with ArgumentOutOfRangeException falls back to the unknown label.
        /// </summary>
        private string SourceCaptureFormatLabel
        {
            get
            {
                var snapshot = audioHealthSnapshot;
                if (snapshot?.Health?.Source == null)
                {
                    return "Đang chờ dữ liệu phiên";
                }
                var format = snapshot.CaptureFormat;
                string result;
                try
                {
                    format.Validate();
                    var rate = (format.SampleRate / 1000d).ToString("0.###", CultureInfo.InvariantCulture);
                    var layout = format.Channels switch { 1 => "Mono", 2 => "Stereo", _ => $"{format.Channels} kênh" };
                    var encoding = format.Encoding == PcmEncoding.Float32LittleEndian ? "Float32" : "PCM16";
                    result = $"{rate} kHz · {layout} · {encoding}";
                }
                catch (ArgumentOutOfRangeException)
                {
                    result = "Chưa xác định";
                }
                return result;
            }
        }
}
