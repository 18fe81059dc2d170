/*
 * Time-stretches mono 16-bit little-endian PCM speech through one WSOLA engine using the Fast
 * preset. Feed and Finish both send float samples through Process, which reuses a single 512-float
 * output buffer and copies each result out. Finish drains the engine, trims trailing silence and
 * marks the instance finished, after which neither method may run again.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using SoundFlow.Components;

namespace LiveTranslate.Audio.Windows;

internal sealed class ContextualSpeechTimeStretch
{
    private readonly WsolaTimeStretcher engine;
    private readonly float[] output;
    private bool finished;

    public ContextualSpeechTimeStretch(float factor = 1.1F)
    {
        engine = new WsolaTimeStretcher(1, factor, WsolaConfig.FromPreset(WsolaPerformancePreset.Fast));
        output = new float[512];
    }

    public IEnumerable<ReadOnlyMemory<byte>> Feed(ReadOnlyMemory<byte> pcm)
    {
        if (finished) throw new InvalidOperationException("Speech processing already completed.");
        if (pcm.Length % 2 != 0) throw new InvalidDataException("Unaligned contextual speech PCM.");
        // Steps 960 bytes, or 480 samples, at a time, so 2000 bytes become chunks of 480, 480 and
        // 40 samples. Because this is an iterator, the checks above run only when enumeration
        // starts.
        for (var offset = 0; offset < pcm.Length; offset += 480 * 2)
        {
            var samples = Decode(pcm.Slice(offset, Math.Min(480 * 2, pcm.Length - offset)));
            foreach (var processed in Process(samples)) yield return Encode(processed);
        }
    }

    public IEnumerable<ReadOnlyMemory<byte>> Finish()
    {
        if (finished) throw new InvalidOperationException("Speech tail already completed.");
        finished = true;
        // 2048 zero samples push audio still buffered in the engine out before flushing begins.
        var tail = Process(new float[2048]).SelectMany(static block => block).ToList();
        // Flush is repeated until it returns nothing, and more than 16 non-empty flushes is
        // treated as a runaway tail.
        for (int stalls = 0; ; stalls++)
        {
            var count = engine.Flush(output);
            if (count == 0) break;
            if (stalls >= 16) throw new InvalidDataException("Unbounded contextual speech tail.");
            tail.AddRange(output.Take(count));
        }
        // Trailing zeros left by the padding are dropped; if every sample is zero, last is -1 and
        // nothing is yielded.
        var last = tail.FindLastIndex(static sample => sample != 0F);
        for (var offset = 0; offset <= last; offset += 512)
        {
            yield return Encode([.. tail.Skip(offset).Take(Math.Min(512, last + 1 - offset))]);
        }
    }

    private IEnumerable<float[]> Process(float[] samples)
    {
        var offset = 0;
        while (offset < samples.Length)
        {
            var produced = engine.Process(samples.AsSpan(offset), output, out var consumed, out _);
            // A call that neither consumes nor produces would loop forever, so it is raised as an
            // error instead.
            if (consumed == 0 && produced == 0) throw new InvalidDataException("Contextual speech processing stalled.");
            offset += consumed;
            // The result is copied because the shared output buffer is overwritten on the next
            // engine call.
            if (produced > 0) yield return [.. output.Take(produced)];
        }
    }

    private static float[] Decode(ReadOnlyMemory<byte> pcm)
    {
        var samples = new float[pcm.Length / 2];
        for (var index = 0; index < samples.Length; index++)
            samples[index] = BinaryPrimitives.ReadInt16LittleEndian(pcm.Span.Slice(index * 2, 2)) / 32768F;
        return samples;
    }

    private static byte[] Encode(float[] samples)
    {
        var encoded = new byte[samples.Length * 2];
        for (var index = 0; index < samples.Length; index++)
            BinaryPrimitives.WriteInt16LittleEndian(encoded.AsSpan(index * 2, 2), (short)Math.Clamp(Math.Round(samples[index] * 32768F), short.MinValue, short.MaxValue));
        return encoded;
    }
}
