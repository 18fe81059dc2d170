/*
 * Downmixes mono or stereo Int16 or float frames to one channel, feeds them to NAudio's
 * WdlResampler in feed mode and packs the output into fixed-size mono Int16 packets. The first
 * Process call fixes the stream id, generation, timestamp origin and starting sample index, and
 * every later frame must continue them exactly. Process queues a source-metadata anchor for each
 * packet whose first sample falls in the frame, and Emit dequeues one per packet in order. Finish
 * drains the resampler, caps the total output at the rounded-up expected count and flushes any
 * partial packet.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using LiveTranslate.Core;
using NAudio.Dsp;

namespace LiveTranslate.Audio.Windows;

/// <summary>
/// Converts source-rate PCM to mono 16 kHz s16le with streaming sinc resampling.
/// Input and output each remain contiguous; only the filter tail spans chunks.
/// </summary>
public sealed class StreamingPcmConverter : IAudioFrameConverter
{
    private readonly PcmFormat inputFormat;
    private readonly PcmFormat outputFormat;
    private readonly WdlResampler resampler = new();
    /// <summary>
    /// Holds one call's resampler output: one second at the output rate plus 2048 samples of slack,
    /// since frames longer than one second are rejected.
    /// </summary>
    private readonly float[] converted;
    /// <summary>
    /// Holds one anchor per packet not yet emitted, in packet order; Process throws once 128 are
    /// waiting.
    /// </summary>
    private readonly Queue<AudioSourceFrameMetadata> metadataAnchors = new();
    /// <summary>
    /// Collects Int16 bytes for one packet; Pack fills it and Emit resets the fill count.
    /// </summary>
    private readonly byte[] pending;
    private readonly int chunkSamples;
    private readonly int digitalSincSize;
    private readonly bool preserveFloatHeadroom;
    private readonly bool preservePcm16Scale;
    /// <summary>
    /// This is the output sample index at which the next packet without an anchor starts.
    /// </summary>
    private long nextMetadataSample;
    private bool finished;
    private Guid? streamId;
    private AudioGeneration generation;
    /// <summary>
    /// This is the SourceSampleIndex the next frame must carry.
    /// </summary>
    private long nextInputSample;
    private long totalInputSamples;
    /// <summary>
    /// This counts the samples already emitted in packets, not those still in pending.
    /// </summary>
    private long outputSamples;
    /// <summary>
    /// It starts at -1 so that a first frame with sequence 0 passes the ordering check.
    /// </summary>
    private long inputSequence = -1;
    private long sequence;
    private long timestampOrigin;
    private int pendingSamples;

    public StreamingPcmConverter(
        PcmFormat inputFormat,
        int outputRate = 16_000,
        int chunkMilliseconds = 100,
        bool bandLimitedDigital = false)
    {
        // The output rate must be 8–48 kHz and the chunk length 10–100 ms.
        if (outputRate is < 8_000 or > 48_000 || chunkMilliseconds is < 10 or > 100)
            throw new ArgumentOutOfRangeException(nameof(outputRate));
        try { inputFormat.Validate(); }
        catch (ArgumentException error) { throw new AudioInputFormatUnsupportedException(error); }
        if (inputFormat.Channels > 2)
            throw new AudioInputFormatUnsupportedException(new NotSupportedException(
                "Chỉ hỗ trợ nguồn mono hoặc stereo; cần mapping rõ cho nhiều kênh."));

        this.inputFormat = inputFormat;
        preserveFloatHeadroom = bandLimitedDigital;
        // Band-limited Int16 sources scale positive samples by 2^15 as well.
        preservePcm16Scale = bandLimitedDigital &&
            inputFormat.Encoding == PcmEncoding.Signed16LittleEndian;
        outputFormat = new PcmFormat(outputRate, 1, PcmEncoding.Signed16LittleEndian);
        // For example, 16000 Hz and 100 ms give 1600 samples per packet and a 3200-byte pending
        // buffer.
        chunkSamples = outputRate * chunkMilliseconds / 1_000;
        pending = new byte[chunkSamples * 2];
        converted = new float[outputRate + 2048];
        // Band-limited digital sources that need rate conversion use the sinc
        // filter, sized to the rate ratio; all others use interpolation.
        if (bandLimitedDigital && inputFormat.SampleRate != outputRate)
        {
            // For example, 48000 to 16000 gives ceil(3)·128 = 384, and 22050 to 16000 gives
            // ceil(1.38)·128 = 256, which is also the floor.
            digitalSincSize = Math.Max(
                256,
                (int)Math.Ceiling((double)inputFormat.SampleRate / outputRate) * 128);
            resampler.SetMode(false, 0, true, digitalSincSize, 32);
        }
        else
        {
            resampler.SetMode(true, 2, false, 64, 32);
        }
        resampler.SetFilterParms(0.693f, 0.707f);
        // In feed mode ResamplePrepare takes an input sample count, which the check below depends
        // on.
        resampler.SetFeedMode(true);
        resampler.SetRates(inputFormat.SampleRate, outputRate);
    }

    public IReadOnlyList<AudioFrame> Process(AudioFrame frame)
    {
        if (finished) throw new InvalidOperationException("Converter đã kết thúc.");
        // Rejecting frames over one second keeps each call's output within the converted buffer.
        if (frame.Format != inputFormat || frame.SampleCount > inputFormat.SampleRate)
            throw new ArgumentException("Format nguồn thay đổi hoặc frame dài hơn một giây.", nameof(frame));
        if (streamId == null)
        {
            streamId = frame.StreamId;
            generation = frame.Generation;
            timestampOrigin = frame.MonotonicTimestamp;
            nextInputSample = frame.SourceSampleIndex;
        }
        // Any gap, replay, reordering or generation change is fatal; the converter cannot resume
        // after it.
        if (frame.StreamId != streamId ||
            frame.Generation != generation ||
            frame.Sequence <= inputSequence ||
            frame.SourceSampleIndex != nextInputSample)
            throw new InvalidOperationException("Nguồn bị gián đoạn; cần converter mới cho generation mới.");

        int wanted = resampler.ResamplePrepare(frame.SampleCount, 1, out float[] input, out int inputOffset);
        if (wanted != frame.SampleCount) throw new IOException("Không cấp đủ bộ đệm resample.");
        byte[] sourcePcm = frame.CopyPcm();
        for (int i = 0; i < frame.SampleCount; i++)
        {
            double mixed = 0;
            for (int channel = 0; channel < inputFormat.Channels; channel++)
            {
                // This is the byte offset into interleaved PCM; for stereo Int16, i = 3 and
                // channel 1 give (3·2+1)·2 = 14.
                int at = (i * inputFormat.Channels + channel) * inputFormat.BytesPerSample;
                float sample = inputFormat.Encoding == PcmEncoding.Float32LittleEndian
                    ? BinaryPrimitives.ReadSingleLittleEndian(sourcePcm.AsSpan(at))
                    : BinaryPrimitives.ReadInt16LittleEndian(sourcePcm.AsSpan(at)) / 32768f;
                // A non-finite sample contributes zero, and samples are clamped to [-1, 1] unless
                // float headroom is preserved.
                mixed += !float.IsFinite(sample)
                    ? 0
                    : preserveFloatHeadroom
                        ? sample
                        : Math.Clamp(sample, -1f, 1f);
            }
            input[inputOffset + i] = (float)(mixed / inputFormat.Channels);
        }
        long inputEnd = checked(totalInputSamples + frame.SampleCount);
        // Each output packet is anchored to the source frame in which the
        // input position of its first sample falls.
        while ((Int128)nextMetadataSample * inputFormat.SampleRate / outputFormat.SampleRate < inputEnd)
        {
            if (metadataAnchors.Count >= 128)
                throw new IOException("Converter metadata buffer exceeded its bound.");
            metadataAnchors.Enqueue(frame.SourceMetadata);
            nextMetadataSample = checked(nextMetadataSample + chunkSamples);
        }
        inputSequence = frame.Sequence;
        nextInputSample += frame.SampleCount;
        totalInputSamples = inputEnd;
        // ResampleOut mutates total_samples_out. Cap this call by the reference
        // rounded total too, otherwise accumulated double error can skip a sample.
        long referenceAfter = totalInputSamples * outputFormat.SampleRate / inputFormat.SampleRate;
        long outputCap = referenceAfter - outputSamples - pendingSamples;
        int produced = resampler.ResampleOut(
            converted,
            0,
            wanted,
            (int)Math.Min(converted.Length, outputCap),
            1);
        return Pack(converted.AsSpan(0, produced));
    }

    public IReadOnlyList<AudioFrame> Finish()
    {
        // A repeated Finish returns nothing, and Process after Finish throws.
        if (finished) return Array.Empty<AudioFrame>();
        finished = true;
        // If no frame was ever processed, there is nothing to drain.
        if (streamId == null) return Array.Empty<AudioFrame>();
        // Round the expected total up so accumulated resampler rounding is covered.
        long expectedOutputSamples = checked((long)(
            ((Int128)totalInputSamples * outputFormat.SampleRate + inputFormat.SampleRate - 1) /
            inputFormat.SampleRate));
        int produced;
        if (digitalSincSize != 0)
        {
            // The sinc path has no sample-exact drain: feed one filter length
            // of silence and cap the output at the expected total.
            int wanted = resampler.ResamplePrepare(digitalSincSize, 1, out float[] input, out int inputOffset);
            // The prepared input area is zeroed so that the filter is fed silence.
            Array.Clear(input, inputOffset, wanted);
            long remaining = Math.Max(0, expectedOutputSamples - outputSamples - pendingSamples);
            produced = resampler.ResampleOut(
                converted,
                0,
                wanted,
                (int)Math.Min(converted.Length, remaining),
                1);
        }
        else
        {
            // ResampleOut drains on a call without input; the prepared input
            // pointer is never read.
            resampler.ResamplePrepare(128, 1, out _, out _);
            produced = resampler.ResampleOut(converted, 0, 0, converted.Length, 1);
        }
        // The expected-total cap applies to both drain paths.
        produced = (int)Math.Min(produced, Math.Max(0, expectedOutputSamples - outputSamples - pendingSamples));
        List<AudioFrame> frames = Pack(converted.AsSpan(0, produced)).ToList();
        // A trailing packet shorter than chunkSamples is still emitted and consumes an anchor.
        if (pendingSamples > 0) frames.Add(Emit());
        return frames;
    }

    private IReadOnlyList<AudioFrame> Pack(ReadOnlySpan<float> samples)
    {
        List<AudioFrame> frames = new();
        foreach (float value in samples)
        {
            float bounded = float.IsFinite(value) ? Math.Clamp(value, -1, 1) : 0;
            // Negative values scale by 32768 and positive ones by 32767, unless the Int16 scale is
            // preserved, in which case 1.0 becomes 32768 and then clamps to 32767. Math.Round
            // rounds halves to even, so 0.5·32767 = 16383.5 becomes 16384.
            short scaled = (short)Math.Clamp(
                Math.Round(bounded * (preservePcm16Scale || bounded < 0 ? 32768 : 32767)),
                short.MinValue,
                short.MaxValue);
            BinaryPrimitives.WriteInt16LittleEndian(pending.AsSpan(pendingSamples * 2), scaled);
            if (++pendingSamples == chunkSamples) frames.Add(Emit());
        }
        return frames;
    }

    private AudioFrame Emit()
    {
        // Timestamps are in Stopwatch ticks derived from output position; for example, 16000
        // emitted samples at 16 kHz put the packet one Stopwatch.Frequency after the origin.
        long timestamp = timestampOrigin +
            (long)(outputSamples * (double)Stopwatch.Frequency / outputFormat.SampleRate);
        // The packet's source sample index is outputSamples before this packet is added, and
        // sequence counts packets from 0.
        AudioFrame frame = new(streamId!.Value, generation, sequence++, timestamp, outputSamples,
            outputFormat, pending.AsSpan(0, pendingSamples * 2), null);
        // A missing anchor throws, while a null anchor just leaves the packet without source
        // metadata.
        if (!metadataAnchors.TryDequeue(out AudioSourceFrameMetadata? source))
            throw new IOException("Converter packet has no source anchor.");
        if (source != null) frame = frame.WithSourceMetadata(source);
        outputSamples += pendingSamples;
        pendingSamples = 0;
        return frame;
    }
}
