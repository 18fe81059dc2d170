/*
 * Estimates the drift rate between the browser clock and the local tick clock. For each fresh
 * clock sync, Observe records the local time the sync happened, along with the reported offset and
 * round trip, and keeps at most 32 entries spaced at least 2.5 s apart within 120 s. Snapshot fits
 * a least-squares line of offset against local time and reports its slope in parts per million.
 * Unhealthy reports, backward time, and any change of capture or tick frequency reset all state.
 */
namespace LiveTranslate.Core;

public sealed record ChromeClockSkewEstimate(
    int Observations,
    long Timestamp,
    double WindowMs,
    double PartsPerMillion,
    double MaximumFitResidualMs,
    double RttSensitivityPpm)
{
    /// <summary>
    /// These bounds match the collector: 8 to 32 samples spanning 30 to 120 s.
    /// </summary>
    public bool IsValid => Observations is >= 8 and <= 32
        && Timestamp >= 0
        && double.IsFinite(WindowMs)
        && WindowMs is >= 30000d and <= 120000d
        && double.IsFinite(PartsPerMillion)
        && double.IsFinite(MaximumFitResidualMs)
        && MaximumFitResidualMs >= 0d
        && double.IsFinite(RttSensitivityPpm)
        && RttSensitivityPpm >= 0d;
}

public sealed class ChromeClockSkewMeasurements
{
    private readonly Queue<(double LocalMs, double OffsetMs, double RttMs)> samples = new();
    private ChromeAudioSourceHealthSnapshot? identity;
    /// <summary>
    /// Client health timestamp of the last report handled; an equal value is skipped and a smaller
    /// one resets.
    /// </summary>
    private long? previousReceipt;
    private long frequency;
    private double? latestSyncTime;

    public void Reset()
    {
        samples.Clear();
        identity = null;
        previousReceipt = null;
        latestSyncTime = null;
        frequency = 0;
    }

    private bool SameCapture(ChromeAudioSourceHealthSnapshot report) => identity is not null
        && identity.StreamId == report.StreamId
        && identity.Generation == report.Generation
        && identity.CaptureIdentity == report.CaptureIdentity
        && identity.Format == report.Format;

    private static bool Usable(ChromeAudioSourceHealthSnapshot report, long timestamp, long frequency)
    {
        var usable = report.IsValid
            && report.IsClientHealthFresh(timestamp, frequency, TimeSpan.FromSeconds(5))
            && (report.State is AudioInputSourceState.Ready or AudioInputSourceState.Active)
            && report.TrackLive == true
            && report.AudioContextState == "running"
            && !report.RemoteCaptureClosed
            && report.RoundTripMs is not null
            && report.ClockOffsetMs is not null;
        if (!usable)
            return false;
        var age = report.ClockSyncAgeLowerBoundMs(timestamp, frequency);
        return age is >= 0d and < 10000d;
    }

    public void Observe(ChromeAudioSourceHealthSnapshot report, long timestamp, long timestampFrequency)
    {
        if (!Usable(report, timestamp, timestampFrequency))
        { Reset(); return; }
        if (!SameCapture(report) || frequency != timestampFrequency)
        {
            Reset();
            identity = report;
            frequency = timestampFrequency;
        }
        var received = report.ClientHealthTimestamp!.Value;
        if (previousReceipt is { } predecessor && received < predecessor)
        { Reset(); return; }
        if (previousReceipt == received)
        return;
        previousReceipt = received;
        // Local time of the sync itself: a receipt at 60000 ms with a sync age of 400 ms gives
        // 59600 ms.
        var syncTime = (double)received / frequency * 1000d
            - report.ClockSyncAgeMs!.Value;
        if (!double.IsFinite(syncTime) || syncTime < 0d)
        { Reset(); return; }
        if (latestSyncTime is { } latestTime)
        {
            // A sync more than 2.5 s earlier or at least 10 s later than the last kept one breaks
            // the series, so state restarts with this report as its first sample.
            if (syncTime < latestTime - 2500d || syncTime - latestTime >= 10000d)
            {
                Reset();
                identity = report;
                frequency = timestampFrequency;
                previousReceipt = received;
            }
            else if (syncTime - latestTime < 2500d)
            return;
        }
        latestSyncTime = syncTime;
        samples.Enqueue((syncTime, report.ClockOffsetMs!.Value, report.RoundTripMs!.Value));
        while (samples.Count > 32
            || (samples.TryPeek(out var oldest) && syncTime - oldest.LocalMs > 120000d))
            samples.Dequeue();
    }

    public ChromeClockSkewEstimate? Snapshot(
        ChromeAudioSourceHealthSnapshot report,
        long timestamp,
        long timestampFrequency)
    {
        // This also requires the last receipt to be under 5 s old, so a stalled feed yields no
        // estimate.
        if (!Usable(report, timestamp, timestampFrequency)
            || frequency != timestampFrequency
            || !SameCapture(report)
            || previousReceipt is not { } previous
            || timestamp < previous
            || (double)(timestamp - previous) / timestampFrequency >= 5d)
        { Reset(); return null; }
        if (samples.Count < 8)
            return null;
        var array = samples.ToArray();
        var first = array[0];
        var window = array[^1].LocalMs - first.LocalMs;
        // The 30 s minimum also guarantees that local times differ, so the regression denominator
        // is nonzero.
        if (window < 30000d)
            return null;
        // Shifting both axes by the first sample leaves the slope unchanged.
        var meanX = array.Average(value => value.LocalMs - first.LocalMs);
        var meanY = array.Average(value => value.OffsetMs - first.OffsetMs);
        var denominator = array.Sum(value => Math.Pow(value.LocalMs - first.LocalMs - meanX, 2));
        // Ordinary least-squares slope in ms of offset per ms of local time; 0.00002 becomes 20
        // ppm, about 2.4 ms of drift over 120 s.
        var slope = array.Sum(value => (value.LocalMs - first.LocalMs - meanX)
            * (value.OffsetMs - first.OffsetMs - meanY)) / denominator;
        var residual = array.Max(value => Math.Abs(value.OffsetMs - first.OffsetMs - meanY
            - (slope * (value.LocalMs - first.LocalMs - meanX))));
        // Bounds how far the slope could move if each offset were off by up to half its round trip
        // in the worst direction, scaled to ppm.
        var sensitivity = array.Sum(value => Math.Abs(value.LocalMs - first.LocalMs - meanX)
            * value.RttMs / 2) / denominator * 1000000d;
        // Timestamp is the last receipt, not the snapshot time, and an estimate that fails IsValid
        // is dropped.
        var estimate = new ChromeClockSkewEstimate(
            array.Length, previous, window, slope * 1000000d, residual, sensitivity);
        return estimate.IsValid ? estimate : null;
    }
}
