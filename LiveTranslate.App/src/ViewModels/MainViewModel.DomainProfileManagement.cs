/*
 * Handles the domain profile editor: resetting the draft, duplicating, renaming, creating and
 * deleting profiles, editing translation memory entries, importing glossary or memory
 * spreadsheets, and analyzing documents for term suggestions. Each profile write first captures
 * the user id, the workspace, the configuration version and the high-accuracy flag. It then runs
 * the store call on the thread pool and checks IsCurrentDomainWorkspace before touching any UI
 * state, so results from a changed workspace are dropped. Unsaved edits are detected by comparing
 * domainDraftBaseline with DomainDraftSignature(). Import and analysis each keep their own
 * CancellationTokenSource field.
 */
using Avalonia;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.App.Controls;
using LiveTranslate.Audio;
using LiveTranslate.Audio.Windows;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Providers.OpenAI;
using LiveTranslate.Security.Windows;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Puts every draft field back to its default and ends by recording the baseline signature, so
    /// a freshly reset draft compares as unchanged. The baseline line must stay last, or any
    /// assignment after it would make the draft look edited.
    /// </summary>
    void ResetDomainProfileDraft()
    {
        // loadingDomainDraft is raised only around the selection clear; activeDomainProfile is
        // cleared after the flag drops.
        loadingDomainDraft = true;
        SelectedDomainProfile = null;
        loadingDomainDraft = false;
        activeDomainProfile = null;
        DomainProfileName = "";
        DomainDescription = "";
        DomainDefaultTargetLanguage = "en";
        // The filter shows the catalog display name of the default target language, and falls back
        // to the literal label when the catalog has no entry for that code.
        DomainGlossaryLanguageFilter = SupportedLanguageCatalog.ByCode(DomainDefaultTargetLanguage)?.DisplayName ?? "Tất cả ngôn ngữ";
        DomainCategory = DomainCategories[0];
        DomainTranslationStyle = DomainTranslationStyles[0];
        // Every boolean high-accuracy option starts enabled, with 5 as the numeric setting.
        LoadDomainHighAccuracySettings(new DomainHighAccuracySettings(true, true, true, true, true, true, true, 5));
        LoadCorrectionOptions(DomainCorrectionOptions, null);
        DomainSourceLanguage = ProviderLanguageCode(SourceLanguage);
        SelectedDomainGlossaryEntry = null;
        SelectedDomainProperName = null;
        SelectedDomainMemory = null;
        DomainGlossaryEntries.Clear();
        RefreshDomainGlossaryView();
        // IsDomainGlossaryEmpty is raised by hand after the clear and refresh, and the same
        // pattern is repeated for memory below.
        OnPropertyChanged(nameof(IsDomainGlossaryEmpty));
        DomainProperNames.Clear();
        DomainDoNotTranslate.Clear();
        DomainVocabulary.Clear();
        DomainMemory.Clear();
        RefreshDomainMemoryView();
        OnPropertyChanged(nameof(IsDomainMemoryEmpty));
        DomainPreferTerminology = true;
        DomainExpandAbbreviations = true;
        DomainWarnUnknownTerms = false;
        DomainAllowOutsideGlossary = true;
        DomainNewSourceTerm = "";
        DomainNewTargetTerm = "";
        DomainNewGlossaryNote = "";
        DomainNewProperNote = "";
        DomainNewMemoryOrigin = "Nhập thủ công";
        // New entries target the provider code of the first enabled route, or "en" when no route
        // is enabled; memory entries then default to the same language.
        DomainNewTargetLanguage = Routes.Where(route => route.Enabled).Select(route => ProviderLanguageCode(route.Language)).FirstOrDefault() ?? "en";
        DomainNewMemoryLanguage = DomainNewTargetLanguage;
        domainDraftBaseline = DomainDraftSignature();
    }

    /// <summary>
    /// Counts the scripts linked to the selected profile so the confirmation can warn about them,
    /// then opens the delete confirmation.
    /// </summary>
    [RelayCommand]
    private async Task RequestDeleteDomainProfile()
    {
        if (IsDomainBusy || SelectedDomainProfile is not { } profile || IsSelectedDomainProfileInCurrentSession || currentAuthentication is null || translationWorkspace is null) return;
        // State is captured before the await so the result can be checked against whatever
        // workspace is current when it completes.
        var uid = currentAuthentication.UserId; var workspace = translationWorkspace; var version = domainConfigurationVersion; var highAccuracy = IsHighAccuracyDomain;
        IsDomainDeleteCheckBusy = true;
        try
        {
            var linked = await Task.Run(() => workspace.LoadScripts(uid).Count(item => item.LinkedDomainProfileId == profile.Id));
            // If the workspace changed or another profile was selected during the count, the
            // result is discarded without opening the dialog.
            if (!IsCurrentDomainWorkspace(uid, version, highAccuracy) || SelectedDomainProfile?.Id != profile.Id) return;
            // Remembered so ConfirmDeleteDomainProfile can refuse when the selection has moved on
            // since this warning.
            pendingDomainDeleteProfile = profile;
            // For example, 3 linked scripts produce the warning naming 3 scripts that will lose
            // their link; 0 gives the plain local-removal text.
            DomainDeleteWarning = linked > 0
                ? $"Hồ sơ này đang được {linked} kịch bản sử dụng. Xóa sẽ bỏ liên kết và các bản dịch chuẩn bị cần kiểm tra lại trước ca sau."
                : "Hồ sơ này sẽ bị xóa khỏi máy này.";
            IsDomainDeleteConfirmationOpen = true;
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Error, "domain.delete_links_load_failed", exception: exception);
            if (IsCurrentDomainWorkspace(uid, version, highAccuracy)) ShowErrorAlert("Không kiểm tra được liên kết", ["Hãy kiểm tra quyền đọc dữ liệu trên máy và thử lại."]);
        }
        finally { IsDomainDeleteCheckBusy = false; }
    }

    /// <summary>
    /// Saves a copy of the selected profile under a new Id and a suffixed name, then selects it.
    /// </summary>
    [RelayCommand]
    private async Task DuplicateDomainProfile()
    {
        if (applicationShutdownTask is not null) return;
        // The write scope is held for the whole method, including the awaited save, and is
        // released on every return path.
        using var workspaceWrite = OwnWorkspaceWrite();
        if (IsDomainBusy || SelectedDomainProfile is not { } original || IsSelectedDomainProfileInCurrentSession || currentAuthentication is null || translationWorkspace is null) return;
        // Duplicating copies the stored profile, not the draft, so pending edits are refused here
        // instead of being silently left out.
        if (domainDraftBaseline != DomainDraftSignature()) { ShowErrorAlert("Hồ sơ chưa được lưu", ["Hãy lưu hoặc bỏ thay đổi trước khi nhân bản hồ sơ."]); return; }
        var uid = currentAuthentication.UserId; var workspace = translationWorkspace; var version = domainConfigurationVersion; var highAccuracy = IsHighAccuracyDomain;
        IsDomainSaveBusy = true;
        try
        {
            // The name is cut so that name plus suffix stays within the 120-character limit that
            // rename enforces. With the 10-character suffix, a 130-character name keeps its first
            // 110 characters.
            var now = DateTimeOffset.UtcNow; var suffix = " (bản sao)"; var baseName = original.Name[..Math.Min(original.Name.Length, 120 - suffix.Length)] + suffix;
            // The record copy keeps all content but gets a new Id and fresh timestamps, and has no
            // workspace revision.
            var copy = original with { Id = Guid.NewGuid(), Name = baseName, CreatedAt = now, UpdatedAt = now, WorkspaceRevision = null };
            // The value returned by the store replaces the local copy, so whatever the save filled
            // in is what gets listed.
            copy = await Task.Run(() => workspace.SaveDomainProfile(uid, copy));
            if (!IsCurrentDomainWorkspace(uid, version, highAccuracy)) return;
            DomainProfiles.Add(copy);
            loadingDomainDraft = true;
            // The try/finally guarantees the flag drops even if the selection setter throws.
            try { SelectedDomainProfile = copy; }
            finally { loadingDomainDraft = false; }
            activeDomainProfile = copy;
            // The change handler is invoked explicitly with the copy after the flag is cleared.
            OnSelectedDomainProfileChanged(copy);
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Error, "domain.duplicate_failed", exception: exception);
            if (IsCurrentDomainWorkspace(uid, version, highAccuracy)) ShowErrorAlert("Không nhân bản được hồ sơ", ["Hãy kiểm tra dữ liệu và quyền ghi trên máy."]);
        }
        finally { IsDomainSaveBusy = false; }
    }

    /// <summary>
    /// Opens the shared name dialog in rename mode, prefilled with the current name.
    /// </summary>
    [RelayCommand]
    private void RequestRenameDomainProfile()
    {
        if (IsDomainBusy || SelectedDomainProfile is null || IsSelectedDomainProfileInCurrentSession) return;
        if (domainDraftBaseline != DomainDraftSignature()) { ShowErrorAlert("Hồ sơ chưa được lưu", ["Hãy lưu hoặc bỏ thay đổi trước khi đổi tên hồ sơ."]); return; }
        // The same dialog also serves creation; clearing this flag switches it to rename, and both
        // labels are re-raised to match.
        creatingDomainProfile = false;
        OnPropertyChanged(nameof(DomainRenameTitle)); OnPropertyChanged(nameof(DomainRenameActionLabel));
        DomainRenameText = SelectedDomainProfile.Name; IsDomainRenameOpen = true;
    }

    [RelayCommand]
    private void CancelRenameDomainProfile() => IsDomainRenameOpen = false;

    /// <summary>
    /// Either starts a new draft or saves a rename, depending on creatingDomainProfile.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmRenameDomainProfile()
    {
        if (applicationShutdownTask is not null) return;
        using var workspaceWrite = OwnWorkspaceWrite();
        // The in-session check applies only to renames, because creating does not touch the
        // selected profile.
        if (IsDomainBusy || (!creatingDomainProfile && IsSelectedDomainProfileInCurrentSession) || currentAuthentication is null || translationWorkspace is null) return;
        var name = DomainRenameText.Trim();
        // The name is trimmed first, so a name of only spaces has length 0 and is rejected.
        if (name.Length is < 1 or > 120)
        { ShowErrorAlert("Tên hồ sơ chưa hợp lệ", ["Tên hồ sơ cần có từ 1 đến 120 ký tự."]); return; }
        // Creating only resets the draft and sets its name; nothing is written to the workspace
        // here.
        if (creatingDomainProfile) { ResetDomainProfileDraft(); DomainProfileName = name; IsDomainRenameOpen = false; return; }
        if (SelectedDomainProfile is not { } original || !IsDomainRenameOpen) return;
        // renameVersion lets the code below close the dialog or show errors only if no newer
        // rename request has started meanwhile.
        var uid = currentAuthentication.UserId; var workspace = translationWorkspace; var version = domainConfigurationVersion; var renameVersion = domainRenameVersion; var highAccuracy = IsHighAccuracyDomain;
        IsDomainSaveBusy = true;
        try
        {
            var renamed = original with { Name = name, UpdatedAt = DateTimeOffset.UtcNow };
            renamed = await Task.Run(() => workspace.SaveDomainProfile(uid, renamed));
            if (!IsCurrentDomainWorkspace(uid, version, highAccuracy)) return;
            // The lookup is by reference to the original; if it is no longer in the list, only the
            // selection and draft are updated.
            var index = DomainProfiles.IndexOf(original);
            loadingDomainDraft = true;
            if (index >= 0) DomainProfiles[index] = renamed;
            SelectedDomainProfile = renamed; activeDomainProfile = renamed; DomainProfileName = name;
            // The baseline is recaptured after the name changes, so a completed rename does not
            // count as an unsaved edit.
            loadingDomainDraft = false; domainDraftBaseline = DomainDraftSignature();
            if (domainRenameVersion == renameVersion) IsDomainRenameOpen = false;
        }
        catch (Exception exception)
        {
            // Cleared here because an exception after the flag was raised would otherwise leave it
            // set.
            loadingDomainDraft = false;
            diagnosticLog.Write(DiagnosticLogLevel.Error, "domain.rename_failed", exception: exception);
            // InvalidDataException messages are shown as they are; any other failure gets a
            // generic storage hint.
            if (IsCurrentDomainWorkspace(uid, version, highAccuracy) && IsDomainRenameOpen && domainRenameVersion == renameVersion) ShowErrorAlert("Không đổi tên được hồ sơ", [exception is InvalidDataException ? exception.Message : "Hãy kiểm tra dữ liệu và quyền ghi trên máy."]);
        }
        finally { IsDomainSaveBusy = false; }
    }

    [RelayCommand] private void CancelDeleteDomainProfile() { IsDomainDeleteConfirmationOpen = false; pendingDomainDeleteProfile = null; }

    /// <summary>
    /// Deletes the profile chosen in RequestDeleteDomainProfile, but only while it is still
    /// selected and the confirmation is still open.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmDeleteDomainProfile()
    {
        if (applicationShutdownTask is not null) return;
        using var workspaceWrite = OwnWorkspaceWrite();
        if (IsDomainBusy || !IsDomainDeleteConfirmationOpen || IsSelectedDomainProfileInCurrentSession || currentAuthentication is null || translationWorkspace is null || pendingDomainDeleteProfile is not { } profile || SelectedDomainProfile?.Id != profile.Id) return;
        var uid = currentAuthentication.UserId; var workspace = translationWorkspace; var version = domainConfigurationVersion; var highAccuracy = IsHighAccuracyDomain;
        // Closing and clearing the pending profile before the await makes a second confirm fail
        // the guard above.
        IsDomainDeleteConfirmationOpen = false; pendingDomainDeleteProfile = null; IsDomainDeleteBusy = true;
        try
        {
            await Task.Run(() => workspace.DeleteDomainProfileSnapshot(uid, profile));
            if (!IsCurrentDomainWorkspace(uid, version, highAccuracy)) return;
            // Removal is by Id, because the list item may be a different instance from the saved
            // pending profile.
            var remove = DomainProfiles.FirstOrDefault(item => item.Id == profile.Id);
            if (remove is not null) DomainProfiles.Remove(remove);
            // Matching the baseline first keeps the discarded draft from counting as unsaved
            // before the reset.
            domainDraftBaseline = DomainDraftSignature();
            ResetDomainProfileDraft();
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Error, "domain.delete_failed", exception: exception);
            // The fallback text warns that some scripts may already be unlinked, because the
            // delete can fail partway.
            if (IsCurrentDomainWorkspace(uid, version, highAccuracy)) ShowErrorAlert("Chưa hoàn tất xóa hồ sơ", [exception is InvalidDataException ? exception.Message : "Một số kịch bản có thể đã được bỏ liên kết. Hãy kiểm tra quyền đọc/ghi dữ liệu và thử xóa lại."]);
        }
        finally { IsDomainDeleteBusy = false; }
    }

    /// <summary>
    /// Both imports share one flow; the flag selects translation memory instead of glossary columns
    /// and language.
    /// </summary>
    [RelayCommand] private Task PickDomainGlossaryImport() => OpenDomainCsvImport(false);
    [RelayCommand] private Task PickDomainMemoryImport() => OpenDomainCsvImport(true);
    /// <summary>
    /// Opens the memory editor with empty fields and no selected entry, which is the new-entry
    /// state.
    /// </summary>
    [RelayCommand] private void OpenNewDomainMemoryEntry()
    {
        SelectedDomainMemory = null;
        DomainNewMemorySource = "";
        DomainNewMemoryTarget = "";
        DomainNewMemoryNote = "";
        DomainNewMemoryOrigin = "Nhập thủ công";
        IsDomainMemoryEditorOpen = true;
    }
    [RelayCommand] private void EditDomainMemoryEntry(DomainTranslationMemoryEntry entry)
    {
        if (entry is null) return;
        SelectedDomainMemory = entry;
        IsDomainMemoryEditorOpen = true;
    }
    [RelayCommand] private void CloseDomainMemoryEditor()
    {
        IsDomainMemoryEditorOpen = false;
        SelectedDomainMemory = null;
    }
    /// <summary>
    /// Only marks the entry and asks for confirmation; removal happens in
    /// ConfirmDeleteDomainMemoryEntry.
    /// </summary>
    [RelayCommand] private void DeleteDomainMemoryEntry(DomainTranslationMemoryEntry entry)
    {
        if (entry is null) return;
        pendingDomainMemoryDelete = entry;
        IsDomainMemoryDeleteConfirmationOpen = true;
    }
    [RelayCommand] private void CancelDeleteDomainMemoryEntry()
    {
        pendingDomainMemoryDelete = null;
        IsDomainMemoryDeleteConfirmationOpen = false;
    }
    /// <summary>
    /// Removes the entry from the draft collection only; no workspace write happens here.
    /// </summary>
    [RelayCommand] private void ConfirmDeleteDomainMemoryEntry()
    {
        if (pendingDomainMemoryDelete is { } entry)
        {
            DomainMemory.Remove(entry);
            // Compared by Id so the selection clears even when it holds a different instance of
            // the same entry.
            if (SelectedDomainMemory?.Id == entry.Id) SelectedDomainMemory = null;
        }
        // Reused to clear the pending entry and close the confirmation on both paths.
        CancelDeleteDomainMemoryEntry();
        RefreshDomainMemoryView();
        OnPropertyChanged(nameof(IsDomainMemoryEmpty));
    }
    /// <summary>
    /// Picks a CSV or XLSX file, converts it to CSV, guesses column roles from the header names and
    /// builds the preview.
    /// </summary>
    private async Task OpenDomainCsvImport(bool memory)
    {
        // Only one import runs at a time.
        if (translationFilePicker is null || IsDomainImportBusy) return;
        var cancellation = new CancellationTokenSource();
        domainImportCancellation = cancellation;
        IsDomainImportBusy = true;
        try
        {
            // The callback gets the picked file name; it clears all earlier import state and opens
            // the dialog.
            var picked = await translationFilePicker.PickGlossaryAsync(fileName =>
            {
                IsDomainMemoryImport = memory;
                DomainImportLanguage = memory ? DomainNewMemoryLanguage : DomainNewTargetLanguage;
                DomainImportFileName = fileName;
                DomainImportSummary = "Đang tải và đọc dữ liệu trên máy…";
                pendingDomainImportCsv = null;
                pendingDomainImportPreview = null;
                // -1 marks a column role as not assigned.
                DomainImportSourceColumn = -1;
                DomainImportTargetColumn = -1;
                DomainImportTypeColumn = -1;
                DomainImportNoteColumn = -1;
                DomainImportSourceLanguageColumn = -1;
                DomainImportTargetLanguageColumn = -1;
                DomainMemoryImportConflicts.Clear();
                DomainImportHeaders.Clear();
                DomainImportValidRows.Clear();
                DomainImportIssues.Clear();
                IsDomainImportOpen = true;
            }, cancellation.Token);
            // A null result ends the import quietly; the finally block still resets busy state.
            if (picked is null) return;
            cancellation.Token.ThrowIfCancellationRequested();
            pendingDomainImportCsv = await Task.Run(() => GlossarySpreadsheetImport.ReadAsCsv(picked.Content, picked.FileName), cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            DomainImportSummary = "Đang kiểm tra các dòng và mục trùng…";
            // This first preview uses a fixed map of columns 0 and 1 and is used here only to read
            // the headers.
            var preview = await Task.Run(() => GlossaryCsvImport.Preview(pendingDomainImportCsv, new GlossaryCsvColumnMap(0, 1), null), cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            DomainImportHeaders.Clear();
            foreach (var header in preview.Headers) DomainImportHeaders.Add(header);
            // Required roles fall back to column 0 when no header matches.
            DomainImportSourceColumn = FindColumn(preview.Headers, "source", "nguồn", "thuật ngữ nguồn");
            DomainImportTargetColumn = FindColumn(preview.Headers, "target", "đích", "bản dịch", "bản dịch đích");
            // Type applies only to glossary imports; the two language columns apply only to memory
            // imports.
            DomainImportTypeColumn = memory ? -1 : FindOptionalColumn(preview.Headers, "type", "loại");
            DomainImportNoteColumn = FindOptionalColumn(preview.Headers, "note", "ghi chú");
            DomainImportSourceLanguageColumn = memory ? FindOptionalColumn(preview.Headers, "sourceLanguage", "source_language", "ngôn ngữ nguồn") : -1;
            DomainImportTargetLanguageColumn = memory ? FindOptionalColumn(preview.Headers, "targetLanguage", "target_language", "ngôn ngữ đích") : -1;
            await RefreshDomainGlossaryImport();
            cancellation.Token.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
        catch (Exception exception)
        {
            // Only an error category is logged, not the exception.
            diagnosticLog.Write(DiagnosticLogLevel.Error, "domain.import_failed", new Dictionary<string, object?> { ["category"] = exception is InvalidDataException ? "invalid_data" : "reader_error" });
            var message = exception is InvalidDataException ? exception.Message : "Hãy chọn file CSV hoặc XLSX hợp lệ, tối đa 5 MB.";
            // The error goes into the open dialog's summary, or into an alert when the dialog is
            // not open.
            if (IsDomainImportOpen) DomainImportSummary = message; else ShowErrorAlert(memory ? "Không đọc được bản dịch tham khảo" : "Không đọc được thuật ngữ", [message]);
        }
        finally
        {
            // The field is cleared only if no newer import has replaced it; the source is disposed
            // either way.
            if (ReferenceEquals(domainImportCancellation, cancellation)) domainImportCancellation = null;
            cancellation.Dispose();
            IsDomainImportBusy = false;
        }
    }
    /// <summary>
    /// Extracts text from a picked document, finds term candidates on the thread pool and fills the
    /// review list.
    /// </summary>
    [RelayCommand] private async Task AnalyzeDomainDocument()
    {
        if (translationFilePicker is null || IsDomainAnalysisBusy) return;
        // Any token still stored is cancelled before a new one takes its place.
        domainAnalysisCancellation?.Cancel();
        var cancellation = new CancellationTokenSource();
        domainAnalysisCancellation = cancellation;
        IsDomainAnalysisBusy = true;
        try
        {
            var picked = await translationFilePicker.PickDocumentAsync(fileName =>
            {
                IsDomainAnalysisOpen = true;
                IsDomainAnalysisReady = false;
                HasDomainAnalysisCandidates = false;
                DomainAnalysisError = "";
                DomainAnalysisFileName = fileName;
                DomainAnalysisPageCount = default;
                PopulateDomainReview([]);
                DomainAnalysisSummary = "Đang tải tài liệu trên máy…";
            }, cancellation.Token);
            if (picked is null) return;
            cancellation.Token.ThrowIfCancellationRequested();
            DomainAnalysisSummary = "Đang đọc tài liệu trên máy…";
            // A read-only stream over the picked bytes feeds the extractor.
            using var input = new MemoryStream(picked.Content, false);
            var extraction = new LocalDocumentTextExtractor(null);
            var source = await extraction.ExtractAsync(input, picked.FileName, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            DomainAnalysisPageCount = source.PageCount;
            DomainAnalysisSummary = "Đang tìm thuật ngữ và chuẩn bị ngữ cảnh…";
            var candidates = await Task.Run(() => new LocalTerminologyCandidateExtractor(null).Extract(source, cancellation.Token), cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            PopulateDomainReview(candidates);
            HasDomainAnalysisCandidates = candidates.Count > 0;
            IsDomainAnalysisReady = true;
            // When the count equals MaximumSuggestions, a note says that only the top suggestions
            // are shown, even if the document had exactly that many.
            DomainAnalysisSummary = candidates.Count > 0
                ? $"Đã tìm thấy {candidates.Count} mục có thể hữu ích cho hồ sơ. Chọn mục, kiểm tra lại rồi thêm vào bản nháp. " + (candidates.Count == LocalTerminologyCandidateExtractor.MaximumSuggestions ? "Chỉ hiển thị tối đa 100 gợi ý có điểm cao nhất. Bạn có thể thêm mục còn thiếu thủ công. " : "")
                : "Không tìm thấy gợi ý đủ rõ. Hãy thử tài liệu có thuật ngữ, tên riêng hoặc mã sản phẩm.";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // CloseDomainAnalysis closes the dialog before cancelling, so this summary is set only
            // if the dialog is open again.
            if (IsDomainAnalysisOpen) DomainAnalysisSummary = "Đã dừng phân tích tài liệu.";
        }
        catch (Exception exception)
        {
            diagnosticLog.Write(DiagnosticLogLevel.Error, "domain.document_analysis_failed", new Dictionary<string, object?>
            {
                ["category"] = exception is InvalidDataException ? "invalid_data" : "reader_error"
            });
            IsDomainAnalysisOpen = true;
            IsDomainAnalysisReady = false;
            HasDomainAnalysisCandidates = false;
            // Non-data errors get a PDF-specific hint when the file name ends in .pdf,
            // case-insensitively.
            DomainAnalysisError = exception is InvalidDataException
                ? exception.Message
                : DomainAnalysisFileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                    ? "Không mở hoặc phân tích được PDF. Tệp có thể bị khóa, bị hỏng hoặc dùng cấu trúc chưa hỗ trợ. Hãy thử mở bằng trình đọc PDF rồi xuất lại hoặc chuyển sang TXT/DOCX."
                    : "Không đọc được tài liệu. Hãy chọn TXT, DOCX hoặc PDF có văn bản.";
            DomainAnalysisSummary = "";
        }
        finally
        {
            if (ReferenceEquals(domainAnalysisCancellation, cancellation)) domainAnalysisCancellation = null;
            cancellation.Dispose();
            IsDomainAnalysisBusy = false;
            // The review is refreshed on success, cancellation and failure alike.
            RefreshDomainReview();
        }
    }
    /// <summary>
    /// Cancels any running analysis and closes both the context and analysis panels.
    /// </summary>
    [RelayCommand] private void CloseDomainAnalysis()
    {
        domainAnalysisCancellation?.Cancel();
        IsDomainContextOpen = false;
        IsDomainAnalysisOpen = false;
    }

    /// <summary>
    /// Like FindOptionalColumn but maps "not found" to 0; headers "Term, Translation" give 0 for
    /// both source and target.
    /// </summary>
    private static int FindColumn(IReadOnlyList<string> headers, params string[] names) => Math.Max(0, FindOptionalColumn(headers, names));

    /// <summary>
    /// Returns the index of the first header whose trimmed text matches any name, ignoring case, or
    /// -1 when none does; " Source " matches "source".
    /// </summary>
    private static int FindOptionalColumn(IReadOnlyList<string> headers, params string[] names) => Array.FindIndex(headers.ToArray(), header => names.Contains(header.Trim(), StringComparer.OrdinalIgnoreCase));
}
