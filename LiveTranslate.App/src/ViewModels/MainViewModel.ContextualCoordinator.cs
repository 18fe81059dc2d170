/*
 * Builds and starts the context-aware translation pipeline for the current session, or hands off
 * to quick configuration when the mode is "quick". The selected provider, the source language, the
 * enabled output routes and the optional domain or script profile decide what gets created: a
 * translator with speech, a preview translator, embedding providers, context detection, a
 * transcription chain and an optional catch-up speech wrapper. All of these go into a new
 * ContextualSessionCoordinator, and the selector switches to it only after its events are wired to
 * playback health, latency tracking, usage logging and script status. Session ids are read lazily
 * through lambdas, so a replaced backend session is seen at call time; contextualGrantOwner keeps
 * the id this pipeline was built for.
 */
using LiveTranslate.Audio.Windows;
using LiveTranslate.Core;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Providers.OpenAI;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Does nothing unless the session is a ModeSessionCoordinator. Either profile may be null. A
    /// non-null script switches fingerprints, embeddings and several pacing choices to their script
    /// paths.
    /// </summary>
    private async Task ConfigureContextualCoordinatorAsync(
        DomainTranslationProfile? domain,
        ScriptTranslationProfile? script)
    {
        if (session is not ModeSessionCoordinator selector)
            return;
        // Quick mode delegates entirely and builds none of the contextual providers, so it never
        // reaches the readiness check below.
        if (TranslationMode == "quick")
        {
            await ConfigureQuickCoordinatorAsync(selector);
            return;
        }
        if (contextualProviders is null || authentication is null || activeBackendSession is null)
            throw new InvalidOperationException("Cấu hình dịch theo ngữ cảnh chưa sẵn sàng.");
        // Provider, model id and source code are captured once here, so diagnostics and event
        // handlers report this configuration even if the selections change later.
        var sessionProvider = SelectedAiProvider;
        var sessionMode = SelectedTranslationModel.Id;
        var sessionSource = ProviderLanguageCode(SourceLanguage);
        Func<OpenAiDiagnosticContext> diagnosticContext = () => new OpenAiDiagnosticContext(sessionMode, activeBackendSession?.SessionId, sessionSource);
        (IContextualTranslationProvider translator, ITextToSpeechProvider speech) =
            contextualProviders.Create(
                // Token requests end when the caller cancels; WaitAsync stops waiting even if
                // TokenAsync ignores the token.
                ct => TokenAsync(ct).WaitAsync(ct),
                () => activeBackendSession?.SessionId ?? "",
                TranslationMode,
                SelectedAiProvider,
                () => ResolveProviderCredential(activeBackendSession),
                diagnosticLog,
                ResolveCurrentOpenAiCredentialAsync,
                diagnosticContext,
                activeBackendSession.GoogleSpeechMaximumRate,
                ResolveReopenedContextualOpenAiCredentialAsync,
                ClaimContextualOpenAiCredentialAsync);
        // Shared token source for the preview translator, embeddings and transcription recovery,
        // with the same cancellation as the main translator.
        Func<CancellationToken, Task<string>> idToken = ct => TokenAsync(ct).WaitAsync(ct);
        // The preview translator has its own credential-claim callback, separate from the main
        // translator's, but uses the same token source and session lookup.
        IContextualTranslationProvider previewTranslator =
            contextualProviders.CreatePreviewTranslationProvider(
                idToken,
                () => activeBackendSession?.SessionId ?? "",
                sessionProvider,
                () => ResolveProviderCredential(activeBackendSession),
                ResolveReopenedContextualOpenAiCredentialAsync,
                diagnosticLog,
                diagnosticContext,
                ClaimPreviewOpenAiCredentialAsync);
        // Only scripts whose Kind is not "live-only" get script embeddings, and they use the first
        // enabled route's language. With no enabled route the result stays null.
        string? routeLanguage = script is null || script.Kind == "live-only"
            ? null
            : Routes.Where(route => route.Enabled)
                .Select(route => route.LanguageCode).FirstOrDefault();
        IScriptEmbeddingProvider? scriptEmbeddings = routeLanguage is null
            ? null
            : contextualProviders.CreateScriptEmbeddings(
                idToken,
                () => activeBackendSession?.SessionId ?? "",
                routeLanguage);
        // One embedding provider per distinct enabled target. Distinct and the dictionary use the
        // same case-insensitive comparer, so "vi" and "VI" collapse to one key instead of making
        // ToDictionary throw. The map is built only for high-accuracy domains or any script.
        Dictionary<string, IScriptEmbeddingProvider>? embeddings =
            domain?.Quality == DomainTranslationQuality.HighAccuracy || script is not null
                ? Routes.Where(route => route.Enabled)
                    .Select(route => route.LanguageCode).Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        target => target,
                        target => contextualProviders.CreateScriptEmbeddings(
                            idToken,
                            () => activeBackendSession?.SessionId ?? "",
                            target),
                        StringComparer.OrdinalIgnoreCase)
                : null;
        // Each candidate context is summarised for detection. A domain uses its name, domain and
        // description, plus up to 24 glossary sources and 12 proper names; for example, 30 terms
        // and 5 names give 29 keywords. A script uses its description and its first 8 segment
        // source texts.
        ContextFingerprint[] fingerprints = script is null
            ? sessionDomainProfiles.Select(item => new ContextFingerprint(item.Id, item.Name,
                $"{item.Domain} {item.DomainDescription}",
                item.Glossary.Take(24).Select(term => term.Source)
                    .Concat(item.ProperNames.Take(12).Select(name => name.Name)).ToArray())).ToArray()
            : sessionScripts.Select(item => new ContextFingerprint(item.Id, item.Name,
                item.Description, [.. item.Segments.Take(8).Select(segment => segment.SourceText)])).ToArray();
        IScriptEmbeddingProvider? detectionEmbeddings = scriptEmbeddings;
        // With several domain candidates at high accuracy, detection uses domain embeddings in the
        // first enabled route's target language. scriptEmbeddings is always null on this path
        // because script is null.
        if (fingerprints.Length > 1 && script is null && domain?.Quality == DomainTranslationQuality.HighAccuracy)
        {
            OutputRouteViewModel? first = Routes.FirstOrDefault(route => route.Enabled);
            if (first is not null)
            {
                detectionEmbeddings = contextualProviders.CreateDomainEmbeddings(
                    idToken,
                    () => activeBackendSession?.SessionId ?? "",
                    SessionRoute(first).Stream.TargetLanguage);
            }
        }
        // Detection exists only with at least two fingerprints, since a single profile has nothing
        // to switch to.
        IContextDetectionService? contextDetection = fingerprints.Length > 1
            ? new ContextDetectionService(fingerprints, detectionEmbeddings, null)
            : null;
        // With a script, each session script matching script.Id maps to the current domain and
        // every other one to null. OfType drops the nulls, including a null domain, and DistinctBy
        // leaves at most that one domain. Without a script, every session domain profile can be
        // switched to.
        IReadOnlyList<DomainTranslationProfile> switchDomains = script is not null
            ? sessionScripts
                .Select(item => item.Id == script.Id ? domain : null)
                .OfType<DomainTranslationProfile>()
                .DistinctBy(item => item.Id)
                .ToArray()
            : sessionDomainProfiles;
        // Enabled is fixed to true, so capture and playback get the front-end flags and the
        // front-end factory below is always created.
        var quickFrontEndSettings = new QuickAudioFrontEndConfiguration { Enabled = true };
        // Compares only the primary subtags. "en-US" with enabled routes "vi" and "vi-VN" gives
        // true. The Any check is needed because All on an empty sequence returns true.
        bool englishToVietnamese =
            sessionSource.Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase) &&
            Routes.Any(route => route.Enabled) &&
            Routes.Where(route => route.Enabled).All(route =>
                route.LanguageCode.Split('-')[0].Equals("vi", StringComparison.OrdinalIgnoreCase));
        IRealtimeTranscriptionProvider transcriptionProvider;
        // Every provider other than OpenAI uses Gemini transcription. Clause pauses are always
        // preferred when a script is active.
        if (SelectedAiProvider != AiProvider.OpenAI)
        {
            transcriptionProvider = new GeminiRealtimeTranscriptionProvider(
                null,
                diagnostics: diagnosticLog,
                preferClausePauses: script is not null || ShouldUseGoogleVietnameseEnglishClausePauses(
                    SelectedAiProvider,
                    sessionSource,
                    Routes.Where(route => route.Enabled).Select(route => route.LanguageCode),
                    domain?.Quality,
                    script is not null),
                preferEnglishClausePauses: englishToVietnamese);
        }
        else
        {
            // OpenAI transcription is configured for 24000 Hz input and refreshes its credential
            // through the same resolver the translator uses.
            transcriptionProvider = new OpenAiTranscriptionProvider(
                new WindowsAudioConverterFactory(), diagnosticLog,
                null,
                refreshCredential: ResolveCurrentOpenAiCredentialAsync,
                diagnosticContext: diagnosticContext,
                inputSampleRate: 24000,
                preferNaturalEnglishTurns: englishToVietnamese,
                preferShortVietnamesePauses: ShouldUseOpenAiVietnameseEnglishShortPauses(
                    SelectedAiProvider,
                    sessionSource,
                    Routes.Where(route => route.Enabled)
                        .Select(route => route.LanguageCode),
                    domain?.Quality,
                    script is not null));
        }
        // The optional decorator wraps the raw provider first. The recovering wrapper goes
        // outermost, so its 7-second progress timeout also covers anything the decorator adds.
        transcriptionProvider = contextualTranscriptionDecorator?.Invoke(transcriptionProvider) ?? transcriptionProvider;
        transcriptionProvider = new RecoveringContextualTranscriptionProvider(
            transcriptionProvider,
            () => idToken,
            diagnosticLog,
            progressTimeout: TimeSpan.FromSeconds(7));
        // Each pacing decision is made once, from the same source language and enabled routes, and
        // is read by the speech wrapper below.
        var scriptDomainCatchup = ShouldUseOpenAiDomainCatchup(sessionSource, Routes.Where(route => route.Enabled).Select(route => route.LanguageCode), domain?.Quality, script is not null);
        var scriptCatchupFactor = OpenAiScriptCatchupFactor(SelectedAiProvider, sessionSource, Routes.Where(route => route.Enabled).Select(route => route.LanguageCode), script is not null);
        var googleDomainCatchup = ShouldUseGoogleEnglishVietnameseDomainCatchup(SelectedAiProvider, sessionSource, Routes.Where(route => route.Enabled).Select(route => route.LanguageCode), domain?.Quality, script is not null);
        var googleCatchupEnabled = ShouldUseGoogleVietnameseEnglishScriptCatchup(SelectedAiProvider, sessionSource, Routes.Where(route => route.Enabled).Select(route => route.LanguageCode), script is not null);
        var googleActivePacing = ShouldUseGoogleEnglishVietnameseActivePacing(SelectedAiProvider, sessionSource, Routes.Where(route => route.Enabled).Select(route => route.LanguageCode), domain?.Quality, script is not null);
        var openAiActivePacing = ShouldUseOpenAiEnglishVietnameseActivePacing(SelectedAiProvider, sessionSource, Routes.Where(route => route.Enabled).Select(route => route.LanguageCode), domain?.Quality, script is not null);
        // OpenAI speech is wrapped for a script, domain catch-up or active pacing. Google speech
        // is wrapped only when it reports a maximum rate above 1.5. The factor is the script
        // factor if that exceeds 1.1, otherwise 1.15 when either Google catch-up flag is set,
        // otherwise ContextualCatchupFactor. For example, a script factor of 1.0 with
        // googleDomainCatchup true gives 1.15.
        ITextToSpeechProvider quickSpeech =
            (SelectedAiProvider == AiProvider.OpenAI &&
                (script is not null || scriptDomainCatchup || openAiActivePacing)) ||
            (SelectedAiProvider == AiProvider.Google &&
                speech is IContextualSpeechPacingProvider { MaximumSpeakingRate: > 1.5 })
                ? new ContextualCatchupSpeechProvider(speech, diagnosticLog,
                    1d,
                    useStandardPcmPackets: true,
                    catchupFactor: scriptCatchupFactor > 1.1 ? scriptCatchupFactor : googleDomainCatchup || googleCatchupEnabled
                        ? 1.15 : ContextualCatchupFactor(SelectedAiProvider, scriptDomainCatchup,
                            domain?.Quality),
                    preferMaximumContinuousRate: googleDomainCatchup,
                    paceForActiveSource: googleActivePacing || openAiActivePacing ||
                        ShouldUseOpenAiVietnameseEnglishActivePacing(
                            SelectedAiProvider,
                            sessionSource,
                            Routes.Where(route => route.Enabled)
                                .Select(route => route.LanguageCode),
                            domain?.Quality,
                            script is not null))
                : speech;
        // The owner id is fixed at build time. Playback receives a check that holds only while the
        // active backend session still has this id.
        var contextualGrantOwner = activeBackendSession.SessionId;
        var capture = DesktopAudio.Capture(quickFrontEndSettings.Enabled, quickFrontEndSettings.Enabled, "Microphone");
        var playback = DesktopAudio.Playback(diagnosticLog, quickFrontEndSettings.Enabled, () => activeBackendSession?.SessionId == contextualGrantOwner);
        // Two parameters are passed as null, and translationWorkspace becomes null here when it is
        // not an IScriptAudioCache.
        var contextual = new ContextualSessionCoordinator(audio, capture, playback, new WindowsAudioConverterFactory(),
            transcriptionProvider, translator, quickSpeech, domain,
            script,
            recording,
            translationWorkspace as IScriptAudioCache,
            currentAuthentication?.UserId,
            scriptEmbeddings,
            embeddings,
            contextDetection,
            switchDomains,
            quickFrontEndSettings.Enabled
                ? new WindowsQuickAudioFrontEndFactory(quickFrontEndSettings)
                : null,
            audioInputs,
            null,
            diagnosticLog,
            previewTranslator);
        // A detected candidate is handled on the session dispatcher, where it switches or
        // suggests the matching live resource.
        contextual.ContextCandidateDetected += candidate =>
            dispatchSession(() => HandleContextCandidate(candidate));
        // A new tracker and new statistics are made for each configuration. The statistics and the
        // translator's latency diagnostics are stored in fields for other members; the cast gives
        // null when the translator lacks that interface.
        var latencyTracker = new ContextualLatencyTracker();
        var latencyStatistics = new ContextualLatencyStatistics();
        contextualLatencyStatistics = latencyStatistics;
        contextualBackendLatencyDiagnostics = translator as IBackendTranslationLatencyDiagnostics;
        contextual.TtsTelemetryRecorded += sample => LogTtsTelemetry(sample);
        contextual.StageTimestampRecorded += timeline =>
        {
            // OpenAI playback reads of the grant that opened this session mark that target's
            // playback as healthy; stages from a replaced session are ignored.
            if (sessionProvider == AiProvider.OpenAI && timeline.Stage == "playback_read"
                && activeBackendSession?.SessionId == contextualGrantOwner)
                contextualHealthyPlayback[(contextualGrantOwner, timeline.TargetLanguage)] = timeline.MonotonicTimestamp;
            // Every stage is offered to the selector for a presentation cue before any latency
            // work, so cues still arrive for stages that complete no sample.
            if (selector.BindPresentationCue(contextual, timeline) is { } cue)
                dispatchSession(() => ObservePresentationPlayback(cue));
            // The tracker returns a sample only once the stage completes one; a playback read with
            // a generation also updates the response latency shown for the session.
            if (latencyTracker.Add(timeline) is not { } sample) return;
            // Only playback reads that carry a generation update the displayed response latency;
            // every completed sample still goes into the statistics.
            if (timeline.Stage == "playback_read" && timeline.Generation is long generation)
                dispatchSession(() => ApplyContextualResponseLatency(generation, sample));
            latencyStatistics.Add(sample);
        };
        // Usage is logged with the captured provider. An empty source language in the usage falls
        // back to the session source.
        contextual.UsageRecorded += usage =>
            diagnosticLog.Write(DiagnosticLogLevel.Information, "contextual.usage", new Dictionary<string, object?>
            {
                ["segmentId"] = usage.SegmentId, ["mode"] = usage.Mode, ["quality"] = usage.Quality.ToString(),
                ["provider"] = AiProviders.Id(sessionProvider),
                ["sourceLanguage"] = string.IsNullOrEmpty(usage.SourceLanguage) ? sessionSource : usage.SourceLanguage,
                ["targetLanguage"] = usage.TargetLanguage, ["sourceCharacters"] = usage.SourceCharacters,
                ["translationCharacters"] = usage.TranslationCharacters, ["ttsRequestedCharacters"] = usage.TtsInputCharacters
            });
        // Script status is cleared on every configuration, so nothing from an earlier script stays
        // visible when a domain or no profile is used.
        ScriptLiveStatus = "";
        IsScriptLiveStatusVisible = false;
        IsScriptLiveCurrentSegmentVisible = false;
        ScriptLiveCurrentSegmentLabel = "";
        ScriptLiveCurrentSegmentText = "";
        IsScriptSemanticNoticeVisible = false;
        if (script is not null)
        {
            // These handlers are attached only for scripts. The semantic notice shows when
            // semantic matching is unavailable, and alignment updates run on the session
            // dispatcher.
            contextual.ScriptSemanticAvailabilityChanged += available =>
                IsScriptSemanticNoticeVisible = !available;
            contextual.ScriptAlignmentChanged += alignment =>
                dispatchSession(() => ApplyScriptAlignmentStatus(alignment, script));
        }
        // The switch comes last, so every handler is attached before the coordinator runs. The
        // default token means this switch cannot be cancelled from here.
        await selector.SelectAsync(contextual, default);
    }
}
