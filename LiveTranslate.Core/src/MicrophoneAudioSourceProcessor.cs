/*
 * Converts native microphone frames into a baseline stream in the output format, and passes that
 * baseline through an optional quick front end to produce a second frame set. Process checks each
 * frame's format and profile and detects gaps in sample index or sequence. On the first frame or
 * after a gap it re-anchors the baseline's position, and after a gap it also rebuilds the
 * converter. MapBaseline stamps every baseline frame with a running sequence and sample position.
 * Finish flushes the converter and front end once. Dispose releases the front end.
 */
using System.Linq;
using System.Numerics;

namespace LiveTranslate.Core;

/// <summary>
/// Verbatim microphone baseline plus quick-profile projections derived from the same owned buffer.
/// </summary>
public sealed class MicrophoneAudioSourceProcessor : IAudioSourceProcessor, IDisposable
{
    private readonly IAudioFrameConverterFactory converters;
    private readonly PcmFormat nativeFormat;
    private readonly IQuickAudioFrontEnd? frontEnd;
    private IAudioFrameConverter converter;
    private bool disposed;
    private bool finished;
    private AudioSourceFrameMetadata? lastMetadata;
    private AudioInputObservation? lastObservation;
    private long baselineSequence;
    private long baselineOrigin;
    private long baselineSamples;
    /// <summary>
    /// The -1 values mean no frame has been processed yet. Process uses this to anchor the baseline
    /// on its first frame.
    /// </summary>
    private long nextNativeSample = -1;
    private long previousSequence = -1;

    public PcmFormat OutputFormat { get; }

    /// <summary>Bounded diagnostic snapshot of the current continuous quick projection.</summary>
    public QuickAudioProcessingSnapshot? MicrophoneProcessing => frontEnd?.Snapshot;

    public MicrophoneAudioSourceProcessor(IAudioFrameConverterFactory converters, PcmFormat nativeFormat, PcmFormat outputFormat, IQuickAudioFrontEnd? frontEnd)
    {
        this.converters = converters;
        this.nativeFormat = nativeFormat;
        OutputFormat = outputFormat;
        this.frontEnd = frontEnd;
        converter = converters.Create(nativeFormat, outputFormat, chunkMilliseconds: 100);
    }

    public CanonicalAudioBatch Process(AudioFrame native)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (finished)
        {
            throw new InvalidOperationException("Microphone source processor đã kết thúc.");
        }
        // Frames must match the native format given at construction and carry Microphone metadata.
        // Anything else is rejected with an IOException.
        if (native.Format != nativeFormat || native.SourceMetadata is not { ProcessingProfile: AudioSourceProcessingProfile.Microphone })
        {
            throw new IOException("Microphone processor nhận sai format hoặc profile.");
        }
        // A gap is detected when the sample index does not continue the previous frame, when the
        // sequence skips a number, or when the capture layer reports a discontinuity.
        var discontinuity = nextNativeSample >= 0 && (native.SourceSampleIndex != nextNativeSample ||
                                                      native.Sequence != previousSequence + 1 ||
                                                      native.CaptureObservation?.Discontinuity == true);
        if (nextNativeSample < 0 || discontinuity)
        {
            if (discontinuity)
            {
                // A fresh converter drops samples buffered from before the gap, so they are not
                // joined to audio after it.
                converter = converters.Create(nativeFormat, OutputFormat, chunkMilliseconds: 100);
            }
            // Maps the native sample index onto the output rate. Int128 keeps the product from
            // overflowing. For example, index 96,000 at 48 kHz becomes 32,000 at 16 kHz.
            baselineOrigin = checked((long)((Int128)native.SourceSampleIndex * OutputFormat.SampleRate / nativeFormat.SampleRate));
            baselineSamples = 0;
        }
        nextNativeSample = checked(native.SourceSampleIndex + native.SampleCount);
        previousSequence = native.Sequence;
        lastMetadata = native.SourceMetadata;
        // Finish reuses this observation as the final batch's observation: zero duration and
        // count, positioned at the next expected native sample.
        lastObservation = new AudioInputObservation(native.MonotonicTimestamp, TimeSpan.Zero, native.Format, default, null, false, 0, nextNativeSample, 0, native.StreamId, native.Generation, native.Sequence);

        var baseline = MapBaseline(converter.Process(native), native.SourceMetadata);
        // Without a front end, the quick frames are the baseline frames themselves.
        var quick = frontEnd?.Process(native, baseline) ?? baseline;
        return new CanonicalAudioBatch(
            quick.Select(frame => frame.SourceMetadata is null ? frame.WithSourceMetadata(native.SourceMetadata) : frame).ToArray(),
            baseline,
            new AudioInputObservation(native.MonotonicTimestamp, native.Duration, native.Format, native.MeasureSignal(), native.CaptureObservation, discontinuity, 0,
                native.SourceSampleIndex, native.SampleCount, native.StreamId, native.Generation, native.Sequence));
    }

    private AudioFrame[] MapBaseline(IReadOnlyList<AudioFrame> frames, AudioSourceFrameMetadata metadata)
    {
        return frames.Select(frame =>
        {
            var enriched = frame.SourceMetadata is null ? frame.WithSourceMetadata(metadata) : frame;
            // The sequence is never reset, not even after a gap, while the sample position
            // restarts from the re-anchored origin.
            var result = enriched.WithSourcePosition(baselineSequence++, checked(baselineOrigin + baselineSamples));
            baselineSamples = checked(baselineSamples + frame.SampleCount);
            return result;
        }).ToArray();
    }

    public CanonicalAudioBatch? Finish()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (finished)
        {
            return null;
        }

        finished = true;
        // If no frame was ever processed, there is nothing to flush and no metadata to attach.
        if (lastMetadata is null || lastObservation is null)
        {
            return null;
        }
        var baseline = MapBaseline(converter.Finish(), lastMetadata);
        var quick = (frontEnd?.Finish(baseline) ?? baseline).Select(frame => frame.SourceMetadata is null ? frame.WithSourceMetadata(lastMetadata) : frame).ToArray();
        // A batch is returned only when a flush produced frames, and it is marked IsFinal.
        return baseline.Length == 0 && quick.Length == 0
            ? null
            : new CanonicalAudioBatch(quick, baseline, lastObservation) { IsFinal = true };
    }

    public void Dispose()
    {
        if (!disposed)
        {
            disposed = true;
            frontEnd?.Dispose();
        }
    }
}
