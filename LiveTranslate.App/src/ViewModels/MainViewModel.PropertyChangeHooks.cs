/*
 * Keeps the main view model consistent when one of its observable properties changes: each partial
 * hook runs after its property is set and refreshes dependent bindings, command availability,
 * saved configuration or editor drafts. Several hooks undo a change by writing the backing field
 * or re-assigning the property, and use flags such as loadingSavedConfiguration,
 * applyingAudioInputSelection and applyingAccountTranslationMode to tell a user edit from a
 * programmatic one. Version counters are increased when a panel closes or the page changes, so
 * async work that captured the older value can tell it is stale.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Providers.OpenAI;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Security.Cryptography;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Choosing an entry copies its fields into the editor inputs; clearing the selection only
    /// refreshes the label and title, so the typed values stay in the editor.
    /// </summary>
    partial void OnSelectedDomainMemoryChanged(DomainTranslationMemoryEntry? value)
    {
        OnPropertyChanged(nameof(DomainMemoryActionLabel));
        OnPropertyChanged(nameof(DomainMemoryEditorTitle));
        if (value is null)
            return;
        DomainNewMemorySource = value.Source;
        DomainNewMemoryTarget = value.Target;
        DomainNewMemoryNote = value.Note;
        DomainNewMemoryLanguage = value.TargetLanguage;
        DomainNewMemoryOrigin = value.OriginDisplay;
    }

    /// <summary>
    /// Advances a token for every closed rename panel so an in-flight async rename
    /// cannot change the name of a different discussion-context profile later.
    /// </summary>
    partial void OnIsDomainRenameOpenChanged(bool value)
    {
        if (!value)
            domainRenameVersion++;
    }

    partial void OnDraftSourceLanguageChanged(string? value) => RecheckLanguageDraft();

    /// <summary>
    /// A device change is refused when another producer owns the input and the id differs, or when
    /// a reserved selection exists and the new microphone is not that reserved microphone source.
    /// </summary>
    partial void OnSelectedMicrophoneChanged(AudioEndpoint? oldValue, AudioEndpoint? newValue)
    {
        if (newValue is not null &&
            (audioInputs.HasExternalProducer && newValue.Id != oldValue?.Id ||
             audioInputs.HasSelectionReservation &&
                (newValue.Id != audioInputs.SelectedSource?.Source.Selection.SourceId ||
                 audioInputs.SelectedSource?.Source.Selection.Type is not
                    (AudioInputSourceType.Microphone or null))))
        {
            // Writing the backing field skips this hook, and the explicit notification moves the
            // bound picker back to the old device.
            selectedMicrophone = oldValue;
            OnPropertyChanged(nameof(SelectedMicrophone));
            return;
        }
        // The id is stored even when null, so the remembered device follows the picker.
        rememberedSourceEndpointId = newValue?.Id;
        if (newValue is not null && !loadingSavedConfiguration)
            AudioInputRestoreMessage = "";
        // A selection that is being applied or loaded already sets the audio input state itself,
        // so only direct user picks rebuild it here.
        if (!applyingAudioInputSelection && !loadingSavedConfiguration && newValue is not null)
        {
            var selection = selectedAudioInputSelection;
            // If the selection already names this microphone, nothing is rebuilt; for example,
            // re-picking the same device keeps the current preflight source.
            if (selection is null || selection.Type != AudioInputSourceType.Microphone || selection.SourceId != newValue.Id)
            {
                selectedAudioInputSelection = AudioInputSelection.Microphone(newValue.Id);
                savedAudioInputSource = SavedAudioInputSource.FromSelection(selectedAudioInputSelection);
                // The preflight source is dropped so it no longer refers to the previous input.
                preflightInputSource = null;
                NotifyAudioInputSelection();
            }
        }
        // The noise gate preference for the new device id is applied; a null id is passed on when
        // the picker is cleared.
        ApplyNoiseGatePreference(newValue?.Id);
        if (!loadingSavedConfiguration && !applyingAudioInputSelection)
            SaveConfigurationCore(false);
    }

    partial void OnOutputSearchChanged(string value) => OnPropertyChanged(nameof(VisibleRoutes));

    partial void OnCurrentPageChanged(string value)
    {
        // Any work that captured the old counter can see that the page has changed since it
        // started.
        homeDeviceScanVersion++;
        OnPropertyChanged(nameof(IsHome));
        OnPropertyChanged(nameof(IsModalEditorOpen));
        OnPropertyChanged(nameof(IsLive));
        OnPropertyChanged(nameof(IsAiTestPage));
        OnPropertyChanged(nameof(IsLiveDashboard));
    }

    partial void OnIsEditorOpenChanged(bool value) => UpdateRouteSelection();

    /// <summary>
    /// Stopping and starting a session changes which controls, labels and commands are available,
    /// so every dependent binding and command is notified here.
    /// </summary>
    partial void OnIsRunningChanged(bool value)
    {
        // The pending context switch is cancelled before CanSwitchLiveContext is re-read, so the
        // refreshed value sees no queued switch.
        if (!value)
            CancelLiveContextSwitch();
        OnPropertyChanged(nameof(CanSwitchLiveContext));
        RefreshDomainProfileEditState();
        OnPropertyChanged(nameof(IsLiveContextSelectorVisible));
        OnPropertyChanged(nameof(IsContextualLiveTimelineVisible));
        // A translation mode policy that waited for the session to end is applied once it stops.
        if (!value)
            ApplyPendingTranslationModePolicy();
        OnPropertyChanged(nameof(ExitConfirmationTitle));
        OnPropertyChanged(nameof(ExitConfirmationMessage));
        OnPropertyChanged(nameof(ExitConfirmationButtonLabel));
        OnPropertyChanged(nameof(ShowPaidSessionControls));
        OnPropertyChanged(nameof(ShowIdleSessionControls));
        OnPropertyChanged(nameof(CanRequestStop));
        OnPropertyChanged(nameof(CanRequestAiTest));
        RecoverWaveCommand.NotifyCanExecuteChanged();
        // On stop the cancel-exit command runs, since the exit confirmation title, message and
        // button label just refreshed depend on the running state.
        if (!value)
            CancelExitCommand.Execute(null);
        OnPropertyChanged(nameof(CanChangeCredentialPreference));
        ConfirmStartCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanEditTranslationModel));
        OnPropertyChanged(nameof(CanOpenTranslationModelConfiguration));
        StopCommand.NotifyCanExecuteChanged();
        PauseResumeCommand.NotifyCanExecuteChanged();
        ToggleSessionMicrophoneCommand.NotifyCanExecuteChanged();
        TestProviderConnectionCommand.NotifyCanExecuteChanged();
        SaveCredentialPreferenceCommand.NotifyCanExecuteChanged();
        DeleteStoredApiKeyCommand.NotifyCanExecuteChanged();
    }

    partial void OnEditingRouteChanged(OutputRouteViewModel value) => UpdateRouteSelection();

    partial void OnIsPreflightOpenChanged(bool value) => OnPropertyChanged(nameof(IsPreflightReady));

    /// <summary>
    /// A new key makes any earlier provider check result stale.
    /// </summary>
    partial void OnApiKeyInputChanged(string value) => InvalidateProviderCheck();

    partial void OnConnectionTestLanguageChanged(string value) => InvalidateProviderCheck();

    partial void OnIsProviderTestRunningChanged(bool value)
    {
        SaveCredentialPreferenceCommand.NotifyCanExecuteChanged();
        DeleteStoredApiKeyCommand.NotifyCanExecuteChanged();
    }

    partial void OnSelectedTranslationModelChanged(TranslationModelOption value)
    {
        OnPropertyChanged(nameof(IsQuickAudioHealthVisible));
        OnPropertyChanged(nameof(IsQuickAudioWarningVisible));
        OnPropertyChanged(nameof(SessionSelectionHeading));
        OnPropertyChanged(nameof(IsScriptSessionPreparation));
        OnPropertyChanged(nameof(IsDomainSessionPreparation));
        OnPropertyChanged(nameof(SessionSearchPlaceholder));
        OnPropertyChanged(nameof(SessionStartHeading));
        OnPropertyChanged(nameof(SessionAutoSwitchLabel));
        OnPropertyChanged(nameof(SessionSuggestionLabel));
        OnPropertyChanged(nameof(LiveContextLabel));
        OnPropertyChanged(nameof(LiveContextSuggestionHeading));
        RefreshAvailableLanguages();
        // The flag stops re-entry when this hook re-assigns SelectedTranslationModel below;
        // without a signed-in user there is nothing to check or save.
        if (applyingAccountTranslationMode || currentAuthentication is null)
            return;
        // The change is reverted when the account cannot change models and the choice is not the
        // account default, or while a session runs, modes load, or a restart is pending.
        if (!CanChangeTranslationModel && value.Id != accountDefaultTranslationMode || IsRunning || IsTranslationModeLoading || SessionNeedsRestart)
        {
            applyingAccountTranslationMode = true;
            // Falls back to the account default when no model was accepted yet; First throws if no
            // listed model has that id.
            SelectedTranslationModel = lastAcceptedTranslationModel ??
                TranslationModels.First(model => model.Id == accountDefaultTranslationMode);
            applyingAccountTranslationMode = false;
            return;
        }
        // Only accepted choices are remembered and saved under the current user id.
        lastAcceptedTranslationModel = value;
        SaveModePreference(currentAuthentication.UserId, value.Id);
    }

    partial void OnSelectedNoiseGateModeChanged(NoiseGateModeOption value) => SaveCurrentNoiseGatePreference();

    partial void OnCustomNoiseGateThresholdDbChanged(double value) => SaveCurrentNoiseGatePreference();

    partial void OnRecordingReviewTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsRecordingReviewPlayerTab));
        OnPropertyChanged(nameof(IsRecordingReviewTranscriptTab));
        OnPropertyChanged(nameof(IsRecordingReviewInfoTab));
    }

    /// <summary>
    /// Without a review player these changes are kept only in the property.
    /// </summary>
    partial void OnRecordingReviewMasterVolumeChanged(double value) => reviewPlayer?.SetMasterVolume(value);
    partial void OnRecordingReviewSpeedChanged(double value) => reviewPlayer?.SetSpeed(value);
    partial void OnRecordingReviewOutputDeviceChanged(AudioEndpoint? value)
    {
        // A cleared device is neither remembered nor saved, but the player still receives the null
        // id.
        if (value is not null)
        {
            rememberedRecordingReviewOutputEndpointId = value.Id;
            if (!loadingSavedConfiguration)
                SaveConfigurationCore(false);
        }
        reviewPlayer?.SetEndpoint(value?.Id);
    }
    partial void OnRecordingReviewSearchChanged(string value) => OnPropertyChanged(nameof(VisibleRecordingReviewTranscriptRows));
    partial void OnIsCloudRecordingsOpenChanged(bool value)
    {
        // Setting the filter raises its own hook only when the value differs, and that hook also
        // resets the page and refreshes, so the list may refresh more than once here.
        RecordingListPage = 1;
        RecordingListFilter = "Tất cả";
        RefreshRecordingListUi();
    }
    /// <summary>
    /// Resetting to page 1 also fires the page hook when the page was not already 1, which
    /// refreshes once more.
    /// </summary>
    partial void OnRecordingListSearchChanged(string value) { RecordingListPage = 1; RefreshRecordingListUi(); }
    partial void OnRecordingListFilterChanged(string value)
    {
        RecordingListPage = 1;
        OnPropertyChanged(nameof(IsRecordingFilterAll));
        OnPropertyChanged(nameof(IsRecordingFilterPending));
        OnPropertyChanged(nameof(IsRecordingFilterUploading));
        OnPropertyChanged(nameof(IsRecordingFilterUploaded));
        RefreshRecordingListUi();
    }
    partial void OnRecordingListPeriodChanged(string value) { RecordingListPage = 1; RefreshRecordingListUi(); }
    partial void OnRecordingListPageChanged(int value) => RefreshRecordingListUi();
    partial void OnRecordingListPageSizeChanged(int value) { RecordingListPage = 1; RefreshRecordingListUi(); }
    partial void OnIsRecordingListCompactChanged(bool value)
    {
        OnPropertyChanged(nameof(RecordingListRowSpacing));
        OnPropertyChanged(nameof(RecordingListAllFilterWidth));
        OnPropertyChanged(nameof(RecordingListPendingFilterWidth));
        OnPropertyChanged(nameof(RecordingListUploadingFilterWidth));
        OnPropertyChanged(nameof(RecordingListUploadedFilterWidth));
        OnPropertyChanged(nameof(RecordingListDateFilterWidth));
    }

    partial void OnIsScriptConfigurationOpenChanged(bool value)
    {
        // Closing the panel invalidates async script configuration work that started while it was
        // open.
        if (!value)
            scriptConfigurationVersion++;
    }

    partial void OnIsScriptImportBusyChanged(bool value) => OnPropertyChanged(nameof(CanDeleteScriptProfile));

    partial void OnIsScriptTranslationsOpenChanged(bool value)
    {
        if (!value)
            scriptTranslationEditorVersion++;
    }

    partial void OnSelectedScriptKindChanged(ScriptKindOption? value)
    {
        OnPropertyChanged(nameof(IsScriptFixedKind));
        OnPropertyChanged(nameof(IsScriptOutlineKind));
        OnPropertyChanged(nameof(IsScriptLiveKind));
        OnPropertyChanged(nameof(CanPreGenerateScriptAudio));
        // Pre-generated audio applies only to the "fixed" kind, so any other kind clears the flag.
        if (value?.Id != "fixed")
            ScriptPreGenerateAudio = false;
        // A pending imported file takes priority, so its targets are rebuilt and the saved profile
        // is left alone.
        if (pendingScriptFile is not null)
        {
            RebuildPendingScriptAudioTargets();
            return;
        }
        var profile = SelectedScriptProfile;
        if (profile is null)
            return;
        // The record copy lets the audio targets preview the new kind without changing the stored
        // profile.
        var draft = profile with { Kind = value!.Id };
        RebuildScriptAudioTargets(draft);
    }

    partial void OnSelectedScriptSensitivityChanged(ScriptSensitivityOption value) => OnPropertyChanged(nameof(ScriptMatchConfidence));

    partial void OnSelectedLinkedDomainProfileChanged(ScriptDomainOption? value)
    {
        OnPropertyChanged(nameof(ScriptSupportProfile));
        OnPropertyChanged(nameof(EffectiveScriptCorrectionDomain));
    }

    partial void OnSelectedScriptProfileChanged(ScriptTranslationProfile value)
    {
        OnPropertyChanged(nameof(CanDeleteScriptProfile));
        OnPropertyChanged(nameof(ScriptCorrectionSourceLanguage));
        OnPropertyChanged(nameof(ScriptCorrectionTargetLanguage));
        // While a draft is loading, or with no profile, only the dependent labels refresh.
        if (loadingScriptDraft || value is null)
            return;
        // Switching profiles discards any pending import and its pending voices.
        pendingScriptFile = null;
        pendingGoogleScriptVoices.Clear();
        HasPendingScriptFile = false;
        scriptSourceFile = value.SourceFiles.FirstOrDefault();
        // Segments are copied into a new list, so later edits do not alter the profile's
        // collection.
        scriptSegments = [.. value.Segments];
        ScriptName = value.Name;
        ScriptDescription = value.Description;
        ScriptDomain = string.IsNullOrWhiteSpace(value.Domain) ? "Chung" : value.Domain;
        ScriptKeywords = value.Keywords;
        LoadCorrectionOptions(ScriptCorrectionOptions, value.CorrectionPreferences);
        // First throws if the profile's kind or off-script behaviour id is not among the UI
        // options.
        SelectedScriptKind = ScriptKindsForUi.First(option => option.Id == value.Kind);
        SelectedOffScriptBehavior = OffScriptBehaviorsForUi.First(option => option.Id == value.OffScriptBehavior);
        // The list is rebuilt from the presets; if the profile's matching settings equal none of
        // them, one extra option carrying those settings is appended and selected.
        ScriptSensitivityOptions.Clear();
        foreach (var preset in StandardScriptSensitivities)
            ScriptSensitivityOptions.Add(preset);
        var matching = ScriptSensitivityOptions.FirstOrDefault(option => option.Settings == value.Matching);
        if (matching is null)
        {
            matching = new ScriptSensitivityOption("Thiết lập hiện tại", value.Matching);
            ScriptSensitivityOptions.Add(matching);
        }
        SelectedScriptSensitivity = matching;
        var linkedDomain = ScriptDomainOptions.FirstOrDefault(option => option.Id == value.LinkedDomainProfileId);
        // A link to a profile that is no longer listed is kept as a placeholder option with the
        // same id, so the stale link stays visible.
        if (linkedDomain is null && value.LinkedDomainProfileId is { } linkedDomainId)
        {
            linkedDomain = new ScriptDomainOption(linkedDomainId, "Hồ sơ đã xóa — chọn lại");
            ScriptDomainOptions.Add(linkedDomain);
        }
        // With no link the first option is used, or null if the list is empty.
        SelectedLinkedDomainProfile = linkedDomain ?? ScriptDomainOptions.FirstOrDefault();
        ScriptAutomaticRecovery = value.AutomaticRecovery;
        ScriptPreGenerateAudio = value.PreGenerateAudio;
        ScriptShowPosition = value.ShowScriptPosition;
        // Dynamic value checking is switched on for every loaded profile, whatever was used
        // before.
        ScriptCheckDynamicValues = true;
        ScriptFileCaption = scriptSourceFile?.FileName ?? "Không có file nguồn";
        ScriptSegmentCount = scriptSegments.Count;
        // Splitting with a null separator splits on whitespace and drops empty parts; for example
        // "a  b c" counts 3 words.
        ScriptWordCount = scriptSegments.Sum(segment => segment.SourceText.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries).Length);
        ScriptDynamicValueCount = scriptSegments.Sum(segment => segment.DynamicTokens.Count);
        // Prepared targets are refreshed before the audio targets are rebuilt from the saved
        // profile.
        RefreshScriptPreparedTargets();
        RebuildScriptAudioTargets(value);
    }

    partial void OnIsScriptPreparationDashboardOpenChanged(bool value)
    {
        if (!value)
            scriptPreparationViewVersion++;
        // When editing was opened from the dashboard, closing the dashboard also closes that
        // translation editor and clears its profile and return flag.
        if (!value && returnToScriptPreparationAfterEditing)
        {
            IsScriptTranslationsOpen = false;
            scriptTranslationEditorProfile = null;
            returnToScriptPreparationAfterEditing = false;
        }
    }

    partial void OnScriptPreparationAudioAllChanged(bool? value)
    {
        // A null value is the mixed state from partly checked rows, so nothing is changed.
        if (!value.HasValue)
            return;
        // Rows that cannot create audio keep their current value.
        foreach (var row in ScriptPreparationTargets.Where(item => item.CanCreateAudio))
            row.CreateAudio = value.Value;
    }

    partial void OnSessionResourceSearchChanged(string value) => OnPropertyChanged(nameof(VisibleSessionResources));

    partial void OnSelectedLiveResourceChanged(SessionResourceOption? value)
    {
        // Programmatic selections set the suppress flag to skip this; outside a running session
        // nothing is queued.
        if (suppressLiveResourceSwitch || !IsRunning || value is null)
            return;
        IsLiveContextSuggestionVisible = false;
        QueueLiveResourceSwitch(value);
    }

    /// <summary>
    /// Both search inputs re-render from the stored snapshot rather than fetching a new one.
    /// </summary>
    partial void OnTranscriptSearchChanged(string value) => RefreshTranscriptPresentation(transcriptSnapshot);
    partial void OnTranscriptSearchScopeChanged(string value) => RefreshTranscriptPresentation(transcriptSnapshot);
    partial void OnSelectedTranscriptStreamChanged(TranscriptStreamItem? value)
    {
        // The match count is refreshed before the timeline, both for the newly selected stream.
        RefreshSearchCount();
        RefreshLiveTimeline();
    }
}
