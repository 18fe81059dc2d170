namespace LiveTranslate.Core;

/// <summary>
/// A term pair that constrains the translator.
/// </summary>
public sealed record DomainGlossaryEntry(
    Guid Id,
    string Source,
    string Target,
    string TargetLanguage,
    string Type = "term",
    string Note = "")
{
    /// <summary>
    /// When the catalog has no entry for the code, the raw code is shown instead, so an unknown
    /// language still displays something.
    /// </summary>
    public string TargetLanguageDisplay => SupportedLanguageCatalog.ByCode(TargetLanguage)?.DisplayName ?? TargetLanguage;
}

/// <summary>
/// A proper name (person, place, brand, product, institution) and its canonical form, with an
/// optional pronunciation hint.
/// </summary>
public sealed record DomainProperName(
    Guid Id,
    string Name,
    string StandardForm,
    string PronunciationHint = "",
    string Note = "");

/// <summary>
/// A few-shot sentence pair that anchors register and phrasing.
/// </summary>
public sealed record DomainTranslationExample(
    Guid Id,
    string Source,
    string Target,
    string TargetLanguage);

/// <summary>
/// A previously approved translation that should be reused (Translation Memory / continuity).
/// Origin records why it was vetted: hand-typed, imported, taken from a script, or approved
/// from a previous run.
/// </summary>
public sealed record DomainTranslationMemoryEntry(
    Guid Id,
    string Source,
    string Target,
    string TargetLanguage,
    string Origin = "manual",
    string SourceLanguage = "",
    DateTimeOffset? CreatedAt = null,
    DateTimeOffset? UpdatedAt = null,
    string Note = "")
{
    /// <summary>
    /// Uses the same fallback as the glossary entry. SourceLanguage gets no display form here.
    /// </summary>
    public string TargetLanguageDisplay => SupportedLanguageCatalog.ByCode(TargetLanguage)?.DisplayName ?? TargetLanguage;

    /// <summary>
    /// Matching is exact and case-sensitive, so any value other than "import", "approved" or
    /// "script" falls to the manual label. That includes "manual" itself, a misspelling, a
    /// different casing or an empty string. A new origin value shows as manual until a case is
    /// added here.
    /// </summary>
    public string OriginDisplay => Origin switch
    {
        "import" => "Import",
        "approved" => "Đã duyệt từ phiên trước",
        "script" => "Kịch bản",
        _ => "Nhập thủ công",
    };
}
