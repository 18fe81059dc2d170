/*
 * Immutable, value-compared capture of a playback buffer's state, size, queued time and underruns.
 */
namespace LiveTranslate.Core;

/// <summary>
/// Silence and queue-wait details stay null unless passed.
/// </summary>
public sealed record PlaybackBufferSnapshot(
    PlaybackBufferState State,
    long Bytes,
    TimeSpan QueuedDuration,
    long Underruns,
    PlaybackSilenceSnapshot? InsertedSilence = null,
    PlaybackQueueWaitSnapshot? QueueWait = null);
