/*
 * Converts native-format frames from a single capture stream into the output format through a
 * replaceable converter. It renumbers output frames with a running sequence and sample positions
 * scaled to the output rate. Process locks onto the stream, generation and source identity of the
 * first frame and throws on any later change. Late or overlapping frames are counted as dropped
 * and yield an empty batch. A jump in sample index or sequence, or a reported discontinuity,
 * starts a fresh converter anchored at the new position. Finish flushes the converter once, and
 * after it Process throws.
 */
namespace LiveTranslate.Core;

public sealed class DigitalAudioSourceProcessor : IAudioSourceProcessor, IDisposable
{
    private readonly IAudioFrameConverterFactory converters;
    private readonly PcmFormat nativeFormat;
    private readonly int packetMilliseconds;
    private IAudioFrameConverter converter;
    private Guid? streamId;
    private AudioGeneration generation;
    private AudioSourceFrameMetadata? source;
    private long nextNativeSample;
    private long previousSequence = -1;
    private long sequence, conversionSampleOrigin, dropped;
    private long? converterFirstSample;
    private bool disposed, finished;
    private AudioInputObservation? lastObservation;
    private AudioSourceFrameMetadata? lastMetadata;
    public PcmFormat OutputFormat { get; }
    public DigitalAudioSourceProcessor(IAudioFrameConverterFactory converters, PcmFormat nativeFormat,
        PcmFormat outputFormat, int packetMilliseconds = 100)
    {
        nativeFormat.Validate();
        outputFormat.Validate();
        // The packet length must be 10 to 100 ms; the same value is passed to every converter
        // created here.
        if (packetMilliseconds is < 10 or > 100) throw new ArgumentOutOfRangeException(nameof(packetMilliseconds));
        this.converters = converters;
        this.nativeFormat = nativeFormat;
        OutputFormat = outputFormat;
        this.packetMilliseconds = packetMilliseconds;
        converter = converters.CreateDigital(nativeFormat, outputFormat, packetMilliseconds);
    }
    public CanonicalAudioBatch Process(AudioFrame native)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (finished) throw new InvalidOperationException("Digital source processor đã kết thúc.");
        // A frame may hold at most one second of native samples, and it must carry source metadata
        // with a defined profile.
        if (native.Format != nativeFormat || native.SampleCount > nativeFormat.SampleRate ||
            native.SourceMetadata is null || !Enum.IsDefined(native.SourceMetadata.ProcessingProfile))
            throw new IOException("Digital processor yêu cầu frame đúng format/profile và source metadata.");
        var metadata = native.SourceMetadata;
        if (!streamId.HasValue)
        {
            streamId = native.StreamId;
            generation = native.Generation;
            source = metadata;
            // The start index is scaled to the output rate; for example, native index 48000 at 48
            // kHz becomes 16000 at 16 kHz.
            conversionSampleOrigin = ScaleSamples(native.SourceSampleIndex);
            converterFirstSample = null;
            nextNativeSample = native.SourceSampleIndex;
        }
        if (native.StreamId != streamId || native.Generation != generation ||
            metadata.SourceId != source!.SourceId || metadata.CaptureIdentity != source.CaptureIdentity ||
            metadata.SourceType != source.SourceType || metadata.ProcessingProfile != source.ProcessingProfile)
            throw new IOException("Nguồn hoặc generation thay đổi trong capture session.");
        // Rejected frames leave the sequence and sample state untouched, so the next in-order
        // frame still continues without a gap.
        if (native.Sequence <= previousSequence || native.SourceSampleIndex < nextNativeSample)
        {
            dropped++;
            return Batch(native, [], false);
        }
        // The sequence check is skipped while previousSequence is still -1, so the first frame
        // never counts as a gap by sequence.
        var gap = native.SourceSampleIndex != nextNativeSample ||
            (native.CaptureObservation?.Discontinuity ?? false) ||
            (previousSequence >= 0 && native.Sequence != previousSequence + 1);
        if (gap)
        {
            // The previous converter is replaced without calling Finish on it, and output
            // positions are re-anchored at the new start.
            converter = converters.CreateDigital(nativeFormat, OutputFormat, packetMilliseconds);
            conversionSampleOrigin = ScaleSamples(native.SourceSampleIndex);
            converterFirstSample = null;
        }
        previousSequence = native.Sequence;
        nextNativeSample = checked(native.SourceSampleIndex + native.SampleCount);
        lastMetadata = metadata;
        // Stored so that Finish can build its final batch from the last accepted frame.
        lastObservation = new AudioInputObservation(native.MonotonicTimestamp, TimeSpan.Zero, native.Format,
            default, null, false, dropped, nextNativeSample, 0, native.StreamId, native.Generation,
            native.Sequence);
        var frames = MapFrames(converter.Process(native), metadata);
        return Batch(native, frames, gap);
    }
    private AudioFrame[] MapFrames(IReadOnlyList<AudioFrame> frames, AudioSourceFrameMetadata metadata) =>
        frames.Select(frame =>
        {
            // Positions are relative to the converter's first output index; with origin 16000 and
            // first index 0, a frame at 320 maps to 16320.
            var first = converterFirstSample ??= frame.SourceSampleIndex;
            var output = frame.SourceMetadata is null ? frame.WithSourceMetadata(metadata) : frame;
            // The output sequence keeps counting across converter resets, so downstream numbering
            // stays continuous.
            return output.WithSourcePosition(sequence++,
                checked(conversionSampleOrigin + frame.SourceSampleIndex - first));
        }).ToArray();
    public CanonicalAudioBatch? Finish()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (finished) return null;
        finished = true;
        var frames = converter.Finish();
        // Returns null when the flush yields nothing; finished is already set, so later calls also
        // return null.
        if (frames.Count == 0) return null;
        if (lastMetadata is null || lastObservation is null) throw new IOException("Converter flush không có nguồn đã xử lý.");
        var output = MapFrames(frames, lastMetadata);
        return new CanonicalAudioBatch(output, output, lastObservation) { IsFinal = true };
    }
    /// <summary>
    /// Int128 keeps the product from overflowing, division truncates, and checked throws if the
    /// result exceeds long.
    /// </summary>
    private long ScaleSamples(long nativeSamples) => checked((long)((Int128)nativeSamples * OutputFormat.SampleRate / nativeFormat.SampleRate));
    /// <summary>
    /// Per-frame observations carry a default stream id and generation and a zero sequence, unlike
    /// the one stored for Finish.
    /// </summary>
    private CanonicalAudioBatch Batch(AudioFrame native, IReadOnlyList<AudioFrame> frames, bool gap) =>
        new(frames, frames, new AudioInputObservation(native.MonotonicTimestamp, native.Duration, native.Format,
            native.MeasureSignal(), native.CaptureObservation, gap, dropped, native.SourceSampleIndex,
            native.SampleCount, default, default, 0));
    /// <summary>
    /// Dispose only sets the flag that makes later Process and Finish calls throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose() => disposed = true;
}
