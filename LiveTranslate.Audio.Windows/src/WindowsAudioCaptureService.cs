using LiveTranslate.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace LiveTranslate.Audio.Windows;

/// <summary>
/// Opens one capture stream per StartAsync (WASAPI endpoint, ASIO channel or a wave-in from the
/// factory) and publishes its packets unchanged as native-format frames.
/// </summary>
public sealed class WindowsAudioCaptureService : IAudioCaptureService
{
    /// <summary>Up to two seconds of native audio may wait for the reader.</summary>
    private const int QueueSeconds = 2;
    private readonly Func<string, IWaveIn>? factory;
    private readonly bool clocked, preferRawCapture, loopback, wasapiLoopback;
    private readonly string label;

    /// <summary>
    /// frontEnd or preferRawCapture opens endpoints with the clocked capture (master-clock
    /// timestamps, MMCSS, RAW when preferred) that the quick front end relies on; otherwise NAudio's
    /// shared capture is used. loopback opens a render endpoint's output instead of a capture
    /// endpoint; wasapiLoopback marks the factory's stream as WASAPI loopback audio, which has no
    /// capture processing. categoryLabel, when given, names the source in failures in place of
    /// deviceDisplayName.
    /// </summary>
    public WindowsAudioCaptureService(Func<string, IWaveIn>? factory = null, bool frontEnd = false,
        bool preferRawCapture = false, string deviceDisplayName = "Microphone", bool loopback = false,
        bool wasapiLoopback = false, string? categoryLabel = null)
    {
        this.factory = factory;
        clocked = frontEnd || preferRawCapture;
        this.preferRawCapture = preferRawCapture;
        this.loopback = loopback;
        this.wasapiLoopback = wasapiLoopback;
        label = categoryLabel ?? deviceDisplayName;
    }

    /// <summary>Open failures pass through unchanged, so callers can classify them.</summary>
    public async Task<IAudioCaptureSession> StartAsync(string endpointId, AudioGeneration generation, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        cancellationToken.ThrowIfCancellationRequested();
        var (waveIn, owner, mode) = await Task.Run(() => Open(endpointId), cancellationToken).ConfigureAwait(false);
        Session? session = null;
        try
        {
            session = new Session(label, waveIn, owner, mode, generation);
            cancellationToken.ThrowIfCancellationRequested();
            session.Start();
            return session;
        }
        catch
        {
            if (session is not null) await session.DisposeAsync().ConfigureAwait(false);
            else
            {
                try { waveIn.Dispose(); }
                finally { owner?.Dispose(); }
            }
            throw;
        }
    }

    private (IWaveIn WaveIn, IDisposable? Owner, string? Mode) Open(string endpointId)
    {
        if (factory is not null) return (factory(endpointId), null, wasapiLoopback ? "Loopback" : null);
        if (AsioChannelEndpoint.TryParse(endpointId, out var asio))
            return (AsioDeviceManager.Shared.OpenCapture(asio!), null, "Asio");
        using var enumerator = new MMDeviceEnumerator();
        var device = enumerator.GetDevice(endpointId);
        try
        {
            if (device.DataFlow != (loopback ? DataFlow.Render : DataFlow.Capture) || device.State != DeviceState.Active)
                throw new InvalidOperationException(label + " đã chọn không khả dụng.");
            if (loopback) return (new WasapiLoopbackCapture(device), device, "Loopback");
            if (!clocked) return (new WasapiCapture(device, true, 100), device, "Default");
            // The clocked capture opens its own client from the endpoint id.
            IWaveIn capture = new ClockedWasapiCapture(device, AudioMasterClock.Instance, preferRawCapture);
            device.Dispose();
            return (capture, null, null);
        }
        catch
        {
            device.Dispose();
            throw;
        }
    }

    /// <summary>Converts the wave-in format; only 16-bit PCM and 32-bit float are carried.</summary>
    internal static PcmFormat ToPcm(WaveFormat format)
    {
        var standard = format.AsStandardWaveFormat();
        var encoding = standard.Encoding == WaveFormatEncoding.Pcm && standard.BitsPerSample == 16 ? PcmEncoding.Signed16LittleEndian
            : standard.Encoding == WaveFormatEncoding.IeeeFloat && standard.BitsPerSample == 32 ? PcmEncoding.Float32LittleEndian
            : throw new AudioInputFormatUnsupportedException(new NotSupportedException($"{standard.Encoding} {standard.BitsPerSample}-bit"));
        var pcm = new PcmFormat(standard.SampleRate, standard.Channels, encoding);
        try { pcm.Validate(); }
        catch (ArgumentException error) { throw new AudioInputFormatUnsupportedException(error); }
        return pcm;
    }

