/*
 * Immutable snapshot of one Chrome tab source's state, PCM format, frame counters, timing
 * measurements and an optional failure code.
 */
using LiveTranslate.Core;

namespace LiveTranslate.ChromeBridge;

public sealed record ChromeSourceSnapshot(
    AudioInputSourceState State,
    PcmFormat Format,
    long ReceivedFrames,
    long IdleDiscardedFrames,
    long ReorderedFrames,
    long MissingFrames,
    double? ReceiveJitterMs,
    long ClientBufferedBytes,
    long ClientDroppedFrames,
    double? RoundTripMs,
    double? ClockOffsetMs,
    bool RemoteCaptureClosed,
    string? FailureCode);
