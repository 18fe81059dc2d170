/*
 * Writes one or two channels of NAudio audio into an interleaved float output buffer. Init
 * converts the provider to samples, averages stereo down to mono for a single-channel endpoint,
 * and resamples to the driver rate. ReadInto reads from the source under gate into a scratch
 * buffer and writes clamped samples into this channel's slots of the destination. End is reached
 * by Stop, Failed or a source that returns nothing, and raises PlaybackStopped once. After End,
 * Play refuses, and Dispose stops and detaches through the manager.
 */
using System.Buffers.Binary;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace LiveTranslate.Audio.Windows;

internal sealed class AsioPlaybackChannel : IWavePlayer
{
    private readonly AsioMixer mixer;
    private readonly AsioDeviceManager manager;
    private readonly int channel;
    private readonly object gate = new(), disposalGate = new();
    /// <summary>
    /// Limits one read to 32768 samples, e.g. 16384 stereo frames.
    /// </summary>
    private readonly float[] samples = new float[32768];
    private ISampleProvider? source;
    private int stopped, disposed;
    /// <summary>
    /// volatile because PlaybackState reads it without the lock.
    /// </summary>
    private volatile PlaybackState state = PlaybackState.Stopped;

    internal int FirstChannel => channel;
    internal int ChannelCount { get; }
    public WaveFormat OutputWaveFormat { get; }
    public PlaybackState PlaybackState => state;
    public float Volume
    {
        // Volume is fixed at 1, and setting any other value throws.
        get => 1;
        set { if (value != 1) throw new NotSupportedException("Chỉnh âm lượng trên đầu ra dịch."); }
    }

    internal AsioPlaybackChannel(AsioMixer mixer, AsioDeviceManager manager, int channel, int channelCount)
    {
        this.mixer = mixer; this.manager = manager; this.channel = channel; ChannelCount = channelCount;
        OutputWaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(mixer.Info.SampleRate, channelCount);
    }

    public void Init(IWaveProvider provider)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed != 0, this);
            if (source != null) throw new InvalidOperationException("Kênh ASIO đã khởi tạo.");
            if (provider.WaveFormat.Channels is not 1 and not 2)
                throw new NotSupportedException("Đầu ra ASIO cần luồng mono hoặc stereo.");
            source = provider.ToSampleProvider();
            // Each stereo frame becomes (L+R)/2.
            if (ChannelCount == 1 && source.WaveFormat.Channels == 2)
                source = new StereoToMonoSampleProvider(source) { LeftVolume = .5f, RightVolume = .5f };
            // Resampling wraps the stream after any downmix.
            if (source.WaveFormat.SampleRate != mixer.Info.SampleRate)
                source = new WdlResamplingSampleProvider(source, mixer.Info.SampleRate);
        }
    }

    public void Play()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed != 0, this);
            // stopped never resets, so an instance that has ended cannot play again.
            if (source == null || Volatile.Read(ref stopped) != 0) throw new InvalidOperationException("Kênh ASIO chưa sẵn sàng.");
            state = PlaybackState.Playing;
        }
        manager.Invoke(() => { mixer.Start(); return true; });
    }

    public void Pause()
    {
        // Pausing only changes state. ReadInto then returns without writing.
        lock (gate) state = PlaybackState.Paused;
    }

    public void Stop() => End(null);
    internal void Failed(Exception error) => End(error);

    private void End(Exception? error)
    {
        lock (gate) state = PlaybackState.Stopped;
        // The exchange limits PlaybackStopped to one raise. The event runs on the thread pool, not
        // on the caller's thread.
        if (Interlocked.Exchange(ref stopped, 1) == 0)
            ThreadPool.QueueUserWorkItem(_ => PlaybackStopped?.Invoke(this, new StoppedEventArgs(error)));
    }

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    internal void ReadInto(byte[] destination, int offset, int frames, int channelCount)
    {
        var drained = false;
        lock (gate)
        {
            // When not playing, nothing is written, and this channel's slots keep what the caller
            // left there.
            if (state != PlaybackState.Playing || disposed != 0) return;
            var sourceChannels = source!.WaveFormat.Channels;
            // checked makes an overflowing frames × channels count throw.
            var expected = checked(frames * sourceChannels);
            if (expected > samples.Length) throw new IOException("Buffer phát ASIO vượt giới hạn.");
            var count = source.Read(samples, 0, expected);
            // A short read is accepted only if it contains whole frames.
            if (count < 0 || count > expected || count % sourceChannels != 0)
                throw new IOException("Nguồn phát ASIO trả về số mẫu không hợp lệ.");
            for (var frame = 0; frame < count / sourceChannels; frame++)
                for (var ch = 0; ch < ChannelCount; ch++)
                {
                    // A mono source fills every output channel. Example of placement: with
                    // channelCount 8, channel 2, ch 1 and frame 5, the sample lands at byte offset
                    // + 43×4.
                    var value = samples[frame * sourceChannels + (sourceChannels == 1 ? 0 : ch)];
                    BinaryPrimitives.WriteSingleLittleEndian(
                        destination.AsSpan(offset + (frame * channelCount + channel + ch) * 4),
                        float.IsFinite(value) ? Math.Clamp(value, -1, 1) : 0);
                }
            // Only count / sourceChannels frames are written. A read of zero means the source is
            // drained.
            drained = count == 0;
        }
        // End is called after the lock is released.
        if (drained) End(null);
    }

    public void Dispose()
    {
        lock (disposalGate)
        {
            if (Volatile.Read(ref disposed) != 0) return;
            Stop();
            manager.Release(mixer, () => mixer.DetachOutput(channel, ChannelCount));
            // source is cleared under gate, so a concurrent ReadInto sees disposed and returns.
            lock (gate) { disposed = 1; source = null; }
        }
    }
}
