/*
 * Copies selected channels out of interleaved float buffers into NAudio capture events. Enqueue
 * takes frames that are ChannelCount wide starting at channel, writes them as IEEE float bytes
 * with a Stopwatch timestamp, and puts them on a bounded queue. A single worker task drains the
 * queue and raises DataAvailable while running is set. A backlog over a quarter second, a
 * malformed buffer or a full queue goes to Failed, which stops delivery and completes the queue,
 * and the worker then raises RecordingStopped once. A stopped instance cannot be restarted, and
 * Dispose stops it and then detaches it through the manager.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using LiveTranslate.Core;
using NAudio.Wave;

namespace LiveTranslate.Audio.Windows;

/// <summary>Capture stream over one or two adjacent ASIO input channels.</summary>
internal sealed class AsioCaptureChannel : IWaveIn
{
    private readonly AsioMixer mixer; private readonly AsioDeviceManager manager; private readonly int channel;
    /// <summary>
    /// Holds at most 32 buffers, with Enqueue as the only writer and the worker as the only reader.
    /// Disallowing synchronous continuations keeps the reader from running inline on the writer's
    /// thread.
    /// </summary>
    private readonly Channel<ClockedWaveInEventArgs> queue = Channel.CreateBounded<ClockedWaveInEventArgs>(
        new BoundedChannelOptions(32) { SingleReader = true, SingleWriter = true, AllowSynchronousContinuations = false });
    private readonly Task worker;
    private readonly object gate = new(), disposalGate = new();
    /// <summary>
    /// running, disposed and notified are 0/1 flags changed through Volatile or Interlocked.
    /// pendingSamples counts frames that are queued but not yet read by the worker.
    /// </summary>
    private int running, pendingSamples, disposed, notified; private Exception? failure;
    private WaveFormat? waveFormat;
    internal int FirstChannel => channel;
    internal int ChannelCount { get; }

    public WaveFormat WaveFormat
    {
        get => waveFormat!;
        set
        {
            // The constructor sets the format first. After that, only an equal format is accepted.
            if (waveFormat != null && !value.Equals(waveFormat))
                throw new NotSupportedException("Định dạng kênh ASIO do driver quyết định.");
            waveFormat = value;
        }
    }

    internal AsioCaptureChannel(AsioMixer mixer, AsioDeviceManager manager, int channel, int channelCount)
    {
        this.mixer = mixer; this.manager = manager; this.channel = channel; ChannelCount = channelCount;
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(mixer.Info.SampleRate, channelCount);
        worker = Task.Run(async () =>
        {
            try
            {
                await foreach (var buffer in queue.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    // BytesRecorded / BlockAlign gives frames back, e.g. 4096 bytes of stereo
                    // float / 8 = 512 frames.
                    Interlocked.Add(ref pendingSamples, -(buffer.BytesRecorded / WaveFormat.BlockAlign));
                    // Buffers still queued after running is cleared are read and dropped, not
                    // delivered.
                    lock (gate) if (Volatile.Read(ref running) != 0) DataAvailable?.Invoke(this, buffer);
                }
            }
            catch (Exception error) { failure = error; Volatile.Write(ref running, 0); }
            finally
            {
                // Runs whether the queue ended normally or threw. The notified flag keeps
                // RecordingStopped to one raise.
                NotifyStopped();
            }
        });
    }

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        // NAudio's stopped event is one-shot. Do not let a denied re-open
        // request suppress the worker's future terminal notification.
        if (queue.Reader.Completion.IsCompleted || Volatile.Read(ref notified) != 0)
            throw new InvalidOperationException("Hãy mở lại kênh ASIO đã dừng.");
        // Set before the mixer starts, so Enqueue does not discard the first buffers. If Start
        // throws, it is rolled back.
        Volatile.Write(ref running, 1);
        try { manager.Invoke(() => { mixer.Start(); return true; }); }
        catch { Volatile.Write(ref running, 0); throw; }
    }

    internal void Enqueue(float[] source, int frames, int channels)
    {
        // Buffers that arrive before StartRecording or after a stop are ignored without error.
        if (Volatile.Read(ref running) == 0) return;
        // source must hold frames × channels interleaved samples.
        if (frames <= 0 || source.Length < frames * channels) { Failed(new IOException("Buffer thu ASIO không hợp lệ.")); return; }
        // The limit is SampleRate/4 frames, e.g. 12000 frames at 48000 Hz. Going over undoes the
        // add and fails the stream.
        if (Interlocked.Add(ref pendingSamples, frames) > WaveFormat.SampleRate / 4)
        {
            Interlocked.Add(ref pendingSamples, -frames);
            Failed(new IOException("Luồng thu ASIO không theo kịp; hãy mở lại phiên dịch."));
            return;
        }
        var bytes = new byte[frames * WaveFormat.BlockAlign];
        for (var frame = 0; frame < frames; frame++)
            for (var ch = 0; ch < ChannelCount; ch++)
            {
                // Example: with channels=8, channel=2, ChannelCount=2 and frame 3, this reads
                // indexes 26 and 27.
                var value = source[frame * channels + channel + ch];
                // NaN and infinities are written as 0. Each sample takes 4 little-endian bytes.
                BinaryPrimitives.WriteSingleLittleEndian(
                    bytes.AsSpan((frame * ChannelCount + ch) * 4), float.IsFinite(value) ? value : 0f);
            }
        var clocked = new ClockedWaveInEventArgs(
            bytes, bytes.Length, null, Stopwatch.GetTimestamp(), false, false,
            AudioTimestampSource.Callback, null);
        // TryWrite fails when the queue is full or already completed. This is reported as an error
        // only while running, because a completed queue after a stop is expected.
        if (!queue.Writer.TryWrite(clocked))
        {
            Interlocked.Add(ref pendingSamples, -frames);
            if (Volatile.Read(ref running) != 0) Failed(new IOException("Hàng đợi thu ASIO đã đầy."));
        }
    }

    internal void Failed(Exception error)
    {
        // Only the first error is kept, and it is the one RecordingStopped reports.
        Interlocked.CompareExchange(ref failure, error, null);
        Volatile.Write(ref running, 0);
        // Completing the writer lets the worker finish the queued buffers and then raise
        // RecordingStopped.
        queue.Writer.TryComplete();
    }

    private void NotifyStopped()
    {
        if (Interlocked.Exchange(ref notified, 1) == 0)
            RecordingStopped?.Invoke(this, new StoppedEventArgs(failure));
    }

    public void StopRecording()
    {
        Volatile.Write(ref running, 0);
        queue.Writer.TryComplete();
        // Waits up to 3 seconds for the worker to drain the queue and notify, and throws
        // otherwise.
        if (!worker.Wait(TimeSpan.FromSeconds(3))) throw new IOException("Không xác nhận dừng kênh thu ASIO.");
    }

    public void Dispose()
    {
        lock (disposalGate)
        {
            // disposed is set only after Release returns. If stopping or releasing throws, Dispose
            // can be tried again.
            if (Volatile.Read(ref disposed) != 0) return;
            StopRecording();
            // Detaching runs on the manager's thread, which also closes the mixer once it holds no
            // leases.
            manager.Release(mixer, () => mixer.DetachInput(channel, ChannelCount));
            Volatile.Write(ref disposed, 1);
        }
    }
}
