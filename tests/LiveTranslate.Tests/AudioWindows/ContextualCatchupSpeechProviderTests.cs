/*
 * Tests ContextualCatchupSpeechProvider, which wraps a text-to-speech provider. With a catch-up
 * factor and a speaking rate of 1.5, it time-stretches the provider's PCM and repackages it. Tone
 * yields a known one-second signal as ten 4,800-byte chunks, and Speak collects everything a
 * provider yields, so the totals and packet sizes can be compared with the unstretched output. At
 * a rate of 1.25 the audio passes through unchanged, and factors outside 1.10 to 1.25 are refused.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using LiveTranslate.Audio.Windows;
using LiveTranslate.Core;

namespace LiveTranslate.Tests.AudioWindows;

public class ContextualCatchupSpeechProviderTests
{
    /// <summary>One second of a 220 Hz tone at 24 kHz, in ten 100 ms chunks.</summary>
    private sealed class Tone : ITextToSpeechProvider, IContextualSpeechPacingProvider
    {
        public PcmFormat OutputFormat => new(24_000, 1, PcmEncoding.Signed16LittleEndian);
        public string CacheIdentity => "tone";
        public double MaximumSpeakingRate => 1.75;
        /// <summary>
        /// The rate is ignored and a fresh Tone is returned, so any change in the output comes from
        /// the wrapper alone.
        /// </summary>
        public ITextToSpeechProvider WithSpeakingRate(double rate) => new Tone();

        public async IAsyncEnumerable<ReadOnlyMemory<byte>> SynthesizeAsync(string text, string targetLanguage,
            string voiceId, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            for (var chunk = 0; chunk < 10; chunk++)
            {
                // A chunk is 2,400 16-bit mono samples, which is 4,800 bytes or 100 ms at 24 kHz.
                // Indexing by chunk*2,400+i keeps the sine's phase continuous across chunks.
                var pcm = new byte[4_800];
                for (var i = 0; i < 2_400; i++)
                    BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2),
                        (short)(9_000 * Math.Sin(2 * Math.PI * 220 * (chunk * 2_400 + i) / 24_000)));
                await Task.Yield();
                yield return pcm;
            }
        }
    }

    private static async Task<List<ReadOnlyMemory<byte>>> Speak(ITextToSpeechProvider provider)
    {
        var packets = new List<ReadOnlyMemory<byte>>();
        await foreach (var packet in provider.SynthesizeAsync("xin chào", "vi-VN", "voice", CancellationToken.None)) packets.Add(packet);
        return packets;
    }

    [Fact]
    public async Task Fast_speech_is_time_stretched_by_the_catchup_factor_into_standard_packets()
    {
        var provider = new ContextualCatchupSpeechProvider(new Tone(), useStandardPcmPackets: true, catchupFactor: 1.25)
            .WithSpeakingRate(1.5);

        var packets = await Speak(provider);

        // The cache identity gains a suffix naming the factor, so stretched audio gets a different
        // key from plain "tone".
        Assert.Equal("tone/wsola-1.25-v1", provider.CacheIdentity);
        // 48,000 bytes of speech played 1.25 times faster is about 38,400 bytes.
        Assert.InRange(packets.Sum(packet => packet.Length), 36_000, 40_800);
        // Every packet except the first and last is exactly 4,800 bytes. Every length is even, so
        // no 16-bit sample is split across packets.
        Assert.All(packets.Skip(1).SkipLast(1), packet => Assert.Equal(4_800, packet.Length));
        Assert.All(packets, packet => Assert.Equal(0, packet.Length % 2));
    }

    [Fact]
    public async Task Normal_rate_speech_passes_through_unchanged()
    {
        var provider = new ContextualCatchupSpeechProvider(new Tone(), speakingRate: 1.25);

        var packets = await Speak(provider);

        Assert.Equal("tone", provider.CacheIdentity);
        // With no stretch, the identity stays "tone" and the original ten 4,800-byte chunks come
        // out as they were.
        Assert.Equal(Enumerable.Repeat(4_800, 10), packets.Select(packet => packet.Length));
    }

    [Theory]
    [InlineData(1.05)]
    [InlineData(1.3)]
    [InlineData(double.NaN)]
    public void Catchup_factor_outside_1_10_to_1_25_is_refused(double factor) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => new ContextualCatchupSpeechProvider(new Tone(), catchupFactor: factor));
}
