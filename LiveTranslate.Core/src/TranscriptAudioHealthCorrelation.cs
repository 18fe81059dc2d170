namespace LiveTranslate.Core;

/// <summary>
/// Typed reconstruction evidence for the producer receipt that enqueued a downstream result.
/// </summary>
/// <param name="Health">Immutable trusted-source receipt health.</param>
/// <param name="ReceivedTimestamp">Monotonic timestamp for producer receipt time.</param>
/// <param name="AudioSegmentTimingKnown">Source assigned exact millisecond ingress and terminality.</param>
public sealed record TranscriptAudioHealthCorrelation(
    AudioHealthSnapshot Health,
    long ReceivedTimestamp,
    bool AudioSegmentTimingKnown = false);
