/*
 * Immutable usage record for one translated segment, counting characters, reference examples,
 * validation passes, failures, correction passes and TTS input, with optional trailing fields.
 */
namespace LiveTranslate.Core;

public sealed record ContextualUsageEvent(
    Guid SegmentId,
    string Mode,
    string TargetLanguage,
    DomainTranslationQuality Quality,
    int SourceCharacters,
    int TranslationCharacters,
    int ReferenceExamplesUsed,
    int ValidationFailureCount,
    int CorrectionPassCount,
    int TtsInputCharacters,
    int ValidationCount = 0,
    double? SourceAudioSeconds = null,
    string SourceLanguage = "");
