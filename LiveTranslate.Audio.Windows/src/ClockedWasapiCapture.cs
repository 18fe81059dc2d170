/*
 * Captures audio from a WASAPI endpoint on a background thread and raises each packet with a
 * timestamp converted to a shared master clock. The constructor opens the endpoint through
 * WasapiRawCapture, preferring raw mode, and keeps the chosen client, its native mix format and
 * its processing info. StartRecording registers an auto-reset event with the audio client, sizes
 * one reusable buffer and starts the thread, which drains all queued packets each time it wakes.
 * StopRecording only signals; the thread then stops the client, releases its scheduling and raises
 * RecordingStopped.
 */
using Core = LiveTranslate.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Runtime.InteropServices;

namespace LiveTranslate.Audio.Windows;

sealed class ClockedWasapiCapture : IWaveIn, IAudioCaptureProcessingSource
{
    readonly IWasapiCaptureClient owner;
    readonly AudioClient client;
    readonly Core.AudioCaptureProcessingInfo processing;
    Core.AudioThreadSchedulingSnapshot schedulingSnapshot;
    readonly Core.IAudioMasterClock clock;
    readonly WaveFormat nativeFormat;
    readonly EventWaitHandle packetReady = new(false, EventResetMode.AutoReset);
    readonly ManualResetEvent stop = new(false);
    Thread? thread;
    /// <summary>
    /// The same array is passed to every DataAvailable call and overwritten by the next packet, so
    /// a handler that keeps data must copy it before returning.
    /// </summary>
    byte[] buffer = Array.Empty<byte>();
    /// <summary>
    /// Both are 0/1 flags set with Interlocked.Exchange; started is never reset, so each instance
    /// records only once.
    /// </summary>
    int started, disposed;

    /// <summary>
    /// Copies the processing info chosen at open time, adding the owner's current
    /// effects-monitoring state and the latest scheduling snapshot written by the capture thread.
    /// </summary>
    public Core.AudioCaptureProcessingInfo CaptureProcessing
        => processing with
        {
            StreamEffectsMonitoring = owner.EffectsMonitoring,
            Scheduling = Volatile.Read(in schedulingSnapshot)
        };
    public WaveFormat WaveFormat
    {
        get => nativeFormat.AsStandardWaveFormat();
        set => throw new NotSupportedException("Capture uses the selected endpoint's native mix format.");
    }
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;
    public ClockedWasapiCapture(MMDevice device, Core.IAudioMasterClock clock, bool preferRaw = true)
    {
        this.clock = clock;
        try
        {
            var selection = WasapiRawCapture.Open(() => WasapiRawCapture.Create(device.ID), preferRaw);
            owner = selection.Client;
            client = owner.NativeClient;
            nativeFormat = owner.Format;
            processing = selection.Processing;
        }
        catch
        {
            // owner is still null if Open threw; the two events exist from field initializers and
            // must be released here because no Dispose call will follow a failed constructor.
            try { owner?.Dispose(); }
            finally { packetReady.Dispose(); stop.Dispose(); }
            throw;
        }
    }

    public void StartRecording()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in disposed) != 0, this);
        if (Interlocked.Exchange(ref started, 1) != 0) throw new InvalidOperationException("Capture already started.");
        client.SetEventHandle(packetReady.SafeWaitHandle.DangerousGetHandle());
        // One packet never exceeds the endpoint buffer, so BufferSize frames times BlockAlign is
        // enough; e.g. 480 frames of stereo 32-bit float (BlockAlign 8) gives 3840 bytes, and
        // checked throws instead of wrapping.
        buffer = new byte[checked(client.BufferSize * nativeFormat.BlockAlign)];
        owner.StartEffectsMonitoring();
        thread = new(Capture) { IsBackground = true, Name = "Quick WASAPI capture" };
        thread.Start();
    }
    void Capture()
    {
        Exception? fail = null;
        bool running = false;
        AudioThreadScheduling? scheduling = null;
        try
        {
            // Scheduling is entered on the capture thread itself, and its snapshot is published so
            // CaptureProcessing can read it from other threads.
            scheduling = AudioThreadScheduling.Enter();
            Volatile.Write(ref schedulingSnapshot, scheduling.Snapshot);
            using var capture = client.AudioCaptureClient;
            client.Start();
            running = true;
            // stop sits at index 0, so WaitAny returning 0 means stop; a packet signal or the 100
            // ms timeout both fall through to the drain loop.
            var handles = new WaitHandle[] { stop, packetReady };
            while (!stop.WaitOne(0))
            {
                if (WaitHandle.WaitAny(handles, 100) == 0) break;
                // Stop is rechecked between packets so a stop request does not wait for the queue
                // to empty.
                while (!stop.WaitOne(0) && capture.GetNextPacketSize() > 0)
                {
                    nint pointer = capture.GetBuffer(out int frames, out var flags,
                        out long positionFrames, out long qpc);
                    // The packet is released in finally so it goes back to the endpoint even when
                    // the size check or a handler throws.
                    try
                    {
                        int count = checked(frames * nativeFormat.BlockAlign);
                        // A zero-sized or oversized packet ends the thread with an IOException,
                        // reported through RecordingStopped.
                        if (count <= 0 || count > buffer.Length)
                            throw new IOException("Capture packet exceeds the endpoint buffer.");
                        if (flags.HasFlag(AudioClientBufferFlags.Silent)) Array.Clear(buffer, 0, count);
                        else Marshal.Copy(pointer, buffer, 0, count);
                        // A flagged or negative device QPC falls back to reading the master clock
                        // directly at delivery time.
                        bool timestampError = flags.HasFlag(AudioClientBufferFlags.TimestampError) || qpc < 0;
                        long timestamp = timestampError
                            ? clock.GetTimestamp()
                            : Core.AudioMasterClock.FromWasapiQpc(qpc, clock.Frequency);
                        DataAvailable?.Invoke(this, new ClockedWaveInEventArgs(buffer, count, positionFrames,
                            timestamp, flags.HasFlag(AudioClientBufferFlags.DataDiscontinuity), timestampError,
                            source: Core.AudioTimestampSource.DeviceQpc));
                    }
                    finally { capture.ReleaseBuffer(frames); }
                }
            }
        }
        catch (Exception ex) { fail = ex; }
        finally
        {
            // Stop is called only after Start succeeded; fail ??= keeps the first error and drops
            // later ones.
            if (running) try { client.Stop(); } catch (Exception ex) { fail ??= ex; }
            if (scheduling is not null)
            {
                try { scheduling.Dispose(); } catch (Exception ex) { fail ??= ex; }
                // The snapshot is written again after Dispose so readers see the state after the
                // thread left its scheduling.
                Volatile.Write(ref schedulingSnapshot, scheduling.Snapshot);
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs(fail));
        }
    }
    public void StopRecording() => stop.Set();
    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        stop.Set();
        // Join is skipped when Dispose runs on the capture thread itself, such as from an event
        // handler, because waiting there would never return.
        if (thread is not null && Thread.CurrentThread != thread) thread.Join();
        try { owner.Dispose(); }
        finally { packetReady.Dispose(); stop.Dispose(); }
    }
}
