/*
 * Plays PCM from an IWaveProvider through a shared-mode WASAPI client on its own thread and
 * reports timing for the submitted audio. Init fixes the format to 16-bit PCM or 32-bit float,
 * initializes an event-driven 20 ms client and sizes a reusable transfer buffer; Play starts the
 * render thread once. Each wake the thread fills free device space from the source, records the
 * copied bytes with their starting frame, and samples the device clock; each accepted observation
 * goes to the pending reference, which may yield a block for the Rendered event. Once the source
 * returns no bytes, the loop keeps sampling until the device buffer is empty, then exits.
 */
using Core = LiveTranslate.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Runtime.InteropServices;

namespace LiveTranslate.Audio.Windows;

public interface IRenderObservationSource
{
    event Action<Core.RenderedPcmBlock> Rendered;
    /// <summary>
    /// The default null lets implementers with no timing information skip this member.
    /// </summary>
    Core.RenderTimingSnapshot? Timing => null;
}

sealed class ClockedWasapiOut : IWavePlayer, IRenderObservationSource, IAudioThreadSchedulingSource
{
    readonly AudioClient client;
    readonly Core.RenderTimingPublisher timingPublisher = new(Core.AudioMasterClock.Instance);
    readonly EventWaitHandle ready = new(false, EventResetMode.AutoReset);
    readonly ManualResetEvent stop = new(false);
    byte[] buffer = Array.Empty<byte>();
    Thread? thread;
    IWaveProvider? source;
    /// <summary>
    /// Running count of frames written to the device; it keys each recorded block and feeds every
    /// timing observation. Only the render thread changes it.
    /// </summary>
    long submitted;
    int disposed, started;
    /// <summary>
    /// volatile lets the render thread see changes made by Play, Pause and Stop on other threads
    /// without a lock.
    /// </summary>
    volatile PlaybackState state;
    Core.PcmFormat pcmFormat;
    Core.AudioThreadSchedulingSnapshot schedulingSnapshot;

