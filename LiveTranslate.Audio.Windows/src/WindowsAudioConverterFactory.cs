using LiveTranslate.Core;

namespace LiveTranslate.Audio.Windows;

/// <summary>
/// Converters to the provider's mono 16-bit PCM: interpolating for microphones, band-limited
/// sinc for digital sources.
/// </summary>
public sealed class WindowsAudioConverterFactory : IAudioFrameConverterFactory
{
    public IAudioFrameConverter Create(PcmFormat input, PcmFormat output, int chunkMilliseconds) =>
        new StreamingPcmConverter(input, Rate(output), chunkMilliseconds);

    public IAudioFrameConverter CreateDigital(PcmFormat input, PcmFormat output, int chunkMilliseconds) =>
        new StreamingPcmConverter(input, Rate(output), chunkMilliseconds, bandLimitedDigital: true);

    /// <summary>The converter only produces mono 16-bit PCM, so any other output is refused.</summary>
    private static int Rate(PcmFormat output) => output is { Channels: 1, Encoding: PcmEncoding.Signed16LittleEndian }
        ? output.SampleRate
        : throw new NotSupportedException("Converter chỉ xuất PCM16 mono.");
}
