/*
 * Immutable record of one translation session's provider, mode, languages and id.
 */
namespace LiveTranslate.Core;

public sealed record TranslationSessionContext(
    AiProvider Provider,
    string Mode,
    string SourceLanguage,
    IReadOnlyList<string> TargetLanguages,
    string SessionId);
