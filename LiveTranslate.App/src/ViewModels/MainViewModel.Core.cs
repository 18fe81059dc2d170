/*
 * Starts, prepares, pauses, stops and shuts down a translation session on the main view model. At
 * start, ActiveContextualProfiles reads the profile library and picks a domain profile, a script,
 * or nothing in quick mode. A chosen script then goes through PrepareScriptForSessionAsync, which
 * translates it with checkpointed workspace saves and, for fixed scripts, builds audio in the
 * workspace's audio cache. The stop and shutdown paths share fields such as
 * activeSessionDomainProfile, activeSessionScriptProfile and paidSessionStartSucceeded, and they
 * close local resources before ending the backend session. Pause and stop go through confirmation
 * overlays, while device loss pauses the session without asking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Providers.OpenAI;
using Microsoft.Win32;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Decides which contextual profiles, if any, describe the session being prepared.
    /// Every input is re-read at the moment the session starts.
    /// </summary>
    private (DomainTranslationProfile? Domain, ScriptTranslationProfile? Script) ActiveContextualProfiles(
        ContextualProfileLibrary? library)
    {
        // Reset on every call, even in quick mode and before any throw, so a notice from an
        // earlier start does not linger. It is set again below only when the script's linked
        // domain is missing or uses another language.
        IsScriptDomainNoticeVisible = false;

        // Quick mode returns before the authentication and library checks, so a quick session can
        // start without a profile library.
        if (TranslationMode == "quick")
        {
            return (null, null);
        }

        // Each exception thrown here carries a user-facing message and aborts the start with no
        // profile chosen.
        if (currentAuthentication is null || translationWorkspace is null)
        {
            throw new InvalidOperationException("Hãy đăng nhập và cấu hình chế độ dịch trước khi bắt đầu.");
        }

        if (library is null)
        {
            throw new InvalidOperationException("Không đọc được thư viện hồ sơ cho phiên dịch.");
        }

        // Runs before the selection properties below are read, so those reads happen after this
        // refresh against the same library.
        RefreshSelectedSessionProfiles(library);

        if (TranslationMode == "domain")
        {
            // The session start resource takes priority over the domain picker. The id is looked
            // up in library.Domains, so an id that is no longer in the library yields null.
            Guid? domainId = SelectedSessionStartResource?.Id ?? SelectedDomainProfile?.Id;
            DomainTranslationProfile? selectedDomain = domainId is { } id
                ? library.Domains.FirstOrDefault(item => item.Id == id)
                : null;

            // A single compatible resource needs no extra decision. With several resources
            // an unchosen or stale picker must not silently bind a session to the first
            // list order the user did not inspect.
            selectedDomain ??= domainId is null
                ? library.Domains.Where(item => string.Equals(
                    item.SourceLanguage, ProviderLanguageCode(SourceLanguage), StringComparison.OrdinalIgnoreCase)).ToArray() is [{ } singleDomain]
                    ? singleDomain
                    : null
                : null;
            // Example: with no id selected and exactly one domain whose source language matches,
            // that domain is used. Zero matches or two matches leave null and throw. A selected id
            // that is not found also ends here, with no fallback to the single match.
            if (selectedDomain is null)
            {
                throw new InvalidOperationException("Hãy chọn một hồ sơ Chuyên ngành đã lưu trong phần cấu hình model.");
            }

            // Needed because an explicitly selected domain was never filtered by language above.
            if (!string.Equals(selectedDomain.SourceLanguage, ProviderLanguageCode(SourceLanguage),
                StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Ngôn ngữ nguồn của hồ sơ Chuyên ngành khác cấu hình phiên.");
            }

            return (selectedDomain, null);
        }

        // Every mode other than "quick" and "domain" takes the script path.
        Guid? scriptId = SelectedSessionStartResource?.Id ?? SelectedScriptProfile?.Id;
        ScriptTranslationProfile? script = scriptId is { } selectedScriptId
            ? library.Scripts.FirstOrDefault(item => item.Id == selectedScriptId)
            : null;
        if (script is null)
        {
            throw new InvalidOperationException("Hãy chọn một kịch bản đã lưu cho ca dịch này trong phần cấu hình model.");
        }

        // An empty script is accepted only when its Kind is "live-only".
        if (script.Segments.Count == 0 && script.Kind != "live-only")
        {
            throw new InvalidOperationException("Kịch bản đã chọn chưa có nội dung để đối chiếu hoặc chuẩn bị bản dịch.");
        }

        if (!string.Equals(script.SourceLanguage, ProviderLanguageCode(SourceLanguage), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Ngôn ngữ nguồn của kịch bản khác cấu hình phiên.");
        }

        // Gathers the distinct target languages of enabled routes, ignoring case and keeping the
        // first spelling seen. For example, enabled routes "en", "EN" and "ja" give ["en", "ja"].
        string[] routeTargets = Routes
            .Where(route => route.Enabled)
            .Select(route => SessionRoute(route).Stream.TargetLanguage)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // SequenceEqual is order-sensitive, so the same languages in a different order also
        // trigger the rebind. The with expression makes a copy, and the library entry is left
        // unchanged.
        if (script.Kind == "fixed"
            && !script.TargetLanguages.SequenceEqual(routeTargets, StringComparer.OrdinalIgnoreCase))
        {
            // Bind the chosen resource to the current routes.
            script = script with { TargetLanguages = routeTargets };
        }

        // In script mode, the returned domain comes from the script's own link, not from the
        // domain picker.
        DomainTranslationProfile? linkedDomain = script.LinkedDomainProfileId is { } linkedId
            ? library.Domains.FirstOrDefault(item => item.Id == linkedId)
            : null;
        // A dangling link does not block the start. It shows the notice, and the session runs
        // without a domain.
        if (script.LinkedDomainProfileId is not null && linkedDomain is null)
        {
            IsScriptDomainNoticeVisible = true;
        }
        if (linkedDomain is not null
            && !linkedDomain.SourceLanguage.Equals(script.SourceLanguage, StringComparison.OrdinalIgnoreCase))
        {
            // A stale cross-file link must not veto translating the selected script.
            linkedDomain = null;
            IsScriptDomainNoticeVisible = true;
        }

        return (linkedDomain, script);
    }

    internal void ApplyScriptAlignmentStatus(
        ScriptAlignmentResult alignment,
        ScriptTranslationProfile currentScript)
    {
        // The index is -1 when the alignment has no segment or its segment id is not in
        // currentScript. The list copy exists only to use FindIndex.
        int segmentOffset = alignment.Segment is null
            ? -1
            : currentScript.Segments.ToList().FindIndex(item => item.Id == alignment.Segment.Id);
        // Position is shown only when the script asks for it, the segment was found, and the
        // speaker is not off-script.
        bool showPosition = currentScript.ShowScriptPosition
            && segmentOffset >= 0
            && alignment.State != ScriptAlignmentState.OffScript;
        // Example: index 2 in a 10-segment script shows as 3/10 because the label is one-based.
        // When hidden, the suffix is empty.
        string position = showPosition
            ? $" · Đoạn {segmentOffset + 1}/{currentScript.Segments.Count}"
            : "";

        ScriptLiveStatus = ScriptStatusFor(alignment, position);
        IsScriptLiveStatusVisible = true;
        ScriptLiveCurrentSegmentLabel = showPosition
            ? $"Đoạn {segmentOffset + 1}/{currentScript.Segments.Count} đang được đối chiếu"
            : "";
        // The ! holds because showPosition is true only when segmentOffset >= 0, which requires a
        // non-null Segment.
        ScriptLiveCurrentSegmentText = showPosition ? alignment.Segment!.SourceText : "";
        IsScriptLiveCurrentSegmentVisible = showPosition;
    }

    internal static string ScriptStatusFor(ScriptAlignmentResult alignment, string position)
    {
        // Arms are tested in order. OffScript with WarnOnly comes before plain OffScript, and
        // Matched or Probable on the LiveWithScriptContext route comes before Matched alone.
        // Probable on any other route falls to the default arm. Neither OffScript arm includes the
        // position suffix.
        return alignment.State switch
        {
            ScriptAlignmentState.OffScript when alignment.Route == ScriptTranslationRoute.WarnOnly
                => "Đang lệch kịch bản · Chỉ cảnh báo, tạm ngừng bản dịch",
            ScriptAlignmentState.OffScript => "Đang lệch kịch bản · Đang dịch lời nói thực tế",
            ScriptAlignmentState.Recovering => $"Đã quay lại kịch bản{position}",
            ScriptAlignmentState.Matched or ScriptAlignmentState.Probable
                when alignment.Route == ScriptTranslationRoute.LiveWithScriptContext
                => $"Đang dùng ngữ cảnh kịch bản · Đang dịch lời nói thực tế{position}",
            ScriptAlignmentState.Matched => $"Đang theo kịch bản{position}",
            _ => $"Đang đối chiếu kịch bản{position}"
        };
    }

    /// <summary>
    /// Translates the script ahead of the session and, for fixed scripts, pre-generates
    /// its audio. Preparation providers are always closed before returning.
    /// </summary>
    private async Task<ScriptTranslationProfile> PrepareScriptForSessionAsync(
        ScriptTranslationProfile script,
        DomainTranslationProfile? domain,
        CancellationToken cancellationToken)
    {
        // Every field used by preparation must already exist; otherwise the call throws before any
        // provider is created.
        if (contextualProviders is null || activeBackendSession is null || currentAuthentication is null
            || translationWorkspace is null || authentication is null)
        {
            throw new InvalidOperationException("Chưa có phiên hợp lệ để chuẩn bị kịch bản.");
        }

        // Copying into locals means the checkpoint closure and the provider callbacks keep using
        // the values read here.
        var workspace = translationWorkspace;
        AiProvider preparationProvider = SelectedAiProvider;
        var uid = currentAuthentication.UserId;
        var sessionId = activeBackendSession.SessionId;
        // Audio is planned only for this script's rows that ask for it.
        string[] audioTargets = ScriptPreparationTargets
            .Where(row => row.ScriptId == script.Id && row.CreateAudio)
            .Select(row => row.TargetLanguage)
            .ToArray();

        // Linking lets either the caller's token or a cancel of the published source stop
        // preparation.
        CancellationTokenSource preparationCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            // Published so other code can cancel it. The inner finally clears the field only if it
            // still holds this instance, so a newer preparation's source is not wiped.
            scriptPreparationCancellation = preparationCancellation;
            // Starts from the script's revision. Each checkpoint save replaces it with the
            // committed revision, so saves chain one after another.
            string? checkpointRevision = script.WorkspaceRevision;
            IAsyncDisposable? preparationSpeech = null;
            IContextualTranslationSessionLifecycle? preparationText = null;
            try
            {
                // Honors a cancel request that arrived before the source was published, before any
                // provider is created.
                if (scriptPreparationCancelRequested)
                {
                    throw new OperationCanceledException();
                }

                // The "script" purpose and sessionId are passed to the providers. The credential
                // is resolved through a callback rather than read once here.
                var providers = contextualProviders.Create(
                    TokenAsync,
                    () => sessionId,
                    "script",
                    preparationProvider,
                    () => ResolveProviderCredential(activeBackendSession),
                    diagnosticLog,
                    ResolveCurrentOpenAiCredentialAsync,
                    () => new OpenAiDiagnosticContext("script", sessionId, script.SourceLanguage));
                // Either cast may yield null; CloseScriptPreparationProvidersAsync skips null
                // arguments.
                preparationSpeech = providers.Speech as IAsyncDisposable;
                preparationText = providers.Translation as IContextualTranslationSessionLifecycle;

                // Each checkpoint is saved against the revision returned by the previous save,
                // and the rows of this script get the translated count per target.
                async Task SaveCheckpointAsync(ScriptTranslationProfile snapshot)
                {
                    // The save runs on the thread pool. Row counts are then updated through
                    // dispatchSession, counting the committed segments that hold a prepared
                    // translation for each row's target language.
                    var committed = await Task.Run(() => workspace.SaveScript(uid, snapshot with { WorkspaceRevision = checkpointRevision }));
                    checkpointRevision = committed.WorkspaceRevision;
                    dispatchSession(() =>
                    {
                        foreach (var row in ScriptPreparationTargets.Where(row => row.ScriptId == committed.Id))
                            row.TranslatedSegments = committed.Segments.Count(segment =>
                                segment.PreparedTranslations.ContainsKey(row.TargetLanguage));
                    });
                }

                SessionStateLabel = "Đang dịch trước kịch bản";
                // Translation runs on the thread pool. Progress labels are sent back through
                // dispatchSession, and SaveCheckpointAsync is handed in so partial results are
                // saved during the pass.
                ScriptTranslationProfile prepared = await Task.Run(
                    () => new ScriptTranslationPreparationService(diagnosticLog, preparationProvider).PrepareAsync(
                        script, domain, providers.Translation, false,
                        progress => dispatchSession(() => SessionStateLabel = $"Đang dịch kịch bản {progress.Completed}/{progress.Total}"),
                        preparationCancellation.Token, SaveCheckpointAsync));
                preparationCancellation.Token.ThrowIfCancellationRequested();
                // A final save after the pass, so the returned revision matches what the workspace
                // committed.
                await SaveCheckpointAsync(prepared);
                preparationCancellation.Token.ThrowIfCancellationRequested();

                // Pending work is recounted from the saved result. Any leftover throws
                // IOException, but the partial translations are already saved for a later retry.
                int remaining = ScriptTranslationPreparationService.Estimate(prepared, domain, false).PendingTranslations;
                if (remaining > 0)
                {
                    throw new IOException($"Còn {remaining} đoạn chưa dịch được. Kết quả đã lưu để thử lại.");
                }

                // Audio is prepared only for fixed scripts, and only when whole-script
                // pre-generation is on or a row requests audio.
                if (prepared.Kind == "fixed")
                {
                    if (prepared.PreGenerateAudio || audioTargets.Length > 0)
                    {
                        if (workspace is not IScriptAudioCache cache)
                        {
                            throw new InvalidOperationException("Bộ nhớ audio kịch bản chưa sẵn sàng.");
                        }

                        IReadOnlyList<string>? regenerationTargets =
                            prepared.AudioRegenerationTargetLanguages;
                        // Cached audio for flagged targets is deleted, checking for cancellation
                        // before each one. The flag list is then emptied and saved, so the
                        // deletion is not repeated on the next preparation.
                        if (regenerationTargets is { Count: > 0 })
                        {
                            await Task.Run(() =>
                            {
                                foreach (string target in regenerationTargets)
                                {
                                    preparationCancellation.Token.ThrowIfCancellationRequested();
                                    cache.DeleteTarget(uid, prepared.Id, target);
                                }
                            });
                            preparationCancellation.Token.ThrowIfCancellationRequested();
                            prepared = prepared with
                            {
                                AudioRegenerationTargetLanguages = Array.Empty<string>()
                            };
                            await SaveCheckpointAsync(prepared);
                            preparationCancellation.Token.ThrowIfCancellationRequested();
                        }

                        SessionStateLabel = "Đang tạo audio trước";
                        // Without pre-generation for the whole script, only the planned targets
                        // get audio.
                        ScriptPreparationProgress audio = await Task.Run(
                            () => new ScriptAudioPreparationService(diagnosticLog, preparationProvider).PrepareAsync(
                                uid, prepared, providers.Speech, cache,
                                progress => dispatchSession(() => SessionStateLabel = $"Đang tạo audio {progress.Completed}/{progress.Total}"),
                                preparationCancellation.Token,
                                prepared.PreGenerateAudio ? null : audioTargets,
                                item => LogTtsTelemetry(item, "prepared_audio")));
                        preparationCancellation.Token.ThrowIfCancellationRequested();
                        // Failed audio items are only logged, and preparation still returns the
                        // script.
                        if (audio.Failed > 0)
                        {
                            diagnosticLog.Write(DiagnosticLogLevel.Warning,
                                "script.prepared_audio_partial",
                                new Dictionary<string, object?>
                                {
                                    ["scriptId"] = prepared.Id,
                                    ["failed"] = audio.Failed
                                });
                        }
                    }
                }

                // Returns the prepared script stamped with the last committed revision.
                return prepared with { WorkspaceRevision = checkpointRevision };
            }
            finally
            {
                // Runs on success, failure and cancellation alike. Both references are still null
                // if the failure came before provider creation.
                await CloseScriptPreparationProvidersAsync(
                    preparationText,
                    preparationSpeech);
                if (ReferenceEquals(scriptPreparationCancellation, preparationCancellation))
                {
                    scriptPreparationCancellation = null;
                }
            }
        }
        finally
        {
            // Disposed after the inner finally has had its chance to clear the published field.
            preparationCancellation.Dispose();
        }
    }

    /// <summary>
    /// Closes the preparation translator session, then disposes the preparation speech provider.
    /// </summary>
    internal static async Task CloseScriptPreparationProvidersAsync(
        IContextualTranslationSessionLifecycle? translator,
        IAsyncDisposable? speech)
    {
        // The speech provider is disposed in finally, so it is disposed even when closing the
        // translator throws. That exception then propagates.
        try
        {
            if (translator is not null)
            {
                await translator.CloseSessionAsync();
            }
        }
        finally
        {
            if (speech is not null)
            {
                await speech.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// The command is enabled only while IsRunning.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsRunning))]
    private Task Stop()
    {
        return StopForReasonAsync("stopped");
    }

    private async Task StopForReasonAsync(string reason)
    {
        // A pending start is cancelled first, and the paid-start flag and recording start are
        // cleared before the local session is stopped.
        bool startCancelled = await CancelPendingSessionStartAsync();
        paidSessionStartSucceeded = false;
        CancelRecordingStart();
        bool localClosed = false;
        try
        {
            localClosed = await StopLocalSessionAsync(reason);
        }
        finally
        {
            // A cancelled start may still have configuration and preference writes in flight.
            bool persistenceSettled = startCancelled
                && await WaitForClosureAsync(Task.WhenAll(
                    configurationWriteCompletion, modePreferenceIoCompletion), "stop_persistence");
            // Active profiles are cleared only when the local session closed and no translation
            // closure is pending.
            if (localClosed && !HasPendingTranslationClosure)
            {
                activeSessionDomainProfile = null;
                activeSessionScriptProfile = null;
            }

            // Recording finish and backend end run only when all three conditions hold.
            // EndPaidBackendAsync sits in finally, so it is still attempted when
            // FinishRecordingAsync throws.
            if (localClosed && persistenceSettled && !HasPendingTranslationClosure)
            {
                try
                {
                    await FinishRecordingAsync();
                }
                finally
                {
                    await EndPaidBackendAsync(reason);
                }
            }
        }
    }

    /// <summary>
    /// Called after observed loss of a selected output or microphone.
    /// </summary>
    private async Task PauseForDeviceLossAsync(IReadOnlySet<Guid> missingOutputIds, bool microphoneLost)
    {
        // Exchange sets the flag to 1 and returns its previous value, so only the caller that saw
        // 0 continues. Concurrent loss reports therefore produce one pause, and the finally resets
        // the flag.
        if (!IsRunning || IsPaused
            || Interlocked.Exchange(ref deviceLossPausePending, 1) != 0)
        {
            return;
        }

        try
        {
            // During a device test, a loss ends the test instead of pausing. The alert is shown
            // only for lost outputs, and the status reports whether the test result opened.
            if (IsAiTestActive)
            {
                if (!microphoneLost)
                {
                    ShowErrorAlert("Test thiết bị bị gián đoạn",
                        [$"{AiProviderDisplayName}: Tất cả thiết bị phát đã mất kết nối. Hãy kiểm tra thiết bị trước khi test lại."]);
                }
                await EndAiTestInternalAsync("session_faulted");
                StatusMessage = IsAiTestResultOpen
                    ? "Test thiết bị đã kết thúc sau khi mất kết nối thiết bị."
                    : "Chưa xác nhận được việc kết thúc Test thiết bị sau khi mất kết nối thiết bị.";
                return;
            }

            // Reached only when IsPaused was false at entry. The message below reads IsPaused
            // again to say whether the pause took effect.
            await PauseResume();
            if (microphoneLost)
            {
                IsSessionMicrophoneDisconnected = true;
            }

            // Only routes whose ids are in missingOutputIds are marked; other routes keep their
            // status.
            foreach (OutputRouteViewModel route in Routes.Where(route => missingOutputIds.Contains(route.Id)))
            {
                route.Status = "DeviceMissing";
            }

            string cause = microphoneLost
                ? $"{PhysicalInputKind(PresentedSessionSourceType)} đã mất kết nối."
                : "Tất cả thiết bị phát đã mất kết nối.";
            StatusMessage = $"{cause}{(IsPaused ? " Phiên dịch đã được tạm dừng." : " Chưa xác nhận được việc tạm dừng phiên dịch.")}";
        }
        finally
        {
            Interlocked.Exchange(ref deviceLossPausePending, 0);
        }
    }

    /// <summary>
    /// Asks for confirmation before pausing active translation and resumes it directly.
    /// </summary>
    [RelayCommand]
    private async Task RequestPauseResume()
    {
        // Ignored while stopped, mid-transition, or in a test session.
        if (!IsRunning || IsPauseTransition || IsAiTestActive
            || activeBackendSession?.Purpose == "test")
        {
            return;
        }

        // Resuming needs no confirmation; pausing opens the overlay first.
        if (IsPaused)
        {
            await PauseResume();
            return;
        }

        IsPauseConfirmationOpen = true;
    }

    /// <summary>Abandons only the confirmation overlay while translation continues.</summary>
    [RelayCommand]
    private void ClosePauseConfirmation()
    {
        IsPauseConfirmationOpen = false;
    }

    /// <summary>Pauses after the user explicitly accepts the consequences.</summary>
    [RelayCommand]
    private async Task ConfirmPause()
    {
        IsPauseConfirmationOpen = false;

        // Polls up to 100 times, 50 ms apart, which is about 5 seconds. It stops early once
        // pausing is possible or the session stops.
        for (int attempt = 0; attempt < 100 && IsRunning && !CanPauseResume(); attempt++)
        {
            await Task.Delay(50);
        }

        // If the session stopped while waiting, nothing is shown; only a still-running session
        // gets the alert.
        if (CanPauseResume())
        {
            await PauseResume();
        }
        else if (IsRunning)
        {
            ShowErrorAlert("Chưa thể tạm dừng", ["Phiên dịch chưa kết nối xong. Vui lòng thử lại sau ít giây."]);
        }
    }

    /// <summary>Opens the final confirmation before stopping the session.</summary>
    [RelayCommand]
    private void RequestStop()
    {
        if (CanRequestStop)
        {
            IsStopConfirmationOpen = true;
        }
    }

    /// <summary>Keeps the current session running.</summary>
    [RelayCommand]
    private void CloseStopConfirmation()
    {
        IsStopConfirmationOpen = false;
    }

    /// <summary>Stops the session after an explicit second confirmation.</summary>
    [RelayCommand]
    private async Task ConfirmStop()
    {
        IsStopConfirmationOpen = false;
        // CanRequestStop is checked again because state may change while the overlay is open.
        if (CanRequestStop)
        {
            await Stop();
        }
    }

    /// <summary>
    /// Steps run in order: background switches settle, tests and previews stop, the local session
    /// is disposed and verified, then recording finishes. Only then is the backend ended. Any
    /// unconfirmed step throws, so the caller can retry exit.
    /// </summary>
    public async Task ShutdownSessionAsync()
    {
        await systemExclusionStopCompletion;
        CancelLiveContextSwitch();
        await liveContextSwitchCompletion;
        activeSessionDomainProfile = null;
        activeSessionScriptProfile = null;
        paidSessionStartSucceeded = false;
        StopMicTestCommand.Execute(null);
        CancelProviderTestCommand.Execute(null);
        await microphonePreviewCompletion;
        CancelRecordingStart();
        waveRecoveryCancellation?.Cancel();
        // Read before the local session is disposed. It selects which backend end call is used
        // below.
        bool endingTest = activeBackendSession?.Purpose == "test";
        aiTimer?.Stop();
        try
        {
            await session.DisposeAsync();
            // Even a clean DisposeAsync counts as a failure when either component reports
            // RequiresRestart. The catch then marks cleanup as uncertain for both dispose
            // exceptions and this one, and rethrows.
            if (session.RequiresRestart || audioInputs.RequiresRestart)
            {
                throw new InvalidOperationException("Chưa xác nhận đóng tài nguyên của phiên trên máy.");
            }
            localSessionCleanupUncertain = false;
            sessionCleanupUnconfirmed = false;
        }
        catch
        {
            localSessionCleanupUncertain = true;
            sessionCleanupUnconfirmed = true;
            throw;
        }
        await FinishRecordingAsync();
        bool backendClosed;
        if (endingTest)
        {
            // A test session ends through TryEndAiBackendAsync, and a non-null result counts as
            // closed.
            backendClosed = await TryEndAiBackendAsync("application_exit") is not null;
        }
        else
        {
            backendClosed = await EndPaidBackendAsync("application_exit");
        }
        if (!backendClosed)
        {
            throw new InvalidOperationException("Chưa xác nhận được việc kết thúc phiên với backend. "
                + "Hãy thử thoát lại sau khi kết nối được khôi phục.");
        }
        // The recording start and wave recovery are awaited only after the backend end. Recovery
        // is cancelled again first, and recording is finished a second time once the pending start
        // has settled.
        await recordingStartTask;
        waveRecoveryCancellation?.Cancel();
        await waveRecoveryTask;
        await FinishRecordingAsync();
        if (recording is not null)
        {
            // The recording is not disposed while files are still being written, stopped or
            // prepared; shutdown throws instead.
            if (recording.Status.HasPendingWrites || recording.Status.Stopping || recording.Status.Preparing)
            {
                throw new InvalidOperationException("Recording files are still closing.");
            }

            await recording.DisposeAsync();
        }
        recordingMonitorCancellation?.Cancel();
        recordingMonitorCancellation = null;
        ClearApiKeyCommand.Execute(null);
        if (audio is IDisposable localAudio)
        {
            localAudio.Dispose();
        }
        // Running flags are reset last, so they stay set if any earlier step threw.
        IsAiTestActive = false;
        IsRunning = false;
        ReleaseInputAdmission(true);
    }

    public string AppVersionLabel { get; }

    /// <summary>
    /// Completes after the initial device scan has finished.
    /// </summary>
    internal Task HomeDeviceScanCompletion => homeDeviceScanCompletion;

    public ObservableCollection<AudioEndpoint> Microphones { get; } = [];
    public ObservableCollection<AudioEndpoint> Speakers { get; } = [];
    /// <summary>
    /// Uses the alert color while the session microphone is marked disconnected, and the neutral
    /// color otherwise.
    /// </summary>
    public string SessionMicrophoneStatusColor
        => IsSessionMicrophoneDisconnected ? "#D92344" : "#576D8D";

    /// <summary>Maps the 0-100 level meter to the nominal 100% = 0 dBFS scale.</summary>
    public string MicrophoneLevelLabel => MicrophoneLevel <= 0
        ? "— dBFS"
        : $"{20 * Math.Log10(MicrophoneLevel / 100):0} dBFS";
    /// <summary>
    /// A blank search shows every route. Otherwise the trimmed text is matched, ignoring case,
    /// against alias, language, device name and status joined by spaces, so a search can span
    /// fields. For example, "en Speakers" matches language "en" with device "Speakers".
    /// </summary>
    public IEnumerable<OutputRouteViewModel> VisibleRoutes => Routes.Where(r =>
        string.IsNullOrWhiteSpace(OutputSearch) ||
        $"{r.Alias} {r.Language} {r.DeviceName} {r.StatusLabel}".Contains(OutputSearch.Trim(), StringComparison.OrdinalIgnoreCase));
    public IEnumerable<OutputRouteViewModel> LiveRoutes => Routes.Where(r => r.Enabled);
    public ObservableCollection<OutputRouteViewModel> Routes { get; } = [];

    public ObservableCollection<string> TargetLanguages { get; } = [];

    /// <summary>
    /// True while the editor is open, except when the settings modal is open on its outputs page.
    /// </summary>
    public bool IsModalEditorOpen => IsEditorOpen && (!IsSettingsModalOpen || !IsSettingsOutputs);

    [RelayCommand]
    private void OpenHelp()
    {
        // Help opens only when none of the listed overlays is open; otherwise the command does
        // nothing.
        if (!IsAudioDiagnosticsOpen && !IsExitConfirmationOpen && !IsTranscriptModalOpen
            && !IsOutputLimitAlertOpen && !IsStartErrorAlertOpen && !IsErrorAlertOpen && !IsSettingsModalOpen)
        {
            IsHelpOpen = true;
        }
    }

    [RelayCommand]
    private void CloseHelp() => IsHelpOpen = false;

    /// <summary>
    /// Each flag compares SettingsModalPage with one fixed title, so at most one is true, and an
    /// unknown page leaves all four false.
    /// </summary>
    public bool IsSettingsLanguages => SettingsModalPage == "Ngôn ngữ";
    public bool IsSettingsDevices => SettingsModalPage == "Thiết bị âm thanh";
    public bool IsSettingsOutputs => SettingsModalPage == "Quản lý đầu ra";
    public bool IsSettingsProvider => SettingsModalPage == "Cài đặt";
}
