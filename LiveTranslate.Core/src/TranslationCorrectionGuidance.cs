/*
 * Holds correction guidance. A preference keyed by Id leaves every other field optional.
 */
namespace LiveTranslate.Core;

public sealed record TranslationCorrectionPreference(
    string Id,
    bool Enabled = true,
    string? Guidance = null,
    string? Title = null,
    string? SourceLanguage = null,
    string? TargetLanguage = null,
    string? Domain = null);

/// <summary>
/// Defaults to source "vi", target "en", domain "*" and enabled.
/// </summary>
public sealed record TranslationCorrectionDefinition(
    string Id,
    string Title,
    string Example,
    string Guidance,
    string SourceLanguage = "vi",
    string TargetLanguage = "en",
    string Domain = "*",
    bool DefaultEnabled = true,
    IReadOnlyList<string>? RecognitionVocabulary = null);
