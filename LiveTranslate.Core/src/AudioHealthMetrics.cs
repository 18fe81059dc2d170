/*
 * Immutable positional records that carry transport health readings, a stage failure tied to an
 * optional endpoint and language, and echo-cancellation metrics.
 */
namespace LiveTranslate.Core;

/// <summary>
/// Only the first three values are required; ConnectionKnown defaults to true, other flags to
/// false, optional readings to null.
/// </summary>
public sealed record AudioTransportHealthObservation(
    bool Connected,
    TimeSpan SendQueueDuration,
    long DroppedPackets,
    double? PacketJitterMs = null,
    double? SendInFlightAgeMs = null,
    bool TimingReady = false,
    bool? PacketFormatValid = null,
    bool ConnectionKnown = true,
    bool RecentPlaybackBackpressure = false,
    bool ReceiveProgressStalled = false,
    bool ReceiveAudioSlow = false);

/// <summary>
/// Records compare by value, so failures with equal fields are equal.
/// </summary>
public sealed record ContextualAudioStageFailure(
    string? EndpointId,
    string? TargetLanguage,
    ContextualAudioFailureStage Stage);

public sealed partial record AudioEchoHealthMetrics(
    bool? AecAvailable,
    bool ReferenceExpected,
    double? ReferenceCoverageRatio,
    double? ResidualEchoCorrelation,
    bool ResidualEchoEstimateReliable);
