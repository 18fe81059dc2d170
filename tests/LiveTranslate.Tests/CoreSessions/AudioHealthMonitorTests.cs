/*
 * Drives AudioHealthMonitor with synthetic observations on a fake clock. The tests check the
 * warm-up period, the hold before a lost microphone turns critical, and the rule that timestamps
 * must increase. Feed steps one observation through time in 20 ms increments and keeps only the
 * final snapshot.
 */
using LiveTranslate.Core;

namespace LiveTranslate.Tests.CoreSessions;

public class AudioHealthMonitorTests
{
    /// <summary>Observation timestamps are in milliseconds.</summary>
    private sealed class MillisecondClock : IAudioMasterClock
    {
        public long Frequency => 1000;
        public long GetTimestamp() => 0;
    }

    private static readonly AudioHealthObservation Healthy = new(0, TimeSpan.FromMilliseconds(20),
        new AudioSignalMetrics(0.1, 0.3, 0, 0), SpeechExpected: true,
        Outputs: [new AudioOutputHealthObservation("spk-1", "vi", true, TimeSpan.FromMilliseconds(100), 0)],
        Transport: new AudioTransportHealthObservation(true, TimeSpan.FromMilliseconds(50), 0));
    /// <summary>
    /// The same observation with the microphone reported disconnected and no input signal.
    /// </summary>
    private static readonly AudioHealthObservation Unplugged = Healthy with { MicrophoneConnected = false, InputSignal = null };

    private static AudioHealthSnapshot Feed(AudioHealthMonitor monitor, AudioHealthObservation value, long from, long to)
    {
        AudioHealthSnapshot? last = null;
        // Both ends are inclusive: 0 to 2980 gives 150 observations, and from equal to to gives
        // exactly one.
        for (var t = from; t <= to; t += 20) last = monitor.Observe(value with { Timestamp = t });
        return last!;
    }

    [Fact]
    public void Healthy_input_is_good_after_warmup_and_a_lost_microphone_turns_critical_after_the_hold()
    {
        var monitor = new AudioHealthMonitor(new MillisecondClock(), new AudioHealthConfiguration());
        var warming = Feed(monitor, Healthy, 0, 2980);
        // At 2980 ms the monitor is still warming up and reports Unknown; the next step, at 3000
        // ms, ends the warm-up.
        Assert.Equal((true, AudioHealthState.Unknown), (warming.WarmingUp, warming.State));
        var good = Feed(monitor, Healthy, 3000, 3000);
        Assert.Equal((false, AudioHealthState.Good), (good.WarmingUp, good.State));
        // An unchanged healthy observation returns the same snapshot instance, not an equal copy.
        Assert.Same(good, monitor.Observe(Healthy with { Timestamp = 3020 }));

        // The disconnection first observed at 3040 ms stays hidden through 3280 ms, 240 ms later,
        // and shows as Critical at 3300 ms, 260 ms after it began.
        Assert.Equal(AudioHealthState.Good, Feed(monitor, Unplugged, 3040, 3280).State);
        var lost = Feed(monitor, Unplugged, 3300, 3300);
        Assert.Equal(AudioHealthState.Critical, lost.State);
        Assert.Contains(lost.Issues, i => i.Cause == AudioHealthCause.MicrophoneDisconnected && i.State == AudioHealthState.Critical);
    }

    [Fact]
    public void Critical_shows_during_warmup_and_time_must_move_forward()
    {
        var monitor = new AudioHealthMonitor(new MillisecondClock(), new AudioHealthConfiguration());
        var snapshot = Feed(monitor, Unplugged, 0, 300);
        // A critical issue is reported even during warm-up, while Good waits for the warm-up to
        // end.
        Assert.Equal((true, AudioHealthState.Critical), (snapshot.WarmingUp, snapshot.State));
        // Repeating the last timestamp of 300 ms throws, so time must strictly increase; staying
        // the same is also refused.
        Assert.Throws<ArgumentException>(() => monitor.Observe(Unplugged with { Timestamp = 300 }));
    }
}
