/*
 * Background helpers for the main view model. It builds a preflight snapshot of script preparation
 * for each target language and runs translation-mode policy refreshes one after another. It
 * downloads cloud recording chunks and commits a downloaded folder, loads, copies and saves
 * scripts, matches transcript streams to output routes, and formats audio health rows. Many of the
 * predicates compare a captured user id and version counter with current fields. They return false
 * once the user, mode, open dialog or counter has changed since the work started.
 */
using System.IO;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Loads the library, then walks the requested script ids and skips any id that is missing or
    /// not a "fixed" script, so the result can hold fewer scripts than were asked for. For each
    /// script kept, it stores one estimate covering all targets in serviceEstimates and adds one
    /// row per target. Cancellation is checked before the work and before each script, but not
    /// between targets.
    /// </summary>
    private static PreflightProfileSnapshot BuildPreflightProfileSnapshot(string uid, string mode,
        OutputRoute[] routes, ITranslationWorkspaceRepository workspace, DomainTranslationQuality quality,
        Guid[] scriptIds, Dictionary<(Guid ScriptId, string Target), bool> audioChoices, CancellationTokenSource cancellation)
    {
        var library = LoadContextualProfileLibrary(workspace, uid, mode, quality);
        cancellation.Token.ThrowIfCancellationRequested();
        // Only enabled routes count, and the comparison ignores case. Routes for "en" and "EN"
        // give one target, spelled as the first one seen.
        var targets = routes.Where(route => route.Enabled).Select(route => route.Stream.TargetLanguage).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var rows = new List<ScriptPreparationTargetRow>();
        var serviceEstimates = new Dictionary<Guid, ScriptPreparationEstimate>();
        foreach (var id in scriptIds)
        {
            cancellation.Token.ThrowIfCancellationRequested();
            var script = library.Scripts.FirstOrDefault(item => item.Id == id);
            if (script == null || script.Kind != "fixed") continue;
            var support = SupportProfileFor(script, library);
            // The estimate is keyed by script id, so an id listed twice overwrites its earlier
            // entry but still adds a second set of rows.
            serviceEstimates[id] = ScriptTranslationPreparationService.Estimate(script with { TargetLanguages = targets }, support, false);
            foreach (var target in targets)
            {
                // The translated count is derived as segments minus pending. For example, 40
                // segments with 12 pending gives TranslatedSegments = 28.
                var pending = ScriptTranslationPreparationService.Estimate(script with { TargetLanguages = [target] }, support, false).PendingTranslations;
                // CreateAudio takes an explicit entry in audioChoices for this (script, target)
                // pair first. Otherwise it checks whether AudioTargetLanguages contains the
                // target, ignoring case. If that list is null, it falls back to PreGenerateAudio.
                rows.Add(new ScriptPreparationTargetRow(script.Id, script.Name, target, script.Segments.Count, script.Kind == "fixed",
                    support?.Name ?? "Không liên kết hồ sơ")
                {
                    TranslatedSegments = script.Segments.Count - pending,
                    CreateAudio = script.Kind == "fixed" && (audioChoices.TryGetValue((id, target), out var choice) ? choice : script.AudioTargetLanguages?.Contains(target, StringComparer.OrdinalIgnoreCase) ?? script.PreGenerateAudio)
                });
            }
        }
        return new PreflightProfileSnapshot(library, rows, serviceEstimates);
    }

    /// <summary>
    /// Each call chains a new refresh onto translationModePolicyTask, so refreshes run one at a
    /// time in call order. The caller waits only for its own run, through settled. That task
    /// completes in the finally block even when the refresh throws, so this method returns normally
    /// and the exception stays on the chained task.
    /// </summary>
    private async Task RunTranslationModePolicyAsync()
    {
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming inline inside
        // Core's finally block.
        var settled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        async Task Core()
        {
            try
            {
                await RefreshTranslationModePolicyCoreAsync();
            }
            finally
            {
                settled.TrySetResult();
            }
        }
        // ContinueWith with default options runs after the previous task whatever its outcome, so
        // one failed refresh does not block later ones. Unwrap makes the chain complete only when
        // Core finishes, not when it first yields.
        translationModePolicyTask = translationModePolicyTask.ContinueWith(async _ => await Core(), TaskScheduler.Default).Unwrap();
        await settled.Task;
    }

    /// <summary>
    /// The download goes ahead only if the session user and the currently signed-in user both equal
    /// uid. Otherwise it throws IOException before any network request. The session's IdToken
    /// authorizes the byte range [offset, offset + length).
    /// </summary>
    private async Task<byte[]> DownloadArchiveChunkAsync(string uid, CloudRecordingArchiveItem item,
        string path, long offset, int length, CancellationToken ct)
    {
        var session = await authentication.GetValidSessionAsync(ct);
        if (session == null || session.UserId != uid || currentAuthentication?.UserId != uid)
        {
            throw new IOException("Phiên đăng nhập đã hết hạn.");
        }

        return await recordingUploadClient.DownloadCloudChunkAsync(session.IdToken, item.ArchiveId, path, offset, length, ct);
    }

    /// <summary>
    /// Performs the same user check and range download as DownloadArchiveChunkAsync, but with
    /// ConfigureAwait(false), so its continuations do not return to the captured context.
    /// </summary>
    private async Task<byte[]> DownloadSelectedArchiveChunkAsync(string uid, CloudRecordingArchiveItem selected,
        string path, long offset, int length, CancellationToken token)
    {
        var session = await authentication.GetValidSessionAsync(token).ConfigureAwait(false);
        if (session == null || session.UserId != uid || currentAuthentication?.UserId != uid)
        {
            throw new IOException("Phiên đăng nhập đã hết hạn.");
        }

        return await recordingUploadClient.DownloadCloudChunkAsync(session.IdToken, selected.ArchiveId, path, offset, length, token).ConfigureAwait(false);
    }

    private bool IsRememberedRecordingReviewOutput(AudioEndpoint endpoint)
    {
        return endpoint.Id == rememberedRecordingReviewOutputEndpointId;
    }

    /// <summary>
    /// The download counts as current only if it is not cancelled, the generation still matches
    /// cloudLibraryGeneration, both the recordings modal and its cloud panel are open, and the same
    /// user is signed in.
    /// </summary>
    private bool IsCloudDownloadCurrent(CancellationTokenSource cancellation, long generation, string uid)
    {
        return !cancellation.IsCancellationRequested
            && generation == cloudLibraryGeneration
            && IsRecordingsModalOpen
            && IsCloudRecordingsOpen
            && currentAuthentication?.UserId == uid;
    }

    private Task RefreshCloudArchiveIndexAsync(string target)
    {
        // Updates the index entry for the target folder with a null second argument and no
        // cancellation token.
        return recordingArchiveIndex.UpdateArchiveAsync(target, null, default);
    }

    /// <summary>
    /// Writes the owner and each file's size and SHA-256, keyed by relative path, into the staging
    /// folder before the move. The target folder therefore appears with its upload state already
    /// written. Cancellation is checked once more just before Directory.Move, which throws if the
    /// target already exists.
    /// </summary>
    private static async Task CommitCloudDownloadStagingAsync(IReadOnlyList<CloudRecordingFile> files,
        string temporary, string target, string uid, CancellationToken cancellation)
    {
        await RecordingArchiveUploadState.EnsureOwnerAsync(temporary, uid, cancellation);
        await RecordingArchiveUploadState.MarkUploadedFilesAsync(temporary, uid,
            files.Select(file => KeyValuePair.Create(file.RelativePath, new RecordingUploadedFile(file.SizeBytes, file.Sha256))),
            cancellation);
        cancellation.ThrowIfCancellationRequested();
        Directory.Move(temporary, target);
    }

    private bool IsCurrentConfigurationWrite(ConfigurationWrite write)
    {
        // The write applies only if its version is the latest one, its user is still signed in, no
        // account closure is pending, and shutdown has not begun.
        return write.Version == configurationWriteVersion
            && currentAuthentication?.UserId == write.UserId
            && !HasPendingAccountClosure
            && applicationShutdownTask == null;
    }

    private void SaveConfigurationWrite(ConfigurationWrite write)
    {
        settings.Save(write.Snapshot);
    }

    private static (ScriptTranslationProfile[] Scripts, DomainTranslationProfile[] Media, DomainTranslationProfile[] Conversation) LoadScriptWorkspace(
        ITranslationWorkspaceRepository workspace, string uid)
    {
        // Each sequence is turned into an array. Default-quality profiles are returned as Media
        // and HighAccuracy profiles as Conversation.
        return (workspace.LoadScripts(uid).ToArray(),
            workspace.LoadDomainProfiles(uid, DomainTranslationQuality.Default).ToArray(),
            workspace.LoadDomainProfiles(uid, DomainTranslationQuality.HighAccuracy).ToArray());
    }

    /// <summary>
    /// Copies each source file into storage under the new id one at a time, disposing each input
    /// stream after it is saved. The copy gets fresh segment ids, an empty audio regeneration list,
    /// a single timestamp for both created and updated, and a null WorkspaceRevision. The method
    /// returns whatever SaveScript returns, not the local copy.
    /// </summary>
    private static async Task<ScriptTranslationProfile> DuplicateScriptAsync(ITranslationWorkspaceRepository workspace,
        string uid, ScriptTranslationProfile original, Guid newId)
    {
        var files = new List<ScriptSourceFile>();
        foreach (var source in original.SourceFiles)
        {
            using var input = workspace.OpenScriptSource(uid, original.Id, source);
            files.Add(await workspace.SaveScriptSourceAsync(uid, newId, input, source, default));
        }

        var now = DateTimeOffset.UtcNow;
        var copy = original with
        {
            Id = newId,
            Name = original.Name + " (bản sao)",
            SourceFiles = files,
            Segments = original.Segments.Select(segment => segment with { Id = Guid.NewGuid() }).ToArray(),
            AudioRegenerationTargetLanguages = [],
            CreatedAt = now,
            UpdatedAt = now,
            WorkspaceRevision = null
        };
        return workspace.SaveScript(uid, copy);
    }

    private bool IsScriptRenameCurrent(string uid, long version)
    {
        return IsCurrentScriptWorkspace(uid, version) && IsScriptRenameOpen;
    }

    private bool IsScriptTranslationsParentCurrent(string uid, bool returnToPreparation, long parentVersion)
    {
        // Checks shared by both parent dialogs come first: the same user, login not shown, and
        // script mode.
        if (currentAuthentication?.UserId != uid || IsLoginVisible || TranslationMode != "script")
        {
            return false;
        }

        // returnToPreparation decides which parent and version counter must still match: the
        // preparation dashboard or the script configuration.
        return returnToPreparation
            ? IsScriptPreparationDashboardOpen && parentVersion == scriptPreparationViewVersion
            : IsScriptConfigurationOpen && parentVersion == scriptConfigurationVersion;
    }

    private bool IsScriptTranslationsEditorCurrent(string uid, bool returnToPreparation, long parentVersion, long version)
    {
        return IsScriptTranslationsParentCurrent(uid, returnToPreparation, parentVersion)
            && IsScriptTranslationsOpen
            && version == scriptTranslationEditorVersion;
    }

    /// <summary>
    /// Translated counts are computed only when returning to preparation. They use the linked
    /// support profile, searched in both quality lists, and are taken from the updated profile
    /// before it is saved. Otherwise the second value is null.
    /// </summary>
    private static (ScriptTranslationProfile Saved, Dictionary<string, int>? TranslatedSegments) SaveScriptTranslations(
        ITranslationWorkspaceRepository workspace, string uid, ScriptTranslationProfile updated, bool returnToPreparation)
    {
        DomainTranslationProfile? support = null;
        if (returnToPreparation && updated.LinkedDomainProfileId is { } linkedId)
        {
            support = workspace.LoadDomainProfiles(uid, DomainTranslationQuality.Default)
                .Concat(workspace.LoadDomainProfiles(uid, DomainTranslationQuality.HighAccuracy))
                .FirstOrDefault(profile => profile.Id == linkedId);
        }

        var translated = returnToPreparation
            ? updated.TargetLanguages.ToDictionary(target => target,
                target => updated.Segments.Count - ScriptTranslationPreparationService.Estimate(updated with { TargetLanguages = [target] }, support, false).PendingTranslations,
                StringComparer.OrdinalIgnoreCase)
            : null;
        return (workspace.SaveScript(uid, updated), translated);
    }

    private bool IsScriptPreparationCurrent(string uid, long version)
    {
        return currentAuthentication?.UserId == uid
            && !IsLoginVisible
            && TranslationMode == "script"
            && IsScriptPreparationDashboardOpen
            && scriptPreparationViewVersion == version;
    }

    private static ScriptTranslationProfile? LoadScript(ITranslationWorkspaceRepository workspace, string uid, Guid scriptId)
    {
        return workspace.LoadScripts(uid).FirstOrDefault(item => item.Id == scriptId);
    }

    private bool IsRouteTranscriptStream(OutputRouteViewModel route, TranscriptStreamItem item)
    {
        // A stream matches a route only if its language equals the provider code for the route's
        // language and its timeline in transcriptSnapshot lists the route id. A stream with no
        // timeline never matches.
        if (item.TargetLanguage != ProviderLanguageCode(route.Language))
        {
            return false;
        }

        var timeline = transcriptSnapshot.Translations.FirstOrDefault(stream => stream.StreamId == item.StreamId);
        return timeline != null && timeline.RouteIds.Contains(route.Id);
    }

    private bool IsLiveTranscriptSegment(TranscriptSegmentSnapshot segment)
    {
        // A segment is live when its generation is at or above liveTranscriptMinimumGeneration and
        // it was not interrupted.
        return segment.Generation >= liveTranscriptMinimumGeneration && segment.State != TranscriptSegmentState.Interrupted;
    }

    private TranscriptSegmentSnapshot? LatestLiveSegment(TranscriptTimelineSnapshot timeline)
    {
        return timeline.Segments.LastOrDefault(IsLiveTranscriptSegment);
    }

    private static bool IsTimelineForRoute(TranscriptTimelineSnapshot timeline, OutputRouteViewModel route, string target)
    {
        // A timeline with no route ids matches every route for the same target language.
        return timeline.TargetLanguage == target && (timeline.RouteIds.Contains(route.Id) || timeline.RouteIds.Count == 0);
    }

    private string AudioHealthIssueMessage(AudioHealthIssue issue, bool contextual, bool digital)
    {
        // For contextual sessions, transport messages keep their raw text with "Gemini" replaced.
        // Other transport messages pass through ServerDiagnosticLabel. Digital sessions show the
        // raw message, and others show the friendly version.
        if (contextual && issue.Category == AudioHealthCategory.Transport)
        {
            return issue.Message.Replace("Gemini", "dịch vụ STT", StringComparison.Ordinal);
        }

        if (issue.Category == AudioHealthCategory.Transport)
        {
            return ServerDiagnosticLabel(digital ? issue.Message : FriendlyAudioHealthMessage(issue));
        }

        return digital ? issue.Message : FriendlyAudioHealthMessage(issue);
    }

    private static string AudioHealthIssueAdvice(AudioHealthIssue issue, bool digital)
    {
        // Digital input issues get fixed advice. Every other issue gets advice chosen by its
        // cause.
        return digital && issue.Category == AudioHealthCategory.Input
            ? "Kiểm tra nguồn đang chọn và mức âm thanh trong ứng dụng hoặc thiết bị nguồn. Dừng phiên trước khi chọn lại nguồn; App không tự chuyển sang nguồn khác."
            : AdviceForAudioHealthCause(issue.Cause);
    }

    private string AudioHealthIssueLabel(AudioHealthIssue issue, bool contextual, bool digital)
    {
        // The device-name prefix is added only when an issue's endpoint matches a route; otherwise
        // the label is just the message.
        var device = issue.EndpointId == null ? null : Routes.FirstOrDefault(candidate => candidate.EndpointId == issue.EndpointId);
        return (device == null ? "" : device.DeviceName + ": ") + AudioHealthIssueMessage(issue, contextual, digital);
    }

    private AudioHealthAdviceRow AudioHealthAdviceRowFor(AudioHealthIssue issue, bool contextual, bool digital)
    {
        var deviceName = issue.EndpointId == null ? null : Routes.FirstOrDefault(candidate => candidate.EndpointId == issue.EndpointId)?.DeviceName;
        return new AudioHealthAdviceRow((deviceName == null ? "" : deviceName + ": ") + AudioHealthIssueMessage(issue, contextual, digital),
            AudioHealthIssueAdvice(issue, digital));
    }

    private static bool IsConnectedRenderReference(AudioHealthSnapshot health, RenderReferenceEndpointSnapshot endpoint)
    {
        return health.Outputs.Any(output => output.Connected
            && output.EndpointId == endpoint.EndpointId
            && output.RendererId == endpoint.RendererId);
    }

    private static bool IsFreshRenderTiming(AudioHealthSnapshot health, RenderTimingSnapshot? timing)
    {
        // Timing counts as fresh if its timestamp is non-negative, not later than the health
        // snapshot, and under 3 seconds older. For example, with a frequency of 10,000,000 a gap
        // of 25,000,000 ticks is 2.5 s, which is fresh.
        return timing != null
            && timing.MasterTimestamp >= 0
            && timing.MasterTimestamp <= health.Timestamp
            && (double)(health.Timestamp - timing.MasterTimestamp) / AudioMasterClock.Instance.Frequency < 3d;
    }

    private static AudioHealthMetricRow NotApplicableMetricRow(AudioHealthMetricRow row, bool digital)
    {
        // Only the AEC row in a non-digital session gets the "disabled for this session" text;
        // every other row is marked not applicable.
        return row with { Value = row.Name == "AEC" && !digital ? "Đã tắt cho phiên" : "Không áp dụng" };
    }
}
