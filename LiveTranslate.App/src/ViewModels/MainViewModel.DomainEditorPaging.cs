/*
 * Adds domain-profile editing to the main view model. It steps through review contexts and moves
 * selected review candidates into the draft glossary, proper-name, do-not-translate and
 * recognition-priority lists. It also exposes section switching, filtered and paged views of the
 * glossary and the translation memory, and the busy and label texts bound by the editor. It opens
 * the configuration by loading profiles off the UI thread and dropping stale results. It starts a
 * new profile only after any unsaved changes have been confirmed. The paging views are computed on
 * every read, so each change that affects them must be followed by the matching Refresh method,
 * which raises their change notifications.
 */
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;
using System.Collections.ObjectModel;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    [RelayCommand]
    private void PreviousDomainReviewContext()
    {
        // When CanShowPreviousDomainContext is false the command does nothing, so the index never
        // steps below the range that property allows.
        if (!CanShowPreviousDomainContext) return;
        DomainContextIndex--;
    }

    [RelayCommand]
    private void NextDomainReviewContext()
    {
        // Same guard as the previous command, using CanShowNextDomainContext for the upper bound.
        if (!CanShowNextDomainContext) return;
        DomainContextIndex++;
    }

    /// <summary>
    /// Works in two passes. The first validates every selected row and stops with an alert before
    /// anything is changed. The second applies each row to the collection for its Destination and
    /// removes handled rows from the review list.
    /// </summary>
    [RelayCommand]
    private void AddSelectedDomainReviewCandidates()
    {
        var selected = DomainReviewRows.Where(row => row.IsSelected).ToArray();
        if (selected.Length == 0) return;
        // Glossary entries carry a target language, so one glossary-bound row is enough to require
        // a DomainNewTargetLanguage code that the catalog recognises.
        if (selected.Any(row => row.Destination == "Thuật ngữ")
            && SupportedLanguageCatalog.ByCode(DomainNewTargetLanguage) is null)
        {
            ShowErrorAlert("Chưa thể thêm gợi ý", ["Hãy chọn ngôn ngữ đích cho thuật ngữ."]);
            return;
        }

        bool hasError = false;
        // Counts distinct trimmed recognition-priority texts case-insensitively, so two selected
        // rows with the same text count once against the limit.
        var newVocabulary = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in selected)
        {
            // Clearing the old error and refreshing status first means messages from an earlier
            // attempt don't linger, and IsAlreadyPresent is current before the checks.
            row.Error = "";
            UpdateDomainReviewStatus(row);
            // Because of the else-if, a row gets at most one message: the translation prompt for
            // glossary rows, the standard-form prompt for other rows that need text.
            if (row.Destination == "Thuật ngữ"
                && !row.IsAlreadyPresent
                && string.IsNullOrWhiteSpace(row.EditText))
            {
                row.Error = "Hãy nhập bản dịch.";
            }
            else if (row.NeedsText && !row.IsAlreadyPresent && string.IsNullOrWhiteSpace(row.EditText))
            {
                row.Error = "Hãy nhập cách viết chuẩn.";
            }
            if (row.Destination == "Ưu tiên nhận dạng" && !row.IsAlreadyPresent)
            {
                newVocabulary.Add(row.EditText.Trim());
            }
            hasError |= row.HasError;
        }
        // The limit is checked before row errors are reported. For example, 98 existing items plus
        // 3 new distinct texts gives 101, which is over 100, so only the limit caption is shown
        // and nothing changes.
        if (DomainVocabulary.Count + newVocabulary.Count > DomainVocabularyLimit)
        {
            ShowErrorAlert("Chưa thể thêm gợi ý", [DomainVocabularyLimitCaption]);
            return;
        }
        if (hasError)
        {
            // Lists each failing row as "Source: Error" in a single alert.
            ShowErrorAlert("Chưa thể thêm gợi ý", selected.Where(row => row.HasError)
                .Select(row => $"{row.Source}: {row.Error}").ToArray());
            return;
        }

        int added = 0;
        // Seeded with the current vocabulary so that Add returns false for text already present in
        // any letter case, which prevents a second copy.
        var vocabularyKeys = new HashSet<string>(DomainVocabulary, StringComparer.OrdinalIgnoreCase);
        foreach (var row in selected)
        {
            string source = row.Source;
            string edited = row.EditText.Trim();
            // A conflicting row set to "Bỏ qua" stays in the review list and is only unselected;
            // nothing is written for it.
            if (row.IsConflict && row.ConflictAction == "Bỏ qua")
            {
                row.IsSelected = false;
                continue;
            }
            // An already-present row with no conflict, or with the keep-current action, leaves the
            // draft untouched. The handler is detached before removal so the removed row stops
            // calling DomainReviewRowChanged.
            if (row.IsAlreadyPresent && (!row.IsConflict || row.ConflictAction == "Giữ bản hiện tại"))
            {
                row.PropertyChanged -= DomainReviewRowChanged;
                DomainReviewRows.Remove(row);
                continue;
            }
            if (row.Destination == "Thuật ngữ")
            {
                // Glossary matches need both the same source and the same target language,
                // ignoring case. A match has its Target replaced through a `with` copy stored at
                // the same index, which raises a replace notification on the collection.
                var existing = DomainGlossaryEntries.FirstOrDefault(item =>
                    item.Source.Equals(source, StringComparison.OrdinalIgnoreCase)
                    && item.TargetLanguage.Equals(DomainNewTargetLanguage, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                    DomainGlossaryEntries.Add(new DomainGlossaryEntry(Guid.NewGuid(), source, edited, DomainNewTargetLanguage, "term", ""));
                else
                    DomainGlossaryEntries[DomainGlossaryEntries.IndexOf(existing)] = existing with { Target = edited };
                added++;
            }
            else if (row.Destination == "Tên riêng")
            {
                // Proper names match on Name alone; an existing entry only gets a new
                // StandardForm.
                var existing = DomainProperNames.FirstOrDefault(item =>
                    item.Name.Equals(source, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                    DomainProperNames.Add(new DomainProperName(Guid.NewGuid(), source, edited, "", ""));
                else
                    DomainProperNames[DomainProperNames.IndexOf(existing)] = existing with { StandardForm = edited };
                added++;
            }
            else if (row.Destination == "Không dịch")
            {
                // Appended without a duplicate check.
                DomainDoNotTranslate.Add(source);
                added++;
            }
            else if (row.Destination == "Ưu tiên nhận dạng" && vocabularyKeys.Add(edited))
            {
                DomainVocabulary.Add(edited);
                added++;
            }
            // Every row that reaches this point leaves the review list, whether or not it added
            // anything.
            row.PropertyChanged -= DomainReviewRowChanged;
            DomainReviewRows.Remove(row);
        }
        // The glossary may have grown, so paging is recomputed before the empty flag and the
        // candidate flag are refreshed.
        RefreshDomainGlossaryView();
        OnPropertyChanged(nameof(IsDomainGlossaryEmpty));
        HasDomainAnalysisCandidates = DomainReviewRows.Count > 0;
        RefreshDomainReview();
        // Changes only reach the draft collections here; the summary tells the user that saving
        // the profile is still needed.
        DomainAnalysisSummary = added > 0
            ? $"Đã thêm {added} mục vào bản nháp. Bấm Lưu hồ sơ để giữ thay đổi."
            : "Không có mục mới được thêm vào bản nháp.";
        StatusMessage = DomainAnalysisSummary;
    }

    /// <summary>
    /// A pending new profile takes priority. Otherwise a null pendingDomainProfile means the
    /// changes are being discarded in place, and a non-null one means another profile is about to
    /// open.
    /// </summary>
    public string DomainUnsavedActionDescription => pendingNewDomainProfile
        ? "Bỏ thay đổi để tạo hồ sơ mới?"
        : pendingDomainProfile is null
            ? "Bạn có muốn bỏ các thay đổi trong hồ sơ này?"
            : "Bỏ thay đổi để mở hồ sơ khác?";

    /// <summary>
    /// Section numbers are 1 general, 2 corrections, 3 terms, 4 context and 5 validation. Sections
    /// 4 and 5 report true only in high-accuracy mode, so leaving that mode while on 4 or 5 leaves
    /// no section flag true.
    /// </summary>
    public bool IsDomainCorrectionsSection => SelectedDomainSection == 2;
    public bool IsDomainGeneralSection => SelectedDomainSection == 1;
    public bool IsDomainTermsSection => SelectedDomainSection == 3;
    public bool IsDomainContextSection => IsHighAccuracyDomain && SelectedDomainSection == 4;
    public bool IsDomainValidationSection => IsHighAccuracyDomain && SelectedDomainSection == 5;

    [RelayCommand] private void ShowDomainGeneral() => SelectedDomainSection = 1;
    [RelayCommand] private void ShowDomainCorrections() => SelectedDomainSection = 2;
    [RelayCommand] private void ShowDomainTerms() => SelectedDomainSection = 3;
    /// <summary>
    /// Outside high-accuracy mode these two commands leave the current section unchanged.
    /// </summary>
    [RelayCommand] private void ShowDomainContext() { if (IsHighAccuracyDomain) SelectedDomainSection = 4; }
    [RelayCommand] private void ShowDomainValidation() { if (IsHighAccuracyDomain) SelectedDomainSection = 5; }
    public ObservableCollection<DomainGlossaryPageOption> DomainGlossaryPages { get; } = new();
    public IReadOnlyList<string> DomainGlossaryLanguageFilters { get; }
    /// <summary>
    /// "Tất cả ngôn ngữ" passes every entry. Any other filter is mapped from display name to code;
    /// an unknown name yields a null code, so no entry with a non-null language matches. Search
    /// trims the text and looks for it case-insensitively in the source, target and note joined
    /// together.
    /// </summary>
    private IEnumerable<DomainGlossaryEntry> FilteredDomainGlossary => DomainGlossaryEntries
        .Where(item => DomainGlossaryLanguageFilter == "Tất cả ngôn ngữ"
            || string.Equals(
                item.TargetLanguage,
                SupportedLanguageCatalog.ByDisplayName(DomainGlossaryLanguageFilter)?.Code,
                StringComparison.OrdinalIgnoreCase))
        .Where(item => string.IsNullOrWhiteSpace(DomainGlossarySearch)
            || $"{item.Source} {item.Target} {item.Note}".Contains(
                DomainGlossarySearch.Trim(), StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Five entries per page; for example, page 3 skips 10 and shows entries 11–15.
    /// </summary>
    public IEnumerable<DomainGlossaryEntry> VisibleDomainGlossary =>
        FilteredDomainGlossary.Skip((DomainGlossaryPage - 1) * 5)
            .Take(5);
    public bool IsVisibleDomainGlossaryEmpty => !FilteredDomainGlossary.Any();
    /// <summary>
    /// The page count is the ceiling of count/5, with a minimum of 1: 12 entries give "3" pages,
    /// and an empty list shows "1/1".
    /// </summary>
    public string DomainGlossaryPageLabel =>
        $"Trang {DomainGlossaryPage}/{Math.Max(1, (int)Math.Ceiling(FilteredDomainGlossary.Count() / 5d))}";
    public string DomainGlossaryRangeLabel
    {
        get
        {
            int total = FilteredDomainGlossary.Count();
            // With 12 entries on page 3, the label reads 11–12 because the end is capped at the
            // total. An empty result reads 0–0.
            int first = total == 0 ? 0 : (DomainGlossaryPage - 1) * 5 + 1;
            return $"Hiển thị {first}–{Math.Min(DomainGlossaryPage * 5, total)} trong tổng số {total} thuật ngữ";
        }
    }
    /// <summary>
    /// Clamps the current page to the last page after filtering or deletion, rebuilds the
    /// page-button strip, and raises notifications for the computed properties.
    /// </summary>
    private void RefreshDomainGlossaryView()
    {
        int lastPage = Math.Max(1, (int)Math.Ceiling(FilteredDomainGlossary.Count()
            / 5d));
        if (DomainGlossaryPage > lastPage) DomainGlossaryPage = lastPage;
        // Up to 5 pages are all shown. Beyond that, the strip keeps pages 1–3, the last two, and
        // the current page with its neighbours. With 10 pages and page 6 current, it shows 1 2 3 …
        // 5 6 7 … 9 10.
        int[] visible = Enumerable.Range(1, lastPage)
            .Where(page => lastPage <= 5 || page <= 3 || page >= lastPage - 1
                || Math.Abs(page - DomainGlossaryPage) <= 1).ToArray();
        DomainGlossaryPages.Clear();
        int previous = 0;
        foreach (var page in visible)
        {
            // An ellipsis entry with a null page goes wherever numbers are skipped; previous
            // starts at 0, so page 1 never gets one in front.
            if (page > previous + 1) DomainGlossaryPages.Add(new DomainGlossaryPageOption(null, "…", false));
            DomainGlossaryPages.Add(new DomainGlossaryPageOption(page, page.ToString(), page == DomainGlossaryPage));
            previous = page;
        }
        OnPropertyChanged(nameof(VisibleDomainGlossary));
        OnPropertyChanged(nameof(IsVisibleDomainGlossaryEmpty));
        OnPropertyChanged(nameof(DomainGlossaryPageLabel));
        OnPropertyChanged(nameof(DomainGlossaryRangeLabel));
    }

    [RelayCommand]
    private void NextDomainGlossaryPage()
    {
        // Moves forward only while entries remain past this page; with 10 entries, page 2 stays
        // put because 10 is not below 10.
        if (DomainGlossaryPage * 5 < FilteredDomainGlossary.Count()) DomainGlossaryPage++;
    }

    [RelayCommand]
    private void PreviousDomainGlossaryPage()
    {
        if (DomainGlossaryPage > 1) DomainGlossaryPage--;
    }

    [RelayCommand]
    private void GoToDomainGlossaryPage(int page)
    {
        // Requests outside 1..last page are ignored rather than clamped.
        if (page >= 1 && page <= Math.Max(1, (int)Math.Ceiling(FilteredDomainGlossary.Count()
            / 5d))) DomainGlossaryPage = page;
    }

    public bool IsDomainBusy => IsDomainSaveBusy || IsDomainLoadBusy || IsDomainDeleteCheckBusy || IsDomainDeleteBusy;
    /// <summary>
    /// When several operations are busy, the caption priority is delete, then delete-check, then
    /// save. The load caption is also the fallback when nothing is busy.
    /// </summary>
    public string DomainBusyCaption => IsDomainDeleteBusy ? "Đang xóa hồ sơ…"
        : IsDomainDeleteCheckBusy ? "Đang kiểm tra liên kết…"
        : IsDomainSaveBusy ? "Đang lưu hồ sơ…"
        : "Đang tải hồ sơ…";

    /// <summary>
    /// These flags test Length, so the error strings are expected to be non-null, with empty
    /// meaning no error.
    /// </summary>
    public bool HasDomainNameError => DomainNameError.Length > 0;
    public bool HasDomainSourceLanguageError => DomainSourceLanguageError.Length > 0;
    public bool HasDomainDescriptionError => DomainDescriptionError.Length > 0;
    public IReadOnlyList<string> DomainMemoryLanguageFilters { get; }
    /// <summary>
    /// Uses the same language and search filtering as the glossary, applied to the translation
    /// memory.
    /// </summary>
    private IEnumerable<DomainTranslationMemoryEntry> FilteredDomainMemory => DomainMemory
        .Where(item => DomainMemoryLanguageFilter == "Tất cả ngôn ngữ"
            || string.Equals(
                item.TargetLanguage,
                SupportedLanguageCatalog.ByDisplayName(DomainMemoryLanguageFilter)?.Code,
                StringComparison.OrdinalIgnoreCase))
        .Where(item => string.IsNullOrWhiteSpace(DomainMemorySearch)
            || $"{item.Source} {item.Target} {item.Note}".Contains(
                DomainMemorySearch.Trim(), StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Memory pages hold ten entries, so page 2 shows entries 11–20.
    /// </summary>
    public IEnumerable<DomainTranslationMemoryEntry> VisibleDomainMemory =>
        FilteredDomainMemory.Skip((DomainMemoryPage - 1) * 10).Take(10);
    public bool IsVisibleDomainMemoryEmpty => !FilteredDomainMemory.Any();
    public string DomainMemoryPageLabel =>
        $"Trang {DomainMemoryPage}/{Math.Max(1, (int)Math.Ceiling(FilteredDomainMemory.Count() / 10d))}";
    public string DomainMemoryRangeLabel
    {
        get
        {
            int total = FilteredDomainMemory.Count();
            int first = total == 0 ? 0 : (DomainMemoryPage - 1) * 10 + 1;
            // The trailing number is the unfiltered DomainMemory.Count, so while a filter is
            // active the label shows a filtered range out of the whole memory.
            return $"Hiển thị {first}–{Math.Min(DomainMemoryPage * 10, total)} / {DomainMemory.Count} câu";
        }
    }
    /// <summary>
    /// Unlike the glossary refresh, this only clamps the page and raises notifications; it builds
    /// no page-button list.
    /// </summary>
    private void RefreshDomainMemoryView()
    {
        int lastPage = Math.Max(1, (int)Math.Ceiling(FilteredDomainMemory.Count() / 10d));
        if (DomainMemoryPage > lastPage) DomainMemoryPage = lastPage;
        OnPropertyChanged(nameof(VisibleDomainMemory));
        OnPropertyChanged(nameof(IsVisibleDomainMemoryEmpty));
        OnPropertyChanged(nameof(DomainMemoryPageLabel));
        OnPropertyChanged(nameof(DomainMemoryRangeLabel));
    }
    /// <summary>
    /// Waits 180 ms before refreshing. Cancelling during the wait throws
    /// OperationCanceledException, which is swallowed. The token is checked again inside the
    /// UI-thread callback because cancellation can land between the delay ending and the callback
    /// running.
    /// </summary>
    private async Task RefreshDomainMemorySearchAfterDelay(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(180, cancellationToken);
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            { if (!cancellationToken.IsCancellationRequested) RefreshDomainMemoryView(); });
        }
        catch (OperationCanceledException) { }
    }

    [RelayCommand]
    private void NextDomainMemoryPage()
    {
        if (DomainMemoryPage * 10 < FilteredDomainMemory.Count()) DomainMemoryPage++;
    }

    [RelayCommand]
    private void PreviousDomainMemoryPage()
    {
        if (DomainMemoryPage > 1) DomainMemoryPage--;
    }
    public bool IsDomainGlossaryImport => !IsDomainMemoryImport;
    public bool IsDomainGlossaryImportReady => IsDomainGlossaryImport && !IsDomainImportBusy;
    public string DomainImportTitle => IsDomainMemoryImport
        ? "Xem trước bộ nhớ dịch" : "Xem trước thuật ngữ nhập";
    public string DomainImportConfirmLabel => IsDomainMemoryImport
        ? "Nhập bản dịch hợp lệ" : "Bỏ qua lỗi và nhập dòng hợp lệ";
    public ObservableCollection<DomainMemoryImportConflict> DomainMemoryImportConflicts { get; } = new();

    public bool HasDomainAnalysisError => !string.IsNullOrWhiteSpace(DomainAnalysisError);
    /// <summary>
    /// The model id "domain-high-accuracy" drives the title, the subtitle and IsHighAccuracyDomain,
    /// which in turn gates sections 4 and 5.
    /// </summary>
    public string DomainConfigurationTitle => SelectedTranslationModel.Id == "domain-high-accuracy"
        ? "Cấu hình chế độ Chuyên ngành chính xác cao" : "Cấu hình chế độ Chuyên ngành";
    public string DomainConfigurationSubtitle => SelectedTranslationModel.Id == "domain-high-accuracy"
        ? "Ưu tiên thuật ngữ, ngữ cảnh và câu dịch tham khảo" : "Thiết lập thuật ngữ và ngữ cảnh cho phiên dịch";
    public bool IsHighAccuracyDomain => SelectedTranslationModel.Id == "domain-high-accuracy";
    public string DomainGlossaryActionLabel => SelectedDomainGlossaryEntry is null ? "Thêm" : "Cập nhật";
    public string DomainGlossaryEditorTitle => SelectedDomainGlossaryEntry is null
        ? "Thêm thuật ngữ" : "Sửa thuật ngữ";
    public string DomainProperNameActionLabel => SelectedDomainProperName is null ? "Thêm" : "Cập nhật";
    public string DomainProperNameEditorTitle => SelectedDomainProperName is null
        ? "Thêm tên riêng" : "Sửa tên riêng";
    public string DomainDoNotTranslateEditorTitle => SelectedDomainDoNotTranslate is null
        ? "Thêm từ không dịch" : "Sửa từ không dịch";
    public string DomainVocabularyEditorTitle => SelectedDomainVocabulary is null
        ? "Thêm ưu tiên nhận dạng" : "Sửa ưu tiên nhận dạng";
    public string DomainMemoryActionLabel => SelectedDomainMemory is null ? "Thêm" : "Cập nhật";
    public string DomainMemoryEditorTitle => SelectedDomainMemory is null
        ? "Thêm câu dịch tham khảo" : "Sửa câu dịch tham khảo";
    public ObservableCollection<DomainTranslationProfile> DomainProfiles { get; } = [];
    public string DomainRenameTitle => creatingDomainProfile ? "Đặt tên hồ sơ mới" : "Đổi tên hồ sơ";
    public string DomainRenameActionLabel => creatingDomainProfile ? "Tiếp tục" : "Lưu tên";
    public bool IsSelectedDomainProfileInCurrentSession
    {
        get
        {
            // The check applies only while running. A profile counts as in the session if it is a
            // session profile, is linked from a session script, or is the active profile or the
            // active script's linked profile. Such profiles can't be edited or deleted.
            if (!IsRunning || SelectedDomainProfile is not { } selected) return false;
            return sessionDomainProfiles.Any(profile => profile.Id == selected.Id)
                || sessionScripts.Any(script => script.LinkedDomainProfileId == selected.Id)
                || activeSessionDomainProfile?.Id == selected.Id
                || activeSessionScriptProfile?.LinkedDomainProfileId == selected.Id;
        }
    }
    public bool CanEditSelectedDomainProfile =>
        !IsDomainBusy && !IsSelectedDomainProfileInCurrentSession;
    public bool CanDeleteDomainProfile => SelectedDomainProfile is not null
        && CanEditSelectedDomainProfile;

    /// <summary>
    /// These properties are computed, so this must be called whenever the session, busy state or
    /// selection changes.
    /// </summary>
    private void RefreshDomainProfileEditState()
    {
        OnPropertyChanged(nameof(IsSelectedDomainProfileInCurrentSession));
        OnPropertyChanged(nameof(CanEditSelectedDomainProfile));
        OnPropertyChanged(nameof(CanDeleteDomainProfile));
    }
    public ObservableCollection<DomainGlossaryEntry> DomainGlossaryEntries { get; } = [];
    public ObservableCollection<DomainProperName> DomainProperNames { get; } = [];
    public ObservableCollection<string> DomainDoNotTranslate { get; } = [];
    public ObservableCollection<string> DomainVocabulary { get; } = [];
    public ObservableCollection<DomainTranslationMemoryEntry> DomainMemory { get; } = [];
    public bool IsDomainMemoryEmpty => DomainMemory.Count == 0;
    public bool IsDomainGlossaryEmpty => DomainGlossaryEntries.Count == 0;
    public int DomainVocabularyLimit { get; } = 100;
    public int DomainVocabularyMaxLength { get; } = 80;
    /// <summary>
    /// Formatted with N0, so the limit is shown with group separators.
    /// </summary>
    public string DomainVocabularyLimitCaption =>
        $"Hệ thống nhận tối đa {DomainVocabularyLimit:N0} mục; khi vượt giới hạn, mục thêm riêng được ưu tiên trước.";
    public ObservableCollection<string> DomainImportHeaders { get; } = [];
    public ObservableCollection<GlossaryCsvRow> DomainImportValidRows { get; } = [];
    public ObservableCollection<GlossaryCsvIssue> DomainImportIssues { get; } = [];
    public IReadOnlyList<string> DomainCategories { get; }
    public IReadOnlyList<string> DomainTranslationStyles { get; }
    public IReadOnlyList<string> DomainLanguageCodes { get; } =
        SupportedLanguageCatalog.All.Select(language => language.Code).ToArray();

    /// <summary>
    /// After an await, a result applies only if the user, login visibility, open dialog, captured
    /// version, translation mode and accuracy mode all still match what was captured before.
    /// </summary>
    private bool IsCurrentDomainWorkspace(string uid, long version, bool highAccuracy) =>
        currentAuthentication?.UserId == uid && !IsLoginVisible && IsDomainConfigurationOpen
        && domainConfigurationVersion == version && TranslationMode == "domain"
        && IsHighAccuracyDomain == highAccuracy;

    /// <summary>
    /// Captures the workspace, user id and accuracy mode before awaiting, opens the dialog right
    /// away, and loads profiles on the thread pool. Results are dropped if the workspace changed
    /// meanwhile; the load-busy flag is cleared in every case.
    /// </summary>
    private async Task OpenDomainConfiguration()
    {
        if (currentAuthentication is null || translationWorkspace is null || IsDomainBusy) return;
        var workspace = translationWorkspace;
        var uid = currentAuthentication.UserId;
        bool highAccuracy = IsHighAccuracyDomain;
        var quality = highAccuracy ? DomainTranslationQuality.HighAccuracy
            : DomainTranslationQuality.Default;
        IsDomainConfigurationOpen = true;
        long version = domainConfigurationVersion;
        IsDomainLoadBusy = true;
        try
        {
            var profiles = await Task.Run(() => workspace.LoadDomainProfiles(uid, quality));
            if (!IsCurrentDomainWorkspace(uid, version, highAccuracy)) return;
            IsDomainDeleteConfirmationOpen = false;
            SelectedDomainSection = 1;
            // Set while the list is refilled and the selection assigned, so selection-change
            // handling can tell a load is in progress; the finally resets it even if this fails.
            loadingDomainDraft = true;
            try
            {
                DomainProfiles.Clear();
                foreach (var profile in profiles) DomainProfiles.Add(profile);
                // Prefers a profile of the same quality that matches the current identity, then
                // falls back to the first profile, and is null when the list is empty.
                SelectedDomainProfile = DomainProfiles.FirstOrDefault(profile =>
                        profile.Quality == quality && IsCurrentDomainIdentity(profile, uid))
                    ?? DomainProfiles.FirstOrDefault();
            }
            finally { loadingDomainDraft = false; }
            pendingDomainProfile = null;
            pendingNewDomainProfile = false;
            IsDomainUnsavedConfirmationOpen = false;
            activeDomainProfile = SelectedDomainProfile;
            // Runs the selection handler directly for the chosen profile, or resets the draft when
            // no profile exists.
            if (SelectedDomainProfile is { } selected) OnSelectedDomainProfileChanged(selected);
            else ResetDomainProfileDraft();
            // The baseline is taken after the draft is filled, so NewDomainProfile only sees
            // unsaved changes the user has made since loading.
            domainDraftBaseline = DomainDraftSignature();
            ReportWorkspaceLoadIssues();
        }
        catch (Exception ex)
        {
            // Failures are always logged, but the alert appears only if the same workspace is
            // still open.
            diagnosticLog.Write(DiagnosticLogLevel.Error, "domain.library_load_failed", exception: ex);
            if (IsCurrentDomainWorkspace(uid, version, highAccuracy))
                ShowErrorAlert("Không mở được hồ sơ Chuyên ngành", ["Hãy kiểm tra dữ liệu trong thư mục ứng dụng và thử lại."]);
        }
        finally { IsDomainLoadBusy = false; }
    }

    [RelayCommand]
    private void NewDomainProfile()
    {
        if (IsDomainBusy) return;
        // With unsaved changes, the command records a pending new-profile action and shows the
        // discard confirmation instead of the rename dialog; the description text is refreshed
        // first so the confirmation matches.
        if (IsDomainConfigurationOpen && domainDraftBaseline != DomainDraftSignature())
        {
            pendingDomainProfile = null;
            pendingNewDomainProfile = true;
            OnPropertyChanged(nameof(DomainUnsavedActionDescription));
            IsDomainUnsavedConfirmationOpen = true;
            return;
        }
        // Marks creation mode before the rename dialog opens so its title and button label read as
        // a new profile, and pre-fills a default name.
        creatingDomainProfile = true;
        OnPropertyChanged(nameof(DomainRenameTitle));
        OnPropertyChanged(nameof(DomainRenameActionLabel));
        DomainRenameText = "Hồ sơ mới";
        IsDomainRenameOpen = true;
    }
}
