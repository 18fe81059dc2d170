/*
 * Groups one snapshot of translation transport state: send and receive metrics, audio queue state,
 * pending audio duration, in-flight age and three health flags.
 */
using System;

namespace LiveTranslate.Core;

/// <summary>
/// When omitted, Receive defaults to null and all three flags default to false.
/// </summary>
public sealed record TranslationTransportMetrics(
    TranslationSendMetrics Send,
    AudioQueueSnapshot Queue,
    TimeSpan PendingAudioDuration,
    double? InFlightAgeMs,
    TranslationReceiveMetrics? Receive = null,
    bool RecentPlaybackBackpressure = false,
    bool ReceiveProgressStalled = false,
    bool ReceiveAudioSlow = false);
