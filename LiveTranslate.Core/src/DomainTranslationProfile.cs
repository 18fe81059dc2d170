using System.Text.Json.Serialization;

namespace LiveTranslate.Core;

/// <summary>
/// Immutable per-domain translation profile; change it with a with-expression. Parameters after
/// UpdatedAt are optional with defaults, so new ones belong at the end to keep positional
/// construction compiling. Omitted translation memory, high-accuracy settings and correction
/// preferences stay null rather than empty, so readers must check for null. WorkspaceRevision is
/// dropped on serialization and comes back null after deserializing.
/// </summary>
public sealed record DomainTranslationProfile(
    Guid Id,
    string Name,
    string Domain,
    string SourceLanguage,
    IReadOnlyList<DomainGlossaryEntry> Glossary,
    IReadOnlyList<DomainProperName> ProperNames,
    IReadOnlyList<string> DoNotTranslate,
    IReadOnlyList<string> CustomVocabulary,
    IReadOnlyList<DomainTranslationExample> Examples,
    DomainAdvancedSettings Advanced,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt,
    string TranslationStyle = "natural",
    DomainTranslationQuality Quality = DomainTranslationQuality.Default,
    IReadOnlyList<DomainTranslationMemoryEntry>? TranslationMemory = null,
    DomainHighAccuracySettings? HighAccuracySettings = null,
    /// <summary>
    /// Optional natural-language description of the domain (e.g. "workplace safety
    /// training", "video-game dialogue", "legal contracts").
    /// </summary>
    string DomainDescription = "",
    /// <summary>
    /// Preferred target language for translations in this domain.
    /// </summary>
    string DefaultTargetLanguage = "en",
    /// <summary>
    /// Freeform "last-saved" marker. Intentionally not serialized.
    /// </summary>
    [property: JsonIgnore]
    string? WorkspaceRevision = null,
    /// <summary>
    /// User-confirmed weightings per translation error category.
    /// </summary>
    IReadOnlyList<TranslationCorrectionPreference>? CorrectionPreferences = null
)
{
    /// <summary>
    /// Source languages whose phrases get no semantic reference retrieval.
    /// </summary>
    public IReadOnlyList<string> ExcludedSemanticSourceLanguages { get; init; } = [];

    /// <summary>
    /// Bounds the correction retry by the phrase's remaining time budget.
    /// </summary>
    public bool ThreeSecondTimeoutRetry { get; init; }

    /// <summary>
    /// What a live phrase that fails validation does: one correction retry by default.
    /// </summary>
    public DomainValidationPolicy ValidationPolicy { get; init; } = DomainValidationPolicy.RetryOnceThenReference;
}
