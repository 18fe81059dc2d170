using LiveTranslate.Core;
using NAudio.Wave;

namespace LiveTranslate.Audio.Windows;

/// <summary>Driver name, the sample rate the mixer runs at, and the driver's channel names.</summary>
internal sealed record AsioDriverInfo(string Name, int SampleRate, string[] Inputs, string[] Outputs);

/// <summary>
/// Shares one duplex ASIO driver between the channel leases opened on it. The driver callbacks
/// read the lease arrays without locking; every change replaces the array under the gate.
/// </summary>
internal sealed class AsioMixer : IWaveProvider, IDisposable
{
    private readonly IAsioDuplexDriver driver;
    private readonly AsioDeviceManager manager;
    private readonly object gate = new();
    private AsioCaptureChannel[] captures = [];
    private AsioPlaybackChannel[] playbacks = [];
    private Exception? failure;
    private bool started, disposed;

    public AsioMixer(IAsioDuplexDriver driver, AsioDeviceManager manager)
    {
        this.driver = driver; this.manager = manager;
        // The output side always runs as 32-bit float across every driver output channel.
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(driver.Info.SampleRate, Math.Max(1, driver.Info.Outputs.Length));
    }

    public AsioDriverInfo Info => driver.Info;
    public WaveFormat WaveFormat { get; }
    public Exception? Failure => Volatile.Read(ref failure);
    public bool HasLeases { get { lock (gate) return captures.Length + playbacks.Length > 0; } }

    public void Initialize()
    {
        driver.Failed += OnFailed;
        driver.Initialize(this, OnInput);
    }

    public void RecordInitializationFailure(Exception error) => Interlocked.CompareExchange(ref failure, error, null);

    /// <summary>Starts the driver once; later calls from other leases find it running.</summary>
    public void Start()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (Failure is { } error) throw new IOException("Driver ASIO đã lỗi; hãy mở lại phiên.", error);
            if (started) return;
            driver.Start();
            started = true;
        }
    }

    public AsioCaptureChannel OpenCapture(int channel, int count)
    {
        lock (gate)
        {
            Check(channel, count, Info.Inputs.Length);
            if (captures.Any(open => channel < open.FirstChannel + open.ChannelCount && open.FirstChannel < channel + count))
                throw new InvalidOperationException("Kênh ASIO đầu vào đã được sử dụng.");
            var opened = new AsioCaptureChannel(this, manager, channel, count);
            captures = [.. captures, opened];
            return opened;
        }
    }

    public AsioPlaybackChannel OpenPlayback(int channel, int count)
    {
        lock (gate)
        {
            Check(channel, count, Info.Outputs.Length);
            if (playbacks.Any(open => channel < open.FirstChannel + open.ChannelCount && open.FirstChannel < channel + count))
                throw new InvalidOperationException("Kênh ASIO đầu ra đã được sử dụng.");
            var opened = new AsioPlaybackChannel(this, manager, channel, count);
            playbacks = [.. playbacks, opened];
            return opened;
        }
    }

    private void Check(int channel, int count, int available)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (Failure is { } error) throw new IOException("Driver ASIO đã lỗi; hãy mở lại phiên.", error);
        if (count is not (1 or 2) || channel < 0 || channel + count > available)
            throw new ArgumentOutOfRangeException(nameof(channel), "Kênh ASIO không tồn tại trên driver.");
    }

    public void DetachInput(int channel, int count)
    {
        lock (gate) captures = captures.Where(open => open.FirstChannel != channel || open.ChannelCount != count).ToArray();
    }

    public void DetachOutput(int channel, int count)
    {
        lock (gate) playbacks = playbacks.Where(open => open.FirstChannel != channel || open.ChannelCount != count).ToArray();
    }

    /// <summary>
    /// Output callback: the block starts as silence and each playback lease writes its own
    /// channels; a lease that throws ends only that lease.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        Array.Clear(buffer, offset, count);
        var channels = Info.Outputs.Length;
        if (channels == 0) return count;
        var frames = count / (channels * sizeof(float));
        foreach (var playback in Volatile.Read(ref playbacks))
        {
            try { playback.ReadInto(buffer, offset, frames, channels); }
            catch (Exception error) { playback.Failed(error); }
        }
        return count;
    }

    /// <summary>Input callback: samples are interleaved across every driver input channel.</summary>
    private void OnInput(float[] samples, int frames)
    {
        foreach (var capture in Volatile.Read(ref captures)) capture.Enqueue(samples, frames, Info.Inputs.Length);
    }

    /// <summary>A driver failure is kept and ends every open lease.</summary>
    private void OnFailed(Exception error)
    {
        RecordInitializationFailure(error);
        foreach (var capture in Volatile.Read(ref captures)) capture.Failed(error);
        foreach (var playback in Volatile.Read(ref playbacks)) playback.Failed(error);
    }

    /// <summary>
    /// A driver that cannot be stopped and released is recorded as the failure, so the manager
    /// never hands this mixer out again.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            driver.Failed -= OnFailed;
            try
            {
                if (started) driver.Stop();
                started = false;
                driver.Dispose();
            }
            catch (Exception error)
            {
                var uncertain = new AudioInputCleanupUncertainException("Không xác nhận đóng driver ASIO.", error);
                RecordInitializationFailure(uncertain);
                throw uncertain;
            }
            disposed = true;
        }
    }
}

