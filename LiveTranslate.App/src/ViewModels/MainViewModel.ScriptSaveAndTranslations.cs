/*
 * Handles script profile editing: turning a picked file into an unsaved draft, saving that draft
 * as a profile in the translation workspace, and editing per-segment translations for either the
 * draft or a stored profile. The draft lives in shared fields (pendingScriptFile,
 * scriptSourceFile, scriptSegments) that ApplyScriptFileAsync fills and SaveScriptProfile or
 * CloseScriptConfiguration clears. The translation editor fills ScriptTranslationRows when opened,
 * and SaveScriptTranslations reads them back through ApplyScriptTranslationRows. The save paths
 * capture the user and a view version before awaiting background work, then compare them
 * afterwards so that results from a stale view do not touch the current UI.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.App.Controls;
using LiveTranslate.Audio.Windows;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Providers.OpenAI;
using NAudio.CoreAudioApi;

namespace LiveTranslate.App.ViewModels;

/// <summary>
/// Main application state. It owns all user intentions and turns asynchronous runtime
/// events into observable data for Avalonia views. Platform work belongs here; custom
/// drawing belongs in reusable controls.
/// </summary>
public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Parses the picked file from its in-memory bytes, then replaces the whole draft with the
    /// result. Nothing is applied if cancellation was requested or the configuration dialog was
    /// closed while parsing was under way.
    /// </summary>
    private async Task ApplyScriptFileAsync(PickedTranslationFile file, CancellationToken cancellationToken)
    {
        using var source = new MemoryStream(file.Content);
        var parseResult = await scriptParser.ParseAsync(source, file.FileName, cancellationToken);
        // Parsing may finish after the import was cancelled, so this is checked again before any
        // state changes.
        cancellationToken.ThrowIfCancellationRequested();
        // The dialog can close during the await, and CloseScriptConfiguration has already cleared
        // the draft by then, so the result is dropped.
        if (!IsScriptConfigurationOpen)
        {
            return;
        }

        // Invalidate voices captured for an older Google model/voice catalog before rebuilding rows.
        pendingGoogleScriptVoices.Clear();
        // Audio rows for the previous file are cleared before the new segments are assigned. They
        // are rebuilt from the new segments at the end of this method.
        ClearScriptAudioTargets();
        pendingScriptFile = file;
        HasPendingScriptFile = true;
        scriptSourceFile = parseResult.SourceFile;
        scriptSegments = parseResult.Segments;
        // A name the user already typed is kept; only an empty name is filled from the file name
        // without its extension.
        if (string.IsNullOrWhiteSpace(ScriptName))
        {
            ScriptName = Path.GetFileNameWithoutExtension(file.FileName);
        }
        // The size is shown in KB with one decimal, for example 2560 bytes gives 2560 / 1024.0 =
        // 2.5 and the caption "… · 2.5 KB".
        ScriptFileCaption = $"{file.FileName} · {parseResult.SourceFile.SizeBytes / 1024.0:0.0} KB";
        ScriptSegmentCount = parseResult.Segments.Count;
        ScriptWordCount = parseResult.WordCount;
        ScriptDynamicValueCount = parseResult.DynamicTokenCount;
        // Both refreshes read scriptSegments, so they must run after the new segments are stored
        // above.
        RefreshScriptPreparedTargets();
        RebuildPendingScriptAudioTargets();
    }

    /// <summary>
    /// Validates the dialog, builds an immutable profile from its current values, then writes the
    /// source file and the profile on a background thread. The result is applied to the UI only if
    /// the same user and configuration version are still current.
    /// </summary>
    [RelayCommand]
    private async Task SaveScriptProfile()
    {
        // No new workspace writes start once application shutdown has begun.
        if (applicationShutdownTask is not null)
        {
            return;
        }

        // The workspace-write scope is held for the whole method, including the awaited background
        // save, and is disposed when the method returns.
        using var workspaceWrite = OwnWorkspaceWrite();
        if (currentAuthentication is null
            || translationWorkspace is null
            || IsScriptBusy)
        {
            return;
        }

        // A live-only profile needs only a name. Every other kind also needs a parsed source file
        // with at least one segment.
        if (string.IsNullOrWhiteSpace(ScriptName) || (SelectedScriptKind.Id != "live-only" && (scriptSourceFile is null || scriptSegments.Count == 0)))
        {
            ShowErrorAlert("Thiếu thông tin kịch bản", ["Nhập tên và chọn file kịch bản hợp lệ trước khi lưu."]);
            return;
        }

        Guid? linkedDomainProfileId = null;
        // When the domain is set to follow a linked profile, a linked domain profile must be
        // selected; otherwise the save stops with an alert.
        if (ScriptDomain == "Theo hồ sơ liên kết")
        {
            linkedDomainProfileId = SelectedLinkedDomainProfile?.Id;
            if (linkedDomainProfileId is null)
            {
                ShowErrorAlert("Thiếu hồ sơ liên kết", ["Hãy chọn hồ sơ chuyên ngành hoặc chọn lĩnh vực khác trước khi lưu."]);
                return;
            }
        }

        // These values are captured before the await so that the later version checks compare
        // against the state at the start of the save.
        var userId = currentAuthentication.UserId;
        var workspace = translationWorkspace;
        var version = scriptConfigurationVersion;
        IsScriptWorkspaceBusy = true;
        try
        {
            var selectedScript = SelectedScriptProfile;
            var scriptId = selectedScript?.Id ?? Guid.NewGuid();
            var sourceFile = scriptSourceFile;
            var timestamp = DateTimeOffset.UtcNow;
            // Targets are the enabled routes mapped to provider language codes and de-duplicated
            // case-insensitively, so two enabled routes that yield "en" and "EN" produce one
            // target.
            var translationTargets = Routes.Where(route => route.Enabled)
                .Select(route => ProviderLanguageCode(route.Language))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // This is thrown inside the try block, so the catch shows the message to the user
            // because it is an InvalidDataException.
            if (translationTargets.Length == 0)
            {
                throw new InvalidDataException("Hãy bật ít nhất một ngôn ngữ đầu ra.");
            }

            // fileToSave is null when no new file was picked. In that case the existing source
            // file record is reused and no content is rewritten.
            var fileToSave = pendingScriptFile;
            var scriptIdToSave = scriptId;
            // A live-only profile has no file and therefore no segment model. Do not retain
            // a seemingly valid draft envelope underneath it; future prepared output and
            // current segment requests must observe one fixed zero-segment snapshot.
            IReadOnlyList<ScriptSourceFile> savedSourceFiles = SelectedScriptKind.Id != "live-only" && sourceFile is not null
                ? [sourceFile]
                : Array.Empty<ScriptSourceFile>();
            var savedSegments = SelectedScriptKind.Id != "live-only"
                ? scriptSegments
                : Array.Empty<ScriptSegment>();
            var savedLinkedDomainProfileId = SelectedLinkedDomainProfile?.Id;
            // These defaults are used only when no sensitivity option is selected.
            var sensitivitySettings = SelectedScriptSensitivity?.Settings
                ?? new ScriptMatchingSettings(0.87, 0.68, 8, 3, 0.82);
            var offScriptBehavior = SelectedOffScriptBehavior.Id;
            var automaticRecovery = ScriptAutomaticRecovery;
            var showPosition = ScriptShowPosition;
            // An existing profile keeps its creation time; a new profile gets the save timestamp
            // for both creation and update.
            var createdAt = selectedScript?.CreatedAt ?? timestamp;
            var updatedAt = timestamp;
            // The prepared context version survives only when the linked domain profile is
            // unchanged. Changing the link resets it to null.
            var preservedPreparedContextVersion = selectedScript?.LinkedDomainProfileId == SelectedLinkedDomainProfile?.Id
                ? selectedScript?.PreparedContextVersion
                : null;
            // Audio target and regeneration selections are stored only for the "fixed" kind; every
            // other kind saves empty lists.
            var preservedAudioTargets = SelectedScriptKind.Id == "fixed"
                ? ScriptAudioTargets.Where(row => row.IsRequested).Select(row => row.Language).ToArray() : [];
            var preservedAudioRegenerationTargets = SelectedScriptKind.Id == "fixed"
                ? ScriptAudioTargets.Where(row => row.RegenerateRequested).Select(row => row.Language).ToArray() : [];
            var normalizedDomain = ScriptDomain.Trim();
            var normalizedKeywords = ScriptKeywords.Trim();
            var preferredVoices = ScriptVoicePreferences(selectedScript);
            var workspaceRevision = selectedScript?.WorkspaceRevision;
            // A new profile starts with realtime TTS quality and a natural speech style. An
            // existing profile keeps its stored values.
            var ttsQuality = selectedScript?.PreparedAudioTtsQuality ?? GoogleTtsQuality.Realtime;
            var speechStyle = selectedScript?.AudioSpeechStyle ?? TtsSpeechStyle.Natural;
            var correctionOptions = ScriptCorrectionOptions;
            var profile = new ScriptTranslationProfile(scriptId, ScriptName.Trim(), ScriptDescription.Trim(),
                SelectedScriptKind.Id, ProviderLanguageCode(SourceLanguage), translationTargets,
                savedSourceFiles, savedSegments, savedLinkedDomainProfileId, sensitivitySettings,
                offScriptBehavior, automaticRecovery, true, false, showPosition,
                createdAt, updatedAt,
                preservedPreparedContextVersion,
                preservedAudioTargets, preservedAudioRegenerationTargets,
                normalizedDomain, normalizedKeywords, preferredVoices,
                WorkspaceRevision: workspaceRevision,
                PreparedAudioTtsQuality: ttsQuality,
                AudioSpeechStyle: speechStyle,
                CorrectionPreferences: SaveCorrectionOptions(correctionOptions, selectedScript?.CorrectionPreferences));
            // The closure reassigns the captured profile, so the value returned from it, not the
            // local, is what gets applied afterwards.
            var saved = await Task.Run(async () =>
            {
                // The linked profile is searched in both quality tiers. A missing profile or a
                // different source language throws InvalidDataException, and its message is shown
                // to the user.
                if (profile.LinkedDomainProfileId is { } linkedId)
                {
                    var linked = workspace.LoadDomainProfiles(userId, DomainTranslationQuality.Default)
                        .Concat(workspace.LoadDomainProfiles(userId, DomainTranslationQuality.HighAccuracy))
                        .FirstOrDefault(item => item.Id == linkedId)
                        ?? throw new InvalidDataException("Hồ sơ Chuyên ngành liên kết không còn trên máy này.");
                    if (!linked.SourceLanguage.Equals(profile.SourceLanguage, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Ngôn ngữ nguồn của hồ sơ Chuyên ngành khác kịch bản.");
                    }
                }

                var savedSource = sourceFile;
                // Content is written only for a newly picked file on a non-live-only profile. The
                // stored source record returned by the workspace replaces the draft record in the
                // profile.
                if (fileToSave is not null && savedSource is not null && profile.Kind != "live-only")
                {
                    using var input = new MemoryStream(fileToSave.Content);
                    savedSource = await workspace.SaveScriptSourceAsync(userId, scriptIdToSave, input, savedSource);
                    profile = profile with { SourceFiles = [savedSource] };
                }

                // SaveScript returns the stored profile, and that returned profile is the one the
                // UI receives.
                profile = workspace.SaveScript(userId, profile);
                return (Profile: profile, SourceFile: savedSource);
            });
            // The write has already completed at this point. A user or version change only
            // prevents this stale result from updating the current view.
            if (!IsCurrentScriptWorkspace(userId, version))
            {
                return;
            }

            // The pending draft is cleared only after a successful save, so a failed save keeps
            // the picked file available for another try.
            pendingScriptFile = null;
            pendingGoogleScriptVoices.Clear();
            HasPendingScriptFile = false;
            scriptSourceFile = saved.SourceFile;
            ApplySavedScriptProfile(saved.Profile);
            IsScriptConfigurationOpen = false;
        }
        catch (Exception exception)
        {
            // The draft-loading flag is reset so that a failure cannot leave it set.
            loadingScriptDraft = false;
            diagnosticLog.Write(DiagnosticLogLevel.Error, "script.save_failed", exception: exception);
            if (IsCurrentScriptWorkspace(userId, version))
            {
                // Only InvalidDataException messages reach the user; any other failure shows a
                // generic hint about write permissions.
                ShowErrorAlert("Không lưu được kịch bản", [exception is InvalidDataException ? exception.Message : "Hãy kiểm tra quyền ghi trong thư mục ứng dụng."]);
            }
        }
        finally
        {
            // The busy flag is cleared on every exit, including the early return after a version
            // mismatch.
            IsScriptWorkspaceBusy = false;
        }
    }

    [RelayCommand]
    private void OpenScriptTranslations() => OpenScriptTranslationsForTarget(null);

    /// <summary>
    /// Opens the editor filtered to the language of the clicked row, or unfiltered when the row is
    /// null.
    /// </summary>
    [RelayCommand]
    private void OpenScriptTargetTranslations(ScriptPreparedTargetRow? row) => OpenScriptTranslationsForTarget(row?.Language);

    /// <summary>
    /// Nothing opens while a script operation or a session is running. An unsaved draft that has
    /// segments takes precedence over the selected saved profile.
    /// </summary>
    private void OpenScriptTranslationsForTarget(string? targetFilter)
    {
        if (IsScriptBusy || IsScriptPreparationBusy || IsRunning)
        {
            return;
        }
        if (pendingScriptFile is not null && scriptSegments.Count > 0)
        {
            editingPendingScriptTranslations = true;
            scriptTranslationEditorProfile = null;
            ScriptTranslationRows.Clear();
            // An unsaved draft has no stored target list, so the targets come from the currently
            // enabled routes, optionally narrowed to the one filtered language.
            var targets = Routes.Where(route => route.Enabled).Select(route => ProviderLanguageCode(route.Language))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(target => targetFilter is null || string.Equals(target, targetFilter, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // One row is created per segment and target, in sequence order, with a 1-based display
            // number; for example, 3 segments and 2 targets give 6 rows.
            foreach (var segment in scriptSegments.OrderBy(item => item.Sequence))
            {
                foreach (var target in targets)
                {
                    // A target without a translation gets a row with empty text and source, so it
                    // can be filled in by hand.
                    segment.PreparedTranslations.TryGetValue(target, out var translation);
                    ScriptTranslationRows.Add(new ScriptTranslationRow(
                        segment.Id,
                        segment.Sequence + 1,
                        target,
                        segment.SourceText,
                        translation?.Text ?? string.Empty,
                        translation?.Source ?? string.Empty,
                        string.Join(", ", segment.DynamicTokens.Select(token => token.ScriptValue))));
                }
            }

            // The summary counts all draft segments and the targets that remain after filtering.
            ScriptTranslationsSummary = $"{scriptSegments.Count} đoạn · {targets.Length} ngôn ngữ đích. " +
                "Sửa bản dịch rồi lưu; nội dung sửa tay sẽ không bị dịch lại tự động.";
            IsScriptTranslationsOpen = true;
            return;
        }

        if (SelectedScriptProfile is not { } script)
        {
            return;
        }
        OpenScriptTranslationsFor(script, targetFilter, returnToPreparation: false);
    }

    /// <summary>
    /// Builds the editor rows from a stored profile's own target languages and remembers whether
    /// saving or closing should return to the preparation dashboard.
    /// </summary>
    private void OpenScriptTranslationsFor(ScriptTranslationProfile script, string? targetFilter, bool returnToPreparation)
    {
        if (IsScriptBusy || IsScriptPreparationBusy || IsRunning)
        {
            return;
        }
        editingPendingScriptTranslations = false;
        scriptTranslationEditorProfile = script;
        returnToScriptPreparationAfterEditing = returnToPreparation;
        ScriptTranslationRows.Clear();
        foreach (var segment in script.Segments.OrderBy(item => item.Sequence))
        {
            // The target filter is compared case-insensitively. A null filter keeps every target
            // language of the profile.
            var targets = script.TargetLanguages.Where(target => targetFilter is null
                || string.Equals(target, targetFilter, StringComparison.OrdinalIgnoreCase));
            foreach (var target in targets)
            {
                segment.PreparedTranslations.TryGetValue(target, out var translation);
                ScriptTranslationRows.Add(new ScriptTranslationRow(
                    segment.Id,
                    segment.Sequence + 1,
                    target,
                    segment.SourceText,
                    translation?.Text ?? string.Empty,
                    translation?.Source ?? string.Empty,
                    string.Join(", ", segment.DynamicTokens.Select(token => token.ScriptValue))));
            }
        }
        var prefix = $"{script.Segments.Count} đoạn · ";
        // With a filter, the summary names the language using its catalog display name, or the raw
        // code when the catalog has no entry.
        var suffix = targetFilter is null
            ? $"{script.TargetLanguages.Count} ngôn ngữ đích"
            : SupportedLanguageCatalog.ByCode(targetFilter)?.DisplayName ?? targetFilter;
        ScriptTranslationsSummary = prefix + suffix + ". Sửa bản dịch rồi lưu; nội dung sửa tay sẽ không bị dịch lại tự động.";
        IsScriptTranslationsOpen = true;
    }

    /// <summary>
    /// Merges the editor rows into segment translations. A draft is updated in memory only, while a
    /// stored profile is saved and then either refreshed in the preparation view or reapplied to
    /// the configuration view.
    /// </summary>
    [RelayCommand]
    private async Task SaveScriptTranslations()
    {
        if (applicationShutdownTask is not null)
        {
            return;
        }

        using var workspaceWrite = OwnWorkspaceWrite();
        if (IsScriptBusy || !IsScriptTranslationsOpen || IsScriptPreparationBusy || IsRunning)
        {
            return;
        }
        // Draft edits are merged into the in-memory segments only; they reach disk later, when the
        // profile itself is saved.
        if (editingPendingScriptTranslations)
        {
            scriptSegments = ApplyScriptTranslationRows(scriptSegments);
            RefreshScriptPreparedTargets();
            RebuildPendingScriptAudioTargets();
            editingPendingScriptTranslations = false;
            IsScriptTranslationsOpen = false;
            return;
        }
        // The profile the editor was opened for takes precedence over the current selection.
        if (currentAuthentication is null || translationWorkspace is null ||
            (scriptTranslationEditorProfile ?? SelectedScriptProfile) is not { } script)
        {
            return;
        }

        var userId = currentAuthentication.UserId;
        var workspace = translationWorkspace;
        // The editor version guards the configuration path. The parent version belongs to the view
        // the editor returns to, and it alone decides whether the editor closes.
        var version = scriptTranslationEditorVersion;
        var returnToPreparation = returnToScriptPreparationAfterEditing;
        var parentVersion = returnToPreparation
            ? scriptPreparationViewVersion
            : scriptConfigurationVersion;
        IsScriptWorkspaceBusy = true;
        try
        {
            var segments = ApplyScriptTranslationRows(script.Segments);
            var updated = script with { Segments = segments, UpdatedAt = DateTimeOffset.UtcNow };
            // This copy carries the dialog's current kind and audio selections. It is used only to
            // rebuild the audio rows and is never saved.
            var audioDraft = updated with { Kind = SelectedScriptKind.Id, AudioVoiceIds = ScriptVoicePreferences(script),
                AudioTargetLanguages = ScriptAudioTargets.Where(row => row.IsRequested).Select(row => row.Language).ToArray(),
                AudioRegenerationTargetLanguages = ScriptAudioTargets.Where(row => row.RegenerateRequested).Select(row => row.Language).ToArray()
            };
            var saved = await Task.Run(() => workspace.SaveScript(userId, updated));
            updated = saved;
            // Translated segments per target language, counted from the saved translations.
            var segmentCounts = updated.TargetLanguages.Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(
                target => target,
                target => updated.Segments.Count(segment => segment.PreparedTranslations.ContainsKey(target)),
                StringComparer.OrdinalIgnoreCase);
            // The preparation path continues even after an editor version change, so that its
            // session copy and counters still pick up the saved translations.
            if (!returnToPreparation && !IsCurrentScriptWorkspace(userId, version))
            {
                return;
            }

            if (returnToPreparation)
            {
                // Session scripts are immutable records, so the edited one is replaced with a copy
                // carrying the new prepared translations.
                sessionScripts = sessionScripts.Select(item => item.Id == updated.Id ? item with
                {
                    PreparedContextVersion = updated.PreparedContextVersion,
                    Segments = updated.Segments,
                    WorkspaceRevision = updated.WorkspaceRevision
                } : item).ToArray();
                // Only rows for this script whose language appears among the saved targets get a
                // new translated-segment count.
                foreach (var item in ScriptPreparationTargets.Where(row => row.ScriptId == updated.Id))
                {
                    if (segmentCounts.TryGetValue(item.TargetLanguage, out var completed))
                    {
                        item.TranslatedSegments = completed;
                    }
                }
                // The editor closes only if the preparation view it returns to is still the same
                // version.
                if (IsCurrentScriptWorkspace(userId, parentVersion))
                {
                    scriptTranslationEditorProfile = null;
                    returnToScriptPreparationAfterEditing = false;
                    IsScriptTranslationsOpen = false;
                }
            }
            else
            {
                // On the configuration path, the saved profile is reselected, then the prepared
                // targets and audio rows are rebuilt from the merged segments and the audio draft.
                ApplySavedScriptProfile(updated);
                scriptSegments = segments;
                RefreshScriptPreparedTargets();
                RebuildScriptAudioTargets(audioDraft);
                if (IsCurrentScriptWorkspace(userId, parentVersion))
                {
                    scriptTranslationEditorProfile = null;
                    IsScriptTranslationsOpen = false;
                }
            }
        }
        catch (Exception exception)
        {
            loadingScriptDraft = false;
            diagnosticLog.Write(DiagnosticLogLevel.Error, "script.translation_edit_failed", exception: exception);
            if (IsCurrentScriptWorkspace(userId, version))
            {
                ShowErrorAlert("Không lưu được bản dịch", [exception is InvalidDataException ? exception.Message : "Hãy kiểm tra dữ liệu và quyền ghi trên máy."]);
            }
        }
        finally
        {
            IsScriptWorkspaceBusy = false;
        }
    }

    /// <summary>
    /// Inserts the profile into ScriptProfiles, or replaces the entry with the same Id in place,
    /// and selects it. The draft-loading flag is set for the duration and cleared even if an update
    /// throws.
    /// </summary>
    private void ApplySavedScriptProfile(ScriptTranslationProfile profile)
    {
        loadingScriptDraft = true;
        try
        {
            var index = ScriptProfiles.ToList().FindIndex(item => item.Id == profile.Id);
            if (index < 0)
            {
                ScriptProfiles.Add(profile);
            }
            else
            {
                ScriptProfiles[index] = profile;
            }
            SelectedScriptProfile = profile;
        }
        finally
        {
            loadingScriptDraft = false;
        }
    }

    /// <summary>
    /// Returns new segments whose translations merge the editor rows, grouped by segment id. A row
    /// counts as edited only if its trimmed text differs from its OriginalText.
    /// </summary>
    private ScriptSegment[] ApplyScriptTranslationRows(IReadOnlyList<ScriptSegment> sourceSegments)
    {
        var rows = ScriptTranslationRows.GroupBy(row => row.SegmentId)
            .ToDictionary(group => group.Key, group => group.ToArray());
        return sourceSegments.Select(segment =>
        {
            // The dictionary is copied, with case-insensitive keys, so the input segment's
            // translations are never modified.
            var translations = new Dictionary<string, ScriptPreparedTranslation>(segment.PreparedTranslations, StringComparer.OrdinalIgnoreCase);
            if (rows.TryGetValue(segment.Id, out var editedRows))
            {
                foreach (var row in editedRows.Where(item => (item.Text?.Trim() ?? string.Empty) != item.OriginalText))
                {
                    // Clearing a row's text removes that language's translation from the segment.
                    if (string.IsNullOrWhiteSpace(row.Text))
                    {
                        translations.Remove(row.TargetLanguage);
                    }
                    else
                    {
                        // An edited translation is marked "manual" with its version incremented,
                        // for example from 2 to 3. A translation that did not exist before starts
                        // at version 1.
                        translations[row.TargetLanguage] = new ScriptPreparedTranslation(
                            row.Text.Trim(),
                            "manual",
                            translations.TryGetValue(row.TargetLanguage, out var existing) ? existing.Version + 1 : 1);
                    }
                }
            }

            return segment with { PreparedTranslations = translations };
        }).ToArray();
    }

    /// <summary>
    /// Closes the editor without saving, so the rows are discarded. If the editor was opened from
    /// the preparation dashboard, that dashboard is reopened.
    /// </summary>
    [RelayCommand]
    private void CloseScriptTranslations()
    {
        IsScriptTranslationsOpen = false;
        scriptTranslationEditorProfile = null;
        editingPendingScriptTranslations = false;
        if (returnToScriptPreparationAfterEditing)
        {
            IsScriptPreparationDashboardOpen = true;
        }
        returnToScriptPreparationAfterEditing = false;
    }

    /// <summary>
    /// Stops pending cache checks and any running import, closes every sub-dialog, and discards the
    /// unsaved draft file and its captured voices. An import that finishes afterwards sees the
    /// dialog closed and applies nothing.
    /// </summary>
    [RelayCommand]
    private void CloseScriptConfiguration()
    {
        foreach (var row in ScriptAudioTargets)
        {
            row.CancelCacheCheck();
        }
        IsScriptContentPreviewOpen = false;
        scriptImportCancellation?.Cancel();
        IsScriptDeleteConfirmationOpen = false;
        IsScriptRenameOpen = false;
        IsScriptTranslationsOpen = false;
        scriptTranslationEditorProfile = null;
        editingPendingScriptTranslations = false;
        returnToScriptPreparationAfterEditing = false;
        pendingScriptFile = null;
        pendingGoogleScriptVoices.Clear();
        HasPendingScriptFile = false;
        IsScriptConfigurationOpen = false;
    }
}
