/*
 * Tests the streaming converter, which turns stereo 48 kHz float capture into contiguous mono 16
 * kHz 16-bit packets of a set length. Sine builds the input frames and QuickAudioFrontEndTests
 * reuses it. Each frame is stamped with its sample position, so contiguity, gaps and format
 * changes can be checked.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using LiveTranslate.Audio.Windows;
using LiveTranslate.Core;

namespace LiveTranslate.Tests.AudioWindows;

public class StreamingPcmConverterTests
{
    private static readonly PcmFormat Stereo48k = new(48_000, 2, PcmEncoding.Float32LittleEndian);
    private static readonly PcmFormat Mono16k = new(16_000, 1, PcmEncoding.Signed16LittleEndian);
    private static readonly Guid Stream = Guid.NewGuid();

    /// <summary>Stereo float frames of a 1 kHz sine at amplitude 0.5, 100 ms each, stamped by position.</summary>
    internal static AudioFrame Sine(long sequence, int samples = 4_800, long? start = null)
    {
        // The start defaults to sequence*samples, so consecutive sequences abut. An explicit start
        // creates a gap.
        var index = start ?? sequence * samples;
        // A stereo float sample takes 8 bytes, which matches the i*8 and i*8+4 offsets for the two
        // channels.
        var pcm = new byte[samples * Stereo48k.BlockAlign];
        for (var i = 0; i < samples; i++)
        {
            var value = 0.5f * MathF.Sin(2 * MathF.PI * 1_000 * (index + i) / 48_000f);
            BinaryPrimitives.WriteSingleLittleEndian(pcm.AsSpan(i * 8), value);
            BinaryPrimitives.WriteSingleLittleEndian(pcm.AsSpan(i * 8 + 4), value);
        }
        // The sample index is converted to Stopwatch ticks at 48 kHz to form the frame's
        // timestamp.
        return new AudioFrame(Stream, new(1, 0), sequence, index * Stopwatch.Frequency / 48_000, index, Stereo48k, pcm);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Stereo_48k_float_becomes_contiguous_100ms_mono_16k_pcm16_packets(bool digital)
    {
        var factory = new WindowsAudioConverterFactory();
        // The default path and the digital path must meet the same packet contract.
        var converter = digital ? factory.CreateDigital(Stereo48k, Mono16k, 100) : factory.Create(Stereo48k, Mono16k, 100);
        var output = Enumerable.Range(0, 10).SelectMany(i => converter.Process(Sine(i))).ToList();
        // Finish flushes what is left, which can be a shorter final packet.
        output.AddRange(converter.Finish());

        Assert.All(output, frame => Assert.Equal(Mono16k, frame.Format));
        Assert.Equal(Enumerable.Range(0, output.Count).Select(i => (long)i), output.Select(frame => frame.Sequence));
        // Each packet starts where the previous one ended, so its SourceSampleIndex equals the
        // previous index plus the previous SampleCount.
        Assert.Equal(output.Take(output.Count - 1).Select(frame => frame.SourceSampleIndex + frame.SampleCount),
            output.Skip(1).Select(frame => frame.SourceSampleIndex));
        Assert.All(output.SkipLast(1), frame => Assert.Equal(1_600, frame.SampleCount));
        // One second in gives one second out, at most a filter length short, and the sine keeps its level.
        Assert.InRange(output.Sum(frame => frame.SampleCount), 15_900, 16_000);
        // A sine of amplitude 0.5 has an RMS of 0.5/√2 ≈ 0.354, which falls inside 0.33 to 0.38.
        Assert.InRange(output[5].MeasureRms(), 0.33, 0.38);
    }

    [Fact]
    public void Converter_refuses_gaps_format_changes_and_unsupported_layouts()
    {
        var converter = new WindowsAudioConverterFactory().Create(Stereo48k, Mono16k, 100);
        converter.Process(Sine(0));
        // Frame 0 ends at sample 4,800, but this frame starts at 9,600. The 4,800-sample gap is
        // refused.
        Assert.Throws<InvalidOperationException>(() => converter.Process(Sine(1, start: 9_600)));
        // A Mono16k frame given to a converter that expects Stereo48k input is an argument error.
        Assert.Throws<ArgumentException>(() => converter.Process(new AudioFrame(Stream, new(1, 0), 2, 0, 4_800, Mono16k, new byte[320])));
        Assert.Throws<AudioInputFormatUnsupportedException>(() =>
            new StreamingPcmConverter(new PcmFormat(48_000, 6, PcmEncoding.Float32LittleEndian)));
        Assert.Throws<NotSupportedException>(() =>
            new WindowsAudioConverterFactory().Create(Stereo48k, new PcmFormat(16_000, 2, PcmEncoding.Signed16LittleEndian), 100));
    }
}
