/*
 * Fills in summaries for the cloud recording list and reloads the script library from the local
 * workspace, each guarded against stale results. The summary loader walks a snapshot of
 * CloudRecordingArchives and reads each unsummarized archive's review through chunked downloads.
 * It then swaps a summarized copy into the list and batches cache saves. The library loader runs
 * its workspace reads on a background task, then rebuilds ScriptProfiles, DomainProfiles and
 * ScriptDomainOptions only if no newer load, sign-in change or workspace swap happened meanwhile.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// The method owns the passed cancellation source and disposes it on every exit. It clears
    /// cloudSummariesCancellation only while that field still points at this source, so a newer
    /// run's source is left untouched.
    /// </summary>
    private async Task LoadCloudRecordingSummariesAsync(CancellationTokenSource cancellation)
    {
        using var recordingIo = OwnRecordingIo(false);
        var token = cancellation.Token;
        var userId = currentAuthentication?.UserId;
        // Without a signed-in user or clients there is nothing to load, but the source must still
        // be released.
        if (userId is null || authentication is null || recordingUploadClient is null)
        {
            if (ReferenceEquals(cloudSummariesCancellation, cancellation))
                cloudSummariesCancellation = null;
            cancellation.Dispose();
            return;
        }

        // Captured so the final flush is skipped if the cloud library generation changed during
        // the loop.
        var generation = cloudLibraryGeneration;
        var pendingSaves = 0;
        var saveTimer = Stopwatch.StartNew();
        try
        {
            try
            {
                // Iterates a copy because entries are replaced in the live collection inside the
                // loop.
                foreach (var item in CloudRecordingArchives.ToArray())
                {
                    if (item.Summary is not null)
                        continue;
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        var files = await ListCloudFilesAsync(userId, item.ArchiveId, token);
                        var review = await CloudRecordingReviewReader.ReadAsync(
                            files,
                            (path, offset, length, ct) => DownloadArchiveChunkAsync(userId, item, path, offset, length, ct),
                            token);
                        // After the awaits the panel may be closed or another user signed in, so
                        // the run stops without touching the list.
                        if (token.IsCancellationRequested
                            || !IsCloudRecordingsOpen
                            || currentAuthentication?.UserId != userId)
                            return;

                        // The item is looked up again because it may have been removed while
                        // awaiting; a negative index skips it.
                        var index = CloudRecordingArchives.IndexOf(item);
                        if (index < 0)
                            continue;

                        // Targets are the distinct uppercase codes of non-source tracks. For
                        // example, tracks "en", "EN" and "fr" yield "EN, FR", and no target tracks
                        // yield the placeholder label.
                        var targets = review.Tracks
                            .Where(track => !track.IsSource)
                            .Select(track => track.LanguageCode.ToUpperInvariant())
                            .Distinct()
                            .ToArray();
                        var sourceCode = review.SourceLanguage.ToUpperInvariant();
                        var targetText = targets.Length == 0 ? "chưa có" : string.Join(", ", targets);
                        CloudRecordingArchives[index] = item with
                        {
                            Summary = new CloudRecordingListSummary(
                                review.StartedAtUtc,
                                review.Duration,
                                review.Tracks.Count,
                                targets.Length,
                                files.Count,
                                FormatRecordingListSize(files.Sum(file => file.SizeBytes)),
                                "Nguồn: " + sourceCode + " · Dịch: " + targetText,
                                sourceCode,
                                targetText)
                            {
                                // Keeps each valid clip source once, as the Sources list of the
                                // summary.
                                Sources = review.Clips
                                    .Where(clip => clip.Source is { IsValid: true })
                                    .Select(clip => clip.Source)
                                    .Distinct()
                                    .ToArray()
                            }
                        };
                        RefreshRecordingListUi();

                        // Cache writes are batched, saving after 16 new summaries or once a second
                        // has passed since the last save, whichever comes first.
                        pendingSaves++;
                        if (pendingSaves >= 16 || saveTimer.Elapsed >= TimeSpan.FromSeconds(1))
                        {
                            await SaveCloudCacheAsync(userId);
                            pendingSaves = 0;
                            saveTimer.Restart();
                        }
                    }
                    catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or HttpRequestException)
                    {
                        // Only I/O, data-format, JSON and HTTP errors are caught here; the archive
                        // is marked failed and the loop moves to the next one.
                        diagnosticLog.Write(DiagnosticLogLevel.Warning, "recording.cloud_summary_failed", null, ex);
                        var failedIndex = CloudRecordingArchives.IndexOf(item);
                        // A failure seen after cancellation is logged but not recorded on the
                        // entry.
                        if (failedIndex >= 0 && !token.IsCancellationRequested)
                        {
                            CloudRecordingArchives[failedIndex] = item with { SummaryFailed = true };
                            RefreshRecordingListUi();
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
        finally
        {
            // Unsaved summaries are flushed only if this run is still current for the same library
            // generation, open panel and user.
            if (pendingSaves > 0
                && generation == cloudLibraryGeneration
                && ReferenceEquals(cloudSummariesCancellation, cancellation)
                && IsCloudRecordingsOpen
                && currentAuthentication?.UserId == userId)
                await SaveCloudCacheAsync(userId);
            if (ReferenceEquals(cloudSummariesCancellation, cancellation))
                cloudSummariesCancellation = null;
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Each call bumps scriptConfigurationVersion, so an earlier call still awaiting its reads
    /// discards its results when it resumes.
    /// </summary>
    private async Task RefreshScriptLibraryAsync()
    {
        if (currentAuthentication is null || translationWorkspace is null)
            return;
        var userId = currentAuthentication.UserId;
        var workspace = translationWorkspace;
        var version = ++scriptConfigurationVersion;
        IsScriptConfigurationOpen = true;
        IsScriptWorkspaceBusy = true;
        try
        {
            IsScriptDeleteConfirmationOpen = false;
            // The three workspace reads run off the calling thread; the collection updates below
            // happen after the await returns.
            var loadedState = await Task.Run(() =>
            {
                var loadedScripts = workspace.LoadScripts(userId);
                var loadedCorrection = workspace.LoadDomainProfiles(userId, DomainTranslationQuality.Default);
                var loadedAccuracy = workspace.LoadDomainProfiles(userId, DomainTranslationQuality.HighAccuracy);
                return (loadedScripts, loadedCorrection, loadedAccuracy);
            });
            if (!IsCurrentScriptWorkspaceLoad())
                return;
            var loadedProfileGroups = loadedState;
            // Support profiles from both quality levels are combined, and the dependent properties
            // are notified.
            scriptSupportProfiles = loadedProfileGroups.loadedCorrection
                .Concat(loadedProfileGroups.loadedAccuracy)
                .ToArray();
            OnPropertyChanged(nameof(ScriptSupportProfile));
            OnPropertyChanged(nameof(EffectiveScriptCorrectionDomain));

            ScriptProfiles.Clear();
            foreach (var sp in loadedProfileGroups.loadedScripts)
                ScriptProfiles.Add(sp);

            DomainProfiles.Clear();
            foreach (var ap in loadedProfileGroups.loadedCorrection)
                DomainProfiles.Add(ap);

            ScriptDomainOptions.Clear();
            // The first option has a null id so a script can stay unlinked; correction profiles
            // follow, then high-accuracy ones, each with its own label prefix.
            ScriptDomainOptions.Add(new ScriptDomainOption(null, "Không liên kết hồ sơ"));
            foreach (var domain in DomainProfiles)
                ScriptDomainOptions.Add(new ScriptDomainOption(domain.Id, "Chuyên ngành · " + domain.Name));
            foreach (var domain in loadedProfileGroups.loadedAccuracy)
                ScriptDomainOptions.Add(new ScriptDomainOption(domain.Id, "Chính xác cao · " + domain.Name));

            if (ScriptProfiles.Count > 0)
            {
                var firstScript = ScriptProfiles[0];
                // Assigning the already-selected value may not run the change handler, so it is
                // called directly to reload the draft.
                if (Equals(SelectedScriptProfile, firstScript))
                    OnSelectedScriptProfileChanged(firstScript);
                else
                    SelectedScriptProfile = firstScript;
            }
            else
            {
                // With an empty library the editing draft is reset instead.
                ResetScriptProfileDraft();
            }
            SelectedScriptSection = 1;
            ReportWorkspaceLoadIssues();
        }
        catch (Exception ex)
        {
            // Failures are always logged, but the alert appears only if this load is still
            // current.
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "script.library_load_failed", null, ex);
            if (IsCurrentScriptWorkspaceLoad())
                ShowErrorAlert(
                    "Không mở được thư viện kịch bản",
                    "Hãy kiểm tra dữ liệu trong thư mục ứng dụng.");
        }
        finally
        {
            // The busy flag is cleared even when this load was superseded.
            IsScriptWorkspaceBusy = false;
        }

        // A load is current when the version, user and workspace instance all still match the
        // values captured at the start.
        bool IsCurrentScriptWorkspaceLoad()
            => version == scriptConfigurationVersion
                && currentAuthentication?.UserId == userId
                && ReferenceEquals(translationWorkspace, workspace);
    }
}
