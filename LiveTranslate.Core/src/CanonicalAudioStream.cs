/*
 * Turns native frames from a capture lease into canonical batches through one source processor,
 * for a single reader at a time. ReadAsync takes a native frame from the capture queue, checks
 * that it belongs to the selected capture session, times the processor call with the clock,
 * validates the frames that come back, and records counters and latency percentiles in an
 * immutable snapshot. When the queue yields null after the producer has completed, the processor
 * is flushed once and its terminal batch is validated and counted. The gate lock guards the reader
 * and disposal state, and measurementsGate guards the counters, the latency window and the
 * snapshot. DisposeAsync cancels a pending read, waits for it to end, then disposes the capture.
 */
using System.Linq;

namespace LiveTranslate.Core;

public sealed record AudioSourceProcessingSnapshot
{
    public AudioSourceProcessingSnapshot(
        Guid StreamId,
        AudioGeneration Generation,
        AudioInputSourceDescriptor Source,
        PcmFormat NativeFormat,
        PcmFormat CanonicalFormat,
        long NativePackets,
        long NativeSamples,
        long CanonicalPackets,
        long CanonicalSamples,
        long Discontinuities,
        long DroppedOrReorderedFrames,
        int ProcessingWindowSamples,
        long InvalidProcessingMeasurements,
        double? ProcessingP50Ms,
        double? ProcessingP95Ms,
        long? ProcessingTimestamp)
    {
        this.StreamId = StreamId;
        this.Generation = Generation;
        this.Source = Source;
        this.NativeFormat = NativeFormat;
        this.CanonicalFormat = CanonicalFormat;
        this.NativePackets = NativePackets;
        this.NativeSamples = NativeSamples;
        this.CanonicalPackets = CanonicalPackets;
        this.CanonicalSamples = CanonicalSamples;
        this.Discontinuities = Discontinuities;
        this.DroppedOrReorderedFrames = DroppedOrReorderedFrames;
        this.ProcessingWindowSamples = ProcessingWindowSamples;
        this.InvalidProcessingMeasurements = InvalidProcessingMeasurements;
        this.ProcessingP50Ms = ProcessingP50Ms;
        this.ProcessingP95Ms = ProcessingP95Ms;
        this.ProcessingTimestamp = ProcessingTimestamp;
    }

    public Guid StreamId { get; init; }
    public AudioGeneration Generation { get; init; }
    public AudioInputSourceDescriptor Source { get; init; }
    public PcmFormat NativeFormat { get; init; }
    public PcmFormat CanonicalFormat { get; init; }
    public long NativePackets { get; init; }
    public long NativeSamples { get; init; }
    public long CanonicalPackets { get; init; }
    public long CanonicalSamples { get; init; }
    public long Discontinuities { get; init; }
    public long DroppedOrReorderedFrames { get; init; }
    public int ProcessingWindowSamples { get; init; }
    public long InvalidProcessingMeasurements { get; init; }
    /// <summary>
    /// The percentiles stay null until the latency window holds at least 16 samples, and
    /// ResetProcessingMeasurements sets them back to null.
    /// </summary>
    public double? ProcessingP50Ms { get; init; }
    public double? ProcessingP95Ms { get; init; }
    /// <summary>
    /// Clock ticks at the end of the last timed Process call that entered the latency window; null
    /// when that call was rejected or measured before a reset.
    /// </summary>
    public long? ProcessingTimestamp { get; init; }
    /// <summary>
    /// True when channels were reduced, for example 2 native channels to 1 canonical channel.
    /// </summary>
    public bool Downmixed => NativeFormat.Channels > CanonicalFormat.Channels;
    /// <summary>
    /// True for any rate change, for example 48000 Hz native to 16000 Hz canonical.
    /// </summary>
    public bool Resampled => NativeFormat.SampleRate != CanonicalFormat.SampleRate;
}

/// <summary>
/// Exactly one source processor consumes one native stream.
/// </summary>
public interface IAudioSourceProcessor : IDisposable
{
    PcmFormat OutputFormat { get; }
    CanonicalAudioBatch Process(AudioFrame native);
    /// <summary>
    /// A null result from the default implementation ends the stream with no flush batch; ReadAsync
    /// returns null for it.
    /// </summary>
    CanonicalAudioBatch Finish() => null;
    QuickAudioProcessingSnapshot MicrophoneProcessing => null;
}

