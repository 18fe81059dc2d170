/*
 * Immutable positional records that carry audio health data: a reported issue with its cause,
 * category and state, and a per-endpoint snapshot of one output's playback condition for a target
 * language.
 */
namespace LiveTranslate.Core;

/// <summary>
/// Record equality compares all six values, so two issues with identical fields are equal, and
/// omitted EndpointId and Estimated take null and false.
/// </summary>
public sealed record AudioHealthIssue(
    AudioHealthCause Cause,
    AudioHealthCategory Category,
    AudioHealthState State,
    string Message,
    string? EndpointId = null,
    bool Estimated = false);

/// <summary>
/// Optional snapshots default to null, and an observation built without them starts with
/// ClockWarmingUp true, HealthState Unknown and Required true.
/// </summary>
public sealed record AudioOutputHealthObservation(
    string EndpointId,
    string TargetLanguage,
    bool Connected,
    TimeSpan QueuedDuration,
    long Underruns,
    bool AudioExpected = false,
    double? PlaybackLatencyMs = null,
    double? DriftPpm = null,
    bool ClockWarmingUp = true,
    Guid RendererId = default,
    long? PlaybackTimingTimestamp = null,
    OutputLatencyWindowMetrics? TimingWindow = null,
    AudioThreadSchedulingSnapshot? Scheduling = null,
    PlaybackSilenceSnapshot? InsertedSilence = null,
    PlaybackQueueWaitSnapshot? QueueWait = null,
    AudioHealthState HealthState = AudioHealthState.Unknown,
    AudioQueueWindowMetrics? QueueWindow = null,
    long Reconnects = 0,
    bool ReferenceAvailable = false,
    bool Required = true,
    bool ProviderRecovering = false);
