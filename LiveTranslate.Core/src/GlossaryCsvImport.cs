/*
 * Builds a glossary import preview from CSV text. Preview checks the encoded size, strips a
 * leading byte-order mark and runs Parse into numbered records. The first record is the header,
 * and a caller-supplied column map is validated against it, or AutoMap builds one from header
 * names. Each later record is trimmed field by field and keyed by its whitespace-normalized source
 * term, plus the target language when that column is mapped. It is then sorted into accepted rows,
 * skipped rows, duplicate conflicts or merge candidates. Malformed input surfaces as
 * InvalidDataException.
 */
using System.Text;

namespace LiveTranslate.Core;

public static class GlossaryCsvImport
{
    /// <summary>
    /// Limit on the UTF-8 encoded size, checked before parsing: 5 × 1024 × 1024 = 5,242,880 bytes.
    /// </summary>
    public const int MaximumBytes = 5 * 1024 * 1024;
    /// <summary>
    /// Counts data rows only; Parse also allows one extra record for the header.
    /// </summary>
    public const int MaximumRows = 20_000;
    public static GlossaryCsvPreview Preview(string content, GlossaryCsvColumnMap? columns = null,
        IEnumerable<string>? existingSources = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        if (Encoding.UTF8.GetByteCount(content) > MaximumBytes)
            throw new InvalidDataException("Tệp CSV vượt quá 5 MB.");
        // The BOM is stripped first so it can't become part of the first header name and defeat
        // AutoMap's exact match.
        var records = Parse(content.TrimStart('\uFEFF'));
        if (records.Count == 0) throw new InvalidDataException("Tệp CSV không có dòng tiêu đề.");
        var headers = records[0].Fields.Select(field => field.Trim()).ToArray();
        // A supplied map is used as given; matching by header name happens only when none is
        // passed, and that path never maps the language columns.
        columns ??= AutoMap(headers);
        // Source and target are required and must differ, and every mapped index must fall inside
        // the header. Rows shorter than the header are allowed, since Field returns empty for a
        // missing column.
        if (columns.Source < 0 || columns.Target < 0 || columns.Source == columns.Target ||
            new[] { columns.Source, columns.Target, columns.Type, columns.Note, columns.SourceLanguage, columns.TargetLanguage }
                .Where(index => index is not null).Any(index => index!.Value >= headers.Length))
            throw new InvalidDataException("Ánh xạ cột CSV không hợp lệ.");
        // Existing terms are normalized like imported ones and share one case-insensitive set, so
        // "Neural  Net" in the file collides with a stored "neural net".
        var sources = new HashSet<string>(existingSources?.Select(Normalize) ?? [], StringComparer.OrdinalIgnoreCase);
        // Keeps the first accepted target per key, so a repeat with a different translation can be
        // told apart from a plain repeat.
        var seenTargets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var rows = new List<GlossaryCsvRow>();
        var skipped = new List<GlossaryCsvIssue>();
        var conflicts = new List<GlossaryCsvIssue>();
        var mergeCandidates = new List<GlossaryCsvRow>();
        foreach (var record in records.Skip(1))
        {
            // Rows made only of blank fields are dropped silently, with no skipped entry.
            if (record.Fields.All(string.IsNullOrWhiteSpace)) continue;
            if (record.Fields.Count > headers.Length)
            {
                skipped.Add(new GlossaryCsvIssue(record.Line, "Dòng có nhiều cột hơn tiêu đề."));
                continue;
            }
            var source = Field(record.Fields, columns.Source);
            var target = Field(record.Fields, columns.Target);
            if (source.Length == 0 || target.Length == 0)
            {
                skipped.Add(new GlossaryCsvIssue(record.Line, "Thiếu thuật ngữ nguồn hoặc bản dịch."));
                continue;
            }
            var targetLanguage = columns.TargetLanguage is { } targetLanguageIndex ? Field(record.Fields, targetLanguageIndex) : "";
            var normalizedSource = Normalize(source);
            // With a target language column, a NUL and the language are appended, so "bank" for vi
            // and "bank" for fr are separate keys.
            var key = normalizedSource + (columns.TargetLanguage is null ? "" : "\0" + targetLanguage);
            var row = new GlossaryCsvRow(record.Line, source, target,
                columns.Type is { } typeIndex ? Field(record.Fields, typeIndex) : "term",
                columns.Note is { } noteIndex ? Field(record.Fields, noteIndex) : "",
                columns.SourceLanguage is { } sourceLanguageIndex ? Field(record.Fields, sourceLanguageIndex) : "",
                targetLanguage);
            // The first row for a key wins and later ones are conflicts. A conflict is also a
            // merge candidate only when an earlier row in the file had a different target,
            // ignoring case, so a repeat of a stored term is only a conflict.
            if (!sources.Add(key))
            {
                conflicts.Add(new GlossaryCsvIssue(record.Line, "Thuật ngữ nguồn trùng: " + source));
                if (seenTargets.TryGetValue(key, out var previous) && !previous.Equals(target, StringComparison.OrdinalIgnoreCase))
                    mergeCandidates.Add(row);
                continue;
            }
            seenTargets[key] = target;
            rows.Add(row);
        }
        return new GlossaryCsvPreview(headers, rows, skipped, conflicts, mergeCandidates);
    }
    private static string Field(IReadOnlyList<string> fields, int index) =>
        index < fields.Count ? fields[index].Trim() : "";
    /// <summary>
    /// Trims the value and collapses each whitespace run to one space, e.g. "  machine \t learning
    /// " becomes "machine learning".
    /// </summary>
    private static string Normalize(string value) =>
        string.Join(' ', value.Trim().Split(null as char[], StringSplitOptions.RemoveEmptyEntries));
    private static GlossaryCsvColumnMap AutoMap(IReadOnlyList<string> headers)
    {
        // Matching is exact apart from case, and the first matching column wins.
        int Find(string[] names) => Array.FindIndex(headers.ToArray(), header =>
            names.Contains(header, StringComparer.OrdinalIgnoreCase));
        var source = Find(["source", "nguồn", "thuật ngữ nguồn"]);
        var target = Find(["target", "đích", "bản dịch", "bản dịch đích"]);
        if (source < 0 || target < 0)
            throw new InvalidDataException("Không tìm thấy cột source/target. Hãy chọn ánh xạ cột.");
        var type = Find(["type", "loại"]); var note = Find(["note", "ghi chú"]);
        return new GlossaryCsvColumnMap(source, target, type < 0 ? null : type, note < 0 ? null : note, null, null);
    }
    private sealed record CsvRecord(int Line, IReadOnlyList<string> Fields);
    /// <summary>
    /// Single-pass state machine: quoted means inside a quoted field, and afterQuote means a
    /// closing quote was seen. Commas end fields; LF, CR or CRLF end records. The line counter
    /// includes newlines inside quotes, so each record carries the line it starts on.
    /// </summary>
    private static IReadOnlyList<CsvRecord> Parse(string content)
    {
        var result = new List<CsvRecord>();
        var fields = new List<string>();
        var field = new StringBuilder();
        bool quoted = false, afterQuote = false;
        int line = 1, recordLine = 1;
        for (int i = 0; i < content.Length; i++)
        {
            var c = content[i];
            if (quoted)
            {
                if (c == '"')
                {
                    // A doubled quote inside quotes is a literal quote; a single quote closes the
                    // field.
                    if (i + 1 < content.Length && content[i + 1] == '"') { field.Append('"'); i++; }
                    else { quoted = false; afterQuote = true; }
                }
                else
                {
                    field.Append(c);
                    if (c == '\n') line++;
                }
                continue;
            }
            // A quote opens a field only as its first character; a quote later in an unquoted
            // field is rejected.
            if (c == '"' && field.Length == 0 && !afterQuote) { quoted = true; continue; }
            if (c == '"' && !afterQuote)
                throw new InvalidDataException($"Dấu nháy CSV không hợp lệ ở dòng {line}.");
            if (c is ',' or '\n' or '\r')
            {
                fields.Add(field.ToString()); field.Clear(); afterQuote = false;
                if (c != ',')
                {
                    // CRLF is consumed as one break, so it doesn't yield an extra empty record.
                    if (c == '\r' && i + 1 < content.Length && content[i + 1] == '\n') i++;
                    // A break that leaves a single empty field is a blank line and adds no record.
                    if (fields.Count > 1 || fields[0].Length > 0)
                        result.Add(new CsvRecord(recordLine, fields.ToArray()));
                    // The header plus 20,000 rows is the most accepted; the 20,002nd record
                    // throws.
                    if (result.Count > MaximumRows + 1)
                        throw new InvalidDataException("Tệp CSV có quá nhiều dòng.");
                    fields.Clear(); line++; recordLine = line;
                }
                continue;
            }
            // Whitespace after a closing quote is ignored, and anything else is an error.
            if (afterQuote && !char.IsWhiteSpace(c))
                throw new InvalidDataException($"Ký tự không hợp lệ sau dấu nháy ở dòng {line}.");
            if (!afterQuote) field.Append(c);
        }
        if (quoted)
            throw new InvalidDataException($"Dấu nháy CSV chưa đóng ở dòng {recordLine}.");
        // Flushes a final record that has no trailing line break.
        if (field.Length > 0 || fields.Count > 0)
        {
            fields.Add(field.ToString()); result.Add(new CsvRecord(recordLine, fields.ToArray()));
            if (result.Count > MaximumRows + 1)
                throw new InvalidDataException("Tệp CSV có quá nhiều dòng.");
        }
        return result;
    }
}
