using LiveTranslate.Core;
using NAudio.Wave;

namespace LiveTranslate.Audio.Windows;

/// <summary>Pulls fixed device quanta from the route's bounded C# buffer.</summary>
public sealed class RouteWaveProvider : IWaveProvider
{
    public RoutePlaybackBuffer Buffer { get; }
    public WaveFormat WaveFormat { get; }

    // NAudio's exclusive callback is synchronous: the provider must service it
    // without awaiting or taking a lock. No capture processing runs here.
    public RouteWaveProvider(RoutePlaybackBuffer buffer)
    {
        Buffer = buffer;
        PcmFormat format = buffer.Format;
        // Float32LittleEndian gets an IEEE float format; every other encoding is presented to NAudio as
        // 16-bit PCM at the same rate and channel count.
        WaveFormat = format.Encoding == PcmEncoding.Float32LittleEndian
            ? WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels)
            : new WaveFormat(format.SampleRate, 16, format.Channels);
    }

    /// <summary>
    /// Returns whatever the playback buffer reports as the byte count read for this quantum.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count) =>
        Buffer.Read(buffer.AsSpan(offset, count));
}
