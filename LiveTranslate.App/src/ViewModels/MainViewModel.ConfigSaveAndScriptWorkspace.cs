/*
 * Loads fixture rows for the recordings list and decides when release highlights open on Home. It
 * also queues configuration saves so that only one background write loop runs at a time, and
 * manages the script workspace. SaveConfigurationCoreAsync builds an ApplicationSettings snapshot,
 * keeps only the newest unwritten snapshot, and starts DrainConfigurationWritesAsync only when no
 * drain is running. Callers await the shared configurationWriteCompletion task. Noise-gate
 * preferences are stored per microphone endpoint and saved through the same path, and loading
 * flags suppress saves while stored values are being applied. The script part maps section numbers
 * to visibility properties, derives correction languages and domain, and rebuilds the
 * prepared-target and audio-target rows.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.OpenAI;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Loads fictional row states for visual acceptance without a signed-in account or live media.
    /// No network, recording, credential, or configuration writes occur.
    /// </summary>
    internal void SetRecordingListCaptureFixtures()
    {
        // Capture mode is set first, then existing archives are cleared so the list holds only the
        // seven fixture rows built below.
        IsRecordingListCapture = true;
        RecordingArchives.Clear();
        // The fixed start time keeps the fixture timestamps reproducible, and each row is dated 8
        // minutes earlier than the one before it.
        var start = new DateTimeOffset(2026, 9, 24, 15, 43, 0, TimeSpan.FromHours(7));
        for (var index = 0; index < 7; index++)
        {
            // For index 0 this parses to an id ending in 000000000001, and the "N" format renders
            // it as 32 hex digits without hyphens, which serve as both the row-state key and the
            // folder name.
            var id = Guid.Parse($"00000000-0000-0000-0000-{index + 1:000000000000}");
            // The stored row state is copied with the selection forced, so only rows 0 and 2
            // appear selected.
            var ui = GetRecordingRowState(id.ToString("N")) with
            {
                IsSelected = index is 0 or 2
            };
            // Only row 2 shows an active upload, at 15 percent, so the list displays one
            // in-progress row.
            var progress = new RecordingUploadProgress();
            if (index == 2) { progress.IsActive = true; progress.Percent = 15; progress.FileName = "segment-0002.wav"; }
            // Duration is 40 + 12·index seconds and size is 5,900,000 + 500,000·index bytes, so
            // index 6 gives 112 s and 8,900,000 bytes. Rows 3 and 5 get the uploaded cloud label,
            // and each row lists 13 files of 100 bytes.
            RecordingArchives.Add(new RecordingArchiveItem(
                Path.Combine(automaticRecordingRootDirectory, id.ToString("N")),
                start.AddMinutes(-index * 8),
                TimeSpan.FromSeconds(40 + index * 12),
                5_900_000 + index * 500_000,
                2,
                2,
                "Đã lưu",
                false)
            {
                Ui = ui,
                UploadProgress = progress,
                SourceLanguageCode = "vi",
                TargetLanguageCodes = ["en", "ja"],
                CloudStatusLabel = index is 3 or 5 ? "Đã tải lên Firebase Storage" : "Chưa tải lên cloud",
                Files = Enumerable.Range(0, 13).Select(number => new RecordingArchiveFile(
                    $"fixture-{number}.wav", 100, null)).ToArray()
            });
        }
        // Set after the loop so the flag is raised only once the collection is already filled.
        HasRecordingArchives = true;
        RefreshRecordingListUi();
    }

    /// <summary>Formats recording sizes for list rows in decimal units.</summary>
    private static string FormatRecordingListSize(long bytes)
    {
        // Uses decimal thresholds, with two decimals for GB and one for MB and KB: 5,900,000 gives
        // "5.9 MB", 1,234,567,890 gives "1.23 GB", and 999 gives "999 B".
        return bytes >= 1_000_000_000 ? $"{bytes / 1_000_000_000d:0.##} GB"
            : bytes >= 1_000_000 ? $"{bytes / 1_000_000d:0.#} MB"
            : bytes >= 1_000 ? $"{bytes / 1_000d:0.#} KB"
            : $"{bytes} B";
    }

    /// <summary>Whether saving the release highlights choice failed.</summary>
    public bool HasReleaseHighlightsError => !string.IsNullOrEmpty(ReleaseHighlightsError);

    /// <summary>Highlights of the current release document, or none.</summary>
    public IReadOnlyList<ReleaseHighlight> ReleaseHighlightItems => releaseHighlights?.Document?.Highlights ?? Array.Empty<ReleaseHighlight>();

    /// <summary>Display version of the release document.</summary>
    public string ReleaseHighlightsVersion => "GalrerelInterAI " + (releaseHighlights?.Document?.Version);

    /// <summary>DEV for development-channel documents, otherwise PROD.</summary>
    public string ReleaseHighlightsChannel =>
        releaseHighlights?.Document?.Channel == "dev" ? "DEV" : "PROD";

    /// <summary>True when the signed-in user has release highlights to show that were not presented this session.</summary>
    private bool HasPendingReleaseHighlights =>
        currentAuthentication is { } authentication &&
        !releaseHighlightsPresentedUsers.Contains(authentication.UserId) &&
        (releaseHighlights?.ShouldShow(authentication.UserId) ?? false);

    /// <summary>Opens release highlights once Home is shown and no other dialog or task is active.</summary>
    internal void NotifyHomePresented()
    {
        // Opens the dialog only when no login, loading, running session, account closure,
        // shutdown, update check or other modal is active, and when the user still has highlights
        // pending; otherwise the call does nothing.
        if (IsLoginVisible || IsLoginBusy || !IsHome || IsConfigurationLoading || IsRunning ||
            HasPendingAccountClosure || applicationShutdownTask is not null ||
            !HasPendingReleaseHighlights || IsReleaseHighlightsOpen || IsUpdateModalOpen ||
            IsErrorAlertOpen || IsStartErrorAlertOpen || IsSettingsModalOpen || IsExitConfirmationOpen || IsLogoutConfirmationOpen ||
            IsHelpOpen || IsAudioInputChooserOpen || IsTranscriptModalOpen || IsAudioDiagnosticsOpen ||
            IsRecordingsModalOpen || IsPresentationManagerOpen || IsOutputLimitAlertOpen ||
            IsEditorOpen || IsPreflightOpen || IsCheckingForUpdates || IsDomainConfigurationOpen ||
            IsScriptConfigurationOpen || IsUnsavedDialogOpen || IsUsageDetailsOpen) return;
        // The checkbox and any earlier save error are reset on every opening, so a previous choice
        // does not carry over.
        DoNotShowReleaseHighlightsAgain = false;
        ReleaseHighlightsError = string.Empty;
        IsReleaseHighlightsOpen = true;
    }

    [RelayCommand]
    private void CloseReleaseHighlights()
    {
        // Ignores a close request when the dialog is not open, so a second close does nothing.
        if (!IsReleaseHighlightsOpen) return;
        var userId = currentAuthentication?.UserId;
        // Dismissal is persisted only when the box is ticked. An IO or access failure keeps the
        // dialog open with an error, so the user can retry or untick the box to close it.
        if (userId is not null && DoNotShowReleaseHighlightsAgain)
        {
            try { releaseHighlights?.Dismiss(userId); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                ReleaseHighlightsError = "Chưa lưu được lựa chọn. Hãy thử lại hoặc bỏ chọn để đóng.";
                return;
            }
        }
        // The user is recorded as presented for this session whether or not dismissal was saved,
        // which makes HasPendingReleaseHighlights false and stops NotifyHomePresented from
        // reopening the dialog.
        if (userId is not null) releaseHighlightsPresentedUsers.Add(userId);
        IsReleaseHighlightsOpen = false;
        // The update check starts only after the highlights dialog closes, and it is not awaited
        // here.
        CheckForUpdatesAsync();
    }

    /// <summary>
    /// Returns the shared initialization task, so every caller awaits the same single configuration
    /// load.
    /// </summary>
    public Task InitializeConfigurationAsync() => configurationInitializationCompletion;

    public bool HasAudioInputRestoreMessage => !string.IsNullOrWhiteSpace(AudioInputRestoreMessage);

    /// <summary>
    /// Returns whichever write task is current at the moment of the call; a new task replaces it
    /// each time a drain starts.
    /// </summary>
    internal Task ConfigurationWriteCompletion => configurationWriteCompletion;

    /// <summary>
    /// Clamps the custom threshold into the allowed range, so snapshots and the live session always
    /// receive a value within the limits.
    /// </summary>
    private NoiseGateSettings CurrentNoiseGateSettings() => new(
        SelectedNoiseGateMode.Id,
        Math.Clamp(CustomNoiseGateThresholdDb, NoiseGateSettings.MinimumThresholdDb, NoiseGateSettings.MaximumThresholdDb));

    /// <summary>
    /// A saved entry that is not enabled keeps its threshold but is applied as Disabled, and an
    /// unknown or null endpoint falls back to Disabled with the default threshold.
    /// </summary>
    private void ApplyNoiseGatePreference(string? endpointId)
    {
        var preference = endpointId is not null && microphoneNoiseGates.TryGetValue(endpointId, out var saved)
            ? new NoiseGateSettings(
                saved.Enabled ? saved.Mode : NoiseGateMode.Disabled,
                saved.CustomThresholdDb)
            // New devices start with the gate off.
            : new NoiseGateSettings(NoiseGateMode.Disabled, NoiseGateSettings.DefaultThresholdDb);
        // SaveCurrentNoiseGatePreference returns early while this flag is set, so applying a
        // stored preference does not write it straight back. The finally clears the flag even if
        // an assignment throws.
        loadingNoiseGateConfiguration = true;
        try
        {
            // First throws if NoiseGateModes has no option whose Id matches the stored mode.
            SelectedNoiseGateMode = NoiseGateModes.First(option => option.Id == preference.Mode);
            CustomNoiseGateThresholdDb = preference.CustomThresholdDb;
        }
        finally
        {
            loadingNoiseGateConfiguration = false;
        }
    }

    private void SaveCurrentNoiseGatePreference()
    {
        // Skips saving while any configuration is being applied, or when no microphone is
        // selected, because the entry is keyed by microphone id.
        if (loadingSavedConfiguration || loadingNoiseGateConfiguration || SelectedMicrophone is null) return;
        var settings = CurrentNoiseGateSettings();
        // Replaces any earlier entry for this endpoint, with Enabled derived from whether the mode
        // is anything other than Disabled.
        microphoneNoiseGates[SelectedMicrophone.Id] = new SavedMicrophoneNoiseGate(
            SelectedMicrophone.Id,
            settings.Mode,
            settings.CustomThresholdDb,
            settings.Mode != NoiseGateMode.Disabled);
        // A pending retry restarts with the latest choice.
        if (resumeRequest is not null) resumeRequest = resumeRequest with { NoiseGate = settings };
        // Applies the settings to the live session only while running; the returned result is
        // logged as appliedToCurrentSession.
        bool appliedToActiveSession = IsRunning && session.SetNoiseGate(settings);
        diagnosticLog.Write(DiagnosticLogLevel.Information, "noise_gate.settings_changed", new Dictionary<string, object?>
        {
            ["mode"] = settings.Mode.ToString(),
            ["thresholdDb"] = settings.CustomThresholdDb,
            ["sessionActive"] = IsRunning,
            ["appliedToCurrentSession"] = appliedToActiveSession
        });
        // Saves without a status message and without awaiting the write.
        SaveConfigurationCore(false);
    }

    /// <summary>
    /// The user command requests a status message once the write finishes.
    /// </summary>
    [RelayCommand]
    private Task SaveConfiguration() => SaveConfigurationCoreAsync(showStatus: true);

    /// <summary>
    /// Discards the task; errors from the write are logged in the drain and never rethrown to the
    /// caller.
    /// </summary>
    private void SaveConfigurationCore(bool showStatus) =>
        _ = SaveConfigurationCoreAsync(showStatus);

    private Task SaveConfigurationCoreAsync(bool showStatus)
    {
        // With no settings store nothing is written, and only a user-initiated save reports that.
        if (settings is null)
        {
            if (showStatus) StatusMessage = "Chế độ kiểm thử không ghi cấu hình ra đĩa.";
            return Task.CompletedTask;
        }
        // Never save before the saved configuration has been loaded.
        if (IsConfigurationLoading) return configurationInitializationCompletion;
        // While saved configuration is loading, an account is closing or the application is
        // shutting down, the request is dropped and the caller gets the current write task, which
        // may already be complete.
        if (loadingSavedConfiguration || HasPendingAccountClosure || applicationShutdownTask is not null)
            return configurationWriteCompletion;
        // An unsaved language draft blocks the save, and only a user-initiated save shows the
        // error alert.
        if (HasLanguageChanges)
        {
            if (showStatus) ShowErrorAlert("Không thể lưu cấu hình",
                ["Hãy Lưu hoặc Hủy bản nháp ngôn ngữ trước khi lưu cấu hình."]);
            return Task.CompletedTask;
        }
        // The microphone id is stored only when the selected source type is Microphone; any other
        // type stores null.
        var microphone = SelectedAudioInputSourceType == AudioInputSourceType.Microphone ? SelectedAudioInputSource?.SourceId : null;
        // A local copy makes the null check and FromSelection see the same value. When nothing is
        // selected, the previously saved source is written again, so the stored choice is kept.
        var selectedAudioInputSource = SelectedAudioInputSource;
        var snapshot = new ApplicationSettings(1, SourceLanguage,
            microphone, Routes.Select(r => new SavedOutput(r.Id, r.Alias, r.Language, r.LanguageCode, r.EndpointId, r.DeviceName, r.Enabled, r.Volume, r.IsMuted)).ToArray(),
            [.. microphoneNoiseGates.Values],
            rememberedRecordingReviewOutputEndpointId,
            presentationPreferences,
            SelectedAiProvider,
            selectedAudioInputSource is not null
                ? SavedAudioInputSource.FromSelection(selectedAudioInputSource)
                : savedAudioInputSource,
            ContinueChromeOriginalAudio,
            chromeAutomaticConnectionEnabled);
        // Only the latest pending snapshot is written; a pending request to show status is kept.
        var write = new ConfigurationWrite(snapshot, showStatus || (pendingConfigurationWrite?.ShowStatus ?? false),
            ++configurationWriteVersion, currentAuthentication?.UserId);
        // Replaces any write that has not yet been taken. For example, three saves made while a
        // write is in progress collapse into one write of the third snapshot, which still shows
        // status if any of them asked for it.
        pendingConfigurationWrite = write;
        // A new drain starts only when none is running; otherwise the running loop picks up this
        // pending write. RunContinuationsAsynchronously keeps awaiters from running inline inside
        // TrySetResult.
        if (configurationWriteCompletion.IsCompleted)
        {
            var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            configurationWriteCompletion = completed.Task;
            // NotifyModePreferenceAvailability runs here when a new write task begins, and again
            // in the drain's finally when it completes.
            NotifyModePreferenceAvailability();
            _ = DrainConfigurationWritesAsync(completed);
        }
        return configurationWriteCompletion;
    }

    private async Task DrainConfigurationWritesAsync(TaskCompletionSource completed)
    {
        try
        {
            // The pending write is taken and cleared before awaiting, so saves made during the
            // await set a new pending write for the next pass; the loop ends when none arrived.
            while (pendingConfigurationWrite is { } write)
            {
                pendingConfigurationWrite = null;
                try
                {
                    // The file write runs on the thread pool. Without ConfigureAwait(false), the
                    // status and alert updates below resume on the captured synchronization
                    // context.
                    await Task.Run(() => settings!.Save(write.Snapshot));
                    // Records the version of the newest write that succeeded.
                    successfulConfigurationWriteVersion = write.Version;
                    diagnosticLog.Write(DiagnosticLogLevel.Debug, "configuration.saved", new Dictionary<string, object?>
                    { ["outputCount"] = write.Snapshot.Outputs.Count, ["microphonePreferenceCount"] = write.Snapshot.MicrophoneNoiseGates?.Count ?? 0, ["userInitiated"] = write.ShowStatus });
                    // Status is shown only for a user-initiated write that
                    // IsCurrentConfigurationWrite accepts.
                    if (write.ShowStatus && IsCurrentConfigurationWrite(write))
                        StatusMessage = "Đã lưu cấu hình cục bộ. Không lưu thông tin xác thực, transcript hoặc âm thanh trong tệp cấu hình.";
                }
                catch (Exception error)
                {
                    // A failure is logged and does not stop the loop, so later pending writes are
                    // still attempted.
                    diagnosticLog.Write(DiagnosticLogLevel.Error, "configuration.save_failed", new Dictionary<string, object?> { ["userInitiated"] = write.ShowStatus }, error);
                    if (write.ShowStatus && IsCurrentConfigurationWrite(write))
                        ShowErrorAlert("Không thể lưu cấu hình", ["Kiểm tra quyền ghi, dung lượng đĩa và phiên bản tệp. Dữ liệu cũ chưa bị ghi đè."]);
                }
            }
        }
        finally
        {
            // The task is always completed, never faulted, so awaiters of
            // configurationWriteCompletion never see write errors.
            completed.TrySetResult();
            NotifyModePreferenceAvailability();
        }
    }

    public ObservableCollection<ScriptPreparedTargetRow> ScriptSessionLanguages { get; }

    [RelayCommand]
    private void CloseScriptContentPreview() => IsScriptContentPreviewOpen = false;

    [RelayCommand]
    private void PreviewScriptContent(string mode)
    {
        // With no segments the preview stays closed.
        if (scriptSegments.Count == 0) return;
        // Mode "segments" prefixes each segment with its 1-based number (Sequence 0 becomes "1.
        // text"); any other mode joins the raw text. Segments are separated by a blank line.
        ScriptContentPreviewTitle = mode == "segments" ? "Các đoạn kịch bản" : "Nội dung kịch bản";
        ScriptContentPreviewText = string.Join("\n\n", scriptSegments.OrderBy(segment => segment.Sequence)
            .Select(segment => mode == "segments"
                ? $"{segment.Sequence + 1}. {segment.SourceText}"
                : segment.SourceText));
        IsScriptContentPreviewOpen = true;
    }

    /// <summary>
    /// Section numbers are 1 general, 2 corrections, 3 terms, 4 content, 5 prepared, 6 recognition
    /// and 7 audio; each Show command sets one and each Is property tests one.
    /// </summary>
    public bool IsScriptCorrectionsSection => SelectedScriptSection == 2;
    public bool IsScriptTermsSection => SelectedScriptSection == 3;

    [RelayCommand]
    private void ShowScriptCorrections() => SelectedScriptSection = 2;
    [RelayCommand]
    private void ShowScriptTerms() => SelectedScriptSection = 3;

    public bool IsScriptGeneralSection => SelectedScriptSection == 1;
    public bool IsScriptContentSection => SelectedScriptSection == 4;
    public bool IsScriptPreparedSection => SelectedScriptSection == 5;
    public bool IsScriptRecognitionSection => SelectedScriptSection == 6;
    public bool IsScriptAudioSection => SelectedScriptSection == 7;

    [RelayCommand]
    private void ShowScriptGeneral() => SelectedScriptSection = 1;
    [RelayCommand]
    private void ShowScriptContent() => SelectedScriptSection = 4;
    [RelayCommand]
    private void ShowScriptPrepared() => SelectedScriptSection = 5;
    [RelayCommand]
    private void ShowScriptRecognition() => SelectedScriptSection = 6;
    [RelayCommand]
    private void ShowScriptAudio() => SelectedScriptSection = 7;

    /// <summary>
    /// The workspace counts as busy while either an import or a workspace operation runs.
    /// </summary>
    public bool IsScriptBusy => IsScriptImportBusy || IsScriptWorkspaceBusy;
    /// <summary>
    /// Matched by the linked profile id; null when nothing is linked or no profile has that id.
    /// </summary>
    public DomainTranslationProfile? ScriptSupportProfile =>
        scriptSupportProfiles.FirstOrDefault(item => item.Id == SelectedLinkedDomainProfile?.Id);
    /// <summary>
    /// The sentinel "Theo hồ sơ liên kết" means the linked profile's domain is used, falling back
    /// to "Chung" when there is none.
    /// </summary>
    public string EffectiveScriptCorrectionDomain => ScriptDomain != "Theo hồ sơ liên kết" ? ScriptDomain : ScriptSupportProfile?.Domain ?? "Chung";
    public string ScriptCorrectionSourceLanguage => SelectedScriptProfile?.SourceLanguage ?? ProviderLanguageCode(SourceLanguage);
    /// <summary>
    /// Uses the first profile target that differs from the source, ignoring case, then the first
    /// enabled route language that differs. Otherwise it falls back: source "en" gives "vi", and
    /// any other source gives "en".
    /// </summary>
    public string ScriptCorrectionTargetLanguage =>
        SelectedScriptProfile?.TargetLanguages.FirstOrDefault(target => !target.Equals(ScriptCorrectionSourceLanguage, StringComparison.OrdinalIgnoreCase)) ??
        Routes.Where(route => route.Enabled).Select(route => ProviderLanguageCode(route.Language)).FirstOrDefault(target => !target.Equals(ScriptCorrectionSourceLanguage, StringComparison.OrdinalIgnoreCase)) ?? (ScriptCorrectionSourceLanguage == "en" ? "vi" : "en");
    public IReadOnlyList<string> ScriptDomainCategories
    {
        get
        {
            // Builds a new array on each read, with the sentinel option appended after all domain
            // categories.
            var categories = new string[DomainCategories.Count + 1];
            int index = 0;
            foreach (string category in DomainCategories) categories[index++] = category;
            categories[index] = "Theo hồ sơ liên kết";
            return categories;
        }
    }
    /// <summary>
    /// Analysis counts as complete as soon as at least one segment exists.
    /// </summary>
    public bool IsScriptAnalysisComplete => ScriptSegmentCount > 0;
    public string ScriptAnalysisCaption => IsScriptAnalysisComplete
        ? $"Đã phân tích: {ScriptSegmentCount} đoạn · {ScriptWordCount} từ · {ScriptDynamicValueCount} giá trị động"
        : "Chưa có nội dung kịch bản để phân tích.";
    public double ScriptMatchConfidence
    {
        // Uses 0.87 when no sensitivity option is selected.
        get => SelectedScriptSensitivity?.Settings.HighConfidenceThreshold ?? 0.87;
        set
        {
            // Clamps to 0.6–0.99 and ignores changes under 0.001, so small slider jitter does not
            // rebuild the custom option.
            var threshold = Math.Clamp(value, 0.6, 0.99);
            if (Math.Abs(threshold - ScriptMatchConfidence) < 0.001) return;
            var current = SelectedScriptSensitivity?.Settings ?? new ScriptMatchingSettings(0.87, 0.68, 8, 3, 0.82);
            // Medium stays at least 0.05 below high and recovery equals high. From the defaults,
            // 0.9 keeps medium at 0.68, while 0.7 lowers it to 0.65.
            var continuous = current with
            {
                HighConfidenceThreshold = threshold,
                MediumConfidenceThreshold = Math.Min(current.MediumConfidenceThreshold,
                    threshold - 0.05),
                RecoveryThreshold = threshold
            };
            var custom = new ScriptSensitivityOption("Tùy chỉnh", continuous);
            // Only one custom option is kept; it is removed and re-added at the end of the list.
            var existing = ScriptSensitivityOptions.FirstOrDefault(option => option.Label == "Tùy chỉnh");
            if (existing is not null) ScriptSensitivityOptions.Remove(existing);
            ScriptSensitivityOptions.Add(custom);
            // Selecting the new option is what makes the getter return the new threshold.
            SelectedScriptSensitivity = custom;
        }
    }

    public string ScriptRenameTitle => creatingScriptProfile ? "Đặt tên kịch bản mới" : "Đổi tên kịch bản";
    public string ScriptRenameActionLabel => creatingScriptProfile ? "Tiếp tục" : "Lưu tên";

    public bool CanDeleteScriptProfile => SelectedScriptProfile is not null && !IsScriptBusy;
    public ObservableCollection<ScriptTranslationProfile> ScriptProfiles { get; }
    public ObservableCollection<ScriptAudioTargetRow> ScriptAudioTargets { get; }
    public ObservableCollection<ScriptPreparedTargetRow> ScriptPreparedTargets { get; }
    public bool HasScriptPreparedTargets => ScriptPreparedTargets.Count > 0;
    public ObservableCollection<ScriptTranslationRow> ScriptTranslationRows { get; }
    public ObservableCollection<ScriptSensitivityOption> ScriptSensitivityOptions { get; }
    public ObservableCollection<ScriptDomainOption> ScriptDomainOptions { get; }
    public IReadOnlyList<ScriptKindOption> ScriptKindsForUi { get; }
    public IReadOnlyList<OffScriptBehaviorOption> OffScriptBehaviorsForUi { get; }
    /// <summary>
    /// Audio pre-generation is offered only for the "fixed" kind.
    /// </summary>
    public bool CanPreGenerateScriptAudio => SelectedScriptKind.Id == "fixed";
    public bool IsScriptFixedKind => SelectedScriptKind.Id == "fixed";
    public bool IsScriptOutlineKind => SelectedScriptKind.Id == "outline";
    public bool IsScriptLiveKind => SelectedScriptKind.Id == "live-only";

    [RelayCommand]
    private void SelectScriptKind(string kind)
    {
        // An unknown kind id leaves the selection unchanged.
        var option = ScriptKindsForUi.FirstOrDefault(option => option.Id == kind);
        if (option is not null) SelectedScriptKind = option;
    }

    private void RefreshScriptPreparedTargets()
    {
        // The preview is closed because the segments it showed may have changed.
        IsScriptContentPreviewOpen = false;
        HasScriptSourceFile = scriptSourceFile is not null;
        var sizeBytes = scriptSourceFile?.SizeBytes ?? 0L;
        // Uses binary units, unlike the recordings list: 1,572,864 bytes gives "1.5 MB" and 2,048
        // gives "2 KB".
        ScriptFileSizeLabel = scriptSourceFile is null ? string.Empty : sizeBytes >= 1_048_576
            ? $"{sizeBytes / 1_048_576.0:0.##} MB" : $"{sizeBytes / 1024.0:0.##} KB";
        // Shows the first three segments by sequence, using the section name when it is not blank.
        ScriptStructurePreview = string.Join("\n", scriptSegments.OrderBy(segment => segment.Sequence)
            .Take(3).Select(segment => $"{segment.Sequence + 1}. {(string.IsNullOrWhiteSpace(segment.Section)
                ? segment.SourceText : segment.Section)}"));
        // Session languages come from enabled routes, deduplicated ignoring case, each with zero
        // counts.
        ScriptSessionLanguages.Clear();
        foreach (var target in Routes.Where(route => route.Enabled)
            .Select(route => ProviderLanguageCode(route.Language)).Distinct(StringComparer.OrdinalIgnoreCase))
            ScriptSessionLanguages.Add(new ScriptPreparedTargetRow(target, 0, 0));
        ScriptPreparedTargets.Clear();
        // With no segments the prepared list stays empty, but the change is still raised so bound
        // views update.
        if (scriptSegments.Count == 0) { OnPropertyChanged(nameof(HasScriptPreparedTargets)); return; }
        // While an imported file is pending, or when the profile has no targets, the enabled route
        // languages are used instead of the profile's targets.
        var targets = pendingScriptFile is null ? SelectedScriptProfile?.TargetLanguages : null;
        targets ??= Routes.Where(route => route.Enabled).Select(route => ProviderLanguageCode(route.Language))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Each row counts segments with non-blank prepared text for that target out of all
        // segments; 10 segments with 7 prepared "ja" texts give ("ja", 7, 10).
        foreach (var target in targets)
            ScriptPreparedTargets.Add(new ScriptPreparedTargetRow(
                target,
                scriptSegments.Count(segment => segment.PreparedTranslations.TryGetValue(target, out var prepared)
                    && !string.IsNullOrWhiteSpace(prepared.Text)),
                scriptSegments.Count));
        OnPropertyChanged(nameof(HasScriptPreparedTargets));
    }

    /// <summary>Cancels the cache checks of the visible audio rows and clears the rows.</summary>
    private void ClearScriptAudioTargets()
    {
        // Drops finished checks first so the list does not grow; faulted or cancelled tasks stay
        // until they are awaited.
        cancelledScriptCacheChecks.RemoveAll(task => task.IsCompletedSuccessfully);
        // Each row's cancel-and-drain task is collected before the rows are cleared, so it can
        // still be awaited later.
        foreach (var row in ScriptAudioTargets)
            cancelledScriptCacheChecks.Add(row.CancelAndDrainCacheChecksAsync());
        ScriptAudioTargets.Clear();
    }

    /// <summary>
    /// Cancels every visible queued check and waits for currently executing cache I/O to finish.
    /// </summary>
    private async Task DrainScriptAudioCacheChecksAsync()
    {
        // Clearing adds the visible rows' drains to the list, and the wait then covers those
        // together with any still-unfinished earlier ones, resuming on the captured context.
        ClearScriptAudioTargets();
        await Task.WhenAll(cancelledScriptCacheChecks.ToArray()).ConfigureAwait(true);
        // Removes the tasks that completed successfully after the wait.
        cancelledScriptCacheChecks.RemoveAll(task => task.IsCompletedSuccessfully);
    }
}
