/*
 * Builds the per-language audio rows of the script panel and runs the commands that create,
 * duplicate, rename, delete and import script profiles. Rows for a saved fixed profile carry an
 * async callback that counts segments with valid prepared audio in the workspace cache, while rows
 * for a pending import are rebuilt from the enabled routes. Google voice picks survive rebuilds in
 * pendingGoogleScriptVoices and are merged into the preferences returned for saving. Workspace
 * writes run on the thread pool while OwnWorkspaceWrite is held and the busy flag is set, and
 * their results are applied only if IsCurrentScriptWorkspace still holds for the user id and
 * configuration version captured before the await. Both import paths end in ApplyScriptFileAsync,
 * with their cancellation source published in scriptImportCancellation.
 */
namespace LiveTranslate.App.ViewModels;

using LiveTranslate.App.Controls;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using CommunityToolkit.Mvvm.Input;
using System.Runtime.CompilerServices;
using LiveTranslate.Providers.OpenAI;
using LiveTranslate.Audio.Windows;
using LiveTranslate.ChromeBridge;
using Avalonia;
using Avalonia.Controls;
using global::Avalonia.Media;
using Avalonia.Threading;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Replaces the rows with one per target language of a fixed-kind profile, deduplicated
    /// ignoring case; a null profile or any other kind leaves the list empty. Each row gets the
    /// segment total, the number of segments with non-blank prepared text for that language, a
    /// zero, and a callback that counts cached audio.
    /// </summary>
    private void RebuildScriptAudioTargets(ScriptTranslationProfile? profile)
    {
        ClearScriptAudioTargets();
        if (profile is null || profile.Kind != "fixed") return;
        // Captured once, so the callback picks its cache keys by the provider in use when the rows
        // were built, even if SelectedAiProvider changes later.
        var cacheProvider = SelectedAiProvider;
        foreach (var target in profile.TargetLanguages.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Captured per row; if no user is signed in at build time, the callback always returns
            // 0.
            var uid = currentAuthentication?.UserId;
            // A language counts as requested when it is in AudioTargetLanguages, or, if that list
            // is null, when PreGenerateAudio is set; a language in the regeneration list is
            // requested in either case. Example: list null, PreGenerateAudio false, regeneration
            // list holds "en", so "en" is requested and marked for regeneration.
            var row = new ScriptAudioTargetRow(
                target,
                profile.Segments.Count,
                profile.Segments.Count(segment => segment.PreparedTranslations.TryGetValue(target, out var item) && !string.IsNullOrWhiteSpace(item.Text)),
                0,
                (profile.AudioTargetLanguages?.Contains(target, StringComparer.OrdinalIgnoreCase) ?? profile.PreGenerateAudio) || profile.AudioRegenerationTargetLanguages?.Contains(target, StringComparer.OrdinalIgnoreCase) == true,
                profile.AudioRegenerationTargetLanguages?.Contains(target, StringComparer.OrdinalIgnoreCase) == true,
                cacheProvider == AiProvider.OpenAI ? "marin" : profile.VoiceForTarget(target),
                null,
                async (voice, cancellationToken) =>
                {
                    // The workspace is read when the check runs, not when the row is built; one
                    // that does not implement IScriptAudioCache yields 0.
                    var workspace = translationWorkspace;
                    var cache = workspace as IScriptAudioCache;
                    if (cache is null || uid is null) return 0;
                    // The wait sits before the try, so a cancelled wait never releases a slot it
                    // did not take; the finally releases it on success, error or cancellation.
                    await scriptAudioCacheReadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        return await Task.Run(async () =>
                        {
                            int count = 0;
                            foreach (var segment in profile.Segments)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                if (!segment.PreparedTranslations.TryGetValue(target, out var item) || string.IsNullOrWhiteSpace(item.Text)) continue;
                                // Starts from the contextual speech options, or a Legacy,
                                // Realtime, Natural Google default, and overrides quality and
                                // style with the profile's prepared-audio settings before deriving
                                // cache keys.
                                var options = (contextualProviders?.SpeechOptions ?? new GoogleTtsOptions(GoogleTtsProviderVersion.Legacy, GoogleTtsQuality.Realtime, TtsSpeechStyle.Natural)) with
                                {
                                    Quality = profile.PreparedAudioTtsQuality,
                                    Style = profile.AudioSpeechStyle
                                };
                                // Another connection may briefly hold the cache file; retry only the transient denial.
                                for (int attempt = 0; ; attempt++)
                                {
                                    try
                                    {
                                        // Google checks every candidate key derived from the
                                        // options and the chosen voice; OpenAI checks a single key
                                        // that takes no voice. A segment adds one to the count
                                        // when HasValidAudio returns true.
                                        if (ScriptPreparedAudioCache.HasValidAudio(cache, uid, cacheProvider != AiProvider.OpenAI
                                            ? options.PreparedCacheCandidates(profile.Id, segment.Id, target, item, voice)
                                            : [OpenAiSpeechProvider.PreparedCacheKey(profile.Id, segment.Id, target, item)])) count++;
                                        break;
                                    }
                                    catch (IOException) when (attempt < 2)
                                    {
                                        // Attempts 0 and 1 wait 25 ms and retry; an IOException on
                                        // attempt 2 fails the filter and reaches the outer catch.
                                        await Task.Delay(25, cancellationToken).ConfigureAwait(false);
                                    }
                                }
                            }
                            return count;
                        }, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        // Failures other than cancellation are logged and then rethrown to the
                        // caller; cancellation passes through unlogged.
                        diagnosticLog.Write(DiagnosticLogLevel.Warning, "script.audio_cache_check_failed", null, exception);
                        throw;
                    }
                    finally { scriptAudioCacheReadGate.Release(); }
                },
                dispatchSession,
                ContextualVoiceOptions(target));
            ScriptAudioTargets.Add(row);
            // The row is added to the list first, then its cache check is started.
            row.StartCacheCheck();
        }
    }

    /// <summary>
    /// Rebuilds rows for an unsaved import from the enabled routes instead of a profile, keeping
    /// each language's requested and regenerate flags across the rebuild. previousProvider names
    /// the provider the old rows were built for; when omitted, the current provider is assumed.
    /// </summary>
    private void RebuildPendingScriptAudioTargets(AiProvider? previousProvider = null)
    {
        var previousVoices = ScriptAudioTargets.ToDictionary(
            row => row.Language,
            row => row.SelectedVoice.Id,
            StringComparer.OrdinalIgnoreCase);
        // Voices are stored only when the old rows were Google rows; OpenAI rows all show "marin"
        // and would otherwise overwrite the stored Google picks.
        if ((previousProvider ?? SelectedAiProvider) == AiProvider.Google)
        {
            foreach (var item in previousVoices) pendingGoogleScriptVoices[item.Key] = item.Value;
        }
        var requestedTargets = ScriptAudioTargets.Where(row => row.IsRequested).Select(row => row.Language)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var regenerateTargets = ScriptAudioTargets.Where(row => row.RegenerateRequested).Select(row => row.Language)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        ClearScriptAudioTargets();
        // Without a pending file or with a non-fixed kind the list stays empty, and the flags
        // captured above are dropped.
        if (pendingScriptFile is null || SelectedScriptKind.Id != "fixed") return;
        // Route languages are mapped through ProviderLanguageCode and deduplicated ignoring case,
        // and counts come from the parsed pending segments. Each row gets the stored Google voice
        // for its language, or null if none was stored.
        foreach (var target in Routes.Where(route => route.Enabled).Select(route => ProviderLanguageCode(route.Language)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var count = scriptSegments.Count(segment =>
                segment.PreparedTranslations.TryGetValue(target, out var item) && !string.IsNullOrWhiteSpace(item.Text));
            ScriptAudioTargets.Add(new ScriptAudioTargetRow(
                target,
                scriptSegments.Count,
                count,
                0,
                requestedTargets.Contains(target),
                regenerateTargets.Contains(target),
                SelectedAiProvider == AiProvider.OpenAI ? "marin" : pendingGoogleScriptVoices.GetValueOrDefault(target),
                voiceOptions: ContextualVoiceOptions(target)));
        }
    }

    /// <summary>
    /// With Google selected, returns the current rows' voices, skipping rows without a voice id.
    /// Otherwise, without a pending file it returns the original's stored map; with one, it
    /// overlays the pending Google voices, where a null value removes the language. Example:
    /// original {en: A, ja: B}, pending {en: null, ko: C} gives {ja: B, ko: C}; an empty result
    /// becomes null.
    /// </summary>
    private IReadOnlyDictionary<string, string>? ScriptVoicePreferences(ScriptTranslationProfile? original)
    {
        if (SelectedAiProvider == AiProvider.Google)
        {
            return ScriptAudioTargets.Where(row => row.SelectedVoice.Id is not null)
                .ToDictionary(row => row.Language, row => row.SelectedVoice.Id!, StringComparer.OrdinalIgnoreCase);
        }
        if (pendingScriptFile is null) return original?.AudioVoiceIds;
        var preferences = original?.AudioVoiceIds?.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in pendingGoogleScriptVoices)
        {
            if (item.Value is null) preferences.Remove(item.Key); else preferences[item.Key] = item.Value;
        }
        return preferences.Count == 0 ? null : preferences;
    }

    private IReadOnlyList<ScriptVoiceOption> ContextualVoiceOptions(string language)
    {
        // OpenAI offers the single "marin" voice, the same one both rebuilds assign to OpenAI
        // rows.
        if (SelectedAiProvider == AiProvider.OpenAI) return [new ScriptVoiceOption("marin", "Marin")];
        // A non-Gemini38 Google version gets per-language voices. Gemini38 gets the default voice
        // plus the shared prebuilt list whatever the language.
        if (contextualProviders?.SpeechOptions.Version != GoogleTtsProviderVersion.Gemini38) return ScriptVoiceCatalog.ForLanguage(language);
        return [ScriptVoiceCatalog.Default, ..GoogleTtsOptions.PrebuiltVoices.Select(voice => new ScriptVoiceOption(voice, voice))];
    }

    [RelayCommand]
    private void ToggleScriptAudioRequest(ScriptAudioTargetRow? row)
    {
        // A null row or one that cannot be requested is ignored.
        if (row?.CanRequest != true) return;
        if (row.CacheCheckFailed)
        {
            // Do not treat an unreadable cache as an absent one; retry the check instead.
            row.StartCacheCheck();
            return;
        }
        if (!row.HasCachedAudio)
        {
            // No cached audio yet, so requesting is an ordinary toggle.
            row.IsRequested = !row.IsRequested;
            return;
        }
        // Regenerating cached audio also keeps the ordinary request on.
        row.RegenerateRequested = !row.RegenerateRequested;
        // Turning regeneration off leaves IsRequested unchanged.
        if (row.RegenerateRequested) row.IsRequested = true;
    }

    [RelayCommand]
    private async Task OpenTranslationModelConfiguration()
    {
        // Ignored while domain or script work is busy, or while running in any mode other than
        // domain; script mode refreshes the library, domain mode opens its configuration, and
        // other modes do nothing.
        if (IsDomainBusy || IsScriptBusy || (IsRunning && TranslationMode != "domain")) return;
        if (TranslationMode == "script") await RefreshScriptLibraryAsync();
        else if (TranslationMode == "domain") await OpenDomainConfiguration();
    }

    /// <summary>
    /// Callers capture the user id and scriptConfigurationVersion before awaiting; afterwards the
    /// result is applied only if the same user is signed in, the login view is hidden, the version
    /// is unchanged, and the script configuration is open in script mode.
    /// </summary>
    private bool IsCurrentScriptWorkspace(string uid, long version)
        => currentAuthentication?.UserId == uid && !IsLoginVisible && version == scriptConfigurationVersion && IsScriptConfigurationOpen && TranslationMode == "script";

    [RelayCommand]
    private void NewScriptProfile()
    {
        if (IsScriptBusy) return;
        // The flag makes the shared rename dialog act as a create dialog, and the title and label
        // are re-raised because the dialog now shows them differently; confirming then resets the
        // draft instead of writing to the workspace.
        creatingScriptProfile = true;
        OnPropertyChanged(nameof(ScriptRenameTitle));
        OnPropertyChanged(nameof(ScriptRenameActionLabel));
        ScriptRenameText = "Kịch bản mới";
        IsScriptRenameOpen = true;
    }

    private void ResetScriptProfileDraft()
    {
        LoadCorrectionOptions(ScriptCorrectionOptions, null);
        // The flag is set only while SelectedScriptProfile is cleared, the same way
        // ConfirmRenameScriptProfile wraps its selection change.
        loadingScriptDraft = true;
        SelectedScriptProfile = null;
        loadingScriptDraft = false;
        pendingScriptFile = null;
        pendingGoogleScriptVoices.Clear();
        HasPendingScriptFile = false;
        scriptSourceFile = null;
        scriptSegments = [];
        ScriptName = ""; ScriptDescription = ""; ScriptDomain = "Chung"; ScriptKeywords = "";
        ScriptFileCaption = "Chưa chọn file kịch bản"; ScriptSegmentCount = 0; ScriptWordCount = 0; ScriptDynamicValueCount = 0;
        SelectedScriptKind = ScriptKindsForUi[0]; SelectedOffScriptBehavior = OffScriptBehaviorsForUi[0];
        ScriptSensitivityOptions.Clear();
        foreach (var option in StandardScriptSensitivities) ScriptSensitivityOptions.Add(option);
        // Picks the second standard sensitivity, so StandardScriptSensitivities must hold at least
        // two entries or this throws.
        SelectedScriptSensitivity = ScriptSensitivityOptions[1];
        SelectedLinkedDomainProfile = ScriptDomainOptions.FirstOrDefault(); ScriptAutomaticRecovery = true; ScriptPreGenerateAudio = false;
        ScriptCheckDynamicValues = true;
        ScriptShowPosition = false;
        ClearScriptAudioTargets();
        RefreshScriptPreparedTargets();
    }

    [RelayCommand]
    private void RequestDeleteScriptProfile()
    {
        if (CanDeleteScriptProfile && !IsRunning) IsScriptDeleteConfirmationOpen = true;
    }

    [RelayCommand]
    private async Task DuplicateScriptProfile()
    {
        // Returns during shutdown; the write ownership taken next is held until the method ends,
        // across the awaits.
        if (applicationShutdownTask is not null) return;
        using var workspaceWrite = OwnWorkspaceWrite();
        var original = SelectedScriptProfile;
        if (original is null || IsRunning || IsScriptBusy || currentAuthentication is null || translationWorkspace is null) return;
        var uid = currentAuthentication.UserId;
        var workspace = translationWorkspace;
        var version = scriptConfigurationVersion;
        // The id is made before any write, so the catch can delete whatever was saved under it.
        var newId = Guid.NewGuid();
        IsScriptWorkspaceBusy = true;
        try
        {
            var copy = await Task.Run(async () =>
            {
                // The source files are copied under the new id before the profile is written; if
                // any step throws, the cleanup below removes what was written.
                var sources = new List<ScriptSourceFile>();
                foreach (var source in original.SourceFiles)
                {
                    using var stream = workspace.OpenScriptSource(uid, original.Id, source);
                    // Each source is read from the original's id and saved under the new id, and
                    // each stream is disposed before the next one opens.
                    sources.Add(await workspace.SaveScriptSourceAsync(uid, newId, stream, source));
                }
                // The copy keeps every other field of the original, clears WorkspaceRevision and
                // marks the name as a copy; for example " Intro " becomes "Intro (bản sao)".
                return workspace.SaveScript(uid, original with
                {
                    Id = newId,
                    Name = $"{original.Name.Trim()} (bản sao)",
                    SourceFiles = sources,
                    WorkspaceRevision = null,
                    UpdatedAt = DateTimeOffset.UtcNow
                });
            });
            // If the workspace changed meanwhile, the saved copy stays on disk but is not added to
            // the list.
            if (!IsCurrentScriptWorkspace(uid, version)) return;
            ScriptProfiles.Add(copy);
            SelectedScriptProfile = copy;
        }
        catch (Exception error)
        {
            // Cleanup runs on any failure; a failed delete is only logged, and the alert appears
            // only if the workspace is still current.
            try { await Task.Run(() => workspace.DeleteScript(uid, newId)); }
            catch (Exception cleanupError)
            {
                diagnosticLog.Write(DiagnosticLogLevel.Warning, "script.duplicate_cleanup_failed", null, cleanupError);
            }
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "script.duplicate_failed", null, error);
            if (IsCurrentScriptWorkspace(uid, version)) ShowErrorAlert("Không nhân bản được kịch bản", "Hãy kiểm tra file nguồn và quyền ghi trên máy.");
        }
        finally { IsScriptWorkspaceBusy = false; }
    }

    [RelayCommand]
    private void RequestRenameScriptProfile()
    {
        if (SelectedScriptProfile is null || IsRunning || IsScriptBusy) return;
        creatingScriptProfile = false;
        OnPropertyChanged(nameof(ScriptRenameTitle));
        OnPropertyChanged(nameof(ScriptRenameActionLabel));
        ScriptRenameText = SelectedScriptProfile.Name;
        IsScriptRenameOpen = true;
    }

    [RelayCommand] private void CancelRenameScriptProfile() => IsScriptRenameOpen = false;

    [RelayCommand]
    private async Task ConfirmRenameScriptProfile()
    {
        if (applicationShutdownTask is not null) return;
        using var workspaceWrite = OwnWorkspaceWrite();
        if (IsRunning || IsScriptBusy || currentAuthentication is null || translationWorkspace is null) return;
        // The trimmed name must have 1 to 120 characters; an all-space entry trims to length 0 and
        // is rejected.
        var name = ScriptRenameText.Trim();
        if (name.Length is < 1 or > 120)
        {
            ShowErrorAlert("Tên kịch bản chưa hợp lệ", "Tên kịch bản cần có từ 1 đến 120 ký tự.");
            return;
        }
        if (creatingScriptProfile)
        {
            // In create mode nothing is written: the draft is reset and only the name is set.
            ResetScriptProfileDraft();
            ScriptName = name;
            IsScriptRenameOpen = false;
            return;
        }
        var original = SelectedScriptProfile;
        if (original is null) return;
        var workspace = translationWorkspace;
        var uid = currentAuthentication.UserId;
        var version = scriptConfigurationVersion;
        IsScriptWorkspaceBusy = true;
        try
        {
            var renamed = original with { Name = name, UpdatedAt = DateTimeOffset.UtcNow };
            // The saved copy carries the new workspace revision for the next write.
            renamed = await Task.Run(() => workspace.SaveScript(uid, renamed));
            if (!IsCurrentScriptWorkspace(uid, version)) return;
            // If the original is no longer in the list, only the selection is updated.
            var index = ScriptProfiles.IndexOf(original);
            loadingScriptDraft = true;
            if (index >= 0) ScriptProfiles[index] = renamed;
            SelectedScriptProfile = renamed;
            ScriptName = name;
            loadingScriptDraft = false;
            IsScriptRenameOpen = false;
        }
        catch (Exception error)
        {
            // Cleared here too, so an exception cannot leave draft loading switched on.
            loadingScriptDraft = false;
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "script.rename_failed", null, error);
            // An InvalidDataException message is shown as it is; any other error gets the generic
            // text.
            if (IsCurrentScriptWorkspace(uid, version)) ShowErrorAlert("Không đổi tên được kịch bản", error is InvalidDataException ? error.Message : "Hãy kiểm tra dữ liệu và quyền ghi trên máy.");
        }
        finally { IsScriptWorkspaceBusy = false; }
    }

    [RelayCommand] private void CancelDeleteScriptProfile() => IsScriptDeleteConfirmationOpen = false;

    [RelayCommand]
    private async Task ConfirmDeleteScriptProfile()
    {
        if (applicationShutdownTask is not null) return;
        using var workspaceWrite = OwnWorkspaceWrite();
        // The confirmation closes first, even if a guard below then returns.
        IsScriptDeleteConfirmationOpen = false;
        if (IsRunning || IsScriptBusy || currentAuthentication is null || translationWorkspace is null || SelectedScriptProfile is not { } profile) return;
        var workspace = translationWorkspace;
        var uid = currentAuthentication.UserId;
        var version = scriptConfigurationVersion;
        IsScriptWorkspaceBusy = true;
        try
        {
            // The whole profile is passed to the workspace; only after success is it removed from
            // the list and the draft reset.
            await Task.Run(() => workspace.DeleteScriptSnapshot(uid, profile));
            if (!IsCurrentScriptWorkspace(uid, version)) return;
            ScriptProfiles.Remove(profile);
            ResetScriptProfileDraft();
        }
        catch (Exception error)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "script.delete_failed", null, error);
            if (IsCurrentScriptWorkspace(uid, version)) ShowErrorAlert("Không xóa được kịch bản", error is InvalidDataException ? error.Message : "Hãy kiểm tra dữ liệu và quyền ghi trên máy.");
        }
        finally { IsScriptWorkspaceBusy = false; }
    }

    [RelayCommand]
    private async Task ImportScriptFile()
    {
        // Needs both the parser and the picker, and does nothing while script work is busy.
        if (scriptParser is null) return;
        if (translationFilePicker is null || IsScriptBusy) return;
        IsScriptImportBusy = true;
        using var cancellation = new CancellationTokenSource();
        try
        {
            // Other code can cancel this import through the published source; the finally clears
            // it only if it is still this one, so a newer import's source is kept. An
            // OperationCanceledException not caused by this source falls into the general catch.
            scriptImportCancellation = cancellation;
            var picked = await translationFilePicker.PickScriptAsync(cancellation.Token);
            if (picked is null)
            {
                // A null pick means the picker was dismissed; no alert is shown.
                return;
            }
            await ApplyScriptFileAsync(picked, cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
        catch (Exception error)
        {
            // Only the error category is logged, not the exception itself.
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "script.import_failed",
                new Dictionary<string, object?> { ["category"] = error is InvalidDataException ? "invalid_data" : "reader_error" });
            ShowErrorAlert("Không đọc được kịch bản", error is InvalidDataException ? error.Message : "Chọn file TXT, DOCX hoặc PDF có văn bản; tối đa 50 MB.");
        }
        finally { if (ReferenceEquals(scriptImportCancellation, cancellation)) scriptImportCancellation = null; IsScriptImportBusy = false; }
    }

    public async Task ImportDroppedScriptFileAsync(string path)
    {
        // Also requires the script configuration to be open, unlike the picker path.
        if (scriptParser is null || IsScriptBusy || !IsScriptConfigurationOpen) return;
        IsScriptImportBusy = true;
        using var cancellation = new CancellationTokenSource();
        try
        {
            scriptImportCancellation = cancellation;
            // The extension is compared in lower case, so ".PDF" passes the check.
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension is not (".txt" or ".docx" or ".pdf")) throw new InvalidDataException("Chỉ hỗ trợ TXT, DOCX và PDF.");
            // The file is opened read-only and other readers may share it.
            await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var bytes = await Task.Run(async () =>
            {
                using var buffer = new MemoryStream();
                var chunk = new byte[64 * 1024];
                while (true)
                {
                    var read = await input.ReadAsync(chunk.AsMemory(), cancellation.Token).ConfigureAwait(false);
                    if (read == 0) break;
                    // The limit is checked before each write: 52,428,800 bytes in total pass, and
                    // the first chunk that would go past that throws before it is stored.
                    if (buffer.Length + read > 50L * 1024 * 1024) throw new InvalidDataException("Kịch bản vượt quá 50 MB.");
                    buffer.Write(chunk, 0, read);
                }
                return buffer.ToArray();
            }, cancellation.Token);
            // Only the file name and its bytes are passed on, the same shape the picker returns.
            await ApplyScriptFileAsync(new PickedTranslationFile(Path.GetFileName(path), bytes), cancellation.Token);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
        catch (Exception error)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Warning, "script.drop_failed",
                new Dictionary<string, object?> { ["category"] = error is InvalidDataException ? "invalid_data" : "reader_error" });
            ShowErrorAlert("Không đọc được kịch bản", error is InvalidDataException ? error.Message : "Chọn file TXT, DOCX hoặc PDF có văn bản; tối đa 50 MB.");
        }
        finally { if (ReferenceEquals(scriptImportCancellation, cancellation)) scriptImportCancellation = null; IsScriptImportBusy = false; }
    }
}
