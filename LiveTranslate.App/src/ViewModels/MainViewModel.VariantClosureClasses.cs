/*
 * Nested helper classes of the view model that hold the state captured for callbacks of a live
 * session and of script preparation. ContextualSessionObserver takes contextual stage timestamps
 * and usage events, writes them to the diagnostic log, and hands playback, latency and UI updates
 * to the owner through dispatchSession or the UI dispatcher. Script preparation is chained:
 * ScriptPreparationScope holds the script, domain and owner, ScriptPreparationRun adds per-run
 * state and a currency check that gates its dispatched UI updates, ScriptPreparationProviders runs
 * translation with checkpoint saves, and ScriptAudioRegeneration clears stale cached audio before
 * preparing new audio. The remaining classes are captured predicates, a task that runs after an
 * earlier one, and snapshots that HomeDeviceScan and PreflightReadScope compare against the owner
 * to detect stale results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using LiveTranslate.Core;
using LiveTranslate.Providers.OpenAI;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    private sealed partial class ContextualSessionObserver
    {
        /// <summary>
        /// Handles one stage timestamp in a fixed order: record healthy playback, forward any
        /// presentation cue, log the raw stage, then, only once the latency tracker completes a
        /// sample, apply response latency and log the sample and its windowed distributions.
        /// </summary>
        internal void ObserveStage(ContextualStageTimestamp stage)
        {
            // A healthy playback time is kept only for the OpenAI provider, a "playback_read"
            // stage with a target language, and only while the owner's active backend session is
            // still the one this observer's grant belongs to, so an observer left over from an
            // earlier session writes nothing.
            if (sessionProvider == AiProvider.OpenAI &&
                stage.Stage == "playback_read" &&
                stage.TargetLanguage is string target &&
                owner.activeBackendSession?.SessionId == contextualGrantOwner)
            {
                // Keyed by grant owner and target language, so each pair holds only the latest
                // monotonic timestamp and overwrites the earlier one.
                owner.contextualHealthyPlayback[(contextualGrantOwner, target)] = stage.MonotonicTimestamp;
            }

            // The selector decides whether this stage belongs to a presentation cue; null means
            // there is nothing to play back.
            ContextualStageTimestamp? cue = selector.BindPresentationCue(contextual, stage);
            if (cue is not null)
            {
                // The cue is captured in the lambda and handled on the owner's session dispatcher
                // instead of the caller's thread.
                owner.dispatchSession(() => owner.ObservePresentationPlayback(cue));
            }

            // Written for every stage before the sample check, at Debug level; a missing Context
            // logs null for source language, mode and quality.
            owner.diagnosticLog.Write(DiagnosticLogLevel.Debug, "contextual.stage_timestamp", new Dictionary<string, object?>
            {
                ["segmentId"] = stage.SegmentId,
                ["generation"] = stage.Generation,
                ["provider"] = AiProviders.Id(sessionProvider),
                ["sourceLanguage"] = stage.Context?.SourceLanguage,
                ["mode"] = stage.Context?.Mode,
                ["quality"] = stage.Context?.Quality.ToString(),
                ["targetLanguage"] = stage.TargetLanguage,
                ["routeId"] = stage.RouteId,
                ["stage"] = stage.Stage,
                ["monotonicTimestamp"] = stage.MonotonicTimestamp,
            }, null);

            // The tracker returns null until it holds enough stages to build a sample; the early
            // return then skips all latency logging for this stage.
            ContextualLatencySample? sample = latencyTracker.Add(stage);
            if (sample is null)
            {
                return;
            }

            // Only "playback_read" stages that carry a generation update response latency; samples
            // completed by other stages are still logged below.
            if (stage.Stage == "playback_read" && stage.Generation is long generation)
            {
                owner.dispatchSession(() => owner.ApplyContextualResponseLatency(generation, sample));
            }

            // Missing context falls back to the session's mode and source and the domain's
            // quality. For configuredTextModel, OpenAI uses the mapped text model, otherwise a
            // loaded script picks a fixed label, otherwise Adaptive quality picks the adaptive
            // label. Example: a non-OpenAI session with no script, a sample without context and
            // domain quality Adaptive logs "general/translation-llm-adaptive".
            owner.diagnosticLog.Write(DiagnosticLogLevel.Information, "contextual.latency", new Dictionary<string, object?>
            {
                ["segmentId"] = sample.SegmentId,
                ["generation"] = stage.Generation,
                ["mode"] = sample.Context?.Mode ?? sessionMode,
                ["quality"] = sample.Context?.Quality.ToString() ?? domain?.Quality.ToString(),
                ["provider"] = AiProviders.Id(sessionProvider),
                ["configuredTextModel"] = sessionProvider == AiProvider.OpenAI
                    ? AiProviderModelMapping.OpenAI.Text
                    : script is not null
                        ? "gemini-3.5-flash"
                        : (sample.Context?.Quality ?? domain?.Quality) == DomainTranslationQuality.Adaptive
                            ? "general/translation-llm-adaptive"
                            : "general/translation-llm",
                ["sourceLanguage"] = sample.Context?.SourceLanguage ?? sessionSource,
                ["targetLanguage"] = sample.TargetLanguage,
                ["routeId"] = sample.RouteId,
                ["measurementStage"] = stage.Stage,
                ["transcriptionMs"] = sample.TranscriptionMs,
                ["contextRetrievalMs"] = sample.ContextRetrievalMs,
                ["inputQueueWaitMs"] = sample.InputQueueWaitMs,
                ["translationMs"] = sample.TranslationMs,
                ["finalToTranslationFirstTextMs"] = sample.FinalToTranslationFirstTextMs,
                ["finalToPlaybackReadMs"] = sample.FinalToPlaybackReadMs,
                ["firstTextScope"] = "app_final_transcript_to_backend_first_nonempty_delta_notification",
                ["validationMs"] = sample.ValidationMs,
                ["correctionMs"] = sample.CorrectionMs,
                ["ttsFirstAudioMs"] = sample.TtsFirstAudioMs,
                ["ttsGenerationMs"] = sample.TtsGenerationMs,
                ["playbackQueueDelayMs"] = sample.PlaybackQueueDelayMs,
                ["playbackStart"] = sample.PlaybackStart,
                ["playbackEnd"] = sample.PlaybackEnd,
                ["playbackReadDurationMs"] = sample.PlaybackReadDurationMs,
                ["playbackTimingScope"] = "client_buffer_read_before_resampling_not_acoustic",
                ["totalMs"] = sample.TotalMs,
            }, null);

            // Adding one sample can yield zero or more distributions, and each one is logged as
            // its own entry.
            foreach (ContextualLatencyDistribution distribution in latencyStatistics.Add(sample))
            {
                // Unlike the sample entry, quality here has no domain fallback, and
                // measurementScope changes only for the first-text metric.
                owner.diagnosticLog.Write(DiagnosticLogLevel.Information, "contextual.latency_window", new Dictionary<string, object?>
                {
                    ["provider"] = AiProviders.Id(sessionProvider),
                    ["mode"] = distribution.Context?.Mode ?? sessionMode,
                    ["quality"] = distribution.Context?.Quality.ToString(),
                    ["configuredTextModel"] = sessionProvider == AiProvider.OpenAI
                        ? AiProviderModelMapping.OpenAI.Text
                        : script is not null
                            ? "gemini-3.5-flash"
                            : (distribution.Context?.Quality ?? domain?.Quality) == DomainTranslationQuality.Adaptive
                                ? "general/translation-llm-adaptive"
                                : "general/translation-llm",
                    ["sourceLanguage"] = distribution.Context?.SourceLanguage ?? sessionSource,
                    ["targetLanguage"] = distribution.TargetLanguage,
                    ["routeId"] = distribution.RouteId,
                    ["metric"] = distribution.Metric,
                    ["observations"] = distribution.Observations,
                    ["p50Ms"] = distribution.P50Ms,
                    ["p95Ms"] = distribution.P95Ms,
                    ["maxMs"] = distribution.MaximumMs,
                    ["windowLimit"] = 128,
                    ["measurementScope"] = distribution.Metric == "final_to_translation_first_text"
                        ? "app_final_transcript_to_backend_first_nonempty_delta_notification"
                        : "client_monotonic_stages_not_acoustic_or_first_token",
                }, null);
            }
        }

        /// <summary>
        /// Logs one usage event; a null or empty source language is replaced by the session's
        /// source language.
        /// </summary>
        internal void ObserveUsage(ContextualUsageEvent usage)
        {
            owner.diagnosticLog.Write(DiagnosticLogLevel.Information, "contextual.usage", new Dictionary<string, object?>
            {
                ["segmentId"] = usage.SegmentId,
                ["mode"] = usage.Mode,
                ["quality"] = usage.Quality.ToString(),
                ["provider"] = AiProviders.Id(sessionProvider),
                ["sourceLanguage"] = string.IsNullOrEmpty(usage.SourceLanguage) ? sessionSource : usage.SourceLanguage,
                ["targetLanguage"] = usage.TargetLanguage,
                ["sourceAudioSecondsApproximate"] = usage.SourceAudioSeconds,
                ["sourceCharacters"] = usage.SourceCharacters,
                ["translationCharacters"] = usage.TranslationCharacters,
                ["referenceExamplesUsed"] = usage.ReferenceExamplesUsed,
                ["validationCount"] = usage.ValidationCount,
                ["validationFailureCount"] = usage.ValidationFailureCount,
                ["correctionPassCount"] = usage.CorrectionPassCount,
                ["ttsRequestedCharacters"] = usage.TtsInputCharacters,
            }, null);
        }

        /// <summary>
        /// Posted to the UI thread; the notice is shown exactly when semantic support is
        /// unavailable.
        /// </summary>
        internal void SetSemanticAvailability(bool available)
        {
            Dispatcher.UIThread.Post(() => owner.IsScriptSemanticNoticeVisible = !available);
        }

        /// <summary>
        /// The profile is read when the posted action runs, not when it is posted, so the active
        /// session profile at that moment wins and the captured script is only the fallback.
        /// </summary>
        internal void ApplyAlignment(ScriptAlignmentResult alignment)
        {
            Dispatcher.UIThread.Post(() =>
            {
                ScriptTranslationProfile profile = owner.activeSessionScriptProfile ?? script;
                owner.ApplyScriptAlignmentStatus(alignment, profile);
            });
        }
    }

    /// <summary>
    /// Carries the session id that was current when it was created, so a refresh is requested for
    /// that session even if another one has since started.
    /// </summary>
    private sealed class TranscriptionCredentialRefresh
    {
        public string expectedSessionId;
        public ContextualSessionObserver scope;

        internal Task<string> RefreshAsync(CancellationToken token)
        {
            return scope.owner.RefreshContextualTranscriptionCredentialAsync(expectedSessionId, AiProviders.Id(scope.sessionProvider), token);
        }
    }

    /// <summary>
    /// Holds one detected candidate so the owner can handle it later through a parameterless
    /// callback.
    /// </summary>
    private sealed class ContextCandidateDispatch
    {
        public ContextDetectionCandidate candidate;
        public ContextualSessionObserver scope;

        internal void Handle()
        {
            scope.owner.HandleContextCandidate(candidate);
        }
    }

    /// <summary>
    /// State shared by every step of one script's preparation: the script, its domain profile and
    /// the owning view model.
    /// </summary>
    private sealed class ScriptPreparationScope
    {
        public ScriptTranslationProfile script;
        public MainViewModel owner;
        public DomainTranslationProfile domain;

        /// <summary>
        /// Selects rows of this script that also ask for audio.
        /// </summary>
        internal bool IsAudioTarget(ScriptPreparationTargetRow row)
        {
            return row.ScriptId == script.Id && row.CreateAudio;
        }

        internal bool IsScriptTarget(ScriptPreparationTargetRow row)
        {
            return row.ScriptId == script.Id;
        }

        /// <summary>
        /// Updates only rows of this script; a row whose target language has no entry keeps its
        /// previous count. The lookup is case-insensitive when the dictionary comes from
        /// SaveCheckpointAsync, which builds it with OrdinalIgnoreCase.
        /// </summary>
        internal void ApplyTranslatedCounts(IReadOnlyDictionary<string, int> translatedCounts)
        {
            foreach (ScriptPreparationTargetRow row in owner.ScriptPreparationTargets.Where(row => row.ScriptId == script.Id))
            {
                if (translatedCounts.TryGetValue(row.TargetLanguage, out int translated))
                {
                    row.TranslatedSegments = translated;
                }
            }
        }

        internal string ResolveCredential()
        {
            return owner.ResolveProviderCredential(owner.activeBackendSession);
        }

        internal void LogPreparedAudioTelemetry(TtsSynthesisTelemetry item)
        {
            owner.LogTtsTelemetry(item, "prepared_audio");
        }
    }

    /// <summary>
    /// Per-run state; checkpointRevision changes after each saved checkpoint, while the other
    /// fields stay as captured when the run starts.
    /// </summary>
    private sealed class ScriptPreparationRun
    {
        public CancellationTokenSource cancellation;
        public string uid;
        public string sessionId;
        public ITranslationWorkspaceRepository workspace;
        public string checkpointRevision;
        public string[] preparationTargets;
        public IAuthenticationService auth;
        public AiProvider preparationProvider;
        public string[] audioTargets;
        public ScriptPreparationScope scope;

        internal bool IsCurrent()
        {
            // A run is stale once its token is cancelled, a newer run has replaced the owner's
            // token, the user changes, the login screen shows, or the backend session changes.
            return !cancellation.IsCancellationRequested &&
                scope.owner.scriptPreparationCancellation == cancellation &&
                scope.owner.currentAuthentication?.UserId == uid &&
                !scope.owner.IsLoginVisible &&
                scope.owner.activeBackendSession?.SessionId == sessionId;
        }

        internal void Dispatch(Action action)
        {
            // The currency check runs inside the dispatched callback, so a run that goes stale
            // between posting and execution drops the action.
            scope.owner.dispatchSession(() =>
            {
                if (IsCurrent())
                {
                    action();
                }
            });
        }

        internal async Task SaveCheckpointAsync(ScriptTranslationProfile snapshot)
        {
            // Saving and counting run on the thread pool. Each save uses the revision from the
            // previous commit, and the translated count per target is the segment count minus
            // pending translations estimated for that target alone. Example: 40 segments with 12
            // pending for one target gives 28.
            var result = await Task.Run(() =>
            {
                ScriptTranslationProfile committed = workspace.SaveScript(uid, snapshot with { WorkspaceRevision = checkpointRevision });
                Dictionary<string, int> translatedCounts = preparationTargets.ToDictionary(
                    target => target,
                    target => committed.Segments.Count - ScriptTranslationPreparationService.Estimate(
                        committed with { TargetLanguages = [target] },
                        scope.domain,
                        false).PendingTranslations,
                    StringComparer.OrdinalIgnoreCase);
                return (committed, translatedCounts);
            });
            // Stored even when the run is no longer current; only the UI update below is gated.
            checkpointRevision = result.committed.WorkspaceRevision;
            Dispatch(() => scope.ApplyTranslatedCounts(result.translatedCounts));
        }

        internal async Task<string> GetIdTokenAsync(CancellationToken token)
        {
            // A missing session or a missing token both end up as null and raise the
            // expired-session authentication error.
            string? idToken = (await auth.GetValidSessionAsync(token))?.IdToken;
            if (idToken is null)
            {
                throw new AuthenticationException("AUTH_EXPIRED", "Phiên đăng nhập đã hết hạn.");
            }
            return idToken;
        }

        internal string CurrentSessionId()
        {
            return sessionId;
        }

        internal Task<string> RefreshOpenAiCredentialAsync(CancellationToken token)
        {
            // Refreshes the OpenAI credential for the session this run captured, not for whichever
            // session is active now.
            return scope.owner.RefreshOpenAiCredentialAsync(sessionId, token, false, null, false);
        }

        internal OpenAiDiagnosticContext CreateDiagnosticContext()
        {
            return new OpenAiDiagnosticContext("script", sessionId, scope.script.SourceLanguage);
        }

        internal void ReportTranslationProgress(ScriptPreparationProgress progress)
        {
            // Progress label updates go through Dispatch, so a stale run leaves the label alone.
            Dispatch(() => scope.owner.SessionStateLabel = $"Đang dịch kịch bản {progress.Completed}/{progress.Total}");
        }

        internal void ReportAudioProgress(ScriptAudioPreparationProgress progress)
        {
            Dispatch(() => scope.owner.SessionStateLabel = $"Đang tạo audio {progress.Completed}/{progress.Total}");
        }
    }

    /// <summary>
    /// Binds the translation and speech providers to one run; prepared holds the profile the later
    /// steps read.
    /// </summary>
    private sealed class ScriptPreparationProviders
    {
        public (IContextualTranslationProvider Translation, ITextToSpeechProvider Speech) providers;
        public ScriptTranslationProfile prepared;
        public ScriptPreparationRun run;

        internal Task<ScriptTranslationProfile> PrepareTranslationsAsync()
        {
            // SaveCheckpointAsync is passed as the checkpoint callback, so partial progress is
            // committed during translation; the same false flag is passed to Estimate in the
            // checkpoint and in PendingTranslations, keeping the counts consistent.
            return new ScriptTranslationPreparationService(run.scope.owner.diagnosticLog, run.preparationProvider).PrepareAsync(
                run.scope.script,
                run.scope.domain,
                providers.Translation,
                false,
                run.ReportTranslationProgress,
                run.cancellation.Token,
                run.SaveCheckpointAsync);
        }

        internal int PendingTranslations()
        {
            // Reads the prepared field, so that field must be assigned before this is called.
            return ScriptTranslationPreparationService.Estimate(prepared, run.scope.domain, false).PendingTranslations;
        }
    }

    private sealed class ScriptAudioRegeneration
    {
        public IReadOnlyList<string> regenerationTargets;
        public IScriptAudioCache cache;
        public ScriptPreparationProviders preparation;

        internal void DeleteStaleAudio()
        {
            // Targets are deduplicated case-insensitively so a language listed twice is cleared
            // only once.
            foreach (string target in regenerationTargets.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (ScriptSegment segment in preparation.prepared.Segments)
                {
                    // A segment without a prepared translation for this target has no cached audio
                    // to remove.
                    if (!segment.PreparedTranslations.TryGetValue(target, out ScriptPreparedTranslation? translation))
                    {
                        continue;
                    }
                    // Candidate keys depend on the script, segment, target, translation, the
                    // speech provider set for the profile's prepared quality and style, and the
                    // target's voice; each candidate is deleted under the run's user id.
                    foreach (ScriptAudioCacheKey key in ScriptPreparedAudioCache.Candidates(
                        preparation.prepared.Id,
                        segment.Id,
                        target,
                        translation,
                        preparation.providers.Speech.ForPreparedAudio(preparation.prepared.PreparedAudioTtsQuality, preparation.prepared.AudioSpeechStyle),
                        preparation.prepared.VoiceForTarget(target)))
                    {
                        cache.DeleteEntry(preparation.run.uid, key);
                    }
                }
            }
        }

        internal Task<ScriptAudioPreparationProgress> PrepareAudioAsync()
        {
            ScriptPreparationRun run = preparation.run;
            // Audio is always prepared from a copy with PreGenerateAudio set. If the profile
            // already had it set, the target filter is null; otherwise only the run's audio
            // targets are passed.
            return new ScriptAudioPreparationService(run.scope.owner.diagnosticLog, run.preparationProvider).PrepareAsync(
                run.uid,
                preparation.prepared with { PreGenerateAudio = true },
                preparation.providers.Speech,
                cache,
                run.ReportAudioProgress,
                run.cancellation.Token,
                preparation.prepared.PreGenerateAudio ? null : run.audioTargets,
                null,
                run.scope.LogPreparedAudioTelemetry,
                run.scope.domain);
        }
    }

    private sealed class SelectedScriptMatch
    {
        /// <summary>
        /// Compares a profile's Id with the selected script's Id, reading the script through null
        /// propagation.
        /// </summary>
        public (DomainTranslationProfile? Domain, ScriptTranslationProfile? Script) profiles;

        internal bool Matches(ScriptTranslationProfile item)
        {
            return item.Id == profiles.Script?.Id;
        }
    }

    private sealed class ContextualProfileLibraryLoad
    {
        public ITranslationWorkspaceRepository workspace;
        public string uid;
        public string mode;
        public DomainTranslationQuality quality;

        internal ContextualProfileLibrary Load()
        {
            // Runs the static loader with the values captured here, so the call can be deferred
            // without reading the owner's current state.
            return LoadContextualProfileLibrary(workspace, uid, mode, quality);
        }
    }

    private sealed class SupportDomainMatch
    {
        public Guid supportId;

        internal bool Matches(DomainTranslationProfile item)
        {
            return item.Id == supportId;
        }
    }

    private sealed class ActiveInputMatch
    {
        public AudioInputSelection input;

        internal bool Matches(AudioEndpoint endpoint)
        {
            // An endpoint matches only if it is active and its id equals the selection's source
            // id; an inactive device with the same id does not match.
            return endpoint.IsActive && endpoint.Id == input.SourceId;
        }
    }

    private sealed class HomeDeviceScan
    {
        public long version;
        public MainViewModel owner;
        public string uid;
        public string page;

        internal bool IsCurrent()
        {
            // A scan result is stale once the scan version has moved on, the user or page changes,
            // the login screen shows, a session is running, or a restart is needed.
            return version == owner.homeDeviceScanVersion &&
                owner.currentAuthentication?.UserId == uid &&
                owner.CurrentPage == page &&
                !owner.IsLoginVisible &&
                !owner.IsRunning &&
                !owner.SessionNeedsRestart;
        }

        internal IReadOnlyList<AudioEndpoint> EnumerateEndpoints()
        {
            // When the audio service implements IAudioDeviceMonitor, Refresh is used instead of a
            // plain enumeration.
            return owner.audio is IAudioDeviceMonitor monitor
                ? monitor.Refresh()
                : owner.audio.Enumerate();
        }
    }

    private sealed class SerializedOperation<T>
    {
        public Task previous;
        public Func<T> operation;
        public Task<T> result;
        public Action<Exception>? reportFailure;

        internal async Task<T> RunAfterPreviousAsync()
        {
            // If the previous task faulted or was cancelled, awaiting it throws, so the operation
            // never runs and this task fails the same way.
            await previous;
            return await Task.Run(operation);
        }

        internal async Task ObserveFailureAsync()
        {
            try
            {
                // Failures are routed to reportFailure instead of being rethrown; when
                // reportFailure is null they are silently observed.
                await result;
            }
            catch (Exception ex)
            {
                reportFailure?.Invoke(ex);
            }
        }
    }

    private sealed partial class PreflightReadScope
    {
        public CancellationTokenSource cancellation;
        public MainViewModel owner;
        public long version;
        public string uid;
        public string mode;
        public string modelId;
        public string source;
        public string? microphone;
        public Guid? selectedId;
        public OutputRoute[] routes;
        public ITranslationWorkspaceRepository workspace;
        public DomainTranslationQuality quality;
        public Guid[] scriptIds;
        public Dictionary<(Guid, string), bool> audioChoices;

        internal bool IsCurrent()
        {
            // Each captured value is compared with the owner's current state. The microphone falls
            // back to the remembered source endpoint when none is selected, and routes are
            // compared in order after projecting the owner's routes through SessionRoute, so
            // reordering counts as a change.
            return !cancellation.IsCancellationRequested &&
                owner.preflightReadVersion == version &&
                owner.currentAuthentication?.UserId == uid &&
                !owner.IsLoginVisible &&
                owner.TranslationMode == mode &&
                owner.SelectedTranslationModel.Id == modelId &&
                owner.SourceLanguage == source &&
                (owner.SelectedMicrophone?.Id ?? owner.rememberedSourceEndpointId) == microphone &&
                owner.SelectedSessionStartResource?.Id == selectedId &&
                routes.SequenceEqual(owner.Routes.Select(owner.SessionRoute));
        }
    }
}
