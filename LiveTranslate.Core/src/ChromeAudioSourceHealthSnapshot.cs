/*
 * Carries one health report for a browser audio capture stream, combining server-side receive
 * counters with optional client-reported timing, clock and version data. IsValid gates the whole
 * record with range and consistency checks, and ClockSyncAgeLowerBoundMs depends on it. Both
 * timing helpers take raw tick timestamps plus a ticks-per-second frequency and convert elapsed
 * ticks to milliseconds or seconds.
 */
using System;

namespace LiveTranslate.Core
{
    /// <summary>
    /// The positional parameters with defaults can be left out by callers; the three init
    /// properties below are set only through object initializers or with-expressions.
    /// </summary>
    public sealed record ChromeAudioSourceHealthSnapshot(
        Guid StreamId,
        AudioGeneration Generation,
        string? CaptureIdentity,
        PcmFormat Format,
        AudioInputSourceState State,
        long ReceivedFrames,
        long IdleDiscardedFrames,
        long ReorderedFrames,
        long MissingFrames,
        double? ReceiveJitterMs,
        long? LastAudioReceiveTimestamp,
        long? ClientHealthTimestamp,
        long ClientBufferedBytes,
        long ClientDroppedFrames,
        long? ClientFramesCaptured,
        long? ClientFramesSent,
        string? AudioContextState,
        bool? TrackLive,
        double? RoundTripMs,
        double? ClockOffsetMs,
        bool RemoteCaptureClosed,
        double? ClockSyncAgeMs = null,
        ChromeBridgeLatencyEstimate? BridgeLatencyEstimate = null,
        double? AudioClockOffsetDriftMs = null,
        double? WorkletToClientEstimateMs = null,
        double? WorkletObservationAgeMs = null)
    {
        public string? ExtensionVersion { get; init; }
        public int? ProtocolVersion { get; init; }
        public ChromeClockSkewEstimate? ClockSkewEstimate { get; init; }
        /// <summary>
        /// Both versions must be absent together, or both present. Version.TryParse reports Build
        /// as -1 when the string has only two parts, so "1.2" fails here while "1.2.3" passes.
        /// </summary>
        private bool VersionsValid =>
            (ExtensionVersion is null && ProtocolVersion is null) ||
            (ProtocolVersion is > 0 &&
                ExtensionVersion is { Length: <= 32 } &&
                Version.TryParse(ExtensionVersion, out var version) &&
                version is { Major: >= 0, Build: >= 0 });

        /// <summary>
        /// Timing estimates are tied to the evidence that supports them: a clock skew estimate
        /// needs a client health timestamp no earlier than its own, and a bridge latency estimate
        /// needs 16 to 128 observations, no more observations than received frames, and a last
        /// receive timestamp no earlier than its own. Millisecond values must be finite, so NaN or
        /// infinity makes the whole snapshot invalid.
        /// </summary>
        public bool IsValid =>
            StreamId != Guid.Empty &&
            Generation.Session is >= 0 &&
            Generation.Stream is >= 0 &&
            VersionsValid &&
            (ClockSkewEstimate is null ||
                (ClockSkewEstimate.IsValid &&
                    ClientHealthTimestamp is { } skewTimestamp &&
                    ClockSkewEstimate.Timestamp <= skewTimestamp)) &&
            !string.IsNullOrWhiteSpace(CaptureIdentity) &&
            Enum.IsDefined(State) &&
            Format.SampleRate is >= 8000 and <= 96000 &&
            Format.Channels is >= 1 and <= 2 &&
            Format.Encoding is (PcmEncoding.Signed16LittleEndian or PcmEncoding.Float32LittleEndian) &&
            ReceivedFrames >= 0 &&
            IdleDiscardedFrames >= 0 &&
            ReorderedFrames >= 0 &&
            MissingFrames >= 0 &&
            LastAudioReceiveTimestamp is null or >= 0 &&
            ClientHealthTimestamp is null or >= 0 &&
            ClientBufferedBytes is >= 0 and <= 8388608 &&
            ClientDroppedFrames >= 0 &&
            ClientFramesCaptured is null or >= 0 &&
            ClientFramesSent is null or >= 0 &&
            AudioContextState is null or "running" or "suspended"
                or "interrupted" or "closed" &&
            (ReceiveJitterMs is not { } jitter ||
                (double.IsFinite(jitter) && jitter >= 0)) &&
            (RoundTripMs is not { } roundTrip ||
                (double.IsFinite(roundTrip) &&
                    roundTrip is >= 0 and <= 10000)) &&
            (ClockOffsetMs is not { } offset ||
                (double.IsFinite(offset) &&
                    Math.Abs(offset) <= 1_000_000_000_000d)) &&
            (ClockSyncAgeMs is not { } syncAge ||
                (double.IsFinite(syncAge) &&
                    syncAge is >= 0 and <= 86_400_000d)) &&
            (AudioClockOffsetDriftMs is not { } driftMs ||
                (double.IsFinite(driftMs) &&
                    Math.Abs(driftMs) <= 86_400_000d)) &&
            (WorkletToClientEstimateMs is not { } clientEstimate ||
                (double.IsFinite(clientEstimate) &&
                    Math.Abs(clientEstimate) <= 86_400_000d)) &&
            (WorkletObservationAgeMs is not { } observationAge ||
                (double.IsFinite(observationAge) &&
                    observationAge is >= 0 and <= 86_400_000d)) &&
            (BridgeLatencyEstimate is not { } estimate ||
                (estimate.Observations is
                    >= 16 and
                    <= 128 &&
                    estimate.Observations <= ReceivedFrames &&
                    LastAudioReceiveTimestamp is { } evidenceTimestamp &&
                    estimate.Timestamp is >= 0 &&
                    estimate.Timestamp <= evidenceTimestamp &&
                    double.IsFinite(estimate.P50Ms) &&
                    double.IsFinite(estimate.P95Ms) &&
                    estimate.P50Ms is >= 0 &&
                    estimate.P95Ms >= estimate.P50Ms &&
                    estimate.P95Ms <= 10000 &&
                    double.IsFinite(estimate.RoundTripHalfMs) &&
                    estimate.RoundTripHalfMs is >= 0 and <= 5000 &&
                    double.IsFinite(estimate.SyncAgeLowerBoundMs) &&
                    estimate.SyncAgeLowerBoundMs is >= 0 and < 10000));
        public double? ClockSyncAgeLowerBoundMs(
            long timestamp,
            long frequency)
        {
            // Returns null when the snapshot is invalid, the frequency is not positive, either
            // input is missing, or the query timestamp is earlier than the health timestamp.
            if (IsValid &&
                frequency > 0 &&
                ClockSyncAgeMs is { } syncAge &&
                ClientHealthTimestamp is { } healthTimestamp &&
                timestamp >= healthTimestamp)
            {
                // Adds the ticks elapsed since the client health report to the reported sync age.
                // For example, a sync age of 200, health timestamp 1000, timestamp 1500 and
                // frequency 1000 give 200 + 0.5 × 1000 = 700 ms.
                return syncAge +
                    ((timestamp - healthTimestamp) / (double)frequency *
                        1000);
            }
            return null;
        }
        public bool IsClientHealthFresh(
            long timestamp,
            long frequency,
            TimeSpan maximumAge)
        {
            // IsValid is not checked here, so only the health timestamp matters. The age
            // comparison is strict: 250 ms elapsed against a 250 ms maximum is not fresh, and a
            // timestamp earlier than the health timestamp also gives false.
            return frequency > 0 &&
                maximumAge > TimeSpan.Zero &&
                ClientHealthTimestamp is >= 0 and var healthTimestamp &&
                timestamp >= healthTimestamp &&
                (timestamp - healthTimestamp) / (double)frequency <
                    maximumAge.TotalSeconds;
        }
    }
}
