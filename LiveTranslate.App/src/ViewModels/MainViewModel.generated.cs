/*
 * Holds the main view model's observable state and the handlers that run after each property
 * changes. Fields marked with the toolkit's ObservableProperty attribute become bindable
 * properties, and each partial On…Changed method runs after its property changes to raise
 * dependent notifications, reset related state or refresh a view. Several handlers reject a change
 * by writing the previous value back under a guard flag (restoringAiProvider, loadingDomainDraft),
 * so that the nested change call returns early instead of treating the rollback as a new choice.
 * Selecting a domain profile copies it into many editable draft properties and then records a
 * baseline signature, which later selection changes compare against to detect unsaved edits.
 */
#pragma warning disable
using System.Linq;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    // Backing fields of the observable properties whose expanded copies stood here; the toolkit
    // generates the properties (with these notifications) from them.
    [global::CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [global::CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(LiveTargetHeading))]
    private TranscriptStreamItem? selectedTranscriptStream;

    /// <summary>
    /// Changing this raises LiveSourceHeading too, so any heading built from the source language
    /// refreshes along with it.
    /// </summary>
    [global::CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [global::CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(LiveSourceHeading))]
    private string transcriptSourceLanguage = "";

    [global::CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string transcriptStartedAtLabel = "";

    [global::CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int transcriptSourceSegmentCount;

    [global::CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private int transcriptSearchResultCount;

    /// <summary>
    /// Each change re-queries whether RecoverWaveCommand and CancelWaveRecoveryCommand can execute,
    /// and raises NeedsRecordingShutdown, so their buttons flip state when recovery starts or ends.
    /// </summary>
    [global::CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [global::CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(NeedsRecordingShutdown))]
    [global::CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(RecoverWaveCommand))]
    [global::CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(CancelWaveRecoveryCommand))]
    private bool isWaveRecoveryBusy;

    [global::CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string waveRecoveryMessage = "";

    /// <summary>
    /// HasWorkspaceLoadWarning is raised with every change, so the warning's visibility follows
    /// this text.
    /// </summary>
    [global::CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [global::CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(HasWorkspaceLoadWarning))]
    private string workspaceLoadWarning = "";

    // The two observable properties whose change handlers follow.
    [global::CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [global::CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(UseBackupServer), nameof(AiProviderDisplayName))]
    private global::LiveTranslate.Core.AiProvider selectedAiProvider;

    /// <summary>
    /// Its change handler can refuse a new value and put the old one back.
    /// </summary>
    [global::CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private global::LiveTranslate.App.AppRelease? selectedUpdateCandidate;

    /// <summary>Executes the logic for when <see cref="SelectedAiProvider"/> is changed.</summary>
    partial void OnSelectedAiProviderChanged(global::LiveTranslate.Core.AiProvider value)
    {
        // restoringAiProvider is true only while the rollback below writes SelectedAiProvider.
        // That nested call lands here and returns, so the rollback is not processed as a fresh
        // selection.
        if (restoringAiProvider)
        {
            return;
        }
        // Rejects any value that is not a defined AiProvider member. Outside saved-configuration
        // loading, it also rejects any change while CanChangeAiProvider is false. During loading
        // the CanChangeAiProvider check is skipped, so a stored provider is accepted.
        if (!global::System.Enum.IsDefined(value) || (!loadingSavedConfiguration && !CanChangeAiProvider))
        {
            // The rollback sets SelectedAiProvider back to acceptedAiProvider so bound controls
            // show it again. The flag is cleared afterwards so the next real change is handled.
            restoringAiProvider = true;
            SelectedAiProvider = acceptedAiProvider;
            restoringAiProvider = false;
            return;
        }
        // The old provider is captured before acceptedAiProvider is overwritten, because the
        // pending-script rebuild below needs it.
        var previousProvider = acceptedAiProvider;
        acceptedAiProvider = value;
        // Cached latency statistics are set to null on every accepted switch, so none survive into
        // the new provider.
        contextualLatencyStatistics = null;
        // Available languages are refreshed even while loading. The steps after the next check are
        // skipped during loading.
        RefreshAvailableLanguages();
        // While saved configuration is loading, the handler stops here: no script targets are
        // rebuilt, nothing is logged and nothing is saved.
        if (loadingSavedConfiguration)
        {
            return;
        }
        // When a script file is pending, its audio targets are rebuilt using the previous
        // provider. Otherwise the targets are rebuilt from SelectedScriptProfile.
        if (pendingScriptFile is not null)
        {
            RebuildPendingScriptAudioTargets(previousProvider);
        }
        else
        {
            RebuildScriptAudioTargets(SelectedScriptProfile);
        }
        // Logs an Information event with the new provider's id and the current translation model's
        // id.
        diagnosticLog.Write(
            global::LiveTranslate.Core.DiagnosticLogLevel.Information,
            "provider.selection_changed",
            new global::System.Collections.Generic.Dictionary<string, object?>
            {
                ["provider"] = global::LiveTranslate.Core.AiProviders.Id(value),
                ["mode"] = SelectedTranslationModel.Id
            },
            null);
        // Saving comes last, after the accepted value, languages and script targets have all been
        // updated.
        SaveConfigurationCore(false);
    }

    /// <summary>Executes the logic for when <see cref="SelectedUpdateCandidate"/> is changed.</summary>
    partial void OnSelectedUpdateCandidateChanged(global::LiveTranslate.App.AppRelease? oldValue, global::LiveTranslate.App.AppRelease? newValue)
    {
        // A non-null candidate is refused while an update is downloading, while an install on exit
        // is scheduled, or when it is not in UpdateCandidates. Null is never refused here.
        if (newValue is not null && (IsUpdateDownloading || InstallUpdateOnExit || !UpdateCandidates.Contains(newValue)))
        {
            // The backing field is written directly, so the old value comes back without running
            // this handler again. PropertyChanged is then raised so the bound control snaps back.
            selectedUpdateCandidate = oldValue;
            OnPropertyChanged(nameof(SelectedUpdateCandidate));
            return;
        }
        // availableRelease follows every accepted value, null included.
        availableRelease = newValue;
        // A null candidate leaves the version, size and date labels showing the previous
        // candidate.
        if (newValue is not { } candidate)
        {
            return;
        }
        UpdateVersionLabel = $"Phiên bản cập nhật: v{candidate.Version}";
        // Size is in decimal megabytes with one decimal place in vi-VN formatting, where the
        // decimal separator is a comma. For example, 52,345,678 bytes gives 52.345678, shown as
        // "52,3".
        UpdateFileSizeLabel = "Kích thước: " + (candidate.SizeBytes / 1_000_000.0).ToString("N1", global::System.Globalization.CultureInfo.GetCultureInfo("vi-VN")) + " MB";
        // The date row is visible only when ReleasedAt has a value. The label is then converted to
        // local time in day/month/year 24-hour form, and is empty otherwise.
        IsUpdateReleaseDateVisible = candidate.ReleasedAt.HasValue;
        UpdateReleaseDateLabel = candidate.ReleasedAt is { } releaseDate ? $"Ngày phát hành: {releaseDate.ToLocalTime():dd/MM/yyyy HH:mm}" : "";
        UpdateMessage = UpdateChannelMessage();
    }

    /// <summary>Executes the logic for when <see cref="AudioDiagnosticsActionStatus"/> is changed.</summary>
    partial void OnAudioDiagnosticsActionStatusChanged(string value)
    {
        // HasAudioDiagnosticsActionStatus is derived from this status, so it is raised on every
        // change.
        OnPropertyChanged(nameof(HasAudioDiagnosticsActionStatus));
    }

    /// <summary>Executes the logic for when <see cref="SelectedAudioInputGroup"/> is changed.</summary>
    partial void OnSelectedAudioInputGroupChanged(AudioInputGroupOption? value)
    {
        // Any group other than ChromeTab, null included, cancels a running extension download and
        // closes the chooser guide.
        if (value?.Type != global::LiveTranslate.Core.AudioInputSourceType.ChromeTab)
        {
            CancelChromeExtensionDownload();
            IsChromeChooserGuideOpen = false;
        }
        // Raised on every change, because the selection may have moved either into or out of the
        // ChromeTab group.
        OnPropertyChanged(nameof(IsChromeAudioInputGroupSelected));
        // The choices snapshot is refreshed only while the chooser is open and a group is
        // selected.
        if (IsAudioInputChooserOpen && value is not null)
        {
            RefreshAudioInputChoicesSnapshot(false);
        }
        // Runs after the notification above, so it sees the updated group state.
        if (IsChromeAudioInputGroupSelected)
        {
            RefreshChromeExtensionPresentation(null);
        }
    }

    /// <summary>Executes the logic for when <see cref="DraftAudioInputChoice"/> is changed.</summary>
    partial void OnDraftAudioInputChoiceChanged(AudioInputChoice? oldValue, AudioInputChoice? newValue)
    {
        // Catches a ChromeTab choice that is listed and available but cannot be selected. This
        // happens only while the chooser is open on the ChromeTab group.
        if (IsAudioInputChooserOpen &&
            IsChromeAudioInputGroupSelected &&
            newValue is { IsChrome: true, Available: true, CanSelect: false } &&
            AudioInputChoices.Contains(newValue))
        {
            // Reverts to the previous choice only if it is selectable and still listed, and clears
            // the choice otherwise. The nested change calls this handler again with that value,
            // which fails the check above, so only the command notification runs.
            DraftAudioInputChoice = oldValue is { CanSelect: true } && AudioInputChoices.Contains(oldValue) ? oldValue : null;
            ShowInformationAlert(
                "Tab chưa chia sẻ",
                "Tab này chưa chia sẻ âm thanh với GalrerelInterAI. Mở tab đó trên Chrome, bấm biểu tượng GalrerelInterAI và chọn “Chia sẻ âm thanh tab này”. " +
                "Sau đó quay lại App và chọn nguồn. Tab đã chia sẻ vẫn chọn được khi chưa phát âm thanh.");
        }
        // Runs on every change, including the rejected path, so the chooser's command buttons
        // match the final draft choice.
        NotifyAudioInputChooserCommands();
    }

    /// <summary>Executes the logic for when <see cref="AudioInputChooserMessage"/> is changed.</summary>
    partial void OnAudioInputChooserMessageChanged(string value)
    {
        // Both notice properties are derived from this message.
        OnPropertyChanged(nameof(ChooserNotice));
        OnPropertyChanged(nameof(HasChooserNotice));
    }

    /// <summary>Executes the logic for when <see cref="IsChromeExtensionDownloading"/> is changed.</summary>
    partial void OnIsChromeExtensionDownloadingChanged(bool value)
    {
        // The download label is derived from this flag.
        OnPropertyChanged(nameof(ChromeExtensionDownloadLabel));
    }

    /// <summary>Executes the logic for when <see cref="IsChromeChooserGuideOpen"/> is changed.</summary>
    partial void OnIsChromeChooserGuideOpenChanged(bool value)
    {
        // Opening the guide clears any old copy status. Closing it leaves the status as it is.
        if (value)
        {
            ChromeExtensionsCopyStatus = "";
        }
    }

    /// <summary>Executes the logic for when <see cref="IsLoginVisible"/> is changed.</summary>
    partial void OnIsLoginVisibleChanged(bool value)
    {
        // Showing login closes the release highlights and resets their do-not-show-again option.
        if (value)
        {
            IsReleaseHighlightsOpen = false;
            DoNotShowReleaseHighlightsAgain = false;
        }
        // Hiding login starts loading recording archives without awaiting it, and skips the
        // cleanup below.
        if (!value)
        {
            _ = InitializeRecordingArchivesAsync();
            return;
        }
        // Showing login closes the recordings view and empties the archive list and row states. It
        // also bumps recordingIndexReadVersion and cancels any running index read, then sets the
        // pending count to 0 and marks it unknown.
        CloseRecordingsImmediately();
        RecordingArchives.Clear();
        recordingRowStates.Clear();
        HasRecordingArchives = false;
        recordingIndexReadVersion++;
        recordingIndexReadCancellation?.Cancel();
        PendingRecordingCount = 0;
        IsPendingRecordingCountKnown = false;
    }

    /// <summary>Executes the logic for when <see cref="IsPaidStartBusy"/> is changed.</summary>
    partial void OnIsPaidStartBusyChanged(bool value)
    {
        // IsStartRequestBusy and CanChangeAudioInputSource depend on this flag as well as on the
        // device-test flag.
        OnPropertyChanged(nameof(IsStartRequestBusy));
        OnPropertyChanged(nameof(CanChangeAudioInputSource));
    }

    /// <summary>Executes the logic for when <see cref="IsDeviceTestStartBusy"/> is changed.</summary>
    partial void OnIsDeviceTestStartBusyChanged(bool value)
    {
        // Same dependents as the paid-start flag, so either busy flag updates both.
        OnPropertyChanged(nameof(IsStartRequestBusy));
        OnPropertyChanged(nameof(CanChangeAudioInputSource));
    }

    /// <summary>Executes the logic for when <see cref="DomainReviewFilter"/> is changed.</summary>
    partial void OnDomainReviewFilterChanged(string value)
    {
        // Rows are refreshed first, then all five filter flags are raised, so every filter button
        // shows which one is active.
        RefreshDomainReview();
        OnPropertyChanged(nameof(IsDomainReviewAllFilter));
        OnPropertyChanged(nameof(IsDomainReviewTermFilter));
        OnPropertyChanged(nameof(IsDomainReviewNameFilter));
        OnPropertyChanged(nameof(IsDomainReviewDoNotTranslateFilter));
        OnPropertyChanged(nameof(IsDomainReviewVocabularyFilter));
    }

    /// <summary>Executes the logic for when <see cref="DomainReviewSearch"/> is changed.</summary>
    partial void OnDomainReviewSearchChanged(string value)
    {
        RefreshDomainReview();
    }

    /// <summary>Executes the logic for when <see cref="IsDomainReviewCompact"/> is changed.</summary>
    partial void OnIsDomainReviewCompactChanged(bool value)
    {
        // The compact setting only affects the review layout.
        RefreshDomainReviewLayout();
    }

    /// <summary>Executes the logic for when <see cref="DomainAnalysisPageCount"/> is changed.</summary>
    partial void OnDomainAnalysisPageCountChanged(int? value)
    {
        // The file caption includes the page count, so it refreshes whenever the count changes.
        OnPropertyChanged(nameof(DomainAnalysisFileCaption));
    }

    /// <summary>Executes the logic for when <see cref="DomainContextRow"/> is changed.</summary>
    partial void OnDomainContextRowChanged(DomainCandidateReviewRow? value)
    {
        // The context view depends on both the row and the index, so a change to either one
        // refreshes it.
        RefreshDomainContext();
    }

    /// <summary>Executes the logic for when <see cref="DomainContextIndex"/> is changed.</summary>
    partial void OnDomainContextIndexChanged(int value)
    {
        RefreshDomainContext();
    }

    /// <summary>Executes the logic for when <see cref="IsDomainConfigurationOpen"/> is changed.</summary>
    partial void OnIsDomainConfigurationOpenChanged(bool value)
    {
        // Opening the dialog does nothing here. Closing it bumps domainConfigurationVersion,
        // closes every sub-dialog and clears the pending delete target, so the next opening starts
        // clean.
        if (value)
        {
            return;
        }
        domainConfigurationVersion++;
        IsDomainUnsavedConfirmationOpen = false;
        IsDomainRenameOpen = false;
        IsDomainDeleteConfirmationOpen = false;
        pendingDomainDeleteProfile = null;
        IsDomainMemoryDeleteConfirmationOpen = false;
        IsDomainGlossaryEditorOpen = false;
        IsDomainProperNameEditorOpen = false;
        IsDomainDoNotTranslateEditorOpen = false;
        IsDomainVocabularyEditorOpen = false;
        IsDomainMemoryEditorOpen = false;
        IsDomainImportOpen = false;
        IsDomainAnalysisOpen = false;
    }

    /// <summary>Executes the logic for when <see cref="SelectedDomainSection"/> is changed.</summary>
    partial void OnSelectedDomainSectionChanged(int value)
    {
        // Each section flag depends on the selected index, so all five are raised together.
        OnPropertyChanged(nameof(IsDomainGeneralSection));
        OnPropertyChanged(nameof(IsDomainCorrectionsSection));
        OnPropertyChanged(nameof(IsDomainTermsSection));
        OnPropertyChanged(nameof(IsDomainContextSection));
        OnPropertyChanged(nameof(IsDomainValidationSection));
    }

    /// <summary>Executes the logic for when <see cref="DomainGlossarySearch"/> is changed.</summary>
    partial void OnDomainGlossarySearchChanged(string value)
    {
        // The page resets to 1 before refreshing. If the page was, say, 3, setting it to 1 runs
        // the page handler, which refreshes, and the explicit call refreshes again.
        DomainGlossaryPage = 1;
        RefreshDomainGlossaryView();
    }

    /// <summary>Executes the logic for when <see cref="DomainGlossaryLanguageFilter"/> is changed.</summary>
    partial void OnDomainGlossaryLanguageFilterChanged(string value)
    {
        DomainGlossaryPage = 1;
        RefreshDomainGlossaryView();
    }

    /// <summary>Executes the logic for when <see cref="DomainGlossaryPage"/> is changed.</summary>
    partial void OnDomainGlossaryPageChanged(int value)
    {
        RefreshDomainGlossaryView();
    }

    /// <summary>Executes the logic for when <see cref="DomainMemorySearch"/> is changed.</summary>
    partial void OnDomainMemorySearchChanged(string value)
    {
        // Resets the page and cancels and disposes any pending delayed search. With fewer than 500
        // memory entries the view refreshes at once. At 500 or more, a new token starts a delayed
        // refresh, which the next keystroke cancels. For example, 499 entries refresh immediately,
        // while 500 refresh after the delay.
        DomainMemoryPage = 1;
        domainMemorySearchDelay?.Cancel();
        domainMemorySearchDelay?.Dispose();
        domainMemorySearchDelay = null;
        if (DomainMemory.Count < 500)
        {
            RefreshDomainMemoryView();
            return;
        }
        domainMemorySearchDelay = new global::System.Threading.CancellationTokenSource();
        RefreshDomainMemorySearchAfterDelay(domainMemorySearchDelay.Token);
    }

    /// <summary>Executes the logic for when <see cref="DomainMemoryLanguageFilter"/> is changed.</summary>
    partial void OnDomainMemoryLanguageFilterChanged(string value)
    {
        // A language filter change resets paging and refreshes at once, with no delay.
        DomainMemoryPage = 1;
        RefreshDomainMemoryView();
    }

    /// <summary>Executes the logic for when <see cref="DomainMemoryPage"/> is changed.</summary>
    partial void OnDomainMemoryPageChanged(int value)
    {
        // The page number only selects which slice of the memory view is shown.
        RefreshDomainMemoryView();
    }

    /// <summary>Executes the logic for when <see cref="DomainAnalysisFileName"/> is changed.</summary>
    partial void OnDomainAnalysisFileNameChanged(string value)
    {
        // The file caption includes the file name.
        OnPropertyChanged(nameof(DomainAnalysisFileCaption));
    }

    /// <summary>Executes the logic for when <see cref="HasDomainAnalysisCandidates"/> is changed.</summary>
    partial void OnHasDomainAnalysisCandidatesChanged(bool value)
    {
        // Whether candidates exist changes the review layout.
        RefreshDomainReviewLayout();
    }

    /// <summary>Executes the logic for when <see cref="SelectedDomainProfile"/> is changed.</summary>
    partial void OnSelectedDomainProfileChanged(global::LiveTranslate.Core.DomainTranslationProfile? value)
    {
        // Edit state is refreshed on every change, including the guarded rollback below.
        RefreshDomainProfileEditState();
        // loadingDomainDraft is set while this handler puts the previous profile back, so that
        // nested call stops after refreshing the edit state.
        if (loadingDomainDraft)
        {
            return;
        }
        // The switch is postponed when the configuration dialog is open, the selection differs
        // from the active profile, and the draft no longer matches its baseline. The requested
        // profile is stored, with null meaning a new-profile request. Selection then returns to
        // the active profile, and the unsaved-changes confirmation opens.
        if (IsDomainConfigurationOpen &&
            value != activeDomainProfile &&
            domainDraftBaseline != DomainDraftSignature())
        {
            pendingDomainProfile = value;
            pendingNewDomainProfile = value is null;
            loadingDomainDraft = true;
            SelectedDomainProfile = activeDomainProfile;
            loadingDomainDraft = false;
            OnPropertyChanged(nameof(DomainUnsavedActionDescription));
            IsDomainUnsavedConfirmationOpen = true;
            return;
        }
        // A null selection is recorded as the active profile and leaves every draft field
        // unchanged.
        activeDomainProfile = value;
        if (value is null)
        {
            return;
        }
        DomainProfileName = value.Name;
        DomainDescription = value.DomainDescription;
        DomainDefaultTargetLanguage = value.DefaultTargetLanguage;
        // The default-language handler already sets these two properties. They are assigned again
        // here with the same value.
        DomainNewTargetLanguage = value.DefaultTargetLanguage;
        DomainNewMemoryLanguage = value.DefaultTargetLanguage;
        // Uses the catalog display name for the default target language, and falls back to the
        // fixed label when the code is not in the catalog.
        DomainGlossaryLanguageFilter = global::LiveTranslate.Core.SupportedLanguageCatalog.ByCode(value.DefaultTargetLanguage)?.DisplayName ?? "Tất cả ngôn ngữ";
        DomainCategory = value.Domain;
        DomainTranslationStyle = value.TranslationStyle;
        // A profile without high-accuracy settings loads defaults of seven true flags and a final
        // value of 5.
        LoadDomainHighAccuracySettings(value.HighAccuracySettings ?? new global::LiveTranslate.Core.DomainHighAccuracySettings(
            true,
            true,
            true,
            true,
            true,
            true,
            true,
            5));
        LoadCorrectionOptions(DomainCorrectionOptions, value.CorrectionPreferences);
        DomainSourceLanguage = value.SourceLanguage;
        // With null, the glossary and proper-name selection handlers only refresh labels and leave
        // the editor inputs as they were.
        SelectedDomainGlossaryEntry = null;
        SelectedDomainProperName = null;
        SelectedDomainMemory = null;
        DomainGlossaryEntries.Clear();
        foreach (var entry in value.Glossary)
        {
            DomainGlossaryEntries.Add(entry);
        }
        RefreshDomainGlossaryView();
        OnPropertyChanged(nameof(IsDomainGlossaryEmpty));
        DomainProperNames.Clear();
        foreach (var entry in value.ProperNames)
        {
            DomainProperNames.Add(entry);
        }
        DomainDoNotTranslate.Clear();
        foreach (var entry in value.DoNotTranslate)
        {
            DomainDoNotTranslate.Add(entry);
        }
        DomainVocabulary.Clear();
        foreach (var entry in value.CustomVocabulary)
        {
            DomainVocabulary.Add(entry);
        }
        DomainMemory.Clear();
        // A null TranslationMemory is treated as empty.
        foreach (var entry in value.TranslationMemory ?? [])
        {
            DomainMemory.Add(entry);
        }
        // Examples are added as "manual" memory entries unless an entry with the same source,
        // target and target language already exists. The check runs against DomainMemory as it
        // grows, so two identical examples add only one entry.
        foreach (var entry in value.Examples.Where(entry => !DomainMemory.Any(memory =>
            memory.Source == entry.Source && memory.Target == entry.Target && memory.TargetLanguage == entry.TargetLanguage)))
        {
            // Added entries take the profile's source language and its created and updated
            // timestamps.
            DomainMemory.Add(new global::LiveTranslate.Core.DomainTranslationMemoryEntry(
                entry.Id,
                entry.Source,
                entry.Target,
                entry.TargetLanguage,
                "manual",
                value.SourceLanguage,
                value.CreatedAt,
                value.UpdatedAt,
                ""));
        }
        RefreshDomainMemoryView();
        OnPropertyChanged(nameof(IsDomainMemoryEmpty));
        DomainPreferTerminology = value.Advanced.PreferTerminology;
        DomainExpandAbbreviations = value.Advanced.ExpandAbbreviations;
        DomainWarnUnknownTerms = value.Advanced.WarnUnknownTerms;
        DomainAllowOutsideGlossary = value.Advanced.AllowOutsideGlossary;
        // The baseline is taken last, after every draft field is loaded, so a freshly loaded
        // profile counts as having no unsaved edits. Moving this earlier would make the load
        // itself look like an edit.
        domainDraftBaseline = DomainDraftSignature();
    }

    /// <summary>Executes the logic for when <see cref="DomainProfileName"/> is changed.</summary>
    partial void OnDomainProfileNameChanged(string value)
    {
        // Editing the name clears its validation error.
        DomainNameError = "";
    }

    /// <summary>Executes the logic for when <see cref="DomainCategory"/> is changed.</summary>
    partial void OnDomainCategoryChanged(string value)
    {
        // The category and description share one error, and editing either field clears it.
        DomainDescriptionError = "";
    }

    /// <summary>Executes the logic for when <see cref="DomainDescription"/> is changed.</summary>
    partial void OnDomainDescriptionChanged(string value)
    {
        DomainDescriptionError = "";
    }

    /// <summary>Executes the logic for when <see cref="DomainDefaultTargetLanguage"/> is changed.</summary>
    partial void OnDomainDefaultTargetLanguageChanged(string value)
    {
        // A new default target language carries over to the new-term and new-memory language
        // inputs.
        DomainNewTargetLanguage = value;
        DomainNewMemoryLanguage = value;
    }

    /// <summary>Executes the logic for when <see cref="DomainNewTargetLanguage"/> is changed.</summary>
    partial void OnDomainNewTargetLanguageChanged(string value)
    {
        // Each review row's status is recomputed against the new target language.
        foreach (var row in DomainReviewRows)
        {
            UpdateDomainReviewStatus(row);
        }
    }

    /// <summary>Executes the logic for when <see cref="DomainSourceLanguage"/> is changed.</summary>
    partial void OnDomainSourceLanguageChanged(string value)
    {
        // Editing the source language clears its error.
        DomainSourceLanguageError = "";
    }

    /// <summary>Executes the logic for when <see cref="SelectedDomainGlossaryEntry"/> is changed.</summary>
    partial void OnSelectedDomainGlossaryEntryChanged(global::LiveTranslate.Core.DomainGlossaryEntry? value)
    {
        // Action and editor titles refresh even when the selection is cleared. A non-null entry is
        // loaded into the editor inputs.
        OnPropertyChanged(nameof(DomainGlossaryActionLabel));
        OnPropertyChanged(nameof(DomainGlossaryEditorTitle));
        if (value is null)
        {
            return;
        }
        DomainNewSourceTerm = value.Source;
        DomainNewTargetTerm = value.Target;
        // Setting this also runs its own handler, which recomputes every review row's status.
        DomainNewTargetLanguage = value.TargetLanguage;
        DomainNewGlossaryNote = value.Note;
    }

    /// <summary>Executes the logic for when <see cref="SelectedDomainProperName"/> is changed.</summary>
    partial void OnSelectedDomainProperNameChanged(global::LiveTranslate.Core.DomainProperName? value)
    {
        // Labels refresh for null too. Only a non-null name fills the inputs.
        OnPropertyChanged(nameof(DomainProperNameActionLabel));
        OnPropertyChanged(nameof(DomainProperNameEditorTitle));
        if (value is null)
        {
            return;
        }
        DomainNewProperName = value.Name;
        DomainNewProperStandard = value.StandardForm;
        DomainNewProperNote = value.Note;
    }

    /// <summary>Executes the logic for when <see cref="SelectedDomainDoNotTranslate"/> is changed.</summary>
    partial void OnSelectedDomainDoNotTranslateChanged(string value)
    {
        // The title refreshes on every change. A null selection leaves the input text unchanged.
        OnPropertyChanged(nameof(DomainDoNotTranslateEditorTitle));
        if (value is not null)
        {
            DomainNewDoNotTranslate = value;
        }
    }

    /// <summary>Executes the logic for when <see cref="SelectedDomainVocabulary"/> is changed.</summary>
    partial void OnSelectedDomainVocabularyChanged(string value)
    {
        // Same as the do-not-translate handler: the title always refreshes, and only a non-null
        // value fills the input.
        OnPropertyChanged(nameof(DomainVocabularyEditorTitle));
        if (value is not null)
        {
            DomainNewVocabulary = value;
        }
    }

}
