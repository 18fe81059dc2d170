/*
 * Connects the view model to a session coordinator and handles live context switching, pause
 * eligibility, status badge colours, TTS telemetry logging and intake of session events.
 * Coordinator events arrive off the UI thread. State and route changes go through dispatchSession.
 * Levels and transcripts are stored in pending fields or dictionaries and then queued. Live
 * resource switches run one at a time: each waits for the previous switch's completion task, and a
 * version counter plus checks on user, generation, backend session and mode discard stale ones.
 * Static predicates choose catch-up and pacing behaviour from provider, language pair, quality and
 * script presence.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Channels;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Audio.Windows;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Providers.OpenAI;
using LiveTranslate.Security.Windows;
using System.Runtime.InteropServices;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Captures the session, user and mode state synchronously, then runs the switch in a
    /// fire-and-forget local task that compares that snapshot against current state after waiting.
    /// </summary>
    private void QueueLiveResourceSwitch(SessionResourceOption option)
    {
        // Sessions that cannot switch context ignore the pick and leave the picker untouched.
        if (session is not IContextualSessionSwitcher selector) return;
        if (!CanSwitchLiveContext) { RestoreActiveLiveSelection(); return; }
        // The prior switch's completion is read before it is replaced, so this switch can wait for
        // it to settle.
        var previous = liveContextSwitchCompletion;
        liveContextSwitchCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        liveContextSwitchCancellation = cancellation;
        // RunContinuationsAsynchronously keeps code awaiting this task from running inline inside
        // the finally block that completes it.
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        liveContextSwitchCompletion = completed.Task;
        // Raising the version makes every older switch that is still pending see a mismatch and
        // stop without recording its result.
        var version = ++liveContextSwitchVersion;
        var uid = currentAuthentication?.UserId;
        var generation = sessionGeneration;
        var sessionId = activeBackendSession?.SessionId;
        var mode = TranslationMode;
        // The option id is looked up in both the domain list and the script list. At most one of
        // the results is used below, and scripts take precedence.
        var domain = sessionDomainProfiles.FirstOrDefault(value => value.Id == option.Id);
        var script = sessionScripts.FirstOrDefault(value => value.Id == option.Id);
        // A support domain is resolved only for scripts. The null-forgiving use in the script
        // branch relies on this.
        var support = script is null ? null : SupportProfileFor(script, sessionProfileLibrary);
        // The discard is intentional in effect: the local function catches its own exceptions and
        // always completes its task in finally.
        _ = ApplyLiveResourceSwitchAsync();
        async Task ApplyLiveResourceSwitchAsync()
        {
            try
            {
                // If waiting for the previous switch does not report it settled, this switch stops
                // without changing the selection.
                if (!await WaitForClosureAsync(previous, "context_switch")) return;
                // A newer switch or a different signed-in user owns the picker now, so nothing is
                // restored here.
                if (version != liveContextSwitchVersion || currentAuthentication?.UserId != uid) return;
                // The session was restarted, stopped or changed mode while this switch waited. The
                // picker goes back to the resource that is actually active.
                if (generation != Interlocked.Read(ref sessionGeneration) || activeBackendSession?.SessionId != sessionId || !IsRunning || TranslationMode != mode)
                {
                    RestoreActiveLiveSelection();
                    return;
                }
                // The option's id names either a script or a domain of this session. A script
                // switch carries its linked domain as support.
                if (script is not null)
                    await selector.SwitchScriptAsync(script, support!, cancellation.Token);
                else if (domain is not null)
                    await selector.SwitchDomainAsync(domain, cancellation.Token);
                else
                {
                    // The id matched neither a script nor a domain, so the selection cannot be
                    // applied.
                    RestoreActiveLiveSelection();
                    return;
                }
                // The switch awaited, so a newer switch or a different user must not record it.
                if (version != liveContextSwitchVersion || currentAuthentication?.UserId != uid) return;
                // Only reached when the switch call returned without throwing and the version and
                // user still match.
                activeLiveResource = option;
                activeSessionDomainProfile = script is null ? domain : support;
                activeSessionScriptProfile = script;
            }
            catch
            {
                // A switch superseded by a newer one leaves the picker to that switch.
                if (version == liveContextSwitchVersion) RestoreActiveLiveSelection();
            }
            finally
            {
                // Completing in finally lets the next queued switch proceed even when this one
                // threw or returned early.
                completed.TrySetResult();
                cancellation.Dispose();
                // The shared fields are cleared only if a newer switch has not already replaced
                // them with its own.
                if (ReferenceEquals(liveContextSwitchCancellation, cancellation)) liveContextSwitchCancellation = null;
                if (ReferenceEquals(liveContextSwitchCompletion, completed.Task)) liveContextSwitchCompletion = null;
            }
        }
    }

    /// <summary>
    /// Bumping the version stops an in-flight switch from recording its result even if its awaited
    /// call completes. Cancel aborts that call if it honours the token.
    /// </summary>
    private void CancelLiveContextSwitch()
    {
        liveContextSwitchVersion++;
        liveContextSwitchCancellation?.Cancel();
        OnPropertyChanged(nameof(CanSwitchLiveContext));
    }

    /// <summary>
    /// Returns whether the pending switch settled. The picker is resynced only if a session is
    /// still running.
    /// </summary>
    private async Task<bool> CancelPendingLiveContextSwitchAsync()
    {
        CancelLiveContextSwitch();
        var settled = await WaitForClosureAsync(liveContextSwitchCompletion, "context_switch");
        if (settled && IsRunning) RestoreActiveLiveSelection();
        return settled;
    }

    /// <summary>
    /// The suppress flag is raised only around this assignment, and finally resets it even when the
    /// setter throws.
    /// </summary>
    private void RestoreActiveLiveSelection()
    {
        suppressLiveResourceSwitch = true;
        try { SelectedLiveResource = activeLiveResource; }
        finally { suppressLiveResourceSwitch = false; }
    }

    /// <summary>
    /// A null route is ignored. The status shows "Recovering" only when the session accepts the
    /// retry for that route id.
    /// </summary>
    [RelayCommand]
    private void RetryLiveRoute(OutputRouteViewModel? route)
    {
        if (route is not null && session.RetryRoute(route.Id)) route.Status = "Recovering";
    }

    /// <summary>
    /// The source microphone shows as loading during connection and during a swap transition.
    /// </summary>
    public bool IsSourceMicrophoneLoading => IsSessionConnecting || IsSwapTransition;
    public string PauseResumeLabel => IsPaused ? "Tiếp tục" : "Tạm dừng";
    public string PauseResumeIcon => IsPaused ? "play" : "pause";
    /// <summary>
    /// Pause and resume is allowed only for a running non-test session outside a pause transition,
    /// and only in Running, PartiallyRunning (pause) or Paused (resume) state.
    /// </summary>
    private bool CanPauseResume() =>
        !SessionNeedsRestart && !IsAiTestActive
        && activeBackendSession?.Purpose != "test" && IsRunning && !IsPauseTransition
        && session.State is SessionState.Running or SessionState.PartiallyRunning or SessionState.Paused;

    /// <summary>
    /// Colours are chosen by matching the exact label text. Any label not listed, or any change in
    /// label wording, falls through to the neutral default.
    /// </summary>
    public string SessionStatusColor => SessionStateLabel switch
    {
        "Đang dịch" => "#009A46",
        "Đang test thiết bị" => "#E61E3A",
        "Phiên gặp lỗi" or "Không thể bắt đầu" => "#C51C3C",
        "Một phần đã dừng" => "#986300",
        _ => "#576D8D"
    };
    /// <summary>
    /// Uses the same label keys as SessionStatusColor; the two switches must change together.
    /// </summary>
    public string SessionBadgeBackground => SessionStateLabel switch
    {
        "Đang dịch" => "#DDF5EB",
        "Đang test thiết bị" => "#FDE8EC",
        "Phiên gặp lỗi" or "Không thể bắt đầu" => "#FCE7EB",
        "Một phần đã dừng" => "#FFF2DB",
        _ => "#E8EFF7"
    };

    /// <summary>
    /// The feature is on unless the trimmed value is exactly "0". For example " 0 " gives false,
    /// and null, empty or "1" give true.
    /// </summary>
    internal static bool ShouldEnableQuickAudioV2(string? value) =>
        !string.Equals(value?.Trim(), "0", StringComparison.Ordinal);

    /// <summary>
    /// Flattens one synthesis result into a single "contextual.tts" log entry. The token fields and
    /// providerUsageScope are null when the provider reported no usage.
    /// </summary>
    private void LogTtsTelemetry(TtsSynthesisTelemetry telemetry, string operation = "live")
    {
        diagnosticLog.Write(DiagnosticLogLevel.Information, "contextual.tts", new Dictionary<string, object?>
        {
            ["operation"] = operation, ["segmentId"] = telemetry.SegmentId,
            ["targetLanguage"] = telemetry.TargetLanguage, ["provider"] = telemetry.Provider,
            ["model"] = telemetry.Model, ["voiceId"] = telemetry.VoiceId,
            ["speechStyle"] = telemetry.SpeechStyle, ["textLength"] = telemetry.TextLength,
            ["sampleRate"] = telemetry.Format.SampleRate, ["channels"] = telemetry.Format.Channels,
            ["encoding"] = telemetry.Format.Encoding.ToString(),
            ["requestStart"] = telemetry.RequestStart, ["firstAudioChunk"] = telemetry.FirstAudioChunk,
            ["lastAudioChunk"] = telemetry.LastAudioChunk, ["requestEnd"] = telemetry.RequestEnd,
            ["audioBytes"] = telemetry.AudioBytes, ["audioDurationSeconds"] = telemetry.AudioDurationSeconds,
            ["errorType"] = telemetry.ErrorType, ["timeToFirstAudioMs"] = telemetry.TimeToFirstAudioMs,
            ["timeToLastAudioMs"] = telemetry.TimeToLastAudioMs,
            ["nearSilentLeadingMs"] = telemetry.NearSilentLeadingMs,
            ["nearSilentTrailingMs"] = telemetry.NearSilentTrailingMs,
            ["cacheHit"] = telemetry.CacheHit, ["retryCount"] = telemetry.RetryCount,
            ["providerPromptTokens"] = telemetry.ProviderUsage?.PromptTokens,
            ["providerOutputTokens"] = telemetry.ProviderUsage?.OutputTokens,
            ["providerTotalTokens"] = telemetry.ProviderUsage?.TotalTokens,
            ["providerUsageScope"] = telemetry.ProviderUsage is null ? null : "latest_provider_snapshot_final_http_attempt",
            ["scope"] = "client_observed_including_consumer_backpressure"
        });
    }

    /// <summary>
    /// An injected coordinator is used as given. Otherwise a ModeSessionCoordinator is built around
    /// a Gemini quick coordinator. Event handlers are then attached to whichever session results.
    /// </summary>
    private void InitializeSession(ISessionCoordinator? coordinator, Action<Action>? dispatch)
    {
        if (coordinator is not null)
        {
            session = coordinator;
        }
        else
        {
            var quickAudioV2Enabled = ShouldEnableQuickAudioV2(Environment.GetEnvironmentVariable("LIVE_TRANSLATE_QUICK_AUDIO_V2"));
            var configuration = new QuickAudioFrontEndConfiguration { Enabled = quickAudioV2Enabled };
            diagnosticLog.Write(DiagnosticLogLevel.Information, "quick.audio_pipeline_selected", new Dictionary<string, object?>
            {
                ["v2Enabled"] = quickAudioV2Enabled
            });
            session = new ModeSessionCoordinator(CreateQuickCoordinator(
                new GeminiTranslationProvider(diagnosticLog), configuration));
        }
        // Without an injected dispatcher, work is posted to the Avalonia UI thread. A caller can
        // pass its own dispatcher to run actions synchronously.
        dispatchSession = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        // The snapshot is stored and forwarded at once. The UI refresh is skipped while
        // applyingTranscriptBatch is nonzero.
        transcriptStore.Changed += snapshot =>
        {
            transcriptSnapshot = snapshot;
            PresentationTranscriptChanged?.Invoke(snapshot);
            if (Volatile.Read(ref applyingTranscriptBatch) == 0)
                dispatchSession(() => RefreshTranscriptPresentation(snapshot));
        };
        session.StateChanged += update => dispatchSession(() => ApplySessionState(update));
        session.AudioHealthChanged += QueueAudioHealthUpdate;
        // Latency is observed on the raising thread. Only the latest input level is kept: a value
        // not yet consumed is overwritten.
        session.InputLevelChanged += update =>
        {
            ObserveResponseLatencyInput(update);
            Volatile.Write(ref pendingInputLevel, update);
            QueueInputLevel();
        };
        // Output levels are kept per target language, so each language retains only its latest
        // update until the queue runs.
        session.OutputLevelChanged += update =>
        {
            ObserveResponseLatencyOutput(update);
            pendingOutputLevels[update.TargetLanguage] = update;
            QueueOutputLevels();
        };
        // Route updates from another generation, or arriving when input levels are not accepted,
        // do not change route status.
        session.RouteChanged += update => dispatchSession(() =>
        {
            if (!acceptsInputLevel || update.Generation != sessionGeneration) return;
            var route = Routes.FirstOrDefault(r => r.Id == update.RouteId);
            if (route is not null) route.Status = update.State.ToString();
        });
        // Updates are dropped when they come from an older generation or when the session is not
        // active. Paused counts as active only outside quick mode.
        session.TranscriptReceived += rawUpdate =>
        {
            if (rawUpdate.Generation < Interlocked.Read(ref sessionGeneration)
                || !(session.State is SessionState.Connecting or SessionState.Running or SessionState.PartiallyRunning or SessionState.Reconnecting or SessionState.Stopping
                    || (TranslationMode != "quick" && session.State == SessionState.Paused))) return;
            // A null result means the update only refreshed metadata, such as when it carried
            // empty text.
            var update = AssembleTranscriptUpdate(rawUpdate);
            if (update is null) return;
            // Keyed by stream, source flag and segment id (empty when absent). A collision keeps
            // the newer update and merges audio health receipts.
            pendingTranscripts.AddOrUpdate(
                (update.StreamId, update.Transcript.IsSource, update.SegmentId ?? string.Empty),
                update,
                (_, previous) => MergePendingTranscriptHealth(previous, update));
            QueueTranscripts();
        };
    }

    /// <summary>
    /// The provider is not checked here. ContextualCatchupFactor pairs the result with OpenAI.
    /// Example: "vi-VN" with ["en-US", "en-GB"] qualifies, while ["en", "fr"] does not.
    /// </summary>
    internal static bool ShouldUseOpenAiDomainCatchup(
        string source,
        IEnumerable<string> targets,
        DomainTranslationQuality? quality,
        bool hasScript)
    {
        // Targets are materialized once because they are checked for both length and content.
        var targetArray = targets.ToArray();
        // OpenAI catch-up applies only to Vietnamese to English on Default quality with
        // no script, going by the base language subtag. An empty target list never qualifies.
        return !hasScript && quality is DomainTranslationQuality.Default
               && source.Split('-')[0].Equals("vi", StringComparison.OrdinalIgnoreCase)
               && targetArray.Length > 0 && targetArray.All(target =>
                   target.Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase));
    }

    internal static double ContextualCatchupFactor(
        AiProvider provider,
        bool openAiDomainCatchup,
        DomainTranslationQuality? quality)
    {
        // Example: OpenAI with domain catch-up on Default gives 1.25. Every other case gives 1.1.
        if (provider == AiProvider.OpenAI && openAiDomainCatchup)
            return quality switch
            {
                DomainTranslationQuality.Default => 1.25, _ => 1.1
            };
        return 1.1;
    }

    /// <summary>
    /// Mirrors the OpenAI catch-up rule in the other direction and includes the provider check.
    /// Example: Google, "en-US" to ["vi"] on Default with no script gives true. A null quality
    /// gives false.
    /// </summary>
    internal static bool ShouldUseGoogleEnglishVietnameseDomainCatchup(
        AiProvider provider,
        string source,
        IEnumerable<string> targets,
        DomainTranslationQuality? quality,
        bool hasScript)
    {
        var targetArray = targets.ToArray();
        return provider == AiProvider.Google && !hasScript && quality is
            DomainTranslationQuality.Default
            && source.Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase)
            && targetArray.Length > 0 && targetArray.All(target =>
                target.Split('-')[0].Equals("vi", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Applies the same test as the Google catch-up predicate but is used for pacing decisions.
    /// </summary>
    internal static bool ShouldUseGoogleEnglishVietnameseActivePacing(
        AiProvider provider,
        string source,
        IEnumerable<string> targets,
        DomainTranslationQuality? quality,
        bool hasScript)
    {
        var targetArray = targets.ToArray();
        return provider == AiProvider.Google && !hasScript && quality is DomainTranslationQuality.Default
            && source.Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase)
            && targetArray.Length > 0 && targetArray.All(target =>
                target.Split('-')[0].Equals("vi", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The OpenAI counterpart for English to Vietnamese pacing. It uses the same language, quality
    /// and script conditions.
    /// </summary>
    internal static bool ShouldUseOpenAiEnglishVietnameseActivePacing(
        AiProvider provider,
        string source,
        IEnumerable<string> targets,
        DomainTranslationQuality? quality,
        bool hasScript)
    {
        var targetArray = targets.ToArray();
        return provider == AiProvider.OpenAI && !hasScript && quality is DomainTranslationQuality.Default
            && source.Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase)
            && targetArray.Length > 0 && targetArray.All(target =>
                target.Split('-')[0].Equals("vi", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The decorator wraps the provider first, so the "gemini" id check for recovery-credential
    /// refresh sees the decorated provider. With no configuration passed, the environment variable
    /// decides V2. The V2 front-end factory is created only when V2 is enabled. Playback receives a
    /// callback that reads the selected source's profile each time it is invoked.
    /// </summary>
    private SessionCoordinator CreateQuickCoordinator(
        ITranslationProvider provider, QuickAudioFrontEndConfiguration? configuration = null)
    {
        provider = quickProviderDecorator?.Invoke(provider) ?? provider;
        var configuredQuickFrontEnd = configuration ?? new QuickAudioFrontEndConfiguration
        {
            Enabled = ShouldEnableQuickAudioV2(
                Environment.GetEnvironmentVariable("LIVE_TRANSLATE_QUICK_AUDIO_V2"))
        };
        return new SessionCoordinator(
            audio, DesktopAudio.Capture(
                configuredQuickFrontEnd.Enabled,
                configuredQuickFrontEnd.PreferRawCapture, "Microphone"), DesktopAudio.Playback(
                diagnosticLog,
                configuredQuickFrontEnd.Enabled,
                () => audioInputs.SelectedSource?.Source.Selection.Profile
                    is AudioSourceProcessingProfile.LineInput or AudioSourceProcessingProfile.Digital),
            new WindowsAudioConverterFactory(), provider, recording, diagnosticLog,
            configuredQuickFrontEnd.Enabled
                ? new WindowsQuickAudioFrontEndFactory(configuredQuickFrontEnd)
                : null,
            audioInputs,
            refreshRecoveryCredential: provider.Id == "gemini"
                ? RefreshCurrentGoogleQuickCredentialAsync
                : null);
    }

    /// <summary>
    /// Traced: outside local, test and quick use, V2 is forced on, so the front end is on and raw
    /// capture is preferred. In quick mode with the variable "0" and a microphone, the front end is
    /// off but raw capture is still preferred. Line-input and digital sources always get the front
    /// end and the device label.
    /// </summary>
    private LiveTranslate.Core.IAudioCaptureService CreateSelectedInputCapture()
    {
        var selection = audioInputs.SelectedSource?.Source.Selection.Profile;
        var localOrTest = pendingAiTestStart || IsAiTestActive || TranslationMode == "quick";
        var diagnosticV2 = !localOrTest || ShouldEnableQuickAudioV2(
            Environment.GetEnvironmentVariable("LIVE_TRANSLATE_QUICK_AUDIO_V2"));
        var frontEnd = selection is
            AudioSourceProcessingProfile.LineInput or
            AudioSourceProcessingProfile.Digital || diagnosticV2;
        return DesktopAudio.Capture(
            frontEnd,
            localOrTest || frontEnd,
            selection is AudioSourceProcessingProfile.LineInput
                or AudioSourceProcessingProfile.Digital ? "Thiết bị đầu vào" : "Microphone");
    }

    /// <summary>
    /// OpenAI gets a fresh quick coordinator with an OpenAI provider. Any other provider passes
    /// null to SelectAsync.
    /// </summary>
    private Task ConfigureQuickCoordinatorAsync(ModeSessionCoordinator selector) =>
        selector.SelectAsync(SelectedAiProvider == AiProvider.OpenAI
            ? CreateQuickCoordinator(new OpenAiTranslationProvider(
                new WindowsAudioConverterFactory(), diagnosticLog,
                refreshCredential: ResolveCurrentOpenAiCredentialAsync,
                diagnosticContext: () => new OpenAiDiagnosticContext("quick", activeBackendSession?.SessionId)))
            : null);

    /// <summary>
    /// An older generation or revision keeps the previous update, and a new generation replaces it
    /// outright. Within one generation, receipts are concatenated, with a lone AudioHealth treated
    /// as a one-item list, and the last 32 are kept. Example: 30 existing plus 5 new gives the last
    /// 32 with the limited flag set.
    /// </summary>
    private static SessionTranscriptUpdate MergePendingTranscriptHealth(
        SessionTranscriptUpdate previous,
        SessionTranscriptUpdate next)
    {
        if (previous.Generation > next.Generation
            || (previous.Generation == next.Generation && previous.Revision > next.Revision)) return previous;
        if (previous.Generation != next.Generation) return next;
        var previousReceipts = previous.AudioHealthReceipts ?? (IReadOnlyList<TranscriptAudioHealthCorrelation>)(
            previous.AudioHealth is null ? [] : [previous.AudioHealth]);
        var nextReceipts = next.AudioHealthReceipts ?? (IReadOnlyList<TranscriptAudioHealthCorrelation>)(
            next.AudioHealth is null ? [] : [next.AudioHealth]);
        if (previousReceipts.Count == 0 && nextReceipts.Count == 0) return next;
        var merged = previousReceipts.Concat(nextReceipts).ToArray();
        const int maximumLatestReceipts = 32;
        return next with
        {
            AudioHealthReceipts = Array.AsReadOnly(merged.TakeLast(maximumLatestReceipts).ToArray()),
            AudioHealthReceiptsLimited = previous.AudioHealthReceiptsLimited
                || next.AudioHealthReceiptsLimited || merged.Length > maximumLatestReceipts
        };
    }

    /// <summary>
    /// Replace updates that carry a segment id pass through. Other updates are appended into a
    /// per-stream, per-side assembly, which resets when the generation changes, and emitted as a
    /// cumulative provisional Replace. The synthetic segment id is the stream id plus source or
    /// translation, with an incrementing revision.
    /// </summary>
    private SessionTranscriptUpdate? AssembleTranscriptUpdate(SessionTranscriptUpdate update)
    {
        if (update.SegmentId is not null && update.Mutation == TranscriptMutation.Replace)
            return update;
        lock (transcriptAssemblyGate)
        {
            var key = (update.StreamId, update.Transcript.IsSource);
            if (!transcriptAssemblies.TryGetValue(key, out var assembly) || assembly.Generation != update.Generation)
            {
                assembly = new TranscriptStreamAssembly { Generation = update.Generation };
                transcriptAssemblies[key] = assembly;
            }
            // The appended text is computed before the empty check, but metadata is updated even
            // for empty text.
            var text = AppendTranscript(assembly.Text, update.Transcript.Text);
            assembly.LanguageCode = update.Transcript.LanguageCode ?? assembly.LanguageCode;
            assembly.TargetLanguage = update.TargetLanguage;
            assembly.RouteIds = update.RouteIds ?? assembly.RouteIds;
            assembly.ReceivedAtUtc = update.ReceivedAtUtc ?? assembly.ReceivedAtUtc;
            if (update.Transcript.Text.Length == 0) return null;
            // The offset grows by however much old plus new text exceeds the result. For example,
            // 10 + 5 characters appended into 12 adds 3, so the offset tracks text
            // AppendTranscript did not keep.
            assembly.TextStartOffset += assembly.Text.Length + update.Transcript.Text.Length - text.Length;
            assembly.Text = text;
            assembly.Revision++;
            return new SessionTranscriptUpdate(
                assembly.Generation, update.StreamId, assembly.TargetLanguage, new TranslationTranscript(key.IsSource, assembly.Text, assembly.LanguageCode),
                assembly.RouteIds, assembly.ReceivedAtUtc, $"{update.StreamId:N}-{(key.IsSource ? "source" : "translation")}",
                assembly.Revision, TranscriptMutation.Replace, TranscriptSegmentState.Provisional, assembly.TextStartOffset,
                update.AudioHealth);
        }
    }

    /// <summary>
    /// Tracks whether speech is active for response-latency measurement, in quick mode only.
    /// </summary>
    private void ObserveResponseLatencyInput(SessionInputLevel update)
    {
        if (TranslationMode != "quick") return;
        // Admission and reset cross threads. Older inputs must not reopen a
        // session already advanced by the transport thread; the snapshot used
        // to join speech and transcript must belong to the same generation.
        if (update.Generation < Interlocked.Read(ref sessionGeneration)) return;
        // A zero timestamp is treated as missing and replaced with the current monotonic time.
        var timestamp = update.MonotonicTimestamp == 0 ? Stopwatch.GetTimestamp() : update.MonotonicTimestamp;
        lock (responseLatencyGate)
        {
            // Latency state is brought to this update's generation before the speech flags are
            // read or changed.
            EnsureLatencyGeneration(update.Generation);
            // A NaN or infinite peak counts as silence, the same as a peak below the threshold.
            if (double.IsFinite(update.Peak) && update.Peak >= SpeechPeakThreshold)
            {
                if (!speechActive)
                {
                    speechActive = true;
                    speechStartedAt = timestamp;
                    speechSequence++;
                }
                lastVoiceAt = timestamp;
            }
            else if (speechActive && lastVoiceAt != 0
                && Stopwatch.GetElapsedTime(lastVoiceAt, timestamp) >= SpeechResetSilence)
            {
                // Speech ends only after SpeechResetSilence has passed since the last voiced
                // input. The next voiced input then starts a new sequence.
                speechActive = false;
            }
        }
    }
}
