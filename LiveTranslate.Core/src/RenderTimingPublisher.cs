using System.Diagnostics;

namespace LiveTranslate.Core;

/// <summary>Process-wide monotonic time source.</summary>
public sealed class AudioMasterClock : IAudioMasterClock
{
    /// <summary>Gets the one shared audio master clock.</summary>
    public static AudioMasterClock Instance { get; } = new();
    /// <inheritdoc />
    public long Frequency => Stopwatch.Frequency;
    /// <inheritdoc />
    public long GetTimestamp() => Stopwatch.GetTimestamp();

    /// <summary>Converts a WASAPI 100-ns QPC position into the shared clock domain.</summary>
    public static long FromWasapiQpc(long timestamp100Nanoseconds, long frequency)
    {
        if (timestamp100Nanoseconds < 0 || frequency <= 0) throw new ArgumentOutOfRangeException(nameof(frequency));
        checked
        {
            // BigInteger keeps the product from overflowing before the divide; checked makes the
            // final long cast throw if the result does not fit.
            return (long)((System.Numerics.BigInteger)timestamp100Nanoseconds * frequency / 10_000_000);
        }
    }
}

/// <summary>Immutable measured WASAPI output-clock observation.</summary>
public sealed record RenderTimingObservation(long MasterTimestamp, ulong DevicePosition, ulong DeviceFrequency, long SubmittedFrames, int SampleRate, int PaddingFrames, TimeSpan StreamLatency);
/// <summary>Immutable render timing snapshot.</summary>
public sealed record RenderTimingSnapshot(long MasterTimestamp, TimeSpan PendingRenderDuration, int PaddingFrames, TimeSpan StreamLatency, double? DriftPpm, bool WarmingUp);

/// <summary>Converts measured device progress into the one monotonic playback clock.</summary>
public sealed class RenderTimingPublisher
{
    private readonly IAudioMasterClock clock;
    private readonly RenderClockTracker tracker;
    /// <summary>
    /// Null whenever the tracker rejects an observation or after Clear, so readers never see stale
    /// timing.
    /// </summary>
    private RenderTimingSnapshot? snapshot;
    /// <summary>Gets the most recent valid timing snapshot.</summary>
    public RenderTimingSnapshot? Snapshot => Volatile.Read(ref snapshot);
    /// <summary>Creates a publisher using exactly one monotonic clock.</summary>
    public RenderTimingPublisher(IAudioMasterClock clock)
    {
        ArgumentNullException.ThrowIfNull(clock);
        if (clock.Frequency <= 0) throw new ArgumentOutOfRangeException(nameof(clock));
        this.clock = clock;
        tracker = new(clock);
    }
    /// <summary>Publishes one measured observation.</summary>
    public bool Observe(RenderTimingObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        // A timestamp later than the clock's current reading cannot come from this clock domain,
        // so tracking state is discarded.
        if (observation.MasterTimestamp > clock.GetTimestamp() || !tracker.Observe(observation))
        { Clear(); return false; }
        // Volatile write publishes the finished immutable snapshot to readers on other threads.
        Volatile.Write(ref snapshot, tracker.Snapshot);
        return true;
    }
    /// <summary>Invalidates published render state without changing the process clock.</summary>
    public void Clear()
    {
        // Resets the tracker before clearing the snapshot; the shared process clock itself is
        // never changed.
        tracker.Reset();
        Volatile.Write(ref snapshot, null);
    }
}
