/*
 * Cuts long trailing silence from mono signed-16 little-endian PCM and keeps a short guard after
 * the last sample louder than the quiet peak. Pauses shorter than the floor are left untouched,
 * and the floor shrinks as the speaking rate rises.
 */
using System.Buffers.Binary;
using LiveTranslate.Core;

namespace LiveTranslate.Infrastructure;

internal static class ContextualSpeechPadding
{
    private const int QuietPeak = 8;
    private const int SamplesPerMillisecond = 24;
    /// <summary>
    /// The guard is 150 ms at 24 samples per millisecond, so 3600 samples are kept after the last
    /// loud sample.
    /// </summary>
    private const int GuardSamples = 150 * SamplesPerMillisecond;
    private const int MinimumQuietSamples = 400 * SamplesPerMillisecond;

    internal static byte[] TrimTrailing(byte[] pcm, double speakingRate = 1)
    {
        if (!ContextualSpeechPacing.IsValid(speakingRate, ContextualSpeechPacing.MaximumSupportedRate))
            throw new ArgumentOutOfRangeException(nameof(speakingRate));
        if (pcm.Length % 2 != 0) throw new InvalidDataException("Invalid mono signed-16 PCM.");
        var samples = pcm.Length / 2;
        var lastSpeech = samples - 1;
        while (lastSpeech >= 0 &&
               Math.Abs((int)BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(lastSpeech * 2))) <= QuietPeak)
            lastSpeech--;
        // At rate 2, the 9600-sample floor halves to 4800 samples.
        var acceleratedQuietFloor = (int)Math.Ceiling(
            MinimumQuietSamples / speakingRate);
        var quiet = samples - lastSpeech - 1;
        if (lastSpeech < 0 || quiet < acceleratedQuietFloor)
            return pcm;
        return pcm[..((lastSpeech + 1 + GuardSamples) * 2)];
    }
}
