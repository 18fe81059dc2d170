/*
 * Estimates the delay between a chunk's first sample in the browser and its local receipt. Observe
 * converts each chunk's browser start time into a latency using the report's clock offset, and
 * Snapshot summarizes the kept latencies as a median and a 95th percentile. Any unhealthy report,
 * bad value, backward step in time, or change of capture or offset empties all state through
 * Reset, so samples taken under different alignments never mix.
 */
namespace LiveTranslate.Core;

public sealed record ChromeBridgeLatencyEstimate(
    int Observations,
    long Timestamp,
    double P50Ms,
    double P95Ms,
    double RoundTripHalfMs,
    double SyncAgeLowerBoundMs);

public sealed class ChromeBridgeLatencyMeasurements
{
    /// <summary>
    /// Capped at 128 entries and 5 s by Prune; each entry keeps the receipt tick, the latency and
    /// half the report's round trip.
    /// </summary>
    private readonly Queue<(long Timestamp, double LatencyMs, double RttHalfMs)> samples = new();
    private double? offset;
    private ChromeAudioSourceHealthSnapshot? identity;

    /// <summary>
    /// Browser first-sample time of the last accepted chunk; the next chunk must start strictly
    /// later.
    /// </summary>
    private double? previousBrowserSeconds;

    public void Reset()
    {
        samples.Clear();
        offset = null;
        identity = null;
        previousBrowserSeconds = null;
    }

    private bool SameCapture(ChromeAudioSourceHealthSnapshot report) => identity is not null
        && identity.StreamId == report.StreamId
        && identity.Generation == report.Generation
        && identity.CaptureIdentity == report.CaptureIdentity
        && identity.Format == report.Format;

    /// <summary>
    /// Returns the sync age only when every health check passes, otherwise null, which both callers
    /// treat as a reason to reset.
    /// </summary>
    private static double? QualifiedAge(
        ChromeAudioSourceHealthSnapshot report, long timestamp, long frequency)
    {
        var age = report.ClockSyncAgeLowerBoundMs(timestamp, frequency);
        var usable = report.IsClientHealthFresh(timestamp, frequency, TimeSpan.FromSeconds(5))
            && report.State is AudioInputSourceState.Ready or AudioInputSourceState.Active
            && report.TrackLive == true
            && report.AudioContextState == "running"
            && !report.RemoteCaptureClosed
            && report.RoundTripMs is not null
            && report.ClockOffsetMs is not null
            && age is >= 0 and < 10000d;
        return usable ? age : null;
    }

    public void Observe(
        ChromeAudioSourceHealthSnapshot report,
        double browserFirstSampleSeconds,
        long received,
        long frequency)
    {
        if (QualifiedAge(report, received, frequency) is null
            || !double.IsFinite(browserFirstSampleSeconds) || browserFirstSampleSeconds < 0)
        { Reset(); return; }
        // Reset also clears previousBrowserSeconds, so the first chunk under a new offset or
        // capture is never rejected as out of order.
        if (offset != report.ClockOffsetMs || !SameCapture(report))
        {
            Reset();
            offset = report.ClockOffsetMs;
            identity = report;
        }
        if (samples.TryPeek(out _) && received < samples.Last().Timestamp)
        { Reset(); return; }
        if (previousBrowserSeconds is { } previousAudioStart
            && browserFirstSampleSeconds <= previousAudioStart)
        { Reset(); return; }
        // Example: received/frequency = 12.5 s and a browser time of 12.3 s give 200 ms; with a 50
        // ms offset the latency is 150 ms.
        var elapsedMs = ((double)received / frequency - browserFirstSampleSeconds) * 1000d;
        var latency = elapsedMs - report.ClockOffsetMs!.Value;
        if (!double.IsFinite(latency) || latency is < 0 or > 10000d)
        { Reset(); return; }
        samples.Enqueue((received, latency, report.RoundTripMs!.Value / 2));
        previousBrowserSeconds = browserFirstSampleSeconds;
        Prune(received, frequency);
    }

    private void Prune(long timestamp, long frequency)
    {
        const int MaximumSamples = 128;
        const double MaximumWindowSeconds = 5;
        // Drops the oldest entries until at most 128 remain and none is more than 5 s older than
        // timestamp.
        while (samples.Count > MaximumSamples
            || (samples.TryPeek(out var first)
            && (double)(timestamp - first.Timestamp) / frequency > MaximumWindowSeconds))
            samples.Dequeue();
    }

    public ChromeBridgeLatencyEstimate? Snapshot(
        ChromeAudioSourceHealthSnapshot report,
        long timestamp,
        long frequency)
    {
        if (QualifiedAge(report, timestamp, frequency) is not { } age
            || offset != report.ClockOffsetMs
            || !SameCapture(report)
            || (samples.Count > 0 && timestamp < samples.Last().Timestamp))
        { Reset(); return null; }
        Prune(timestamp, frequency);
        // With fewer than 16 samples after pruning there is no estimate, but the samples are kept.
        if (samples.Count < 16)
            return null;
        var values = samples.Select(sample => sample.LatencyMs).Order().ToArray();
        // Interpolates linearly between sorted values; with 16 values, 0.95 gives index 14.25, so
        // the result is values[14] plus a quarter of the gap to values[15].
        double Quantile(double percentile)
        {
            var index = (values.Length - 1) * percentile;
            var lower = (int)Math.Floor(index);
            return values[lower] + ((values[(int)Math.Ceiling(index)] - values[lower]) * (index - lower));
        }
        return new ChromeBridgeLatencyEstimate(
            samples.Count,
            samples.Last().Timestamp,
            Quantile(0.5),
            Quantile(0.95),
            samples.Max(sample => sample.RttHalfMs),
            age);
    }
}
