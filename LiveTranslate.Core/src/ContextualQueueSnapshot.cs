/*
 * Point-in-time counts of pending segments, staged audio and rejections for one target language,
 * optionally with buffer state per playback route.
 */
namespace LiveTranslate.Core;

public sealed record ContextualPlaybackQueueSnapshot(
    Guid RouteId,
    long Bytes,
    double DurationMs,
    PlaybackBufferState State);

public sealed record ContextualQueueSnapshot(
    string TargetLanguage,
    int PendingSegments,
    int PendingTtsSegments,
    long StagedAudioBytes,
    double PendingAudioDurationMs,
    long RejectedSegments,
    IReadOnlyList<ContextualPlaybackQueueSnapshot>? Playback = null);
