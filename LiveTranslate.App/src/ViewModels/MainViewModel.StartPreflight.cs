/*
 * Runs the checks before a translation session starts. CheckBeforeStartAsync captures the current
 * settings, reads the contextual profile library on a worker thread, and passes the snapshot or
 * the read error to ApplyPreflight. ApplyPreflight fills PreflightIssues and then does one of four
 * things: it opens the preflight panel, opens the script preparation dashboard, shows a one-time
 * pre-start notice, or runs ConfirmStartCommand. The counters modePreferenceVersion and
 * preflightReadVersion let a newer call make older async results stale. The user, login,
 * account-closure and shutdown state is checked again before any awaited result is applied.
 */
using System.Text.Json;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using NAudio.CoreAudioApi;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Providers.OpenAI;
using LiveTranslate.Security.Windows;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Uses the stored mode only when the account may change it, and otherwise uses the account
    /// default. An invalid default becomes "quick". For example, defaultMode "xyz" with canChange
    /// false leaves both fallback and selected as "quick".
    /// </summary>
    private async Task ApplyAccountTranslationModeAsync(
        string userId, string defaultMode, bool canChange)
    {
        // Taking a new version here means a later call, or InvalidateModePreferencePresentation,
        // makes this load stale while it awaits.
        var version = ++modePreferenceVersion;
        var fallback = TranslationModes.IsValid(defaultMode) ? defaultMode : "quick";
        var selected = fallback;
        // The field is captured so the queued lambda uses the workspace that existed when the call
        // began.
        var workspace = translationWorkspace;
        try
        {
            if (canChange && workspace != null)
            {
                IsTranslationModeLoading = true;
                try
                {
                    // A null stored value falls back to the account default.
                    var stored = await QueueModePreferenceIo(() => workspace.LoadSelectedMode(userId), null);
                    selected = stored ?? fallback;
                }
                catch (Exception ex)
                {
                    // A failed load is only logged, so the account default stays selected instead
                    // of the error reaching the caller.
                    diagnosticLog.Write(
                        DiagnosticLogLevel.Warning, "translation_mode.preference_load_failed", exception: ex);
                }
            }
            // The loaded mode is dropped if a newer call started, the signed-in user changed,
            // account closure is pending, or the app is shutting down.
            if (version != modePreferenceVersion || currentAuthentication?.UserId != userId
                || HasPendingAccountClosure || applicationShutdownTask != null)
                return;
            ApplyAccountTranslationMode(fallback, canChange, selected);
        }
        finally
        {
            // Only the newest call clears the flag, so a stale call that finishes late cannot hide
            // the loading state of a load still running.
            if (version == modePreferenceVersion) IsTranslationModeLoading = false;
        }
    }

    /// <summary>
    /// Bumps the version so any in-flight load is dropped, and clears the loading flag itself
    /// because that load's finally block will now skip it.
    /// </summary>
    private void InvalidateModePreferencePresentation()
    {
        modePreferenceVersion++;
        IsTranslationModeLoading = false;
        pendingTranslationModePolicy = null;
    }

    /// <summary>
    /// Returns 1.25 only for OpenAI with a script, a Vietnamese source and every target English;
    /// otherwise it returns 1.1. Only the part of each tag before the first hyphen is compared,
    /// ignoring case: "vi-VN" with targets ["en-US", "EN"] gives 1.25. An empty target list gives
    /// 1.1.
    /// </summary>
    internal static double OpenAiScriptCatchupFactor(
        AiProvider provider, string source, IEnumerable<string> targets, bool hasScript)
    {
        // The targets are materialized once so that the Length test and the All test do not
        // enumerate the sequence twice.
        var targetArray = targets.ToArray();
        return provider == AiProvider.OpenAI
            && hasScript
            && source.Split('-')[0].Equals("vi", StringComparison.OrdinalIgnoreCase)
            && targetArray.Length > 0
            && targetArray.All(target => target.Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase))
            ? 1.25 : 1.1;
    }

    public ObservableCollection<PreflightIssueViewModel> PreflightIssues { get; } = [];
    /// <summary>
    /// Computed from many flags, so ApplyPreflight raises its change notification explicitly after
    /// rebuilding the issue list.
    /// </summary>
    public bool IsPreflightReady => !IsChromeOriginalAudioUpdating && !IsAudioInputDiscoveryBusy
        && PreflightIssues.Count == 0
        && !IsRunning
        && !SessionNeedsRestart
        && !IsChromeBridgeBusy
        && !chromeClosureRequested
        && !chromeInput.HasPendingClosure
        && !IsConfigurationLoading
        && !IsAudioDevicesLoading
        && !IsTranslationModeLoading
        && !IsDomainBusy
        && !IsScriptBusy
        && !IsScriptTranslationsOpen;
    /// <summary>
    /// profilesSnapshot and profileReadError come from CheckBeforeStartAsync, which calls this with
    /// neither for quick mode, the AI test and a running session.
    /// </summary>
    private void ApplyPreflight(
        bool muteAcknowledged = false, PreflightProfileSnapshot? profilesSnapshot = null,
        Exception? profileReadError = null)
    {
        // When a session is already running, the method only releases the busy state and shows the
        // live translation page.
        if (IsRunning)
        {
            ClearStartRequestBusy();
            CurrentPage = "Dịch trực tiếp";
            return;
        }
        // Resets consent, the startup-failure flags and earlier results so that each check starts
        // from an empty issue list.
        AudioConsent = false;
        inputStartupFailurePresented = false;
        inputStartupCleanupFailurePresented = false;
        IsStartErrorAlertOpen = false;
        StartErrorMessages.Clear();
        PreflightIssues.Clear();
        IsPreflightOpen = false;
        preflightInputSource = null;
        (DomainTranslationProfile? Domain, ScriptTranslationProfile? Script) activeProfiles = (null, null);
        try
        {
            // During the free AI test the mode is checked as "quick", whatever model is selected.
            foreach (var issue in SessionPreflight.CheckMode(
                pendingAiTestStart ? "quick" : SelectedTranslationModel.Id,
                SelectedAiProvider, SelectedAudioInputSource?.Type))
                PreflightIssues.Add(new PreflightIssueViewModel(issue.Code, issue.Message));
            var routes = Routes.Select(SessionRoute).ToArray();
            // Because && binds tighter than ||, Gemini with non-managed credentials needs both a
            // validated connection and a non-blank key. The target set is OpenAI's quick list only
            // for OpenAI in quick mode or the test; every other case uses Gemini's supported
            // targets.
            var readiness = new ProviderReadiness(
                SelectedAiProvider == AiProvider.OpenAI || UsesManagedProviderCredentials
                    || ProviderConnectionValidated && !string.IsNullOrWhiteSpace(ApiKeyInput),
                SelectedAiProvider == AiProvider.OpenAI && (pendingAiTestStart || TranslationMode == "quick")
                    ? OpenAiLanguageCapabilities.QuickTargets
                    : GeminiTranslationProtocol.SupportedTargets);
            var input = SelectedAudioInputSource;
            var descriptor = input == null ? null : DescribeInputForPreflight(input);
            // The input selection is snapshotted only for input types that audioInputs supports.
            if (input != null && audioInputs.Supports(input.Type))
                preflightInputSource = SnapshotInputSelection();
            var testsActive = IsMicTestActive || IsSpeakerTestActive || IsProviderTestRunning;
            var editing = HasLanguageChanges || IsEditorOpen;
            // Without a describable input, the generic check runs with a null source.
            var result = descriptor != null
                ? SessionPreflight.CheckSource(descriptor, audio.Enumerate(), routes, readiness, testsActive, editing)
                : SessionPreflight.Check((string?)null, audio.Enumerate(), routes, readiness, testsActive, editing);
            foreach (var issue in result.Issues)
            {
                // A missing source is not reported when Chrome capture can be deferred for this
                // input.
                if (issue.Code == "SourceMissing" && CanDeferChromeCapture(descriptor)) continue;
                var sourceIssue = issue.Code is "SourceMissing" or "SourceUnconfigured";
                // When a saved source existed but nothing is selected now, either source issue is
                // replaced by a SourceMissing issue that asks the user to choose the source again.
                if (sourceIssue && savedAudioInputSource != null && input == null)
                {
                    PreflightIssues.Add(new PreflightIssueViewModel("SourceMissing",
                        "Nguồn âm thanh trước đó không còn khả dụng. Hãy chọn lại nguồn trong Nguồn âm thanh trên App."));
                }
                else if (SelectedAiProvider == AiProvider.OpenAI && issue.Code == "ProviderNotReady")
                {
                    // For OpenAI, a ProviderNotReady issue is dropped and never shown.
                    continue;
                }
                else if (SelectedAiProvider == AiProvider.OpenAI && issue.Code == "UnsupportedLanguage"
                    && issue.RouteId is { } unsupportedId)
                {
                    // The message names the route's language, or uses generic wording if the route
                    // id no longer matches any route.
                    var unsupportedRoute = Routes.FirstOrDefault(route => route.Id == unsupportedId);
                    PreflightIssues.Add(new PreflightIssueViewModel(issue.Code,
                        "Server 2 Dịch nhanh hiện chưa hỗ trợ " + (unsupportedRoute?.Language ?? "ngôn ngữ đã chọn")
                        + " làm ngôn ngữ đầu ra. Mở Cài đặt để tự chọn máy chủ khác."));
                }
                else
                {
                    // An issue tied to a route is prefixed with that route's alias, or with a
                    // generic output label when the route is not found.
                    PreflightIssues.Add(new PreflightIssueViewModel(issue.Code, issue.RouteId is { } id
                        ? (Routes.FirstOrDefault(r => r.Id == id)?.Alias ?? "Đầu ra") + ": " + issue.Message
                        : issue.Message));
                }
            }
            // In any valid mode other than quick, outside the test, the source language and every
            // enabled output language must support the contextual pipeline. A display name the
            // catalog does not know yields null, and != true counts that as unsupported.
            if (!pendingAiTestStart && TranslationModes.IsValid(SelectedTranslationModel.Id)
                && TranslationMode != "quick")
            {
                // Distinct ensures a language shared by the source and several routes is reported
                // only once.
                var languages = new[] { SourceLanguage }
                    .Concat(Routes.Where(route => route.Enabled).Select(route => route.Language))
                    .Distinct();
                foreach (var language in languages)
                {
                    if (SupportedLanguageCatalog.ByDisplayName(language)?.SupportsContextualPipeline != true)
                        PreflightIssues.Add(new PreflightIssueViewModel("ContextualLanguageUnsupported",
                            language + ": chế độ này cần ngôn ngữ được cả nhận dạng, dịch và phát âm thanh hỗ trợ. Hãy chọn ngôn ngữ khác trong Cài đặt ngôn ngữ."));
                }
            }
            if (!pendingAiTestStart && TranslationModes.IsValid(SelectedTranslationModel.Id)
                && TranslationMode != "quick")
            {
                try
                {
                    // Rethrowing the read error sends it to the same catch as a missing snapshot,
                    // so both end up as ContextualProfileInvalid.
                    if (profileReadError != null) throw profileReadError;
                    if (profilesSnapshot == null)
                        throw new InvalidOperationException("Không đọc được thư viện hồ sơ cho phiên dịch.");
                    // sessionProfileLibrary is set only after the active profiles resolve without
                    // throwing.
                    activeProfiles = ActiveContextualProfiles(profilesSnapshot.Library);
                    sessionProfileLibrary = profilesSnapshot.Library;
                    if (TranslationMode == "script") ApplyScriptPreparationRows(profilesSnapshot.Rows);
                }
                catch (Exception ex)
                {
                    // Messages from InvalidOperationException and InvalidDataException are shown
                    // as they are; any other exception gets generic text.
                    var message = ex is InvalidOperationException or InvalidDataException
                        ? ex.Message
                        : "Không đọc được hồ sơ hoặc kịch bản đã lưu trên máy.";
                    PreflightIssues.Add(new PreflightIssueViewModel("ContextualProfileInvalid", message));
                }
            }
            PreflightSummary = $"{(pendingAiTestStart ? "Test thiết bị miễn phí · " : "")}{result.EnabledOutputs} đầu ra được bật · {result.UniqueTranslations} bản dịch riêng";
            if (SessionNeedsRestart)
                PreflightIssues.Add(new PreflightIssueViewModel("CleanupUncertain",
                    "Hãy khởi động lại ứng dụng để giải phóng tài nguyên của phiên trước."));
            StatusMessage = "Chưa bắt đầu thu âm. Hãy xử lý các mục trong kiểm tra cấu hình.";
        }
        catch (Exception)
        {
            // Any other exception in the steps above, including audio enumeration, is replaced by
            // this single issue with a failure summary.
            PreflightIssues.Add(new PreflightIssueViewModel("DeviceEnumerationFailed",
                "Không đọc được danh sách thiết bị hiện tại. Hãy kiểm tra kết nối và thử lại."));
            PreflightSummary = "Không thể hoàn tất kiểm tra cấu hình";
        }
        finally
        {
            // The panel is open exactly when issues exist. Notifications are raised even after a
            // failure so the bound start button re-evaluates.
            IsPreflightOpen = PreflightIssues.Count > 0;
            OnPropertyChanged(nameof(IsPreflightReady));
            ConfirmStartCommand.NotifyCanExecuteChanged();
        }
        if (IsPreflightReady)
        {
            // A fixed script in script mode needs approved preparation, so the dashboard opens
            // first and the start waits for it.
            if (!pendingAiTestStart && TranslationMode == "script" && !scriptPreparationApproved
                && sessionScripts.Any(item => item.Kind == "fixed"))
            {
                IsScriptPreparationDashboardOpen = true;
                ClearStartRequestBusy();
                return;
            }
            var mutedRoutes = Routes.Where(route => route.Enabled && route.IsMuted).ToArray();
            var script = TranslationMode == "script" ? activeProfiles.Script : null;
            // Uses the session's scripts when there are any; otherwise the single active script;
            // otherwise none.
            IReadOnlyList<ScriptTranslationProfile> scripts = sessionScripts.Count > 0
                ? sessionScripts
                : script != null ? [script] : [];
            // The notice appears only on the first pass. A later call with muteAcknowledged true
            // skips it and goes straight to the start.
            if (!muteAcknowledged && (mutedRoutes.Length != 0 || script != null))
            {
                var notes = new List<string>();
                if (script != null)
                    notes.Add($"Hệ thống sẽ gửi từng đoạn cần đối chiếu của kịch bản {script.Segments.Count} đoạn tới {AiProviderDisplayName} trong ca dịch; tài liệu gốc vẫn lưu trên máy. Thời gian xử lý thuộc ca hiện tại và có thể phát sinh chi phí AI.");
                foreach (var fixedScript in scripts.Where(item => item.Kind == "fixed"))
                {
                    // The estimates come from the snapshot read in CheckBeforeStartAsync. With 40
                    // segments and 3 targets, audio could be created for up to 120
                    // segment/language pairs.
                    var estimate = profilesSnapshot!.Estimates[fixedScript.Id];
                    notes.Add($"Kịch bản {fixedScript.Name} có {estimate.SegmentCount} đoạn và {estimate.TargetCount} ngôn ngữ đích. "
                        + $"Cần chuẩn bị {estimate.PendingTranslations} bản dịch còn thiếu hoặc đã đổi ngữ cảnh."
                        + (fixedScript.PreGenerateAudio
                            ? $" Có thể tạo audio cho tối đa {estimate.SegmentCount * estimate.TargetCount} đoạn/ngôn ngữ; audio đã lưu hợp lệ sẽ được dùng lại."
                            : "")
                        + " Phải hoàn tất bản dịch trước khi live. Thời lượng ca được tính ngay từ lúc chuẩn bị và có thể phát sinh chi phí.");
                }
                if (mutedRoutes.Length != 0)
                    notes.Add(string.Join(", ", mutedRoutes.Select(route => route.Alias + " (" + route.Language + ")"))
                        + " đang tắt tiếng. Các đầu ra này sẽ không phát âm thanh.");
                ShowInformationAlert("Trước khi bắt đầu", string.Join("\n", notes));
                // The busy state is released here, so starting is left to the user's next action
                // after the notice.
                pendingMutedStart = true;
                ClearStartRequestBusy();
                return;
            }
            // The start command runs without being awaited, and this method returns at once.
            _ = ConfirmStartCommand.ExecuteAsync(null);
            return;
        }
        // When not ready, the busy state is released and script approval is reset, so the next
        // attempt must approve preparation again.
        ClearStartRequestBusy();
        IsScriptPreparationBusy = false;
        scriptPreparationApproved = false;
    }
    /// <summary>
    /// While a start request is busy, this only cancels the session start and script preparation.
    /// Their own cleanup then clears the busy state.
    /// </summary>
    [RelayCommand] private void ClosePreflight()
    {
        if (IsStartRequestBusy)
        {
            sessionStartCancellation?.Cancel();
            scriptPreparationCancellation?.Cancel();
            return;
        }
        ClearStartRequestBusy(); IsPreflightOpen = false; pendingAiTestStart = false;
    }
    /// <summary>
    /// Closes only the first open overlay in this fixed order, so each dismissal removes one layer.
    /// The language editor is closed last.
    /// </summary>
    [RelayCommand] private void DismissOverlay()
    {
        if (IsReleaseHighlightsOpen) { CloseReleaseHighlights(); return; }
        if (IsRecordingUploadCloseConfirmationOpen) { KeepRecordingUploadsOpen(); return; }
        if (IsRecordingListShareOpen) { CloseRecordingListShare(); return; }
        if (IsRecordingListDeleteOpen) { CancelRecordingListDelete(); return; }
        if (IsRecordingListRenameOpen) { CancelRecordingListRename(); return; }
        if (IsRecordingListInfoOpen) { CloseRecordingListInfo(); return; }
        if (IsUpdateModalOpen) { CloseUpdate(); return; }
        if (IsSwapConfirmationOpen) { CancelSwap(); return; }
        if (IsPauseConfirmationOpen) { ClosePauseConfirmation(); return; }
        if (IsStopConfirmationOpen) { CloseStopConfirmation(); return; }
        if (IsLogoutConfirmationOpen) { CancelLogout(); return; }
        if (IsExitConfirmationOpen) { CancelExit(); return; }
        if (IsErrorAlertOpen) { CloseErrorAlert(); return; }
        if (IsStartErrorAlertOpen) { CloseStartErrorAlert(); return; }
        if (IsDeviceReassignmentConfirmationOpen) { CancelDeviceReassignment(); return; }
        if (IsOutputLimitAlertOpen) { CloseOutputLimitAlert(); return; }
        if (IsScriptDeleteConfirmationOpen) { CancelDeleteScriptProfile(); return; }
        if (IsDomainDeleteConfirmationOpen) { CancelDeleteDomainProfile(); return; }
        if (IsScriptTranslationsOpen) { CloseScriptTranslations(); return; }
        if (IsDomainImportOpen) { CloseDomainGlossaryImport(); return; }
        if (IsScriptConfigurationOpen) { CloseScriptConfiguration(); return; }
        if (IsDomainConfigurationOpen) { CloseDomainConfiguration(); return; }
        if (IsSettingsModalOpen) { CloseSettingsModal(); return; }
        if (IsPresentationManagerOpen) { IsPresentationManagerOpen = false; return; }
        if (IsRecordingsModalOpen) { CloseRecordings(); return; }
        if (IsAudioDiagnosticsOpen) { CloseAudioDiagnostics(); return; }
        if (IsTranscriptModalOpen) { IsTranscriptModalOpen = false; return; }
        if (IsUnsavedDialogOpen) { KeepEditingLanguages(); return; }
        if (IsPreflightOpen) { ClosePreflight(); return; }
        if (IsEditorOpen) IsEditorOpen = false;
    }
    [RelayCommand]
    private Task RefreshPreflight() => CheckBeforeStartAsync();
    /// <summary>
    /// Bumping preflightReadVersion and cancelling makes any in-flight profile read fail its apply
    /// check, so the panel does not reopen after navigation.
    /// </summary>
    [RelayCommand]
    private void ConfigurePreflight(string page)
    {
        preflightReadVersion++;
        sessionStartCancellation?.Cancel();
        IsPreflightOpen = false; pendingAiTestStart = false;
        NavigateWithDraftGuard(page);
    }
    /// <summary>
    /// Reads profiles for contextual modes before applying the checks, and ignores calls made while
    /// loading or while an earlier start check is still pending.
    /// </summary>
    private async Task CheckBeforeStartAsync(bool muteAcknowledged = false)
    {
        if (IsConfigurationLoading || IsAudioDevicesLoading || IsTranslationModeLoading
            || !sessionStartCompletion.IsCompleted)
            return;
        // These cases need no profile snapshot, so the checks run at once.
        if (IsRunning || pendingAiTestStart
            || TranslationMode == "quick"
            || TranslationModeCapabilities.ForMode(SelectedTranslationModel.Id) == null)
        {
            ApplyPreflight(muteAcknowledged); return;
        }
        var workspace = translationWorkspace;
        var uid = currentAuthentication?.UserId;
        // Without a workspace or a user, an error is passed so that ApplyPreflight reports it as a
        // profile issue.
        if (workspace == null || uid == null)
        {
            ApplyPreflight(muteAcknowledged,
                profileReadError: new InvalidOperationException("Hãy đăng nhập và cấu hình chế độ dịch trước khi bắt đầu."));
            return;
        }
        // UI state is captured on the calling thread before Task.Run, so the background read only
        // works on these copies.
        var mode = TranslationMode;
        var modelId = SelectedTranslationModel.Id;
        var source = SourceLanguage;
        var microphone = SelectedMicrophone?.Id ?? rememberedSourceEndpointId;
        var routes = Routes.Select(SessionRoute).ToArray();
        var selectedId = ((Guid?)SelectedSessionStartResource?.Id);
        // Uses the session scripts when there are any. Otherwise it uses the selected start
        // resource, then the selected script profile, and otherwise an empty list.
        var scriptIds = sessionScripts.Count == 0
            ? ((selectedId ?? SelectedScriptProfile?.Id) is { } singleScriptId ? [singleScriptId] : Array.Empty<Guid>())
            : sessionScripts.Select(item => item.Id).ToArray();
        // Per-script, per-language audio choices are taken from the dashboard rows only while the
        // dashboard is open.
        var audioChoices = IsScriptPreparationDashboardOpen
            ? ScriptPreparationTargets.ToDictionary(
                row => (row.ScriptId, row.TargetLanguage), row => row.CreateAudio)
            : new Dictionary<(Guid ScriptId, string TargetLanguage), bool>();
        // The high-accuracy model id is the only one that selects HighAccuracy quality.
        var quality = modelId == "domain-high-accuracy"
            ? DomainTranslationQuality.HighAccuracy : DomainTranslationQuality.Default;
        var version = ++preflightReadVersion;
        using var cancellation = new CancellationTokenSource();
        // A finished read is applied only while it is still the newest start check of the same
        // signed-in user and nothing cancelled it or began closing the account or the app.
        bool ApplyCompletedPreflight() =>
            version == preflightReadVersion && !cancellation.IsCancellationRequested
            && currentAuthentication?.UserId == uid && !IsLoginVisible
            && !HasPendingAccountClosure && applicationShutdownTask is null;
        try
        {
            // Publishing the token lets ClosePreflight and ConfigurePreflight cancel this read.
            // The new completion task makes later calls return early until the finally block
            // completes it.
            sessionStartCancellation = cancellation;
            // RunContinuationsAsynchronously keeps continuations waiting on sessionStartCompletion
            // from running inline inside TrySetResult.
            var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            sessionStartCompletion = completed.Task;
            SetStartRequestBusy(false);
            StatusMessage = "Đang kiểm tra hồ sơ phiên dịch...";
            PreflightProfileSnapshot? snapshot = null; Exception? readError = null;
            var apply = false;
            try
            {
            // A cancellation caught below leaves apply false, so the result is dropped silently.
            snapshot = await Task.Run(() => BuildPreflightProfileSnapshot(
                uid, mode, routes, workspace, quality, scriptIds, audioChoices, cancellation));
            apply = ApplyCompletedPreflight();
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception ex)
            {
                diagnosticLog.Write(
                    DiagnosticLogLevel.Warning, "session.preflight_profile_load_failed", exception: ex);
                readError = ex;
                // A read failure is still applied when current, so the user sees it as an issue
                // instead of nothing.
                apply = ApplyCompletedPreflight();
            }
            finally
            {
                // For a stale or cancelled read, the busy state and the script preparation UI are
                // reset here because ApplyPreflight will not run.
                if (!apply)
                {
                    ClearStartRequestBusy();
                    IsScriptPreparationBusy = false;
                    scriptPreparationApproved = false; IsScriptPreparationDashboardOpen = false;
                }
                // The field is cleared only if it still holds this source, since a newer check may
                // have replaced it.
                if (ReferenceEquals(sessionStartCancellation, cancellation))
                    sessionStartCancellation = null;
                completed.TrySetResult();
            }
            // Applied after completion is signalled and cleanup is done; the using statement
            // disposes the token source when the method returns.
            if (apply) ApplyPreflight(muteAcknowledged, snapshot, readError);
        } finally { }
    }
    /// <summary>
    /// Returns the domain profile linked to the script. It returns null when no link is set, the
    /// library is null, or no domain has that id.
    /// </summary>
    private static DomainTranslationProfile? SupportProfileFor(
        ScriptTranslationProfile script, ContextualProfileLibrary? library)
    {
        if (script.LinkedDomainProfileId is not { } id) return null;
        return library?.Domains.FirstOrDefault(profile => profile.Id == id);
    }
    public ObservableCollection<TranslationModelOption> TranslationModels { get; } = [];
    /// <summary>
    /// The model can be changed only when the account allows it and no run, mode load or required
    /// restart is in progress.
    /// </summary>
    public bool CanEditTranslationModel => CanChangeTranslationModel && !IsRunning
        && !IsTranslationModeLoading && !SessionNeedsRestart;
    /// <summary>
    /// Quick mode offers the full catalog and other modes only the contextual languages. OpenAI
    /// quick mode is further limited to the codes in QuickTargets, and the list is rebuilt by
    /// display name.
    /// </summary>
    private void RefreshAvailableLanguages()
    {
        IReadOnlyList<SupportedLanguage> available = SelectedTranslationModel.Id == "quick"
            ? SupportedLanguageCatalog.All
            : SupportedLanguageCatalog.Contextual;
        if (SelectedAiProvider == AiProvider.OpenAI
            && SelectedTranslationModel.Id == "quick")
            available = [.. available.Where(language =>
                OpenAiLanguageCapabilities.QuickTargets.Contains(language.Code))];
        TargetLanguages.Clear();
        foreach (var language in available) TargetLanguages.Add(language.DisplayName);
    }
    /// <summary>
    /// Both domain model ids map to "domain", so mode checks treat them alike; any other id is used
    /// as the mode directly.
    /// </summary>
    public string TranslationMode => SelectedTranslationModel.Id == "domain-high-accuracy" ? "domain" : SelectedTranslationModel.Id;
    public string ProviderModel => SelectedAiProvider == AiProvider.OpenAI
        ? AiProviderModelMapping.OpenAI.Quick
        : "gemini-3.5-live-translate-preview";
    public string ProviderModelDisplayName => SelectedTranslationModel.DisplayName;
    public string ModelFooterLabel => "Chế độ dịch: " + ProviderModelDisplayName;
    public bool HasTranslationModelConfiguration => TranslationMode != "quick";
    /// <summary>
    /// While running, only domain mode keeps its configuration openable.
    /// </summary>
    public bool CanOpenTranslationModelConfiguration => !IsRunning || TranslationMode == "domain";
    internal SavedPresentationPreferences PresentationPreferences => presentationPreferences;
    internal void SavePresentationPreferences(SavedPresentationPreferences value)
    {
        // Saving is skipped when the value equals the current preferences.
        if (presentationPreferences == value) return;
        presentationPreferences = value;
        SaveConfigurationCore(false);
    }
    internal SessionTranscriptSnapshot PresentationTranscriptSnapshot => transcriptStore.Snapshot;
    internal event Action<SessionTranscriptSnapshot>? PresentationTranscriptChanged;
    /// <summary>
    /// Delegates to presentationPlayback to pick the snapshot view for the given route.
    /// </summary>
    internal SessionTranscriptSnapshot PresentationAtPlayback(
        SessionTranscriptSnapshot snapshot, Guid? routeId) => presentationPlayback.Select(snapshot, routeId);
    /// <summary>
    /// The change event fires only when Observe reports a change, and it passes the same snapshot
    /// that was observed.
    /// </summary>
    private void ObservePresentationPlayback(ContextualStageTimestamp stage)
    {
        var snapshot = transcriptStore.Snapshot;
        if (presentationPlayback.Observe(snapshot, stage)) PresentationTranscriptChanged?.Invoke(snapshot);
    }
}