/// <summary>
/// Application-facing audio source contract with a single reader.
/// After input ends, the processor is finished once and then returns
/// terminal. Dispose cancels the pending read, waits for it and disposes the capture.
/// </summary>
public sealed class CanonicalAudioStream : IAsyncDisposable
{
    private readonly IAudioInputCaptureLease capture;
    private readonly IAudioSourceProcessor processor;
    private readonly IAudioMasterClock processingClock;
    /// <summary>
    /// Cancelled on disposal and linked into every read, so a read blocked on the capture queue
    /// ends when the stream is disposed.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly object gate = new();
    private readonly Queue<double> processingTimes = new();
    private readonly object measurementsGate = new();
    /// <summary>
    /// Completed when the read in progress ends; disposal waits on its task before it disposes the
    /// capture.
    /// </summary>
    private TaskCompletionSource? reading;
    /// <summary>
    /// Set exactly once; a non-null value means the stream is disposed and new reads throw.
    /// </summary>
    private Task? disposal;
    private bool inputFinished;
    /// <summary>
    /// Incremented on reset, so timings that started before a reset are kept out of the new window.
    /// </summary>
    private long measurementEpoch;
    private long nativePackets;
    private long nativeSamples;
    private long canonicalPackets;
    private long canonicalSamples;
    private long discontinuities;
    private long invalidProcessingMeasurements;
    /// <summary>
    /// Stays null until the first native frame is processed; the flush path only updates an
    /// existing snapshot.
    /// </summary>
    private AudioSourceProcessingSnapshot processingSnapshot;

    public CanonicalAudioStream(
        IAudioInputCaptureLease capture,
        IAudioSourceProcessor processor,
        IAudioMasterClock processingClock = null)
    {
        this.capture = capture;
        this.processor = processor;
        this.processingClock = processingClock ?? AudioMasterClock.Instance;
        // Frequency is the divisor in the tick-to-millisecond conversion, so it must be positive.
        if (this.processingClock.Frequency <= 0)
            throw new ArgumentOutOfRangeException(nameof(processingClock));
        processor.OutputFormat.Validate();
        capture.AttachProcessor(processor);
    }

    /// <summary>
    /// Returns null until the first native frame has been observed, despite the null-forgiving
    /// operator.
    /// </summary>
    public AudioSourceProcessingSnapshot ProcessingSnapshot =>
        Volatile.Read(ref processingSnapshot)!;
    public AudioInputSourceDescriptor Source =>
        capture.Selection.Source;
    public PcmFormat Format => processor.OutputFormat;
    public PcmFormat NativeFormat => capture.Format;
    public Guid StreamId => capture.StreamId;
    public Task CaptureCompletion => capture.Completion;
    public AudioQueueSnapshot CaptureQueue => capture.Frames.Snapshot;
    public AudioCaptureProcessingInfo CaptureProcessing =>
        capture.CaptureProcessing;
    public ChromeAudioSourceHealthSnapshot ChromeHealth
    {
        get
        {
            var health = capture.ChromeHealth;
            // Health is exposed only for Chrome tab sources whose report matches the current
            // stream id, generation, capture identity and native format, so a report from another
            // capture session yields null.
            return Source.Selection.Type == AudioInputSourceType.ChromeTab
                && health is not null
                && health.StreamId == capture.StreamId
                && health.Generation == capture.Generation
                && health.CaptureIdentity ==
                    capture.SourceMetadata.CaptureIdentity
                && health.Format == NativeFormat
                    ? health
                    : null;
        }
    }
    public QuickAudioProcessingSnapshot MicrophoneProcessing =>
        processor.MicrophoneProcessing;

