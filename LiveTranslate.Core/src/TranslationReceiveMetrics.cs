/*
 * Immutable snapshot of receive-side frame counts and timings, compared by value.
 */
namespace LiveTranslate.Core;

public sealed record TranslationReceiveMetrics(
    long Frames,
    long? LastTimestamp,
    TimeSpan LastAudioDuration,
    double? LastIntervalMs,
    ProcessingLatencyWindowMetrics IntervalWindow);
