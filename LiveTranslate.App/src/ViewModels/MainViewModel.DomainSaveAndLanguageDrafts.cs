/*
 * Handles the domain-profile editor commands, the language-output draft workflow and exit
 * confirmation for the main view model. Vocabulary and translation-memory edits change observable
 * collections in place. SaveDomainProfile validates the whole draft, builds a
 * DomainTranslationProfile, saves it on a background thread, and merges the result back only if
 * the workspace and configuration version have not changed. Unsaved domain edits are found by
 * comparing a JSON signature against domainDraftBaseline. Language edits are found by comparing
 * draft rows against a snapshot taken in BeginLanguageDraft. A deferred navigation target waits in
 * pendingPage, where "__close" stands for closing the window, until the user discards or saves.
 */
using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.OpenAI;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Serves as both add and edit. With SelectedDomainVocabulary set, the trimmed word replaces
    /// that entry in place; otherwise it is appended. Checks run in this order: empty, too long,
    /// duplicate, over the limit. The first failure shows an alert and keeps the typed text.
    /// </summary>
    [RelayCommand]
    private void AddDomainVocabulary()
    {
        var word = DomainNewVocabulary.Trim();
        if (word.Length == 0)
        {
            ShowErrorAlert("Thiếu từ vựng", "Nhập ưu tiên nhận dạng trước khi lưu.");
            return;
        }
        if (word.Length > DomainVocabularyMaxLength)
        {
            ShowErrorAlert("Từ vựng quá dài", $"Mỗi mục ưu tiên nhận dạng không được quá {DomainVocabularyMaxLength} ký tự.");
            return;
        }
        // Equal strings are excluded as the item being edited, so renaming selected "api" to "API"
        // passes. Any other case-insensitive match is rejected.
        if (DomainVocabulary.Any(item => item != SelectedDomainVocabulary
            && item.Equals(word, StringComparison.OrdinalIgnoreCase)))
        {
            ShowErrorAlert("Từ vựng bị trùng", "Từ này đã có trong danh sách nhận dạng.");
            return;
        }
        // The count limit applies only to additions, because an edit reuses an existing slot. At
        // the limit, an edit still succeeds and an add is rejected.
        if (SelectedDomainVocabulary is null && DomainVocabulary.Count >= DomainVocabularyLimit)
        {
            ShowErrorAlert("Quá giới hạn từ vựng", DomainVocabularyLimitCaption);
            return;
        }
        if (SelectedDomainVocabulary is { } original)
        {
            var index = DomainVocabulary.IndexOf(original);
            // If the original entry is gone from the list, nothing is written, but the input is
            // still cleared and the editor closed.
            if (index >= 0)
            {
                DomainVocabulary[index] = word;
            }
        }
        else
        {
            DomainVocabulary.Add(word);
        }
        DomainNewVocabulary = "";
        CloseDomainVocabularyEditor();
    }

    /// <summary>
    /// Clearing the selection even when nothing was selected puts AddDomainVocabulary back into add
    /// mode.
    /// </summary>
    [RelayCommand]
    private void RemoveDomainVocabulary()
    {
        if (SelectedDomainVocabulary is { } word)
        {
            DomainVocabulary.Remove(word);
        }
        SelectedDomainVocabulary = null;
    }

    /// <summary>
    /// Adds or edits a translation-memory entry. The entry being edited is identified by its Id,
    /// not by its text.
    /// </summary>
    [RelayCommand]
    private void AddDomainMemory()
    {
        if (string.IsNullOrWhiteSpace(DomainNewMemorySource)
            || string.IsNullOrWhiteSpace(DomainNewMemoryTarget))
        {
            ShowErrorAlert("Thiếu bản dịch", "Nhập câu nguồn và bản dịch trước khi lưu.");
            return;
        }
        // The target code must match a contextual catalog code exactly, and must differ
        // case-insensitively from the profile's source language.
        if (SupportedLanguageCatalog.Contextual.All(language => language.Code != DomainNewMemoryLanguage)
            || string.Equals(DomainNewMemoryLanguage, DomainSourceLanguage, StringComparison.OrdinalIgnoreCase))
        {
            ShowErrorAlert("Cặp ngôn ngữ không hợp lệ", "Chọn ngôn ngữ đích khác ngôn ngữ nguồn của hồ sơ.");
            return;
        }
        // A duplicate has the same target language and the same trimmed source text, ignoring
        // case, with the edited entry excluded. An identical target gets a "duplicate" title and a
        // different target a "conflict" title; both block the save.
        var duplicate = DomainMemory.FirstOrDefault(item =>
            (SelectedDomainMemory is null || item.Id != SelectedDomainMemory.Id)
            && item.TargetLanguage.Equals(DomainNewMemoryLanguage, StringComparison.OrdinalIgnoreCase)
            && item.Source.Trim().Equals(DomainNewMemorySource.Trim(), StringComparison.OrdinalIgnoreCase));
        if (duplicate is not null)
        {
            ShowErrorAlert(
                duplicate.Target.Trim().Equals(DomainNewMemoryTarget.Trim(), StringComparison.OrdinalIgnoreCase)
                    ? "Bản dịch bị trùng" : "Bản dịch xung đột",
                "Câu nguồn và cặp ngôn ngữ này đã có. Hãy sửa mục hiện tại hoặc chọn câu nguồn khác.");
            return;
        }
        if (SelectedDomainMemory is { } original)
        {
            var index = DomainMemory.IndexOf(original);
            if (index >= 0)
            {
                // The record copy keeps Id and the other unlisted fields. It restamps
                // SourceLanguage with the current profile source and refreshes UpdatedAt.
                DomainMemory[index] = original with
                {
                    Source = DomainNewMemorySource.Trim(),
                    Target = DomainNewMemoryTarget.Trim(),
                    TargetLanguage = DomainNewMemoryLanguage,
                    Origin = DomainMemoryOriginId(),
                    SourceLanguage = DomainSourceLanguage,
                    Note = DomainNewMemoryNote.Trim(),
                    UpdatedAt = DateTimeOffset.UtcNow
                };
            }
            // Clearing the selection makes the next save create a new entry instead of editing
            // again.
            SelectedDomainMemory = null;
        }
        else
        {
            // A new entry gets a fresh Guid, and both timestamps come from the current UTC time.
            DomainMemory.Add(new DomainTranslationMemoryEntry(Guid.NewGuid(), DomainNewMemorySource.Trim(),
                DomainNewMemoryTarget.Trim(), DomainNewMemoryLanguage, DomainMemoryOriginId(),
                DomainSourceLanguage, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow,
                DomainNewMemoryNote.Trim()));
        }
        DomainNewMemorySource = "";
        DomainNewMemoryTarget = "";
        DomainNewMemoryNote = "";
        // This default label has no arm in DomainMemoryOriginId, so it falls through to "manual".
        DomainNewMemoryOrigin = "Nhập thủ công";
        IsDomainMemoryEditorOpen = false;
        RefreshDomainMemoryView();
        // IsDomainMemoryEmpty is raised explicitly so bindings re-read it after the collection
        // changed.
        OnPropertyChanged(nameof(IsDomainMemoryEmpty));
    }

    /// <summary>
    /// Maps the origin display label to its stored id. Any unrecognised label maps to "manual".
    /// </summary>
    private string DomainMemoryOriginId() => DomainNewMemoryOrigin switch
    {
        "Import" => "import",
        "Đã duyệt từ phiên trước" => "approved",
        "Kịch bản" => "script",
        _ => "manual"
    };

    [RelayCommand]
    private async Task SaveDomainProfile()
    {
        // No save starts during shutdown. The workspace-write handle is held by using until the
        // method ends, including across the await.
        if (applicationShutdownTask is not null) return;
        using var workspaceWrite = OwnWorkspaceWrite();
        if (IsDomainBusy || IsSelectedDomainProfileInCurrentSession) return;
        // Field errors are reset first, so messages from an earlier failed attempt do not linger.
        DomainNameError = ""; DomainSourceLanguageError = ""; DomainDescriptionError = "";
        if (string.IsNullOrWhiteSpace(DomainProfileName))
        {
            DomainNameError = "Hãy nhập tên hồ sơ.";
            SelectedDomainSection = 1;
            // The counter is incremented on every failure, so a repeated identical error still
            // produces a new value.
            DomainSaveValidationRequest++;
            return;
        }
        // The 120-character limit is measured after trimming surrounding whitespace.
        if (DomainProfileName.Trim().Length > 120)
        {
            DomainNameError = "Tên hồ sơ không được dài quá 120 ký tự.";
            SelectedDomainSection = 1;
            DomainSaveValidationRequest++;
            return;
        }
        if (!DomainLanguageCodes.Contains(DomainSourceLanguage))
        {
            DomainSourceLanguageError = "Hãy chọn ngôn ngữ nguồn hợp lệ.";
            SelectedDomainSection = 1;
            DomainSaveValidationRequest++;
            return;
        }
        // Only the custom category requires a description.
        if (DomainCategory == "Tùy chỉnh" && string.IsNullOrWhiteSpace(DomainDescription))
        {
            DomainDescriptionError = "Hãy mô tả lĩnh vực tùy chỉnh để ứng dụng áp dụng khi dịch.";
            SelectedDomainSection = 1;
            DomainSaveValidationRequest++;
            return;
        }
        // A glossary entry whose source term is also on the do-not-translate list blocks the save
        // and sends the user to the terminology section (3) to resolve the conflict.
        if (DomainGlossaryEntries.FirstOrDefault(item => DomainDoNotTranslate.Any(term => DomainTermsMatch(term, item.Source))) is { } disabled)
        {
            SelectedDomainSection = 3;
            ShowDomainTermConflict(disabled.Source);
            return;
        }
        // The vocabulary limit is checked again across the whole list, not only for new additions.
        if (DomainVocabulary.Count > DomainVocabularyLimit)
        {
            SelectedDomainSection = 3;
            ShowErrorAlert("Quá giới hạn từ vựng", DomainVocabularyLimitCaption);
            return;
        }
        // The `is var length` pattern always matches; it just binds the trimmed length for the
        // range test. A whitespace-only entry has length 0 and fails.
        if (DomainVocabulary.Any(item => item.Trim().Length is var length && (length < 1 || length > DomainVocabularyMaxLength)))
        {
            SelectedDomainSection = 3;
            ShowErrorAlert("Từ vựng không hợp lệ", $"Mỗi mục ưu tiên nhận dạng cần có từ 1 đến {DomainVocabularyMaxLength} ký tự.");
            return;
        }
        // If there is no signed-in user or workspace, the method returns silently after
        // validation, before IsDomainSaveBusy is set.
        if (currentAuthentication is null || translationWorkspace is null) return;
        // The workspace, configuration version, user and quality flag are captured before the
        // await. The background save then uses stable values, and staleness can be detected
        // afterwards.
        var workspace = translationWorkspace;
        var profileVersion = domainConfigurationVersion;
        var userId = currentAuthentication.UserId;
        var highAccuracy = IsHighAccuracyDomain;
        IsDomainSaveBusy = true;
        try
        {
            var existing = SelectedDomainProfile;
            var now = DateTimeOffset.UtcNow;
            // Id and CreatedAt are kept from an existing profile, or freshly created for a new
            // one. Examples are always empty. MaxRelevantExamples is carried over, or set to 5
            // when none is stored. WorkspaceRevision and correction preferences are taken from the
            // existing profile where present.
            var profile = new DomainTranslationProfile(
                existing?.Id ?? Guid.NewGuid(),
                DomainProfileName.Trim(), DomainCategory, DomainSourceLanguage,
                DomainGlossaryEntries.ToArray(),
                DomainProperNames.ToArray(), DomainDoNotTranslate.ToArray(), DomainVocabulary.ToArray(),
                Array.Empty<DomainTranslationExample>(),
                new DomainAdvancedSettings(
                    DomainPreferTerminology, DomainExpandAbbreviations, DomainWarnUnknownTerms, DomainAllowOutsideGlossary),
                existing?.CreatedAt ?? now, now, DomainTranslationStyle,
                highAccuracy ? DomainTranslationQuality.HighAccuracy : DomainTranslationQuality.Default,
                DomainMemory.ToArray(),
                new DomainHighAccuracySettings(
                    DomainUseRecentConversationContext, DomainValidateTerminology, DomainValidateNumbers,
                    DomainValidateDates, DomainValidateCurrencies, DomainValidateProperNames,
                    DomainValidateProductCodes, existing?.HighAccuracySettings?.MaxRelevantExamples ?? 5),
                DomainDescription.Trim(), DomainDefaultTargetLanguage,
                existing?.WorkspaceRevision,
                SaveCorrectionOptions(DomainCorrectionOptions, existing?.CorrectionPreferences));
            // The save runs on a thread-pool thread so the UI thread stays free during the write.
            var savedProfile = await Task.Run(() => workspace.SaveDomainProfile(userId, profile));
            // If the workspace was replaced or the configuration version changed during the await,
            // the result is dropped without touching the UI lists.
            if (!ReferenceEquals(translationWorkspace, workspace) || domainConfigurationVersion != profileVersion) return;
            // The flag is raised only while the list and selection are updated. The catch also
            // lowers it, so an exception partway cannot leave it set.
            loadingDomainDraft = true;
            // The saved profile is matched by Id. It replaces the existing list item, or is
            // appended if none matches.
            var index = DomainProfiles.ToList().FindIndex(item => item.Id == savedProfile.Id);
            if (index < 0) DomainProfiles.Add(savedProfile); else DomainProfiles[index] = savedProfile;
            SelectedDomainProfile = savedProfile;
            activeDomainProfile = SelectedDomainProfile;
            loadingDomainDraft = false;
            IsDomainMemoryEditorOpen = false;
            IsDomainConfigurationOpen = false;
        }
        catch (Exception exception)
        {
            loadingDomainDraft = false;
            diagnosticLog.Write(DiagnosticLogLevel.Error, "domain.save_failed", exception: exception);
            // Every failure is logged, but the alert appears only if the save still belongs to the
            // current workspace and version. An InvalidDataException message is shown as is; any
            // other exception gets a write-permission hint.
            if (ReferenceEquals(translationWorkspace, workspace) && domainConfigurationVersion == profileVersion)
            {
                ShowErrorAlert("Không lưu được hồ sơ Chuyên ngành",
                    exception is InvalidDataException data ? data.Message
                        : "Hãy kiểm tra quyền ghi trong thư mục ứng dụng.");
            }
        }
        finally { IsDomainSaveBusy = false; }
    }

    /// <summary>
    /// While busy, the panel closes without checking for unsaved edits. Otherwise a signature
    /// differing from the baseline opens the unsaved-changes confirmation.
    /// </summary>
    [RelayCommand]
    private void CloseDomainConfiguration()
    {
        if (IsDomainBusy)
        {
            IsDomainConfigurationOpen = false;
            return;
        }
        if (domainDraftBaseline != DomainDraftSignature())
        {
            IsDomainUnsavedConfirmationOpen = true;
            return;
        }
        DiscardDomainConfigurationChanges();
    }

    [RelayCommand]
    private void KeepEditingDomainConfiguration()
    {
        // Both pending requests are cleared, so staying in the editor cancels any queued profile
        // switch or new-profile action.
        pendingDomainProfile = null;
        pendingNewDomainProfile = false;
        IsDomainUnsavedConfirmationOpen = false;
    }

    /// <summary>
    /// There are three cases: a pending new profile, a pending switch to another profile, or a
    /// plain close of the panel.
    /// </summary>
    [RelayCommand]
    private void DiscardDomainConfigurationChanges()
    {
        IsDomainUnsavedConfirmationOpen = false;
        if (pendingNewDomainProfile)
        {
            pendingNewDomainProfile = false;
            if (activeDomainProfile is { } sessionProfile)
            {
                // The discarded edits are replaced by the active session profile, or by a reset
                // draft, before NewDomainProfile runs.
                OnSelectedDomainProfileChanged(sessionProfile);
            }
            else
            {
                ResetDomainProfileDraft();
            }
            NewDomainProfile();
            return;
        }
        if (pendingDomainProfile is { } profile)
        {
            pendingDomainProfile = null;
            // The baseline is set to the discarded draft before the selection changes, so those
            // edits compare as unchanged at that point.
            domainDraftBaseline = DomainDraftSignature();
            SelectedDomainProfile = profile;
            return;
        }
        IsDomainDeleteConfirmationOpen = false;
        IsDomainMemoryEditorOpen = false;
        CloseDomainGlossaryImport();
        IsDomainAnalysisOpen = false;
        IsDomainConfigurationOpen = false;
    }

    /// <summary>
    /// The JSON covers every editable draft field, with collections copied to arrays. Reordering
    /// items or changing any value gives a different string. The profile Id is not part of it.
    /// </summary>
    private string DomainDraftSignature() => System.Text.Json.JsonSerializer.Serialize(new
    {
        DomainProfileName, DomainCategory, DomainTranslationStyle, DomainSourceLanguage, DomainDescription,
        DomainDefaultTargetLanguage, DomainGlossaryEntries = DomainGlossaryEntries.ToArray(),
        DomainProperNames = DomainProperNames.ToArray(), DomainDoNotTranslate = DomainDoNotTranslate.ToArray(),
        DomainVocabulary = DomainVocabulary.ToArray(), DomainMemory = DomainMemory.ToArray(),
        DomainCorrectionPreferences = DomainCorrectionOptions.Select(option => option.ToPreference()).ToArray(),
        DomainPreferTerminology, DomainExpandAbbreviations, DomainWarnUnknownTerms,
        DomainAllowOutsideGlossary, DomainUseRecentConversationContext, DomainValidateTerminology, DomainValidateNumbers,
        DomainValidateDates, DomainValidateCurrencies, DomainValidateProperNames, DomainValidateProductCodes
    });

    /// <summary>
    /// Copies the seven validation flags. MaxRelevantExamples has no draft property;
    /// SaveDomainProfile reuses the stored value instead.
    /// </summary>
    private void LoadDomainHighAccuracySettings(DomainHighAccuracySettings settings)
    {
        DomainUseRecentConversationContext = settings.UseRecentConversationContext;
        DomainValidateTerminology = settings.ValidateTerminology;
        DomainValidateNumbers = settings.ValidateNumbers;
        DomainValidateDates = settings.ValidateDates;
        DomainValidateCurrencies = settings.ValidateCurrencies;
        DomainValidateProperNames = settings.ValidateProperNames;
        DomainValidateProductCodes = settings.ValidateProductCodes;
    }

    /// <summary>
    /// Sets the approval flag, so the next CanCloseActiveSession call allows the close without a
    /// prompt.
    /// </summary>
    private void ApproveExitForUpdate()
    {
        exitApproved = true;
        IsExitConfirmationOpen = false;
    }

    /// <summary>
    /// The title, message and button label all switch on IsRunning, so a running session gets
    /// stop-and-exit wording.
    /// </summary>
    public string ExitConfirmationTitle =>
        IsRunning ? "Dừng phiên và thoát?" : "Thoát GalrerelInterAI?";

    public string ExitConfirmationMessage =>
        IsRunning ? "Ứng dụng sẽ dừng microphone, đóng kết nối dịch và bỏ âm thanh đang chờ phát. Văn bản phiên dịch không được lưu tự động." :
        "Bạn có chắc muốn đóng ứng dụng GalrerelInterAI?";

    public string ExitConfirmationButtonLabel => IsRunning ? "Dừng và thoát" : "Thoát";

    /// <summary>
    /// The approval is one-shot. The first call after approval returns true and resets it; every
    /// other call opens the confirmation and blocks the close.
    /// </summary>
    public bool CanCloseActiveSession()
    {
        if (exitApproved)
        {
            exitApproved = false;
            return true;
        }
        IsExitConfirmationOpen = true;
        return false;
    }

    [RelayCommand]
    private void CancelExit()
    {
        exitApproved = false;
        IsExitConfirmationOpen = false;
    }

    [RelayCommand]
    private void ConfirmExit()
    {
        // Acts only while the dialog is open, so a repeated invocation does not raise the close
        // event twice.
        if (!IsExitConfirmationOpen) return;
        exitApproved = true;
        IsExitConfirmationOpen = false;
        CloseAfterDraftRequested?.Invoke();
    }

    public event Action? CloseAfterDraftRequested;

    /// <summary>
    /// With unsaved language edits, the "__close" sentinel is stored and the dialog opens. The
    /// close happens later through FinishPendingNavigation.
    /// </summary>
    public bool CanCloseWithDraftGuard()
    {
        if (!HasLanguageChanges) return true;
        pendingPage = "__close";
        IsUnsavedDialogOpen = true;
        return false;
    }

    /// <summary>
    /// "__close" raises the close event, and any other non-null target becomes the current page.
    /// </summary>
    private void FinishPendingNavigation(string target)
    {
        if (target == "__close") CloseAfterDraftRequested?.Invoke();
        else if (target is not null) CurrentPage = target;
    }

    public ObservableCollection<LanguageDraftRow> LanguageDrafts { get; } = [];
    /// <summary>
    /// Old rows are unsubscribed first, so discarded rows stop triggering rechecks. The baseline is
    /// keyed by route Id and stores language and enabled state.
    /// </summary>
    private void BeginLanguageDraft()
    {
        foreach (var old in LanguageDrafts) old.PropertyChanged -= DraftRowChanged;
        LanguageDrafts.Clear();
        sourceBaseline = SourceLanguage;
        languageBaseline = Routes.ToDictionary(r => r.Id, r => (r.Language, r.Enabled));
        foreach (var route in Routes) AppendLanguageDraft(new LanguageDraftRow(
            route.Id, route.Alias, route.Language, route.Enabled, route.DisplayNumber, route.AccentColor));
        DraftSourceLanguage = SourceLanguage;
        HasLanguageChanges = false;
        LanguageMessage = "Thay đổi chỉ được áp dụng khi bấm Lưu cài đặt.";
    }
    private void AppendLanguageDraft(LanguageDraftRow row)
    { row.PropertyChanged += DraftRowChanged; LanguageDrafts.Add(row); }
    private void DraftRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
        => RecheckLanguageDraft();
    /// <summary>
    /// A change means: a different source language, a different row count, or a row that is new or
    /// differs in language or enabled state. Alias and order are ignored. Removing one row and
    /// adding another keeps the count, but the new Id is missing from the baseline, so it counts as
    /// a change.
    /// </summary>
    private void RecheckLanguageDraft() => HasLanguageChanges = DraftSourceLanguage != sourceBaseline
        || LanguageDrafts.Count != languageBaseline.Count
        || LanguageDrafts.Any(r => !languageBaseline.TryGetValue(r.Id, out var original)
            || original.Language != r.Language || original.Enabled != r.Enabled);

    [RelayCommand]
    private void AddLanguageOutput()
    {
        // Additions are refused when RejectOutputAdditionAtLimit rejects the current row count.
        if (RejectOutputAdditionAtLimit(LanguageDrafts.Count)) return;
        // The new row is numbered count plus one. With two rows, it gets alias number 3 and
        // display number 3, and is enabled by default.
        var index = LanguageDrafts.Count + 1;
        AppendLanguageDraft(new LanguageDraftRow(Guid.NewGuid(), $"Đầu ra {index}", "Tiếng Anh", true, index, "#239DFF"));
        LanguageMessage = "Đã thêm ngôn ngữ đầu ra vào bản nháp. Bấm Lưu cài đặt để áp dụng.";
        RecheckLanguageDraft();
    }
    [RelayCommand]
    private void RemoveLanguageOutput(LanguageDraftRow row)
    { row.PropertyChanged -= DraftRowChanged; LanguageDrafts.Remove(row); RecheckLanguageDraft(); }
    [RelayCommand]
    private void CancelLanguageSettings() => BeginLanguageDraft();
    [RelayCommand]
    private void SaveLanguageSettings() => ApplyLanguageDraft();

    /// <summary>
    /// Returns whether the draft was applied, so SaveLanguagesAndNavigate navigates only on
    /// success.
    /// </summary>
    private bool ApplyLanguageDraft()
    {
        if (IsRunning)
        {
            ShowErrorAlert("Không thể lưu ngôn ngữ", "Hãy dừng phiên trước khi thay đổi cấu hình ngôn ngữ.");
            return false;
        }
        // The live settings are compared with the baseline from BeginLanguageDraft. A mismatch
        // means they were changed elsewhere, and the draft is refused instead of overwriting them.
        if (SourceLanguage != sourceBaseline || Routes.Count != languageBaseline.Count
            || Routes.Any(r => !languageBaseline.TryGetValue(r.Id, out var o)
                || o.Language != r.Language || o.Enabled != r.Enabled))
        {
            ShowErrorAlert("Không thể lưu ngôn ngữ", "Cấu hình đã thay đổi ở nơi khác. Bấm Hủy để tải bản mới trước khi chỉnh lại.");
            return false;
        }
        // The source language must be supported. Only enabled rows have their language checked.
        if (!TargetLanguages.Contains(DraftSourceLanguage) || LanguageDrafts.Any(r => r.Enabled && !TargetLanguages.Contains(r.Language)))
        {
            ShowErrorAlert("Không thể lưu ngôn ngữ", "Có ngôn ngữ không nằm trong danh sách hỗ trợ.");
            return false;
        }
        // A ServerOutputLanguageCount of zero disables this limit. With a limit of 3, a fourth row
        // opens the limit alert instead of saving.
        if (ServerOutputLanguageCount > 0 && LanguageDrafts.Count > ServerOutputLanguageCount)
        {
            IsOutputLimitAlertOpen = true;
            return false;
        }
        var selectedIds = LanguageDrafts.Select(r => r.Id).ToHashSet();
        // The routes to remove are copied to an array first, because Routes is changed while they
        // are removed.
        foreach (var old in Routes.Where(r => !selectedIds.Contains(r.Id)).ToArray()) Routes.Remove(old);
        foreach (var draft in LanguageDrafts)
        {
            var route = Routes.FirstOrDefault(r => r.Id == draft.Id);
            if (route is null)
            {
                // A new route starts with placeholder device values. Its language fields are then
                // set below, the same way as for existing routes.
                route = new OutputRouteViewModel(draft.Alias, LanguageCode(draft.Language), draft.Language,
                    "Chưa chọn thiết bị", "Unconfigured", 80);
                Routes.Add(route);
            }
            route.Language = draft.Language;
            route.LanguageCode = LanguageCode(draft.Language);
            route.Enabled = draft.Enabled;
        }
        SourceLanguage = DraftSourceLanguage;
        // Re-snapshotting after applying makes the draft match the live state, which leaves
        // HasLanguageChanges false before the configuration is persisted.
        BeginLanguageDraft();
        LanguageMessage = "Đã áp dụng cấu hình ngôn ngữ cho phiên.";
        SaveConfigurationCore(false);
        return true;
    }

    private void NavigateWithDraftGuard(string page)
    {
        // Navigation is ignored while any alert or confirmation is open. Settings pages open as a
        // modal rather than a page.
        if (IsExitConfirmationOpen || IsOutputLimitAlertOpen || IsStartErrorAlertOpen || IsErrorAlertOpen) return;
        if (page is "Cài đặt" or "Ngôn ngữ" or "Thiết bị âm thanh" or "Quản lý đầu ra")
        {
            OpenSettingsModal(page);
            return;
        }
        // Requesting the live page with nothing running or testing sends the user to the session
        // setup page instead.
        if (page == "Dịch trực tiếp" && !IsRunning && !IsAiTestActive && !IsAiTestResultOpen)
        {
            CurrentPage = "Cấu hình phiên";
            return;
        }
        if (IsRunning && page != "Dịch trực tiếp")
        {
            ShowErrorAlert("Không thể chuyển trang", "Hãy dừng phiên trước khi thay đổi cấu hình.");
            return;
        }
        CurrentPage = page;
    }

    [RelayCommand]
    private void KeepEditingLanguages()
    { pendingPage = null; IsUnsavedDialogOpen = false; }
    [RelayCommand]
    private void DiscardLanguageChanges()
    {
        // The target is captured before pendingPage is cleared, and navigation runs after the
        // draft has been rebuilt.
        var target = pendingPage; BeginLanguageDraft(); pendingPage = null; IsUnsavedDialogOpen = false;
        FinishPendingNavigation(target);
    }
    [RelayCommand]
    private void SaveLanguagesAndNavigate()
    {
        // On failure, the dialog stays open and pendingPage is kept, so the user can fix the draft
        // or discard it.
        if (!ApplyLanguageDraft()) return;
        var target = pendingPage; pendingPage = null; IsUnsavedDialogOpen = false;
        FinishPendingNavigation(target);
    }
    /// <summary>
    /// A live switch needs a session that supports contextual switching and is running, not paused
    /// or mid-transition. It also requires no restart needed, no pending account closure, and no
    /// shutdown in progress.
    /// </summary>
    public bool CanSwitchLiveContext => session is IContextualSessionSwitcher && IsRunning && !IsPaused && !IsPauseTransition
        && !SessionNeedsRestart && !HasPendingAccountClosure && applicationShutdownTask is null;
}
