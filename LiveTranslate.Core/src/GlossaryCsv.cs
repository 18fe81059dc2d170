namespace LiveTranslate.Core;

/// <summary>
/// Zero-based columns in a user-selected glossary CSV.
/// </summary>
/// <param name="Type">Optional role; missing means <c>Any</c>.</param>
/// <param name="Note">Optional example or scope note.</param>
/// <param name="SourceLanguage">Optional language selector; defaults to Any.</param>
/// <param name="TargetLanguage">Optional language selector; defaults to Any.</param>
public sealed record GlossaryCsvColumnMap(
    int Source,
    int Target,
    int? Type = null,
    int? Note = null,
    int? SourceLanguage = null,
    int? TargetLanguage = null);

/// <summary>
/// A parsed glossary CSV row, preserving source spelling and role constraints.
/// </summary>
/// <param name="SourceRow">One-based physical row number in the selected file.</param>
/// <param name="Source">Exact text to match.</param>
/// <param name="Target">Exact replacement text.</param>
/// <param name="Type">Display, PronunciationOnly, or Any.</param>
/// <param name="Note">User note with no behavioral meaning.</param>
public sealed record GlossaryCsvRow(
    int SourceRow,
    string Source,
    string Target,
    string Type,
    string Note,
    string SourceLanguage = "",
    string TargetLanguage = "");

/// <summary>Row-level import issue suitable for user-facing preview details.</summary>
public sealed record GlossaryCsvIssue(int SourceRow, string Message);

/// <summary>Read-only import preview result.</summary>
public sealed record GlossaryCsvPreview(
    IReadOnlyList<string> Headers,
    IReadOnlyList<GlossaryCsvRow> ValidRows,
    IReadOnlyList<GlossaryCsvIssue> InvalidRows,
    IReadOnlyList<GlossaryCsvIssue> DuplicateRows,
    IReadOnlyList<GlossaryCsvRow> ConflictingRows = null);
