/*
 * Wraps a sample stream so playback only advances through audio a caller-supplied callback has
 * already prepared. Each Read folds a finished preparation into the ready window, starts the next
 * one in the background when needed, and returns either real samples or silence. Position counts
 * only delivered samples, so silence never moves it.
 */
using System.Buffers;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Audio.Windows;
using LiveTranslate.Core;
using NAudio.Wave;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveTranslate.App.ViewModels;

internal sealed class CloudPlaybackBuffer : ISampleProvider, IDisposable
{
    private readonly CancellationTokenSource lifetime = new();
    private readonly ISampleProvider source;
    /// <summary>
    /// Called with the start time, the length to prepare and the shared cancellation token. It runs
    /// on the thread pool, with at most one call in flight.
    /// </summary>
    private readonly Func<TimeSpan, TimeSpan, CancellationToken, Task> prepare;
    private readonly TimeSpan start;
    private readonly double speed;
    private Task? pending;
    private TimeSpan pendingUntil;
    /// <summary>
    /// Playback time up to which audio counts as prepared. It starts at two seconds past the start
    /// time, so the first reads need no preparation.
    /// </summary>
    private TimeSpan readyUntil;
    private long delivered;
    private volatile bool buffering;
    private int disposed;

    public bool IsBuffering => buffering;
    public WaveFormat WaveFormat => source.WaveFormat;
    /// <summary>
    /// Samples divided by sample rate times channels gives seconds of output, and multiplying by
    /// speed maps that to source time. For example, 96000 samples at 48 kHz stereo is 1 s, or 1.5 s
    /// at speed 1.5.
    /// </summary>
    public TimeSpan Position => start + TimeSpan.FromSeconds(
        Interlocked.Read(ref delivered) / (double)(WaveFormat.SampleRate * WaveFormat.Channels) * speed);

    public CloudPlaybackBuffer(
        ISampleProvider source,
        TimeSpan start,
        double speed,
        Func<TimeSpan, TimeSpan, CancellationToken, Task> prepare)
    {
        this.source = source;
        this.start = start;
        this.speed = speed;
        this.prepare = prepare;
        readyUntil = start + TimeSpan.FromSeconds(2);
    }

    public int Read(float[] buffer, int offset, int count)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        ArgumentNullException.ThrowIfNull(buffer);
        if (offset < 0 || count < 0 || offset > buffer.Length - count)
            throw new ArgumentOutOfRangeException(nameof(offset));
        if (count == 0) return 0;
        if (pending?.IsCompleted == true)
        {
            // A failed or cancelled preparation surfaces to the audio reader as an IOException. A
            // successful one moves the ready window forward to its requested end.
            if (!pending.IsCompletedSuccessfully)
                throw new IOException("Không tải được âm thanh cloud.", pending.Exception);
            readyUntil = pendingUntil;
            pending = null;
        }
        var current = Position;
        var required = current + TimeSpan.FromSeconds(count / (double)(WaveFormat.SampleRate * WaveFormat.Channels) * speed);
        // Prefetch starts once this read would come within a second of the ready edge. With 48 kHz
        // stereo, speed 1 and 9600 samples (0.1 s), a read at 0.9 s needs 1.0 s, and 2.0 s reaches
        // the 2 s edge. That requests 2.1 s from 0.9 s, so the new edge is 3.0 s.
        if (pending is null && required + TimeSpan.FromSeconds(1) >= readyUntil)
        {
            var duration = required - current + TimeSpan.FromSeconds(2);
            pendingUntil = current + duration;
            var token = lifetime.Token;
            pending = Task.Run(() => prepare(current, duration, token));
            // Reads the exception so a failure Read never sees is not reported as unobserved.
            _ = pending.ContinueWith(
                static task => _ = task.Exception,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
        if (required > readyUntil)
        {
            // Fills the buffer with silence but reports a full count, so the player keeps pulling
            // while delivered and Position stay put.
            buffering = true;
            Array.Clear(buffer, offset, count);
            return count;
        }
        buffering = false;
        var read = source.Read(buffer, offset, count);
        Interlocked.Add(ref delivered, read);
        return read;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lifetime.Cancel();
        // The token source is disposed only after any in-flight preparation finishes, since that
        // call may still use its token.
        if (pending is null) { lifetime.Dispose(); return; }
        _ = pending.ContinueWith(
            _ => lifetime.Dispose(),
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