    public Core.RenderTimingSnapshot? Timing => timingPublisher.Snapshot;
    public Core.AudioThreadSchedulingSnapshot Scheduling => Volatile.Read(in schedulingSnapshot);
    public WaveFormat OutputWaveFormat { get; private set; }
    public PlaybackState PlaybackState => state;
    /// <summary>
    /// Any gain other than 1 throws.
    /// </summary>
    public float Volume { get => 1; set { if (value != 1) throw new NotSupportedException("Set gain through the route buffer."); } }
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;
    public event Action<Core.RenderedPcmBlock>? Rendered;
    public ClockedWasapiOut(MMDevice device) => client = device.AudioClient;
    public void Init(IWaveProvider waveProvider)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in disposed) != 0, this);
        // source doubles as the initialized flag, so a second Init throws.
        if (source is not null) throw new InvalidOperationException("Renderer already initialized.");
        OutputWaveFormat = waveProvider.WaveFormat;
        // Formats other than these two throw before the audio client is touched.
        var encoding = OutputWaveFormat.Encoding == WaveFormatEncoding.Pcm && OutputWaveFormat.BitsPerSample == 16
            ? Core.PcmEncoding.Signed16LittleEndian
            : OutputWaveFormat.Encoding == WaveFormatEncoding.IeeeFloat && OutputWaveFormat.BitsPerSample == 32
                ? Core.PcmEncoding.Float32LittleEndian
                : throw new NotSupportedException("Unsupported render PCM format.");
        pcmFormat = new(OutputWaveFormat.SampleRate, OutputWaveFormat.Channels, encoding);
        pcmFormat.Validate();
        // The 20 ms duration is passed in 100-nanosecond ticks (200,000); AutoConvertPcm lets
        // shared mode accept a format that differs from the mix format.
        client.Initialize(AudioClientShareMode.Shared,
            AudioClientStreamFlags.EventCallback | AudioClientStreamFlags.AutoConvertPcm |
            AudioClientStreamFlags.SrcDefaultQuality,
            TimeSpan.FromMilliseconds(20).Ticks, 0, OutputWaveFormat, Guid.Empty);
        client.SetEventHandle(ready.SafeWaitHandle.DangerousGetHandle());
        // Sized to the whole endpoint buffer so any free space reported later fits in one read.
        buffer = new byte[checked(client.BufferSize * OutputWaveFormat.BlockAlign)];
        source = waveProvider;
    }
    public void Play()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in disposed) != 0, this);
        if (source is null) throw new InvalidOperationException("Renderer not initialized.");
        state = PlaybackState.Playing;
        // A later Play after Pause reuses the running thread; ready.Set wakes it at once instead
        // of after the 100 ms timeout.
        if (Interlocked.Exchange(ref started, 1) == 0)
        {
            thread = new Thread(Render) { IsBackground = true, Name = "Quick WASAPI render" };
            thread.Start();
        }
        ready.Set();
    }
    /// <summary>
    /// Signalling ready makes the loop notice the new state without waiting for the timeout.
    /// </summary>
    public void Pause() { state = PlaybackState.Paused; ready.Set(); }
    public void Stop()
    {
        state = PlaybackState.Stopped;
        stop.Set();
        // Join is skipped on the render thread itself, because waiting there would never return.
        if (thread is not null && Thread.CurrentThread != thread) thread.Join();
    }
    void Render()
    {
        Exception? fail = null;
        bool running = false;
        AudioThreadScheduling? scheduling = null;
        PendingRenderReference? reference = null;
        try
        {
            scheduling = AudioThreadScheduling.Enter();
            Volatile.Write(ref schedulingSnapshot, scheduling.Snapshot);
            using var render = client.AudioRenderClient;
            using var deviceClock = client.AudioClockClient;
            // Frequency converts the raw device position into time for the observation.
            ulong deviceFrequency = deviceClock.Frequency;
            reference = new(pcmFormat);
            void PublishReference()
            {
                // Before the client has started there is no playback position to sample.
                if (!running) return;
                deviceClock.GetPosition(out ulong rawPosition, out ulong qpc);
                // A zero position means nothing has played yet, and a QPC above long.MaxValue
                // cannot be converted; both clear the published timing instead of reporting it.
                if (rawPosition == 0 || qpc > long.MaxValue) { timingPublisher.Clear(); return; }
                var solution = new Core.RenderTimingObservation(
                    Core.AudioMasterClock.FromWasapiQpc((long)qpc, System.Diagnostics.Stopwatch.Frequency),
                    rawPosition, deviceFrequency, submitted, OutputWaveFormat.SampleRate,
                    client.CurrentPadding, TimeSpan.FromTicks(client.StreamLatency));
                // Only observations the publisher accepts are passed on to the pending reference.
                if (!timingPublisher.Observe(solution)) return;
                var rendered = reference.Publish(solution);
                if (rendered is not null)
                {
                    var handler = Rendered;
                    // Subscriber exceptions are swallowed so a failing handler cannot end
                    // playback.
                    if (handler is not null) try { handler(rendered); } catch { }
                }
            }
            // stop sits at index 0, so WaitAny returning 0 ends the loop.
            var handles = new WaitHandle[] { stop, ready };
            bool drained = false;
            while (!stop.WaitOne(0))
            {
                // Paused: timing is cleared and the device stopped, but submitted and the recorded
                // blocks are kept for resuming.
                if (state == PlaybackState.Paused)
                {
                    timingPublisher.Clear();
                    if (running) { client.Stop(); running = false; }
                    if (WaitHandle.WaitAny(handles, 100) == 0) break;
                    continue;
                }
                int padding = client.CurrentPadding;
                // After the source ends, keep sampling so the remaining blocks can still be
                // reported; padding 0 means the device has played everything queued.
                if (drained)
                {
                    PublishReference();
                    if (padding == 0) break;
                }
                else
                {
                    // Free space in frames; e.g. a 960-frame buffer with 400 frames pending gives
                    // 560 frames, or 2240 bytes at BlockAlign 4.
                    int free = client.BufferSize - padding;
                    if (free > 0)
                    {
                        int requested = checked(free * OutputWaveFormat.BlockAlign);
                        int bytes = source!.Read(buffer, 0, requested);
                        // The source must return whole frames within the requested size, or the
                        // thread ends with an IOException.
                        if (bytes < 0 || bytes > requested || bytes % OutputWaveFormat.BlockAlign != 0)
                            throw new IOException("Render source returned invalid PCM alignment.");
                        if (bytes == 0) drained = true;
                        else
                        {
                            int frames = bytes / OutputWaveFormat.BlockAlign;
                            // Captured before the increment so the block is keyed by its first
                            // frame.
                            long originFrame = submitted;
                            nint pointer = render.GetBuffer(frames);
                            Marshal.Copy(buffer, 0, pointer, bytes);
                            render.ReleaseBuffer(frames, AudioClientBufferFlags.None);
                            submitted += frames;
                            reference.Add(originFrame, buffer.AsSpan(0, bytes));
                            // The device is started only after the first data is queued, so it
                            // never starts on an empty buffer.
                            if (!running) { client.Start(); running = true; }
                            PublishReference();
                        }
                    }
                }
                // Covers resuming with a full buffer: no free space means nothing was written
                // above, yet the device must run again.
                if (!running && !drained) { client.Start(); running = true; }
                // Drained without ever running means nothing is queued, so the loop exits at once
                // instead of waiting.
                if ((!running && drained) || WaitHandle.WaitAny(handles, 100) == 0) break;
            }
        }
        catch (Exception ex) { fail = ex; }
        finally
        {
            reference?.Dispose();
            timingPublisher.Clear();
            if (running) try { client.Stop(); } catch (Exception ex) { fail ??= ex; }
            if (scheduling is not null)
            {
                try { scheduling.Dispose(); } catch (Exception ex) { fail ??= ex; }
                Volatile.Write(ref schedulingSnapshot, scheduling.Snapshot);
            }
            // State and PlaybackStopped are set and raised on the render thread, with fail null
            // after a normal end.
            state = PlaybackState.Stopped;
            PlaybackStopped?.Invoke(this, new StoppedEventArgs(fail));
        }
    }
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Stop joins the render thread before the client is disposed, so the thread no longer uses
        // it.
        Stop();
        try { client.Dispose(); } finally { ready.Dispose(); stop.Dispose(); }
    }
}
