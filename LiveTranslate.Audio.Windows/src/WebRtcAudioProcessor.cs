using LiveTranslate.Core;
using SoundFlow.Extensions.WebRtc.Apm;

namespace LiveTranslate.Audio.Windows;

/// <summary>
/// One 10 ms echo-cancellation step: the render reference first, then the capture block, which
/// comes back as mono at the provider rate.
/// </summary>
public interface IQuickAudioDspProcessor : IDisposable
{
    /// <summary>Samples per channel in one 10 ms capture block at the native rate.</summary>
    int CaptureSamplesPerChannel { get; }
    int CaptureChannels { get; }
    NativeApmStatistics Statistics { get; }
    NativeVoiceActivity VoiceActivity { get; }
    void Reset();
    /// <summary>Planar 48 kHz reference, 480 samples per render endpoint.</summary>
    void ProcessRender(float[] reference);
    /// <summary>
    /// Planar native capture in, one 10 ms mono provider-rate block out. The delay is what is left
    /// between render and capture once the reference was read at the capture time.
    /// </summary>
    void ProcessCapture(float[] capture, float[] cleaned, int streamDelayMs);
}

/// <summary>WebRTC APM (AEC3, optional noise suppression, high-pass) over SoundFlow's native build.</summary>
public sealed class WebRtcAudioProcessor : IQuickAudioDspProcessor
{
    private readonly AudioProcessingModule apm;
    private readonly ApmConfig config;
    private readonly StreamConfig captureInput, captureOutput, render;
    private readonly WebRtcStatisticsOwner statistics;
    private readonly WebRtcVoiceActivityDetector voice;
    private readonly float[][] captureChannels, renderChannels, renderOutput, output;
    private bool disposed;

    public int CaptureSamplesPerChannel { get; }
    public int CaptureChannels { get; }
    public NativeApmStatistics Statistics => statistics.Snapshot;
    public NativeVoiceActivity VoiceActivity => voice.Snapshot;

    public WebRtcAudioProcessor(int rate, int channels, int outputs, int providerRate,
        bool noiseSuppressionEnabled, QuickNoiseSuppressionLevel noiseSuppressionLevel)
    {
        // 10 ms blocks need a rate divisible by 100; 44.1 kHz gives 441 samples.
        if (rate is < 8_000 or > 384_000 || rate % 100 != 0 || channels is < 1 or > 8 || outputs is < 1 or > 8 ||
            providerRate is not (16_000 or 24_000))
            throw new ArgumentOutOfRangeException(nameof(rate));
        CaptureSamplesPerChannel = rate / 100;
        CaptureChannels = channels;
        apm = new AudioProcessingModule();
        try
        {
            // The statistics owner may swap the native instance, so configuration comes after it.
            statistics = WebRtcStatisticsOwner.Attach(apm);
            config = new ApmConfig();
            config.SetEchoCanceller(true, false);
            config.SetNoiseSuppression(noiseSuppressionEnabled, noiseSuppressionLevel == QuickNoiseSuppressionLevel.High
                ? NoiseSuppressionLevel.High : NoiseSuppressionLevel.Moderate);
            config.SetHighPassFilter(true);
            Check(apm.ApplyConfig(config));
            Check(apm.Initialize());
            captureInput = new StreamConfig(rate, channels);
            captureOutput = new StreamConfig(providerRate, 1);
            render = new StreamConfig(RenderReferenceBus.ReferenceRate, outputs);
            voice = WebRtcVoiceActivityDetector.Attach(statistics.Module, providerRate);
        }
        catch
        {
            apm.Dispose();
            statistics?.Dispose();
            config?.Dispose();
            throw;
        }
        captureChannels = Planes(channels, CaptureSamplesPerChannel);
        renderChannels = Planes(outputs, RenderReferenceBus.ReferenceRate / 100);
        renderOutput = Planes(outputs, RenderReferenceBus.ReferenceRate / 100);
        output = Planes(1, providerRate / 100);
    }

    private static float[][] Planes(int count, int length) =>
        Enumerable.Range(0, count).Select(_ => new float[length]).ToArray();

    private static void Check(ApmError error)
    {
        if (error != ApmError.NoError) throw new IOException("WebRTC APM: " + error);
    }

    /// <summary>Re-initializing drops the echo model; both diagnostics start a new epoch.</summary>
    public void Reset()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        Check(apm.Initialize());
        statistics.Reset();
        voice.Reset();
    }

    public void ProcessRender(float[] reference)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        Split(reference, renderChannels);
        Check(apm.ProcessReverseStream(renderChannels, render, render, renderOutput));
    }

    public void ProcessCapture(float[] capture, float[] cleaned, int streamDelayMs)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (cleaned.Length != output[0].Length) throw new ArgumentException("Cần đúng 10 ms đầu ra.", nameof(cleaned));
        Split(capture, captureChannels);
        apm.SetStreamDelayMs(streamDelayMs);
        Check(apm.ProcessStream(captureChannels, captureInput, captureOutput, output));
        output[0].CopyTo(cleaned, 0);
        statistics.CaptureProcessed(apm.NativePtr);
        voice.Process(cleaned);
    }

    private static void Split(float[] planar, float[][] planes)
    {
        if (planar.Length != planes.Length * planes[0].Length)
            throw new ArgumentException("Cần đúng một khối 10 ms cho mỗi kênh.", nameof(planar));
        for (var channel = 0; channel < planes.Length; channel++)
            planar.AsSpan(channel * planes[channel].Length, planes[channel].Length).CopyTo(planes[channel]);
    }

    /// <summary>The detector uses the statistics module's exports, so it goes before the module.</summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        voice.Dispose();
        apm.Dispose();
        statistics.Dispose();
        captureInput.Dispose(); captureOutput.Dispose(); render.Dispose(); config.Dispose();
    }
}