    /// <summary>
    /// Frames are numbered by the samples delivered so far; clocked packets carry their own
    /// timestamp and capture evidence, other packets are stamped when they arrive.
    /// </summary>
    internal sealed class Session : IAudioCaptureSession
    {
        private readonly string label;
        private readonly IWaveIn waveIn;
        private readonly IDisposable? owner;
        private readonly AudioGeneration generation;
        private readonly AudioFanout fanout;
        private readonly AudioCaptureProcessingInfo? processing;
        private readonly TaskCompletionSource ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource nativeCleanup = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private long sequence, samples;
        private int stopRequested, disposed, started;
        private Exception? failure;

        public Guid StreamId { get; } = Guid.NewGuid();
        public PcmFormat Format { get; }
        public AudioRouteQueue Frames { get; }
        public Task Completion => ended.Task;
        /// <summary>Completes once the device is released, so a failed stream can still close cleanly.</summary>
        public Task? NativeCleanupCompletion => nativeCleanup.Task;
        public AudioCaptureProcessingInfo? CaptureProcessing =>
            (waveIn as IAudioCaptureProcessingSource)?.CaptureProcessing ?? processing;

        internal Session(string label, IWaveIn waveIn, IDisposable? owner, string? mode, AudioGeneration generation)
        {
            this.label = label; this.waveIn = waveIn; this.owner = owner; this.generation = generation;
            Format = ToPcm(waveIn.WaveFormat);
            processing = mode is null ? null : new AudioCaptureProcessingInfo(false, false, mode);
            fanout = new AudioFanout(StreamId, generation);
            Frames = fanout.Attach(Guid.NewGuid(), (long)Format.SampleRate * Format.BlockAlign * QueueSeconds,
                TimeSpan.FromSeconds(QueueSeconds));
        }

        internal void Start()
        {
            waveIn.DataAvailable += OnData;
            waveIn.RecordingStopped += OnStopped;
            waveIn.StartRecording();
            Volatile.Write(ref started, 1);
        }

        /// <summary>
        /// Runs on the capture thread; the packet is copied before returning. A reader that falls
        /// more than the queue behind ends the stream rather than losing audio silently.
        /// </summary>
        private void OnData(object? sender, WaveInEventArgs args)
        {
            if (args.BytesRecorded <= 0) return;
            var clockedArgs = args as ClockedWaveInEventArgs;
            var frame = new AudioFrame(StreamId, generation, sequence++,
                clockedArgs?.Timestamp ?? AudioMasterClock.Instance.GetTimestamp(), samples, Format,
                args.Buffer.AsSpan(0, args.BytesRecorded), clockedArgs?.Observation);
            samples += frame.SampleCount;
            if (fanout.Publish(frame).BackloggedRoutes.Count > 0)
                Fail(new IOException(label + ": hàng đợi thu âm đầy, dữ liệu không được xử lý kịp."));
        }

        private void Fail(Exception error)
        {
            Interlocked.CompareExchange(ref failure, error, null);
            waveIn.StopRecording();
        }

        /// <summary>
        /// Only a stop this session asked for completes the stream; any other end faults Completion
        /// and drops what is still queued.
        /// </summary>
        private void OnStopped(object? sender, StoppedEventArgs args)
        {
            var error = Volatile.Read(ref failure) ?? args.Exception;
            if (error is null && Volatile.Read(ref stopRequested) != 0)
            {
                fanout.Complete();
                ended.TrySetResult();
                return;
            }
            fanout.Dispose();
            ended.TrySetException(error is AudioInputCleanupUncertainException ? error
                : error is null ? new IOException(label + " đã dừng ngoài yêu cầu.")
                : new IOException(label + " đã ngắt hoặc gặp lỗi.", error));
        }

        public Task StopAsync(CancellationToken cancellationToken = default)
        {
            if (Interlocked.Exchange(ref stopRequested, 1) == 0 && !ended.Task.IsCompleted) waveIn.StopRecording();
            return ended.Task.WaitAsync(cancellationToken);
        }

        /// <summary>
        /// A started stream gets three seconds to stop; the device is released either way, and a
        /// release that fails is reported as uncertain cleanup.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                await nativeCleanup.Task.ConfigureAwait(false);
                return;
            }
            if (Volatile.Read(ref started) != 0)
            {
                try { await StopAsync().WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); }
                catch (Exception) { }
            }
            waveIn.DataAvailable -= OnData;
            waveIn.RecordingStopped -= OnStopped;
            try
            {
                try { waveIn.Dispose(); }
                finally { owner?.Dispose(); }
            }
            catch (Exception error)
            {
                var uncertain = new AudioInputCleanupUncertainException("Không xác nhận đóng " + label + ".", error);
                nativeCleanup.TrySetException(uncertain);
                fanout.Dispose();
                throw uncertain;
            }
            fanout.Dispose();
            // Disposing before the stream ended counts as the owner's stop.
            ended.TrySetResult();
            nativeCleanup.TrySetResult();
        }
    }
}