    public async ValueTask<CanonicalAudioBatch> ReadAsync(
        CancellationToken cancellationToken = default)
    {
        TaskCompletionSource completed;
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposal is not null, this);
            if (reading is not null)
                throw new InvalidOperationException("Canonical stream chỉ có một reader.");
            // Continuations run asynchronously because the task is completed while gate is held,
            // so a waiting disposal does not run inline under the lock.
            reading = completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                lifetime.Token, cancellationToken);
            var native = await capture.Frames.ReadAsync(linked.Token).ConfigureAwait(false);
            // A frame that arrives just as cancellation fires is discarded instead of processed.
            linked.Token.ThrowIfCancellationRequested();
            if (native is null)
            {
                // Later reads return null without touching the processor, so Finish runs at most
                // once.
                if (inputFinished)
                    return null;
                inputFinished = true;
                // inputFinished is already set here, so when the producer has not completed, no
                // flush is attempted on this read or on later ones.
                if (!capture.Frames.IsProducerCompleted)
                    return null;
                var final = processor.Finish();
                if (final is null)
                    return null;
                // A flush batch must be final and must not claim native samples that were never
                // counted as input.
                if (!final.IsFinal || final.Observation.NativeSamples != 0)
                    throw new IOException(
                        "Source processor flush phải là terminal batch không có native samples mới.");
                ValidateFrames(final, capture.SourceMetadata, capture.Generation);
                lock (measurementsGate)
                {
                    canonicalPackets += final.Frames.Count;
                    canonicalSamples += final.Frames.Sum(frame => frame.SampleCount);
                    var snapshot = processingSnapshot;
                    // Only the canonical counters are replaced, and only when an earlier frame
                    // already created a snapshot.
                    if (snapshot is not null)
                        Volatile.Write(
                            ref processingSnapshot,
                            snapshot with
                            {
                                CanonicalPackets = canonicalPackets,
                                CanonicalSamples = canonicalSamples,
                            });
                }
                return final;
            }
            // Frames without their own metadata inherit the capture's metadata, and the identity
            // fields of either must match the capture.
            var metadata = native.SourceMetadata ?? capture.SourceMetadata;
            if (native.StreamId != capture.StreamId
                || native.Generation != capture.Generation
                || native.Format != NativeFormat
                || metadata.SourceId != capture.SourceMetadata.SourceId
                || metadata.SourceType != capture.SourceMetadata.SourceType
                || metadata.ProcessingProfile != capture.SourceMetadata.ProcessingProfile
                || metadata.CaptureIdentity != capture.SourceMetadata.CaptureIdentity)
                throw new IOException(
                    "Frame không thuộc capture session đã chọn.");
            var tracedNative = native.WithSourceMetadata(metadata);
            // The epoch is read before timing starts, so a reset during Process makes this
            // measurement stale.
            var epoch = Volatile.Read(ref measurementEpoch);
            var started = processingClock.GetTimestamp();
            var batch = processor.Process(tracedNative);
            var ended = processingClock.GetTimestamp();
            ValidateFrames(batch, metadata, native.Generation);
            ObserveProcessing(native, batch, started, ended, epoch);
            // The observation is re-stamped with the native frame's stream id, generation and
            // sequence, whatever values the processor set.
            return batch with
            {
                Observation = batch.Observation with
                {
                    StreamId = native.StreamId,
                    Generation = native.Generation,
                    Sequence = native.Sequence
                }
            };
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so a second read can start
            // afterwards and a pending DisposeAsync can continue.
            lock (gate)
            {
                reading = null;
                completed.TrySetResult();
            }
        }
    }

    private void ValidateFrames(
        CanonicalAudioBatch batch,
        AudioSourceFrameMetadata metadata,
        AudioGeneration generation)
    {
        // Both the canonical frames and the source recording frames must carry this stream's id,
        // the given generation, the same source identity fields and the canonical output format.
        foreach (var frame in batch.Frames.Concat(batch.SourceRecordingFrames))
        {
            if (frame.StreamId != StreamId
                || frame.Generation != generation
                || frame.SourceMetadata is null
                || frame.SourceMetadata.SourceId != metadata.SourceId
                || frame.SourceMetadata.CaptureIdentity != metadata.CaptureIdentity
                || frame.SourceMetadata.SourceType != metadata.SourceType
                || frame.SourceMetadata.ProcessingProfile != metadata.ProcessingProfile
                || frame.Format != Format)
                throw new IOException("Source processor trả frame sai định danh hoặc format.");
        }
    }

    /// <summary>
    /// Clears only the latency window and its derived fields; the packet, sample, discontinuity and
    /// invalid-measurement counters keep their totals.
    /// </summary>
    public void ResetProcessingMeasurements()
    {
        lock (measurementsGate)
        {
            Interlocked.Increment(ref measurementEpoch);
            processingTimes.Clear();
            var snapshot = processingSnapshot;
            if (snapshot is not null)
                Volatile.Write(
                    ref processingSnapshot,
                    snapshot with
                    {
                        ProcessingWindowSamples = 0,
                        ProcessingP50Ms = null,
                        ProcessingP95Ms = null,
                        ProcessingTimestamp = null,
                    });
        }
    }

    private void ObserveProcessing(
        AudioFrame native,
        CanonicalAudioBatch batch,
        long started,
        long ended,
        long epoch)
    {
        lock (measurementsGate)
            ObserveProcessingLocked(native, batch, started, ended, epoch);
    }

    private void ObserveProcessingLocked(
        AudioFrame native,
        CanonicalAudioBatch batch,
        long started,
        long ended,
        long epoch)
    {
        // A negative start or a clock that went backwards is counted as an invalid measurement.
        var validElapsed = started >= 0 && ended >= started;
        var currentEpoch = epoch == measurementEpoch;
        // Three outcomes: a valid current timing enters the window; an invalid timing is counted
        // and empties the window; a valid but stale timing is dropped silently.
        if (validElapsed && currentEpoch)
        {
            // For example, 480 ticks at a frequency of 1,000,000 Hz gives 480 * 1000 / 1,000,000 =
            // 0.48 ms.
            processingTimes.Enqueue((ended - started) * 1000.0 / processingClock.Frequency);
            // The window keeps only the 128 most recent timings.
            while (processingTimes.Count > 128)
                processingTimes.Dequeue();
        }
        else if (!validElapsed)
        {
            invalidProcessingMeasurements++;
            processingTimes.Clear();
        }
        nativePackets++;
        nativeSamples += native.SampleCount;
        canonicalPackets += batch.Frames.Count;
        canonicalSamples += batch.Frames.Sum(frame => frame.SampleCount);
        if (batch.Observation.Discontinuity)
            discontinuities++;
        double? p50 = null;
        double? p95 = null;
        // Nearest-rank percentiles: with 16 samples p50 is sorted[7] and p95 is sorted[15], the
        // maximum; with 128 samples they are sorted[63] and sorted[121].
        if (processingTimes.Count >= 16)
        {
            var sorted = processingTimes.OrderBy(ms => ms).ToArray();
            p50 = sorted[(int)Math.Ceiling(sorted.Length * 0.50) - 1];
            p95 = sorted[(int)Math.Ceiling(sorted.Length * 0.95) - 1];
        }
        // The snapshot is rebuilt on every frame; DroppedOrReorderedFrames is taken from this
        // batch alone and is not accumulated.
        ref var snapshot = ref processingSnapshot;
        Volatile.Write(ref snapshot, new AudioSourceProcessingSnapshot(
            StreamId,
            capture.Generation,
            Source,
            NativeFormat,
            Format,
            nativePackets,
            nativeSamples,
            canonicalPackets,
            canonicalSamples,
            discontinuities,
            batch.Observation.DroppedOrReorderedFrames,
            processingTimes.Count,
            invalidProcessingMeasurements,
            p50,
            p95,
            validElapsed && currentEpoch ? ended : null));
    }

    public ValueTask DisposeAsync()
    {
        lock (gate)
        {
            // Idempotent: the first call captures the pending read, if any, and starts disposal,
            // and every later call returns that same task.
            return new ValueTask(
                disposal ??= DisposeCoreAsync(
                    reading?.Task ?? Task.CompletedTask));
        }
    }

    private async Task DisposeCoreAsync(Task readCompletion)
    {
        // Cancelling first unblocks a pending read so it can complete before the capture under it
        // is disposed.
        lifetime.Cancel();
        await readCompletion.ConfigureAwait(false);
        try
        {
            await capture.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // Runs even if capture disposal throws, so the cancellation source is always released.
            lifetime.Dispose();
        }
    }
}
