/*
 * Holds one segment's latency figures for one target language in a record whose init-only
 * properties and value equality come from its positional parameters.
 */
namespace LiveTranslate.Core;

/// <summary>
/// Every figure is nullable, so an absent value stays null rather than zero. Parameters from
/// TtsGenerationMs onward default to null, so callers can pass only the first ten.
/// </summary>
public sealed record ContextualLatencySample(
    Guid SegmentId,
    string TargetLanguage,
    Guid? RouteId,
    double? TranscriptionMs,
    double? ContextRetrievalMs,
    double? TranslationMs,
    double? ValidationMs,
    double? CorrectionMs,
    double? TtsFirstAudioMs,
    double? TotalMs,
    double? TtsGenerationMs = null,
    double? PlaybackQueueDelayMs = null,
    long? PlaybackStart = null,
    long? PlaybackEnd = null,
    double? PlaybackReadDurationMs = null,
    double? SpeechToFirstPartialMs = null,
    double? FinalToTranslationCompleteMs = null,
    double? TranslationToSpeechFirstAudioMs = null,
    ContextualSegmentMetadata? Context = null,
    double? BackendFirstTextDeltaMs = null,
    double? FinalToTranslationFirstTextMs = null,
    double? InputQueueWaitMs = null,
    double? FinalToPlaybackReadMs = null);
