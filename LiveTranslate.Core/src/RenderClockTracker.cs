/*
 * Validates render-timing observations against the audio master clock and, for each accepted one,
 * publishes a snapshot of buffered playback time and device clock drift. Any observation that
 * fails a check returns false and leaves the tracker's state and Snapshot unchanged. The first
 * accepted observation becomes the drift baseline until Reset.
 */
namespace LiveTranslate.Core;

public sealed class RenderClockTracker
{
    private readonly IAudioMasterClock clock;
    private RenderTimingObservation? origin;
    private RenderTimingObservation? previous;
    public RenderClockTracker(IAudioMasterClock clock) => this.clock = clock;
    public RenderTimingSnapshot? Snapshot { get; private set; }
    public bool Observe(RenderTimingObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        if (clock.Frequency <= 0 || observation.MasterTimestamp < 0 ||
            observation.DeviceFrequency == 0 || observation.SubmittedFrames < 0 ||
            observation.SampleRate <= 0 || observation.PaddingFrames < 0 ||
            observation.StreamLatency < TimeSpan.Zero)
        {
            return false;
        }

        var p = previous;
        // Each observation must be strictly later in master time and must not move device position
        // or submitted frames backward. Its sample rate and device frequency must also match the
        // last accepted observation.
        if (p is not null && (observation.MasterTimestamp <= p.MasterTimestamp ||
                              observation.DevicePosition < p.DevicePosition ||
                              observation.SubmittedFrames < p.SubmittedFrames ||
                              observation.SampleRate != p.SampleRate ||
                              observation.DeviceFrequency != p.DeviceFrequency))
        {
            return false;
        }

        double played = observation.DevicePosition / (double)observation.DeviceFrequency;
        double submitted = observation.SubmittedFrames / (double)observation.SampleRate;
        // Played time may run ahead of submitted time by at most one sample period, about 20.8 µs
        // at 48000 Hz.
        if (played > submitted + 1.0 / observation.SampleRate)
        {
            return false;
        }

        double buffered = Math.Max(0, submitted - played);
        if (!double.IsFinite(buffered) || buffered > 60)
        {
            return false;
        }

        origin ??= observation;
        double elapsed = (double)(observation.MasterTimestamp - origin.MasterTimestamp) / clock.Frequency;
        double? drift = null;
        // Drift is computed only after one second of master-clock time since the baseline. For
        // example, 2 s master elapsed with 2.001 s device elapsed gives 500 ppm, and anything
        // beyond 2000 ppm is rejected.
        if (elapsed >= 1)
        {
            double deviceElapsed = (double)(observation.DevicePosition - origin.DevicePosition) / observation.DeviceFrequency;
            drift = ((deviceElapsed / elapsed) - 1.0) * 1_000_000;
            if (!double.IsFinite(drift.Value) || Math.Abs(drift.Value) > 2000)
            {
                return false;
            }
        }

        previous = observation;
        Snapshot = new RenderTimingSnapshot(
            observation.MasterTimestamp,
            TimeSpan.FromTicks(checked((long)Math.Round(buffered * TimeSpan.TicksPerSecond))),
            observation.PaddingFrames,
            observation.StreamLatency,
            drift,
            !drift.HasValue);
        return true;
    }
    public void Reset()
    {
        // Clearing origin makes the next accepted observation the new drift baseline.
        origin = previous = null;
        Snapshot = null;
    }
}
