/*
 * Handles two jobs: tearing down a live translation session and the background work around it
 * before an account boundary, and preparing which domain profiles or scripts a session may use.
 * Teardown treats each background operation as a completion task. WaitForClosureAsync waits on one
 * with a time limit; on timeout it marks cleanup as uncertain and keeps watching the task in the
 * background. StopLocalSessionAsync serialises stops and decides whether a restart is needed, and
 * CloseTranslationForAccountAsync cancels and waits for every operation in a fixed order before
 * ending recording and the backend session. Preparation loads a library off the UI thread, rejects
 * it if settings changed meanwhile, and fills SessionResources; ConfirmSessionPreparation then
 * narrows the choice before the start checks run again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.App;
using LiveTranslate.App.Views;
using LiveTranslate.Audio.Windows;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Providers.OpenAI;
using LiveTranslate.Security.Windows;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Drops a script file that was picked but not yet committed, and rebuilds the caption and
    /// counts from the selected profile's first source file and its segments. Does nothing while
    /// script work is busy or when no file is pending.
    /// </summary>
    [RelayCommand]
    private void RemovePendingScriptFile()
    {
        if (pendingScriptFile is null || IsScriptBusy)
        {
            return;
        }

        pendingScriptFile = null;
        pendingGoogleScriptVoices.Clear();
        HasPendingScriptFile = false;
        // With no selected profile both values fall back to empty, so the caption becomes the
        // placeholder and all counts become zero.
        scriptSourceFile = SelectedScriptProfile?.SourceFiles.FirstOrDefault();
        scriptSegments = SelectedScriptProfile?.Segments.ToArray() ?? [];
        ScriptFileCaption = scriptSourceFile?.FileName ?? "Chưa chọn file kịch bản";
        ScriptSegmentCount = scriptSegments.Count;
        // A null separator array splits on whitespace and RemoveEmptyEntries drops the gaps, so "
        // hello   world " counts as 2 words.
        ScriptWordCount = scriptSegments.Sum(segment =>
            segment.SourceText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length);
        ScriptDynamicValueCount = scriptSegments.Sum(segment => segment.DynamicTokens.Count);
        // Runs after the segments are restored, so the prepared targets and audio targets are
        // built from the profile's own segments and not from the discarded file.
        RefreshScriptPreparedTargets();
        RebuildScriptAudioTargets(SelectedScriptProfile);
    }

    /// <summary>
    /// True while any cleanup flag or restart requirement is set, or while a stop task is still
    /// running; a null stop task does not count as pending.
    /// </summary>
    private bool HasUnconfirmedSessionCleanup =>
        sessionCleanupUnconfirmed ||
        session.RequiresRestart || audioInputs.RequiresRestart ||
        localSessionStopTask is { IsCompleted: false };

    /// <summary>
    /// Default limit for each closure wait. StopLocalSessionAsync may extend it by the session's
    /// remaining drain time.
    /// </summary>
    internal TimeSpan ClosureWaitTimeout { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Null logout or expiry tasks count as finished; only a task that exists and is unfinished
    /// keeps this true.
    /// </summary>
    private bool HasPendingAccountClosure =>
        accountLogoutTask is { IsCompleted: false } ||
        accountExpiryTask is { IsCompleted: false };

    /// <summary>
    /// Used as a final check by CloseTranslationForAccountAsync after all its waits. Any work still
    /// open here makes the account closure report failure.
    /// </summary>
    private bool HasPendingLocalClosure =>
        !providerTestCompletion.IsCompleted || !recordingStartTask.IsCompleted ||
        HasPendingRecordingIo || HasPendingSessionResourceClosure ||
        !updateDownloadCompletion.IsCompleted || chromeInput.HasPendingClosure ||
        chromeInput.RequiresRestart;

    /// <summary>
    /// Narrower than HasPendingLocalClosure: only recording I/O for translation and session
    /// resources block translation closure.
    /// </summary>
    private bool HasPendingTranslationClosure =>
        HasPendingRecordingIoForTranslation || HasPendingSessionResourceClosure;

    private bool HasPendingSessionResourceClosure =>
        HasPendingSessionRuntimeClosure ||
        !configurationWriteCompletion.IsCompleted ||
        !modePreferenceIoCompletion.IsCompleted;

    /// <summary>
    /// Every completion listed here must have finished; a null stop task is allowed.
    /// </summary>
    private bool HasPendingSessionRuntimeClosure =>
        !recordingReviewCloudCleanup.IsCompleted ||
        !microphonePreviewCompletion.IsCompleted ||
        !chromeBridgeOperationCompletion.IsCompleted ||
        chromeInput.HasPendingClosure ||
        !configurationInitializationCompletion.IsCompleted ||
        !sessionStartCompletion.IsCompleted ||
        !homeDeviceScanCompletion.IsCompleted ||
        !audioInputDiscoveryCompletion.IsCompleted ||
        !liveContextSwitchCompletion.IsCompleted ||
        localSessionStopTask is { IsCompleted: false };

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a cancelled start or context switch only needs a
    /// restart while its completion task is still unfinished. Any pending account closure or a
    /// started application shutdown also counts.
    /// </summary>
    private bool SessionNeedsRestart =>
        localSessionCleanupUncertain ||
        session.RequiresRestart || audioInputs.RequiresRestart ||
        chromeInput.RequiresRestart || ChromeDisconnectedBeforeCaptureClosed ||
        sessionStartCancellation?.IsCancellationRequested == true &&
            !sessionStartCompletion.IsCompleted ||
        liveContextSwitchCancellation?.IsCancellationRequested == true &&
            !liveContextSwitchCompletion.IsCompleted ||
        localSessionStopTask is { IsCompleted: false } ||
        HasPendingAccountClosure || applicationShutdownTask is not null;

    /// <summary>
    /// Returns true when the operation finishes within the limit. If the operation itself faults,
    /// WaitAsync rethrows that exception to the caller; only a TimeoutException is handled here.
    /// </summary>
    private async Task<bool> WaitForClosureAsync(
        Task operation,
        string phase,
        TimeSpan? observationTimeout = null)
    {
        try
        {
            await operation.WaitAsync(observationTimeout ?? ClosureWaitTimeout);
            return true;
        }
        catch (TimeoutException exception)
        {
            // A bounded wait can expire just as its underlying operation completes.
            // Treating that race as a real timeout locks the application behind a
            // restart requirement even though the prior owner has finished cleanup.
            if (operation.IsCompleted)
            {
                // Awaiting the now-completed task returns at once, or rethrows its own fault
                // instead of reporting a timeout.
                await operation;
                return true;
            }
            // Setting this flag makes SessionNeedsRestart true until a later stop clears it.
            localSessionCleanupUncertain = true;
            NotifyModePreferenceAvailability();
            diagnosticLog.Write(
                DiagnosticLogLevel.Warning,
                "session.closure_timeout",
                new Dictionary<string, object?> { ["phase"] = phase },
                exception);
            // Not awaited. It observes the task's late outcome so a fault after the timeout is
            // still logged rather than left unobserved.
            _ = ObserveLateClosureAsync(operation, phase);
            return false;
        }
    }

    /// <summary>
    /// Only logs a late failure. A late success does not clear localSessionCleanupUncertain.
    /// </summary>
    private async Task ObserveLateClosureAsync(Task operation, string phase)
    {
        try
        {
            await operation;
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(
                DiagnosticLogLevel.Warning,
                "session.late_closure_failed",
                new Dictionary<string, object?> { ["phase"] = phase },
                exception);
        }
    }

    /// <summary>
    /// Returns true only when the stop is confirmed. On failure it also sets the uncertainty flags
    /// and shows an alert.
    /// </summary>
    private async Task<bool> StopLocalSessionAsync(string reason)
    {
        // The gate serialises callers, so two stops cannot both decide to start StopAsync. The
        // finally block releases it on every path, including the early return.
        await localSessionEndGate.WaitAsync();
        try
        {
            // A translation save may be finalising a language already snapshotted
            // for the session being stopped. Wait for cancellation to observe that finish.
            if (!await CancelPendingLiveContextSwitchAsync())
            {
                ShowErrorAlert(
                    "Chưa xác nhận được việc dừng phiên",
                    "Tác vụ chuyển ngữ cảnh vẫn đang đóng. Hãy thử dừng lại sau ít giây.");
                return false;
            }

            // A cancelled or failed activation must not make a later residual
            // start cleanup tear down bilingual rendering for a subsequent
            // single-language start. Success paths set this again below.
            paidSessionStartSucceeded = false;
            // Any recording start still in progress is cancelled before the session stop is begun.
            CancelRecordingStart();

            try
            {
                // Reuses the existing stop task when it is still running, or when it succeeded and
                // the session is still Idle or Stopped. A new StopAsync starts when there is none,
                // when the last one faulted or was cancelled, or when the session has become
                // active again after that stop finished.
                if (localSessionStopTask is null or { IsFaulted: true } or { IsCanceled: true } ||
                    localSessionStopTask.IsCompleted &&
                    session.State is not (SessionState.Idle or SessionState.Stopped))
                {
                    localSessionStopTask = session.StopAsync();
                }
                // Example: with the default 8 s and 3 s of drain left, the wait becomes 11 s. Both
                // the condition and the Math.Min cap keep the value at or below uint.MaxValue − 1
                // milliseconds, which is the largest timeout Task.WaitAsync accepts.
                var closureObservationTimeout = ClosureWaitTimeout;
                var remainingStopDrain = session.RemainingStopDrainTime;
                if (remainingStopDrain is { } drainTime
                    && drainTime > TimeSpan.Zero
                    && drainTime.TotalMilliseconds <= uint.MaxValue - 1d)
                {
                    // A bounded translated repair uses the same cleanup barrier as
                    // ordinary playback. Extend observation by that exact remaining
                    // budget so shutdown cannot release or delete media whose worker
                    // is still waiting for its final reply.
                    closureObservationTimeout = TimeSpan.FromMilliseconds(Math.Min(
                        uint.MaxValue - 1d,
                        drainTime.TotalMilliseconds + ClosureWaitTimeout.TotalMilliseconds));
                }
                // This relies on SessionState ordering: any value after Idle and before Stopped
                // means the session is still running or stopping. A timed-out wait, or either
                // restart flag, also leaves the stop unconfirmed.
                localSessionCleanupUncertain =
                    !await WaitForClosureAsync(localSessionStopTask, "local_stop", closureObservationTimeout) ||
                    session.RequiresRestart || audioInputs.RequiresRestart ||
                    session.State is > SessionState.Idle and < SessionState.Stopped;
                if (!localSessionCleanupUncertain)
                {
                    sessionCleanupUnconfirmed = false;
                    // Input admission is released only after the stop is confirmed. An uncertain
                    // stop keeps admission held.
                    ReleaseInputAdmission(false);
                }
            }
            catch (Exception exception)
            {
                // Reached when StopAsync faults; WaitForClosureAsync rethrows that fault. This is
                // the only path here that sets sessionCleanupUnconfirmed.
                localSessionCleanupUncertain = true;
                sessionCleanupUnconfirmed = true;
                diagnosticLog.Write(
                    DiagnosticLogLevel.Error,
                    "session.local_stop_failed",
                    new Dictionary<string, object?> { ["reason"] = reason },
                    exception);
            }
            // Also runs after the catch above, so a faulted stop is logged both as a failure and
            // as unconfirmed.
            if (localSessionCleanupUncertain)
            {
                diagnosticLog.Write(
                    DiagnosticLogLevel.Warning,
                    "session.local_stop_unconfirmed",
                    new Dictionary<string, object?>
                    {
                        ["reason"] = reason,
                        ["state"] = session.State.ToString()
                    },
                    null);
                ShowErrorAlert(
                    "Chưa xác nhận được việc dừng phiên",
                    "Không xác nhận được việc đóng toàn bộ thiết bị và kết nối dịch. Hãy đóng và mở lại ứng dụng trước khi bắt đầu phiên mới.");
            }

            return !localSessionCleanupUncertain;
        }
        finally
        {
            localSessionEndGate.Release();
        }
    }

    /// <summary>
    /// Returns false as soon as any wait times out, or when the start cancel or local closure
    /// cannot be confirmed. Cancellation requests go out first so the later sequential waits mostly
    /// find finished tasks.
    /// </summary>
    private async Task<bool> CloseTranslationForAccountAsync(string reason)
    {
        // The system exclusion stop must finish before the Chrome bridge is fenced and anything
        // else is cancelled.
        if (!await WaitForClosureAsync(systemExclusionStopCompletion, "system_exclusion_stop"))
        {
            return false;
        }
        // Called before the try block. The finally block always starts the bridge closure again,
        // so even early returns leave the bridge closing.
        FenceChromeBridgeClosure();
        try
        {
        sessionStartCancellation?.Cancel();
        StopMicTestCommand.Execute(null);
        providerTestCancellation?.Cancel();
        // Recording playback, live-context search and external downloads share the
        // account boundary with microphone preview and provider checks.
        CancelRecordingReads();
        CancelUpdateDownload();
        CancelChromeExtensionDownload();
        // Started but not awaited here; its own bounded wait runs while the waits below proceed,
        // and its result is read later.
        var cancelStart = CancelPendingSessionStartAsync();
        if (!await WaitForClosureAsync(microphonePreviewCompletion, "source_preview"))
        {
            return false;
        }
        if (!await WaitForClosureAsync(providerTestCompletion, "provider_test"))
        {
            return false;
        }
        aiTimer?.Stop();
        entitlementTimer?.Stop();
        // A local stop runs only when something may still be live or needs a restart. Otherwise
        // the result is an already-true task.
        var stopLocal = IsRunning || activeBackendSession is not null || SessionNeedsRestart
            ? StopLocalSessionAsync(reason)
            : Task.FromResult(true);
        if (!await WaitForClosureAsync(RecordingIoCompletion, "recording_io"))
        {
            return false;
        }
        if (!await WaitForClosureAsync(recordingReviewCloudCleanup, "cloud_playback_cache"))
        {
            return false;
        }
        if (!await WaitForClosureAsync(configurationInitializationCompletion, "configuration_load"))
        {
            return false;
        }
        if (!await WaitForClosureAsync(configurationWriteCompletion, "configuration_write"))
        {
            return false;
        }
        if (!await WaitForClosureAsync(homeDeviceScanCompletion, "device_scan"))
        {
            return false;
        }
        // The chooser is closed before the input source discovery is awaited.
        CloseAudioInputChooser();
        if (!await WaitForClosureAsync(audioInputDiscoveryCompletion, "input_source_discovery"))
        {
            return false;
        }
        if (!await WaitForClosureAsync(audioInputActivityCompletion, "input_source_activity"))
        {
            return false;
        }
        if (!await WaitForClosureAsync(modePreferenceIoCompletion, "mode_preference_io"))
        {
            return false;
        }
        // Both were started earlier. A timeout in either is already folded into its bool result.
        var startCancelled = await cancelStart;
        var localConfirmed = await stopLocal;
        // The outer wait only limits how long this takes; the second await reads the bool result
        // that the bridge closure reports.
        var chromeClosure = BeginChromeBridgeClosure();
        if (!await WaitForClosureAsync(chromeClosure, "chrome_bridge"))
        {
            return false;
        }
        if (!await chromeClosure)
        {
            return false;
        }
        if (!await WaitForClosureAsync(recordingStartTask, "recording_start"))
        {
            return false;
        }
        if (!await WaitForClosureAsync(updateDownloadCompletion, "update_download"))
        {
            return false;
        }
        if (!await WaitForClosureAsync(chromeExtensionDownloadCompletion, "chrome_extension_download"))
        {
            return false;
        }
        // Even after every wait succeeded, a start that was not confirmed cancelled or any
        // remaining local closure stops the account closure here, before the recording and backend
        // are ended.
        if (!startCancelled || HasPendingLocalClosure)
        {
            return false;
        }
        var recordingConfirmed = await FinishRecordingForClosureAsync(reason);
        // A test-purpose backend session is ended through TryEndAiBackendAsync and counts as
        // confirmed when it returns non-null. Any other session, including none, goes through
        // EndPaidBackendAsync.
        var backendConfirmed = activeBackendSession?.Purpose == "test" ? await TryEndAiBackendAsync(reason) is not null : await EndPaidBackendAsync(reason);
        // The active profiles are cleared whatever the confirmation results were.
        activeSessionDomainProfile = null;
        activeSessionScriptProfile = null;
        return localConfirmed && recordingConfirmed && backendConfirmed;
        }
        finally
        {
            // Not awaited, so the bridge closure begins again on every exit path, including each
            // early false return.
            _ = BeginChromeBridgeClosure();
        }
    }

    /// <summary>
    /// Takes the completion before cancelling, so only the start that existed at this moment is
    /// awaited. Returns true when it already finished or when it throws. Returns false only when
    /// the wait times out.
    /// </summary>
    private async Task<bool> CancelPendingSessionStartAsync()
    {
        var pending = sessionStartCompletion;
        sessionStartCancellation?.Cancel();
        if (pending.IsCompleted)
        {
            return true;
        }
        try
        {
            return await WaitForClosureAsync(pending, "cancel_start");
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "session.cancelled_start_failed", null, exception);
            return true;
        }
    }

    /// <summary>
    /// Reports false, and marks local cleanup uncertain, when finishing throws or when the
    /// recording still reports preparing, stopping or pending writes afterwards.
    /// </summary>
    private async Task<bool> FinishRecordingForClosureAsync(string reason)
    {
        var confirmed = true;
        try
        {
            // A close control may still be waiting for its Preparing operation.
            // FinishRecordingAsync cancels that start and removes an already
            // opened output, so sampling IsRecording beforehand leaks that file.
            await FinishRecordingAsync();
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Error, "recording.account_close_failed",
                new Dictionary<string, object?> { ["reason"] = reason }, exception);
            confirmed = false;
        }
        // The status is read after FinishRecordingAsync, so a recorder that stays busy is reported
        // as unconfirmed even when no exception was thrown.
        if (recording is not null && (recording.Status.Preparing || recording.Status.Stopping ||
            recording.Status.HasPendingWrites))
        {
            confirmed = false;
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "recording.account_close_unconfirmed",
                new Dictionary<string, object?> { ["reason"] = reason }, null);
        }

        if (!confirmed)
        {
            localSessionCleanupUncertain = true;
        }
        return confirmed;
    }

    /// <summary>
    /// Returns true when there is nothing to log out or when logout succeeds. A failure sets
    /// credentialCleanupPending so the credential cleanup stays marked as outstanding.
    /// </summary>
    private async Task<bool> TryClearAuthenticationAsync(string reason)
    {
        if (authentication is null) return true;
        try
        {
            await authentication.LogoutAsync();
            credentialCleanupPending = false;
            return true;
        }
        catch (Exception exception)
        {
            credentialCleanupPending = true;
            diagnosticLog.Write(DiagnosticLogLevel.Error, "auth.logout_failed",
                new Dictionary<string, object?> { ["reason"] = reason }, exception);
            return false;
        }
    }

    /// <summary>
    /// Blocks a new preparation while preparation or other script work is running, or while the
    /// translations view is open.
    /// </summary>
    public bool CanBeginScriptPreparation =>
        !IsScriptPreparationBusy && !IsScriptBusy && !IsScriptTranslationsOpen;

    public ObservableCollection<ScriptPreparationTargetRow> ScriptPreparationTargets { get; }
        = [];

    public string ScriptPreparationSummary =>
        $"{ScriptPreparationTargets.Count} ngôn ngữ cần kiểm tra. Toàn bộ bản dịch phải hoàn tất trước khi live; audio chuẩn bị là tùy chọn.";

    public ObservableCollection<SessionResourceOption> LiveSessionResources { get; } = [];

    /// <summary>
    /// The selector shows only during a run and only when more than one resource was chosen.
    /// </summary>
    public bool IsLiveContextSelectorVisible => IsRunning && LiveSessionResources.Count > 1;

    public string LiveContextLabel => TranslationMode == "script" ? "Kịch bản" : "Chủ đề";

    public string LiveContextSuggestionHeading => TranslationMode == "script"
        ? "Phát hiện kịch bản" : "Phát hiện chủ đề";

    public string SessionSelectionHeading => TranslationMode == "script"
        ? "Chọn các kịch bản sẽ sử dụng" : "Chọn các chủ đề có thể xuất hiện";

    public bool IsScriptSessionPreparation => TranslationMode == "script";

    public bool IsDomainSessionPreparation => TranslationMode == "domain";

    public string SessionSearchPlaceholder => IsScriptSessionPreparation
        ? "Tìm kiếm kịch bản..."
        : "Tìm kiếm chủ đề...";

    public string SessionStartHeading => TranslationMode == "script"
        ? "Chọn kịch bản bắt đầu" : "Chọn chủ đề bắt đầu";

    public string SessionAutoSwitchLabel => TranslationMode == "script"
        ? "Tự động chuyển kịch bản khi nhận diện nội dung phù hợp"
        : "Tự động nhận diện và chuyển chủ đề khi phù hợp";

    public string SessionSuggestionLabel => TranslationMode == "script"
        ? "Hiển thị gợi ý chuyển kịch bản trên màn hình live"
        : "Hiển thị gợi ý chuyển chủ đề trên màn hình live";

    public ObservableCollection<SessionResourceOption> SessionResources { get; } = [];

    /// <summary>
    /// Matches the trimmed search text anywhere in the name plus detail, ignoring case; a blank
    /// search shows every resource. Example: " card " matches an item named "Cardiology".
    /// </summary>
    public IEnumerable<SessionResourceOption> VisibleSessionResources =>
        SessionResources.Where(item =>
            string.IsNullOrWhiteSpace(SessionResourceSearch) ||
            (item.Name + " " + item.Detail).Contains(
                SessionResourceSearch.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns true only when the preparation dialog is opened. It returns false in quick mode,
    /// without a signed-in user or workspace, or when at most one resource exists; in that last
    /// case the single resource, if any, is applied directly.
    /// </summary>
    private async Task<bool> OpenSessionPreparationIfNeededAsync(CancellationToken cancellationToken)
    {
        if (TranslationMode == "quick" || currentAuthentication is null || translationWorkspace is null)
        {
            return false;
        }
        IsSessionPreparationOpen = false;
        SessionResources.Clear();
        SelectedSessionStartResource = null;
        SessionResourceSearch = "";
        sessionDomainProfiles = [];
        sessionScripts = [];
        // These values are copied before the await. The background load uses them, and the check
        // after the load compares the current settings against them.
        var workspace = translationWorkspace;
        var userId = currentAuthentication.UserId;
        var mode = TranslationMode;
        var modelId = SelectedTranslationModel.Id;
        var source = ProviderLanguageCode(SourceLanguage);
        // Only the "domain-high-accuracy" model loads high-accuracy domain profiles; every other
        // model uses the default quality.
        var quality = modelId == "domain-high-accuracy"
            ? DomainTranslationQuality.HighAccuracy
            : DomainTranslationQuality.Default;
        StatusMessage = "Đang tải hồ sơ phiên dịch...";
        // Task.Run moves the library read off the UI thread. Only the list for the current mode is
        // loaded, and the other list is left empty.
        var library = await Task.Run(() => mode == "domain"
            ? new ContextualProfileLibrary(workspace.LoadDomainProfiles(userId, quality).ToArray(), [])
            : new ContextualProfileLibrary([], workspace.LoadScripts(userId).ToArray()));
        cancellationToken.ThrowIfCancellationRequested();
        // If the user, login state, mode, model or source language changed during the load, the
        // result is discarded by throwing OperationCanceledException.
        if (currentAuthentication?.UserId != userId || IsLoginVisible || TranslationMode != mode ||
            SelectedTranslationModel.Id != modelId || ProviderLanguageCode(SourceLanguage) != source)
        {
            throw new OperationCanceledException("Cấu hình chuẩn bị phiên đã thay đổi trong lúc đọc thư viện.");
        }
        if (mode == "domain")
        {
            // Only profiles whose source language matches the provider code are offered, compared
            // without regard to case.
            sessionDomainProfiles = library.Domains.Where(item => string.Equals(item.SourceLanguage, source, StringComparison.OrdinalIgnoreCase)).ToArray();
            foreach (var profile in sessionDomainProfiles)
            {
                SessionResources.Add(new SessionResourceOption(profile.Id, profile.Name, profile.Domain, 0, 0));
            }
            SessionPreparationTitle = "Chuẩn bị phần dịch — Chuyên ngành";
            SessionPreparationSubtitle = "Chọn các chủ đề có thể xuất hiện trong phiên dịch";
        }
        else if (mode == "script")
        {
            sessionScripts = library.Scripts.Where(item => string.Equals(item.SourceLanguage, source, StringComparison.OrdinalIgnoreCase)).ToArray();
            // ++index numbers the scripts from 1 in library order; domain options use 0 instead.
            var index = 0;
            foreach (var script in sessionScripts)
            {
                // Any kind other than the two named ones falls to the outline/flexible label.
                SessionResources.Add(new SessionResourceOption(script.Id, script.Name, script.Kind switch
                {
                    "fixed" => "Nguyên văn", "live-only" => "Dịch trực tiếp", _ => "Dàn ý / linh hoạt"
                }, script.Segments.Count, ++index));
            }
            SessionPreparationTitle = "Chuẩn bị phiên dịch — Theo kịch bản";
            SessionPreparationSubtitle = "Chọn các kịch bản sẽ sử dụng trong phiên dịch";
        }

        // These computed properties do not raise their own change events, so they are raised here
        // after the list and mode-dependent labels change.
        OnPropertyChanged(nameof(VisibleSessionResources));
        OnPropertyChanged(nameof(SessionSelectionHeading));
        OnPropertyChanged(nameof(SessionStartHeading));
        OnPropertyChanged(nameof(SessionAutoSwitchLabel));
        OnPropertyChanged(nameof(SessionSuggestionLabel));
        // With zero resources the start resource becomes null. With exactly one, that item is
        // applied as the profile and as the live resource without opening the dialog.
        if (SessionResources.Count <= 1)
        {
            SelectedSessionStartResource = SessionResources.FirstOrDefault();
            if (sessionDomainProfiles.Count == 1)
            {
                SelectedDomainProfile = sessionDomainProfiles[0];
            }
            if (sessionScripts.Count == 1)
            {
                SelectedScriptProfile = sessionScripts[0];
            }
            LiveSessionResources.Clear();
            foreach (var resource in SessionResources)
            {
                LiveSessionResources.Add(resource);
            }
            // The suppress flag is set only around these assignments, so any handler that runs
            // during the SelectedLiveResource change sees it set.
            suppressLiveResourceSwitch = true;
            SelectedLiveResource = SelectedSessionStartResource;
            activeLiveResource = SelectedSessionStartResource;
            suppressLiveResourceSwitch = false;
            return false;
        }
        // The default start item is the currently selected profile for the mode when it is in the
        // list. Otherwise it is the first item, which exists because there are at least two.
        SelectedSessionStartResource = SessionResources.FirstOrDefault(item => item.Id == (
            TranslationMode == "domain" ? SelectedDomainProfile?.Id : SelectedScriptProfile?.Id)) ?? SessionResources[0];
        SessionAutoSwitch = true;
        SessionShowSuggestions = true;
        IsSessionPreparationOpen = true;
        // The start request stops showing as busy while the dialog waits for the user.
        ClearStartRequestBusy();
        return true;
    }

    /// <summary>
    /// Ignored while a start is still running or a start request is busy. After a valid choice it
    /// resumes the start flow through CheckBeforeStartAsync.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmSessionPreparation()
    {
        if (!sessionStartCompletion.IsCompleted || IsStartRequestBusy)
        {
            return;
        }
        var selected = SessionResources
            .Where(item => item.IsSelected)
            .Select(item => item.Id)
            .ToHashSet();
        // The start item must be one of the selected items, so the First calls below always find a
        // match.
        if (selected.Count == 0 || SelectedSessionStartResource is null || !selected.Contains(SelectedSessionStartResource.Id))
        {
            ShowErrorAlert("Chưa chọn mục bắt đầu", "Hãy chọn ít nhất một mục và chọn mục bắt đầu nằm trong danh sách đó.");
            return;
        }
        // Both lists are narrowed to the selected ids; the list for the other mode was left empty
        // by OpenSessionPreparationIfNeededAsync.
        sessionDomainProfiles = sessionDomainProfiles.Where(item => selected.Contains(item.Id)).ToArray();
        sessionScripts = sessionScripts.Where(item => selected.Contains(item.Id)).ToArray();
        if (TranslationMode == "domain")
        {
            SelectedDomainProfile = sessionDomainProfiles.First(item => item.Id == SelectedSessionStartResource.Id);
        }
        else
        {
            SelectedScriptProfile = sessionScripts.First(item => item.Id == SelectedSessionStartResource.Id);
        }
        // Only the selected items are offered for switching during the live session.
        LiveSessionResources.Clear();
        foreach (var resource in SessionResources.Where(item => item.IsSelected))
        {
            LiveSessionResources.Add(resource);
        }
        suppressLiveResourceSwitch = true;
        SelectedLiveResource = LiveSessionResources.First(item => item.Id == SelectedSessionStartResource.Id);
        activeLiveResource = SelectedLiveResource;
        suppressLiveResourceSwitch = false;
        IsSessionPreparationOpen = false;
        // Marks the start request busy again before the pre-start checks run.
        SetStartRequestBusy(false);
        await CheckBeforeStartAsync();
    }
}
