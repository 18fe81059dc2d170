/*
 * Polls a supplied accessor for audio stream effects on a background thread at a fixed period and
 * publishes each result as a new snapshot marked active. Readers take the latest snapshot through
 * Snapshot without locking. An accessor exception or disposal ends the loop and publishes an
 * inactive snapshot with no effects. Dispose sets the stop event, joins the thread and only then
 * releases the event.
 */
using LiveTranslate.Core;

namespace LiveTranslate.Audio.Windows;

using System.Threading;

/// <summary>Reads the native AEC snapshot away from capture and prior to inference.</summary>
internal sealed class StreamEffectsMonitor : IDisposable
{
    private readonly Thread worker;
    private readonly ManualResetEvent stop = new(false);
    private AudioStreamEffectsMonitoringSnapshot state;
    private int disposed;
    /// <summary>
    /// Volatile.Read pairs with the worker's Volatile.Write, so readers get the most recently
    /// published snapshot reference.
    /// </summary>
    internal AudioStreamEffectsMonitoringSnapshot Snapshot => Volatile.Read(in state);

    internal StreamEffectsMonitor(
        Func<AudioStreamEffectsSnapshot> read,
        AudioStreamEffectsSnapshot initial,
        TimeSpan? interval = null)
    {
        TimeSpan period = interval ?? TimeSpan.FromSeconds(1);
        // The period must lie between 10 ms and 5 s inclusive, with 1 s as the default; a bad
        // value throws before any thread is created.
        if (period < TimeSpan.FromMilliseconds(10) ||
            period > TimeSpan.FromSeconds(5)) throw new ArgumentOutOfRangeException(nameof(interval));
        state = new AudioStreamEffectsMonitoringSnapshot(true, initial);
        worker = new Thread(() =>
        {
            try
            {
                // WaitOne returns false on timeout, so the accessor runs once per period until
                // stop is set; the initial snapshot stands until the first period elapses.
                while (!stop.WaitOne(period))
                    Volatile.Write(ref state, new AudioStreamEffectsMonitoringSnapshot(true, read()));
            }
            catch (Exception)
            {
                // An accessor failure ends monitoring.
            }
            finally
            {
                Volatile.Write(ref state, new AudioStreamEffectsMonitoringSnapshot(false, null));
            }
        })
        { IsBackground = true, Name = "Quick capture stream effects" };
        try { worker.Start(); }
        catch { stop.Dispose(); throw; }
    }

    public void Dispose()
    {
        // Only the first caller goes on; repeated calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Join waits for the accessor call in flight.
        stop.Set();
        worker.Join();
        // The event is released only after Join, once the worker can no longer wait on it.
        stop.Dispose();
    }
}