/// <summary>Duplex driver over NAudio's AsioOut; it must be created and called on one STA thread.</summary>
internal sealed class NAudioAsioDriver : IAsioDuplexDriver
{
    /// <summary>The first rate the driver supports is used, 48 kHz preferred.</summary>
    private static readonly int[] Rates = [48_000, 44_100, 96_000, 88_200, 192_000, 176_400, 32_000];
    private readonly AsioOut asio;
    private Action<float[], int>? input;
    private float[] samples = [];
    private volatile bool stopping;

    public AsioDriverInfo Info { get; }
    public event Action<Exception>? Failed;

    public NAudioAsioDriver(string name)
    {
        asio = new AsioOut(name);
        try
        {
            var rate = Rates.FirstOrDefault(asio.IsSampleRateSupported);
            if (rate == 0) throw new NotSupportedException("Driver ASIO không hỗ trợ tần số lấy mẫu nào dùng được.");
            Info = new(name, rate,
                Enumerable.Range(0, asio.DriverInputChannelCount).Select(asio.AsioInputChannelName).ToArray(),
                Enumerable.Range(0, asio.DriverOutputChannelCount).Select(asio.AsioOutputChannelName).ToArray());
            asio.AudioAvailable += OnAudioAvailable;
            asio.PlaybackStopped += OnStopped;
            asio.DriverResetRequest += OnReset;
        }
        catch (Exception error)
        {
            try { asio.Dispose(); }
            catch (Exception cleanup)
            {
                throw new AudioInputCleanupUncertainException("Không xác nhận đóng driver ASIO sau lỗi mở.", new AggregateException(error, cleanup));
            }
            throw;
        }
    }

    /// <summary>
    /// Records every driver input and plays the mixer on every driver output; a driver without
    /// outputs runs record-only at the chosen rate.
    /// </summary>
    public void Initialize(IWaveProvider output, Action<float[], int> input)
    {
        this.input = input;
        asio.InitRecordAndPlayback(Info.Outputs.Length == 0 ? null : output, Info.Inputs.Length, Info.SampleRate);
    }

    private void OnAudioAvailable(object? sender, AsioAudioAvailableEventArgs args)
    {
        try
        {
            var channels = args.InputBuffers.Length;
            if (channels == 0) return;
            var needed = args.SamplesPerBuffer * channels;
            if (samples.Length < needed) samples = new float[needed];
            var count = args.GetAsInterleavedSamples(samples);
            input?.Invoke(samples, count / channels);
        }
        catch (Exception error) { Failed?.Invoke(error); }
    }

    /// <summary>Only a stop this driver did not ask for counts as a failure.</summary>
    private void OnStopped(object? sender, StoppedEventArgs args)
    {
        if (args.Exception is not null) Failed?.Invoke(args.Exception);
        else if (!stopping) Failed?.Invoke(new IOException("Driver ASIO đã dừng ngoài yêu cầu."));
    }

    private void OnReset(object? sender, EventArgs args) =>
        Failed?.Invoke(new IOException("Driver ASIO yêu cầu khởi động lại; hãy mở lại phiên."));

    public void Start() { stopping = false; asio.Play(); }
    public void Stop() { stopping = true; asio.Stop(); }

    public void Dispose()
    {
        stopping = true;
        asio.AudioAvailable -= OnAudioAvailable;
        asio.PlaybackStopped -= OnStopped;
        asio.DriverResetRequest -= OnReset;
        asio.Dispose();
    }
}
