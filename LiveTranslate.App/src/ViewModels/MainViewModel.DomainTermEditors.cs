/*
 * Runs the commands behind a profile's domain term lists: importing glossary or translation-memory
 * rows from CSV, and editing glossary entries, proper names, do-not-translate words and
 * vocabulary. In the import flow, RefreshDomainGlossaryImport parses pendingDomainImportCsv on a
 * worker thread and stores the result in pendingDomainImportPreview, filling capped preview
 * collections for display. ConfirmDomainGlossaryImport then applies that stored preview and calls
 * CloseDomainGlossaryImport, which cancels and clears all pending import state. Each editor uses
 * its Selected* property as the mode switch: a null selection makes Add create a new item, and a
 * non-null selection makes it replace that item. The glossary and do-not-translate lists share one
 * whitespace- and case-insensitive comparison, so a term cannot sit in both lists.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Audio.Windows;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using LiveTranslate.Providers.Gemini;
using LiveTranslate.Providers.OpenAI;
using LiveTranslate.Security.Windows;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Builds the preview from the current column choices. In glossary mode, existing sources in
    /// the import language are passed as known terms. In memory mode, the parser's rows are sorted
    /// again against DomainMemory into accepted, duplicate, invalid and conflict rows.
    /// </summary>
    [RelayCommand]
    private async Task RefreshDomainGlossaryImport()
    {
        if (pendingDomainImportCsv is null) return;
        // The token is read once before the await. CloseDomainGlossaryImport cancels this source,
        // so a preview that finishes after close ends in the filtered catch and is discarded.
        var cancellation = domainImportCancellation?.Token ?? CancellationToken.None;
        IsDomainImportBusy = true;
        try
        {
            // This is thrown rather than returned so that the general catch clears any old preview
            // and shows the message in DomainImportSummary.
            if (DomainImportSourceColumn == DomainImportTargetColumn)
                throw new InvalidDataException("Cột nguồn và cột đích phải khác nhau.");
            // This query is lazy and is only enumerated when knownTerms is built in glossary mode.
            var knownDomainGlossary = DomainGlossaryEntries.Where(item =>
                    string.Equals(item.TargetLanguage, DomainImportLanguage, StringComparison.OrdinalIgnoreCase))
                .Select(item => item.Source);
            var csv = pendingDomainImportCsv;
            // A negative column index means the column is not mapped and becomes null. The type
            // column is used only for glossary imports, and the two language columns only for
            // memory imports. For example, a memory import with source-language column 2 and
            // target-language column -1 passes 2 and null.
            var columns = new GlossaryCsvColumnMap(DomainImportSourceColumn, DomainImportTargetColumn,
                IsDomainMemoryImport || DomainImportTypeColumn < 0 ? null : DomainImportTypeColumn,
                DomainImportNoteColumn < 0 ? null : DomainImportNoteColumn,
                IsDomainMemoryImport && DomainImportSourceLanguageColumn >= 0 ? DomainImportSourceLanguageColumn : null,
                IsDomainMemoryImport && DomainImportTargetLanguageColumn >= 0 ? DomainImportTargetLanguageColumn : null);
            var knownTerms = IsDomainMemoryImport ? Array.Empty<string>() : knownDomainGlossary.ToArray();
            // The CSV and known terms are captured as locals first, so the worker thread never
            // reads view-model properties while the user edits them.
            var preview = await Task.Run(() => GlossaryCsvImport.Preview(csv, columns, knownTerms), cancellation);
            cancellation.ThrowIfCancellationRequested();
            // The dialog may have closed during the await; without this check its collections
            // would be refilled after CloseDomainGlossaryImport emptied them.
            if (!IsDomainImportOpen) return;
            DomainMemoryImportConflicts.Clear();
            if (IsDomainMemoryImport)
            {
                // accepted collects the new rows and acceptedKeys rejects repeats within the file.
                // acceptedRows lets the conflict loop below find the target of a file row that was
                // accepted earlier.
                var accepted = new List<GlossaryCsvRow>();
                var acceptedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var acceptedRows = new Dictionary<string, GlossaryCsvRow>(StringComparer.OrdinalIgnoreCase);
                var invalid = preview.InvalidRows.ToList();
                // Rows the parser marked as conflicting are judged in the second loop, so their
                // duplicate issues are dropped here to avoid reporting the same CSV line twice.
                var conflictLines = (preview.ConflictingRows ?? Array.Empty<GlossaryCsvRow>()).Select(row => row.SourceRow).ToHashSet();
                var duplicates = preview.DuplicateRows.Where(issue => !conflictLines.Contains(issue.SourceRow)).ToList();
                // The key is the trimmed source, a NUL, and the target language, compared
                // case-insensitively. For example, " Hello " with "vi" becomes "Hello\0vi". If
                // DomainMemory holds several entries with one key, only the first is compared.
                var existing = DomainMemory.GroupBy(item => item.Source.Trim() + "\0" + item.TargetLanguage,
                    StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.First(),
                    StringComparer.OrdinalIgnoreCase);
                foreach (var row in preview.ValidRows)
                {
                    // A blank language cell falls back to the profile's source language or to the
                    // import's default target language.
                    var sourceLanguage = string.IsNullOrWhiteSpace(row.SourceLanguage)
                        ? DomainSourceLanguage : row.SourceLanguage;
                    var targetLanguage = string.IsNullOrWhiteSpace(row.TargetLanguage)
                        ? DomainImportLanguage : row.TargetLanguage;
                    // A row is rejected if its source language is not the profile's, its target is
                    // not a contextual language code, or both languages are the same.
                    if (!sourceLanguage.Equals(DomainSourceLanguage, StringComparison.OrdinalIgnoreCase)
                        || SupportedLanguageCatalog.Contextual.All(language =>
                            !language.Code.Equals(targetLanguage, StringComparison.OrdinalIgnoreCase))
                        || sourceLanguage.Equals(targetLanguage, StringComparison.OrdinalIgnoreCase))
                    {
                        invalid.Add(new(row.SourceRow, "Cặp ngôn ngữ không hợp lệ hoặc không thuộc hồ sơ này.")); continue;
                    }
                    var acceptedRow = row with { SourceLanguage = sourceLanguage, TargetLanguage = targetLanguage };
                    var key = row.Source.Trim() + "\0" + targetLanguage;
                    // When the key already exists in memory, the same trimmed target (ignoring
                    // case) counts as a duplicate. A different target becomes a conflict while
                    // fewer than 200 are listed; after that the row is marked invalid.
                    if (existing.TryGetValue(key, out var match))
                    {
                        if (match.Target.Trim().Equals(row.Target.Trim(), StringComparison.OrdinalIgnoreCase))
                            duplicates.Add(new(row.SourceRow, "Câu nguồn và bản dịch đã tồn tại."));
                        else if (DomainMemoryImportConflicts.Count < 200)
                            DomainMemoryImportConflicts.Add(new(acceptedRow, match.Id, match.Target));
                        else invalid.Add(new(row.SourceRow, "Quá 200 câu xung đột trong một lượt. Hãy chia file để xem và xử lý từng câu."));
                    }
                    else if (!acceptedKeys.Add(key)) duplicates.Add(new(row.SourceRow, "Câu nguồn trùng trong file nhập."));
                    else
                    {
                        accepted.Add(acceptedRow);
                        acceptedRows[key] = acceptedRow;
                    }
                }
                // Each parser-flagged conflict becomes a duplicate if its target matches memory.
                // It is invalid if its language pair is bad or its key is neither in memory nor
                // accepted from this file. Otherwise it becomes a conflict, under the same 200
                // cap.
                foreach (var row in preview.ConflictingRows ?? Array.Empty<GlossaryCsvRow>())
                {
                    var sourceLanguage = string.IsNullOrWhiteSpace(row.SourceLanguage) ? DomainSourceLanguage : row.SourceLanguage;
                    var targetLanguage = string.IsNullOrWhiteSpace(row.TargetLanguage) ? DomainImportLanguage : row.TargetLanguage;
                    var key = row.Source.Trim() + "\0" + targetLanguage;
                    if (existing.TryGetValue(key, out var match) && match.Target.Trim().Equals(row.Target.Trim(), StringComparison.OrdinalIgnoreCase))
                        duplicates.Add(new(row.SourceRow, "Câu nguồn và bản dịch đã tồn tại."));
                    else if (!sourceLanguage.Equals(DomainSourceLanguage, StringComparison.OrdinalIgnoreCase)
                        || SupportedLanguageCatalog.Contextual.All(language => !language.Code.Equals(targetLanguage, StringComparison.OrdinalIgnoreCase))
                        || sourceLanguage.Equals(targetLanguage, StringComparison.OrdinalIgnoreCase)
                        || (!existing.ContainsKey(key) && !acceptedKeys.Contains(key)))
                        invalid.Add(new(row.SourceRow, "Cặp ngôn ngữ hoặc câu nguồn xung đột không hợp lệ."));
                    else if (DomainMemoryImportConflicts.Count < 200)
                    {
                        // If the key matched only a row accepted earlier from this file,
                        // ExistingId is Guid.Empty and the old target comes from acceptedRows.
                        // That lookup succeeds because the branch above required the key in
                        // existing or acceptedKeys, and acceptedKeys and acceptedRows are filled
                        // together.
                        var oldEntry = existing.TryGetValue(key, out var entry) ? entry : null;
                        DomainMemoryImportConflicts.Add(new(row with { SourceLanguage = sourceLanguage, TargetLanguage = targetLanguage }, oldEntry?.Id ?? Guid.Empty, oldEntry?.Target ?? acceptedRows[key].Target));
                    }
                    else invalid.Add(new(row.SourceRow, "Quá 200 câu xung đột trong một lượt. Hãy chia file để xem và xử lý từng câu."));
                }
                // The parser's lists are replaced with the sorted ones; conflicts are kept only in
                // DomainMemoryImportConflicts.
                preview = preview with { ValidRows = accepted, InvalidRows = invalid, DuplicateRows = duplicates };
            }
            pendingDomainImportPreview = preview;
            DomainImportValidRows.Clear();
            // Only the first 200 rows are shown. The summary counts and
            // ConfirmDomainGlossaryImport both use the full lists.
            foreach (var row in preview.ValidRows.Take(200)) DomainImportValidRows.Add(row);
            DomainImportIssues.Clear();
            foreach (var issue in preview.InvalidRows.Concat(preview.DuplicateRows).Take(200)) DomainImportIssues.Add(issue);
            DomainImportSummary =
                $"Ngôn ngữ đích mặc định: {DomainImportLanguage} · {preview.ValidRows.Count} hợp lệ · {preview.InvalidRows.Count} lỗi · {preview.DuplicateRows.Count} trùng · {DomainMemoryImportConflicts.Count} xung đột. Xem trước tối đa 200 dòng.";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // Any other failure clears the stored preview, so a later confirm does nothing.
            pendingDomainImportPreview = null;
            DomainImportValidRows.Clear();
            DomainImportIssues.Clear();
            DomainMemoryImportConflicts.Clear();
            DomainImportSummary = error.Message;
        }
        finally
        {
            // This runs on cancellation as well, so the busy flag that blocks confirm is always
            // released.
            IsDomainImportBusy = false;
        }
    }

    /// <summary>
    /// Applies the stored preview. It does nothing while a rebuild is running, so rows from an
    /// older column mapping cannot be committed mid-refresh.
    /// </summary>
    [RelayCommand]
    private void ConfirmDomainGlossaryImport()
    {
        if (IsDomainImportBusy || pendingDomainImportPreview is null) return;
        foreach (var row in pendingDomainImportPreview.ValidRows)
        {
            // Memory rows keep their own resolved language pair and are tagged "import". Glossary
            // rows always take DomainImportLanguage, whatever the CSV said.
            if (IsDomainMemoryImport)
                DomainMemory.Add(new(Guid.NewGuid(), row.Source, row.Target, row.TargetLanguage,
                    "import", row.SourceLanguage, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow, row.Note));
            else DomainGlossaryEntries.Add(new(Guid.NewGuid(), row.Source, row.Target,
                DomainImportLanguage, row.Type, row.Note));
        }
        // Only conflicts whose Action is "Cập nhật" overwrite an entry; every other conflict
        // leaves memory unchanged.
        if (IsDomainMemoryImport)
            foreach (var conflict in DomainMemoryImportConflicts.Where(item => item.Action == "Cập nhật"))
            {
                // A known ExistingId finds the entry directly. Guid.Empty means the conflict was
                // against a row from this same file, which was added in the loop above, so it is
                // found by trimmed source and target language.
                var entry = DomainMemory.FirstOrDefault(item => conflict.ExistingId != Guid.Empty
                    ? item.Id == conflict.ExistingId
                    : item.Source.Trim().Equals(conflict.Row.Source.Trim(), StringComparison.OrdinalIgnoreCase)
                        && item.TargetLanguage.Equals(conflict.Row.TargetLanguage, StringComparison.OrdinalIgnoreCase));
                if (entry is not null)
                {
                    var index = DomainMemory.IndexOf(entry);
                    // The entry is replaced by index with a copy, so the collection raises a
                    // replace notification and the Id and creation fields are kept.
                    DomainMemory[index] = entry with
                    {
                        Target = conflict.Row.Target, Note = conflict.Row.Note, UpdatedAt = DateTimeOffset.UtcNow,
                    };
                }
            }
        // Closing clears the pending preview, so a repeated confirm has nothing to apply.
        CloseDomainGlossaryImport();
        RefreshDomainMemoryView();
        RefreshDomainGlossaryView();
        // These emptiness properties are derived, so they are raised here by hand after the lists
        // change.
        OnPropertyChanged(nameof(IsDomainMemoryEmpty));
        OnPropertyChanged(nameof(IsDomainGlossaryEmpty));
    }

    [RelayCommand]
    private void CloseDomainGlossaryImport()
    {
        // Cancels any preview still in progress; that method's finally block still resets
        // IsDomainImportBusy.
        domainImportCancellation?.Cancel();
        IsDomainImportOpen = false;
        pendingDomainImportCsv = null;
        pendingDomainImportPreview = null;
        DomainImportValidRows.Clear();
        DomainImportIssues.Clear();
        DomainMemoryImportConflicts.Clear();
    }

    /// <summary>
    /// Clearing the selection puts AddDomainGlossaryEntry into create mode.
    /// </summary>
    [RelayCommand]
    private void OpenNewDomainGlossaryEntry()
    {
        SelectedDomainGlossaryEntry = null;
        DomainNewSourceTerm = DomainNewTargetTerm = DomainNewGlossaryNote = "";
        IsDomainGlossaryEditorOpen = true;
    }

    /// <summary>
    /// Selecting the entry switches AddDomainGlossaryEntry into update mode for it. The input
    /// fields are not filled here.
    /// </summary>
    [RelayCommand]
    private void EditDomainGlossaryEntry(DomainGlossaryEntry? entry)
    {
        if (entry is null) return;
        SelectedDomainGlossaryEntry = entry;
        IsDomainGlossaryEditorOpen = true;
    }

    [RelayCommand]
    private void CloseDomainGlossaryEditor()
    {
        IsDomainGlossaryEditorOpen = false;
        SelectedDomainGlossaryEntry = null;
    }

    /// <summary>
    /// Splitting with a null separator breaks on any whitespace and drops empty parts, so runs of
    /// whitespace collapse and the ends are trimmed. For example, "  machine \t learning " becomes
    /// "machine learning".
    /// </summary>
    private static string NormalizeDomainTerm(string value) =>
        string.Join(' ', value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    private static bool DomainTermsMatch(string left, string right) =>
        string.Equals(NormalizeDomainTerm(left), NormalizeDomainTerm(right), StringComparison.OrdinalIgnoreCase);

    private void ShowDomainTermConflict(string term) =>
        ShowErrorAlert("Xung đột thuật ngữ", $"“{term}” vừa có bản dịch vừa nằm trong danh sách Không dịch. Hãy xóa mục ở một danh sách trước khi lưu.");

    /// <summary>
    /// Checks run in this order: both fields must be non-empty, the source must not be in the
    /// do-not-translate list (for any language), and the source must not repeat another entry's in
    /// the same target language.
    /// </summary>
    [RelayCommand]
    private void AddDomainGlossaryEntry()
    {
        var source = DomainNewSourceTerm.Trim();
        var target = DomainNewTargetTerm.Trim();
        if (source.Length == 0 || target.Length == 0)
        {
            ShowErrorAlert("Thiếu thuật ngữ", "Nhập thuật ngữ nguồn và bản dịch trước khi thêm.");
            return;
        }
        var normalized = NormalizeDomainTerm(source);
        if (DomainDoNotTranslate.Any(item => DomainTermsMatch(item, source)))
        {
            ShowDomainTermConflict(source);
            return;
        }
        // Skipping the selected entry's Id lets an edit keep its own source. With no selection the
        // null Id never matches, so every entry is checked.
        if (DomainGlossaryEntries.Any(entry => entry.Id != SelectedDomainGlossaryEntry?.Id
            && string.Equals(entry.TargetLanguage, DomainNewTargetLanguage, StringComparison.OrdinalIgnoreCase)
            && string.Equals(NormalizeDomainTerm(entry.Source), normalized, StringComparison.OrdinalIgnoreCase)))
        {
            ShowErrorAlert("Thuật ngữ bị trùng", "Thuật ngữ nguồn đã có trong cùng ngôn ngữ đích.");
            return;
        }
        if (SelectedDomainGlossaryEntry is { } oldEntry)
        {
            var index = DomainGlossaryEntries.IndexOf(oldEntry);
            if (index >= 0) DomainGlossaryEntries[index] = oldEntry with { Source = source, Target = target,
                TargetLanguage = DomainNewTargetLanguage, Note = DomainNewGlossaryNote.Trim() };
            SelectedDomainGlossaryEntry = null;
        }
        else DomainGlossaryEntries.Add(new DomainGlossaryEntry(Guid.NewGuid(), source, target,
            DomainNewTargetLanguage, "term", DomainNewGlossaryNote.Trim()));
        DomainNewSourceTerm = DomainNewTargetTerm = DomainNewGlossaryNote = "";
        IsDomainGlossaryEditorOpen = false;
        // The filtered glossary view and the emptiness flag are refreshed after each change.
        RefreshDomainGlossaryView();
        OnPropertyChanged(nameof(IsDomainGlossaryEmpty));
    }

    [RelayCommand]
    private void RemoveDomainGlossaryEntry()
    {
        if (SelectedDomainGlossaryEntry is not null)
            DomainGlossaryEntries.Remove(SelectedDomainGlossaryEntry);
        SelectedDomainGlossaryEntry = null;
        RefreshDomainGlossaryView();
        OnPropertyChanged(nameof(IsDomainGlossaryEmpty));
    }

    /// <summary>
    /// Deletes the given row and clears the selection only if it pointed at the same Id.
    /// </summary>
    [RelayCommand]
    private void DeleteDomainGlossaryEntry(DomainGlossaryEntry? entry)
    {
        if (entry is null) return;
        DomainGlossaryEntries.Remove(entry);
        if (SelectedDomainGlossaryEntry?.Id == entry.Id) SelectedDomainGlossaryEntry = null;
        RefreshDomainGlossaryView();
        OnPropertyChanged(nameof(IsDomainGlossaryEmpty));
    }

    [RelayCommand]
    private void OpenNewDomainProperName()
    {
        SelectedDomainProperName = null;
        DomainNewProperName = DomainNewProperStandard = DomainNewProperNote = "";
        IsDomainProperNameEditorOpen = true;
    }

    [RelayCommand]
    private void EditDomainProperName(DomainProperName? entry)
    {
        if (entry is null) return;
        SelectedDomainProperName = entry;
        IsDomainProperNameEditorOpen = true;
    }

    [RelayCommand]
    private void CloseDomainProperNameEditor()
    {
        IsDomainProperNameEditorOpen = false;
        SelectedDomainProperName = null;
    }

    /// <summary>
    /// If the deleted name was open in the editor, the editor is closed and its selection cleared.
    /// </summary>
    [RelayCommand]
    private void DeleteDomainProperName(DomainProperName? entry)
    {
        if (entry is null) return;
        DomainProperNames.Remove(entry);
        if (SelectedDomainProperName?.Id == entry.Id) CloseDomainProperNameEditor();
    }

    [RelayCommand]
    private void AddDomainProperName()
    {
        var name = DomainNewProperName.Trim();
        var standard = DomainNewProperStandard.Trim();
        if (name.Length == 0 || standard.Length == 0)
        {
            ShowErrorAlert("Thiếu tên riêng", "Nhập tên được nói và cách viết chuẩn trước khi lưu.");
            return;
        }
        // Spoken names are matched after trimming and ignoring case, but inner whitespace is not
        // collapsed as it is for glossary terms.
        if (DomainProperNames.Any(item => item.Id != SelectedDomainProperName?.Id
            && item.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            ShowErrorAlert("Tên riêng bị trùng", "Tên được nói này đã có trong hồ sơ.");
            return;
        }
        if (SelectedDomainProperName is { } oldEntry)
        {
            var index = DomainProperNames.IndexOf(oldEntry);
            if (index >= 0) DomainProperNames[index] = oldEntry with { Name = name, StandardForm = standard,
                Note = DomainNewProperNote.Trim() };
            SelectedDomainProperName = null;
        }
        else DomainProperNames.Add(new DomainProperName(
            Guid.NewGuid(), name, standard, "", DomainNewProperNote.Trim()));
        DomainNewProperName = DomainNewProperStandard = DomainNewProperNote = "";
        IsDomainProperNameEditorOpen = false;
    }

    [RelayCommand]
    private void RemoveDomainProperName()
    {
        if (SelectedDomainProperName is not null) DomainProperNames.Remove(SelectedDomainProperName);
        SelectedDomainProperName = null;
    }

    [RelayCommand]
    private void OpenNewDomainDoNotTranslate()
    {
        SelectedDomainDoNotTranslate = null;
        DomainNewDoNotTranslate = "";
        IsDomainDoNotTranslateEditorOpen = true;
    }

    /// <summary>
    /// Do-not-translate items are plain strings, so the selection is tracked by value.
    /// </summary>
    [RelayCommand]
    private void EditDomainDoNotTranslate(string? entry)
    {
        if (entry is null) return;
        SelectedDomainDoNotTranslate = entry;
        IsDomainDoNotTranslateEditorOpen = true;
    }

    [RelayCommand]
    private void CloseDomainDoNotTranslateEditor()
    {
        IsDomainDoNotTranslateEditorOpen = false;
        SelectedDomainDoNotTranslate = null;
    }

    /// <summary>
    /// List Remove deletes the first string equal to the entry.
    /// </summary>
    [RelayCommand]
    private void DeleteDomainDoNotTranslate(string? entry)
    {
        if (entry is null) return;
        DomainDoNotTranslate.Remove(entry);
        if (SelectedDomainDoNotTranslate == entry) CloseDomainDoNotTranslateEditor();
    }

    [RelayCommand]
    private void AddDomainDoNotTranslate()
    {
        var value = DomainNewDoNotTranslate.Trim();
        if (value.Length == 0)
        {
            ShowErrorAlert("Thiếu từ không dịch", "Nhập từ cần giữ nguyên trước khi lưu.");
            return;
        }
        // The != compares string values, so the item being edited is skipped, along with any other
        // copy of that same value.
        if (DomainDoNotTranslate.Any(item => item != SelectedDomainDoNotTranslate
            && DomainTermsMatch(item, value)))
        {
            ShowErrorAlert("Từ bị trùng", "Từ này đã có trong danh sách không dịch.");
            return;
        }
        // The word is refused if any glossary source matches it in any target language, which
        // keeps the two lists disjoint.
        if (DomainGlossaryEntries.Any(entry => DomainTermsMatch(entry.Source, value)))
        {
            ShowDomainTermConflict(value);
            return;
        }
        if (SelectedDomainDoNotTranslate is { } old)
        {
            // The first occurrence of the old value is replaced.
            var index = DomainDoNotTranslate.IndexOf(old);
            if (index >= 0) DomainDoNotTranslate[index] = value;
        }
        else DomainDoNotTranslate.Add(value);
        DomainNewDoNotTranslate = "";
        // Closing also clears the selection, so the next Add creates a new word.
        CloseDomainDoNotTranslateEditor();
    }

    [RelayCommand]
    private void RemoveDomainDoNotTranslate()
    {
        if (SelectedDomainDoNotTranslate is not null) DomainDoNotTranslate.Remove(SelectedDomainDoNotTranslate);
        SelectedDomainDoNotTranslate = null;
    }

    /// <summary>
    /// The vocabulary editor follows the same select-then-save pattern, with string items selected
    /// by value.
    /// </summary>
    [RelayCommand]
    private void OpenNewDomainVocabulary()
    {
        SelectedDomainVocabulary = null;
        DomainNewVocabulary = "";
        IsDomainVocabularyEditorOpen = true;
    }

    [RelayCommand]
    private void EditDomainVocabulary(string? entry)
    {
        if (entry is null) return;
        SelectedDomainVocabulary = entry;
        IsDomainVocabularyEditorOpen = true;
    }

    [RelayCommand]
    private void CloseDomainVocabularyEditor()
    {
        IsDomainVocabularyEditorOpen = false;
        SelectedDomainVocabulary = null;
    }

    /// <summary>
    /// Removes the first equal string, and closes the editor if that word was being edited.
    /// </summary>
    [RelayCommand]
    private void DeleteDomainVocabulary(string? entry)
    {
        if (entry is null) return;
        DomainVocabulary.Remove(entry);
        if (SelectedDomainVocabulary == entry) CloseDomainVocabularyEditor();
    }
}
