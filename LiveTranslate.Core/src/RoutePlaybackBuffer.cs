/*
 * Holds a bounded FIFO of PCM chunks between a producer that enqueues audio frames for one stream
 * and generation and a playback reader that pulls frame-aligned blocks. A single lock guards all
 * mutable state. Async producers park on one shared completion source, which reads and clears
 * complete whenever bytes are freed or the buffer ends. Reads wait for the prebuffer, then copy
 * queued bytes, apply volume or mute, and pad any shortfall with silence. Per-segment first-read
 * and last-read events are raised on the thread pool, never under the lock. An overflowing frame
 * clears the queue and leaves the buffer Backlogged.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;

namespace LiveTranslate.Core;

public sealed class RoutePlaybackBuffer
{
    /// <summary>
    /// One waiter shared by every parked producer. It is created lazily under the lock and reset to
    /// null when signalled, so the next wait gets a fresh task.
    /// </summary>
    private TaskCompletionSource? capacityChanged;
    private readonly object gate = new();
    private readonly Queue<PlaybackChunk> chunks = new();
    /// <summary>
    /// Segments whose FirstSegmentRead has already been queued, so each segment fires once until it
    /// finishes.
    /// </summary>
    private readonly HashSet<Guid> reportedSegments = [];
    /// <summary>
    /// Segments marked complete while some of their chunks are still queued; they finish when Read
    /// dequeues the last of those chunks.
    /// </summary>
    private readonly HashSet<Guid> completedSegments = [];
    /// <summary>
    /// Timestamp of the latest byte read for each reported segment, handed to LastSegmentRead when
    /// the segment finishes.
    /// </summary>
    private readonly Dictionary<Guid, long> lastSegmentReads = [];
    private readonly Guid streamId;
    private readonly AudioGeneration generation;
    /// <summary>
    /// Maximum queued bytes, always a whole number of sample frames.
    /// </summary>
    private readonly long capacity;
    private readonly long prebufferBytes;
    private long queued;
    /// <summary>
    /// Starts at -1 so sequence 0 is accepted first; accepted sequences must strictly increase.
    /// </summary>
    private long lastSequence = -1;
    private long underruns;
    /// <summary>
    /// Bytes already consumed from the chunk at the head of the queue.
    /// </summary>
    private int headOffset;
    private bool muted;
    private int volume = 100;
    private long acceptedBytes;
    private long rejectedFrames;
    private long readCalls;
    private long consumedBytes;
    private long lastReadAt;
    private long lastEnqueueAt;
    private long lastNonSilentAt;
    private long maxQueuedBytes;
    private long discardedBytes;
    private long startupSilenceFrames;
    private long streamingSilenceFrames;
    private long emptyReads;
    private long partialReads;
    public AudioGeneration Generation => generation;
    public event Action<Guid, long>? FirstSegmentRead;
    public event Action<Guid, long>? LastSegmentRead;
    private readonly IAudioMasterClock? queueClock;
    private long queueMeasuredChunks;
    private long queueInvalidMeasurements;
    private long? queueReadTimestamp;
    private double? lastQueueWaitMs;
    public Guid DiagnosticId { get; } = Guid.NewGuid();
    private double peakAfterGain;
    private PlaybackBufferState state;

    public RoutePlaybackBuffer(Guid streamId, AudioGeneration generation, PcmFormat format,
        TimeSpan prebuffer, TimeSpan maximumDuration, long maximumBytes,
        IAudioMasterClock? queueClock = null)
    {
        format.Validate();
        if (queueClock is not null && queueClock.Frequency <= 0)
            throw new ArgumentOutOfRangeException(nameof(queueClock));
        this.queueClock = queueClock;
        if (streamId == Guid.Empty || generation.Session < 0 || generation.Stream < 0
            || prebuffer < TimeSpan.Zero || maximumDuration <= TimeSpan.Zero
            || maximumBytes < format.BlockAlign)
            throw new ArgumentException("Invalid playback buffer configuration.");
        this.streamId = streamId;
        this.generation = generation;
        Format = format;
        // Example: 2 s at 48000 Hz with BlockAlign 4 gives 96000 frames, or 384000 bytes.
        // maximumBytes 100003 is trimmed to 100000, so capacity becomes 100000.
        var durationBytes = Math.Floor(maximumDuration.TotalSeconds * format.SampleRate) * format.BlockAlign;
        capacity = (long)Math.Min(maximumBytes - maximumBytes % format.BlockAlign, durationBytes);
        // Rounded up to whole frames, and checked so an overflow throws. Example: 0.0101 s at
        // 48000 Hz is 484.8 frames, which rounds to 485 frames, or 1940 bytes at BlockAlign 4.
        prebufferBytes = checked((long)Math.Ceiling(prebuffer.TotalSeconds * format.SampleRate)
                                  * format.BlockAlign);
        // A duration shorter than one frame floors to 0 bytes, which this check rejects.
        if (capacity < format.BlockAlign || prebufferBytes > capacity)
            throw new ArgumentException("Prebuffer exceeds capacity.");
    }

    public PcmFormat Format { get; }

    public int Volume
    {
        get { lock (gate) return volume; }
        set
        {
            if (value is < 0 or > 100)
                throw new ArgumentOutOfRangeException(nameof(value));
            lock (gate) volume = value;
        }
    }

    /// <summary>
    /// While chunks of the segment remain queued, completion is deferred to Read. Otherwise the
    /// last-read event is reported and the segment is forgotten now.
    /// </summary>
    public void CompleteSegment(Guid segmentId)
    {
        lock (gate)
        {
            if (ContainsQueuedSegment(segmentId))
                completedSegments.Add(segmentId);
            else
                FinishSegmentRead(segmentId);
        }
    }

    // Await route-owned capacity instead of turning a brief device stall into
    // hard loss.
    public Task<PlaybackEnqueueResult> EnqueueWhenReadyAsync(
        AudioFrame frame, Guid segmentId, CancellationToken token) =>
        EnqueueWhenReadyCoreAsync(frame, segmentId, token);

    public Task<PlaybackEnqueueResult> EnqueueWhenReadyAsync(
        AudioFrame frame, CancellationToken token) =>
        EnqueueWhenReadyCoreAsync(frame, null, token);

    /// <summary>
    /// Each pass rechecks under the lock. Anything Enqueue would settle at once, whether a
    /// rejection or a frame that fits, returns its result; only a valid frame lacking room waits.
    /// </summary>
    private async Task<PlaybackEnqueueResult> EnqueueWhenReadyCoreAsync(
        AudioFrame frame, Guid? segmentId, CancellationToken token)
    {
        for (;;)
        {
            token.ThrowIfCancellationRequested();
            Task wait;
            lock (gate)
            {
                // Every terminal condition and the normalized in-memory frame
                // check converge in Enqueue. This includes a frame larger than
                // the whole buffer instead of waiting forever for space that
                // can never exist.
                if (state is PlaybackBufferState.Draining or PlaybackBufferState.Stopped
                    or PlaybackBufferState.Backlogged
                    || frame.StreamId != streamId || frame.Generation != generation
                    || frame.Format != Format || frame.Sequence <= lastSequence
                    || frame.ByteCount > capacity || frame.ByteCount <= capacity - queued)
                    return Enqueue(frame, segmentId);
                // The task exists before the lock is released, so a signal between unlocking and
                // awaiting still completes it. The loop retries because another producer may take
                // the freed space first.
                wait = (capacityChanged ??= new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously)).Task;
            }
            await wait.WaitAsync(token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Called with the gate held. Completing the task wakes every parked producer together.
    /// </summary>
    private void SignalCapacity()
    {
        // This must mean queued bytes improved or became terminal.
        var waiter = capacityChanged;
        capacityChanged = null;
        waiter?.TrySetResult();
    }

    public bool Muted { get { lock (gate) return muted; } set { lock (gate) muted = value; } }

    public PlaybackBufferSnapshot Snapshot
    {
        get
        {
            lock (gate)
                return new(
                    state,
                    queued,
                    TimeSpan.FromSeconds(queued / (double)Format.BlockAlign / Format.SampleRate),
                    underruns, new PlaybackSilenceSnapshot(Format.SampleRate, startupSilenceFrames,
                    streamingSilenceFrames, emptyReads, partialReads),
                    queueClock is null ? null : new PlaybackQueueWaitSnapshot(queueMeasuredChunks,
                    queueInvalidMeasurements, queueReadTimestamp, lastQueueWaitMs));
        }
    }

    public Dictionary<string, object?> DiagnosticSnapshot()
    {
        // Zero means the timestamp was never set, so it reports null.
        static double? Age(long timestamp) => timestamp == 0 ? null
            : Math.Round(Stopwatch.GetElapsedTime(timestamp).TotalMilliseconds);
        lock (gate) return new Dictionary<string, object?>
        {
            ["diagnosticVersion"] = 1,
            ["playbackId"] = DiagnosticId, ["streamId"] = streamId,
            ["generation"] = generation.Session, ["streamGeneration"] = generation.Stream,
            ["bufferState"] = state.ToString(), ["queuedBytes"] = queued,
            ["queuedMs"] = Math.Round(1000.0 * queued / Format.BlockAlign / Format.SampleRate),
            ["capacityBytes"] = capacity,
            ["acceptedBytes"] = acceptedBytes,
            ["reportedSegmentCount"] = reportedSegments.Count,
            ["pendingCompletedSegmentCount"] = completedSegments.Count,
            ["pendingLastReadCount"] = lastSegmentReads.Count,
            ["maxQueuedBytes"] = maxQueuedBytes, ["discardedBytes"] = discardedBytes,
            ["rejectedFrames"] = rejectedFrames, ["readCalls"] = readCalls,
            ["consumedBytes"] = consumedBytes, ["underruns"] = underruns,
            ["startupSilenceFrames"] = startupSilenceFrames,
            ["streamingSilenceFrames"] = streamingSilenceFrames, ["emptyReads"] = emptyReads,
            ["partialReads"] = partialReads,
            ["queueWaitMeasuredChunks"] = queueClock is null ? null : queueMeasuredChunks,
            ["queueWaitInvalidMeasurements"] = queueClock is null ? null : queueInvalidMeasurements,
            ["queueWaitTimestamp"] = queueReadTimestamp,
            ["lastQueueWaitMs"] = lastQueueWaitMs,
            ["lastReadAgeMs"] = Age(lastReadAt), ["lastEnqueueAgeMs"] = Age(lastEnqueueAt),
            ["lastNonSilentAgeMs"] = Age(lastNonSilentAt), ["peakAfterGain"] = peakAfterGain,
            ["volume"] = volume, ["muted"] = muted, ["sampleRate"] = Format.SampleRate,
            ["channels"] = Format.Channels, ["encoding"] = Format.Encoding.ToString()
        };
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failing check decides the result. Every rejection
    /// increments rejectedFrames.
    /// </summary>
    public PlaybackEnqueueResult Enqueue(AudioFrame frame, Guid? segmentId = null)
    {
        PlaybackEnqueueResult Reject(PlaybackEnqueueResult result)
        {
            rejectedFrames++;
            return result;
        }
        lock (gate)
        {
            if (state is PlaybackBufferState.Draining or PlaybackBufferState.Stopped)
                return Reject(PlaybackEnqueueResult.Closed);
            if (state == PlaybackBufferState.Backlogged)
                return Reject(PlaybackEnqueueResult.Backlogged);
            if (frame.StreamId != streamId || frame.Generation != generation)
                return Reject(PlaybackEnqueueResult.Stale);
            if (frame.Format != Format)
                return Reject(PlaybackEnqueueResult.WrongFormat);
            if (frame.Sequence <= lastSequence)
                return Reject(PlaybackEnqueueResult.OutOfOrder);
            if (frame.ByteCount > capacity - queued)
            {
                // Clearing discards every queued chunk and wakes waiters, which then see
                // Backlogged and return.
                Clear();
                state = PlaybackBufferState.Backlogged;
                // The frame is rejected without admitting a partial overwrite.
                // The whole TTS request is retired as backlogged; its tail is
                // never accepted out of order after queued context has been
                // discarded.
                return Reject(PlaybackEnqueueResult.Backlogged);
            }
            // The queue-clock timestamp, when a clock is present, lets Read measure how long the
            // chunk waited.
            chunks.Enqueue(new PlaybackChunk(
                frame.CopyPcm(), segmentId, false, queueClock?.GetTimestamp()));
            queued += frame.ByteCount; lastSequence = frame.Sequence;
            acceptedBytes += frame.ByteCount;
            maxQueuedBytes = Math.Max(maxQueuedBytes, queued);
            lastEnqueueAt = Stopwatch.GetTimestamp();
            return PlaybackEnqueueResult.Accepted;
        }
    }

    /// <summary>
    /// Queues at most one test tone at a time. The tone must be non-empty and frame-aligned. It
    /// carries no sequence, segment or timestamp, so it skips ordering checks and wait measurement.
    /// </summary>
    internal bool EnqueueTestTone(ReadOnlySpan<byte> pcm)
    {
        lock (gate)
            if (state is PlaybackBufferState.Draining or PlaybackBufferState.Stopped
                    or PlaybackBufferState.Backlogged
                || pcm.IsEmpty || pcm.Length % Format.BlockAlign != 0 || pcm.Length > capacity - queued
                || chunks.Any(static chunk => chunk.TestTone))
                return false;
            else
            {
                chunks.Enqueue(new PlaybackChunk(pcm.ToArray(), null, true));
                queued += pcm.Length; acceptedBytes += pcm.Length;
                maxQueuedBytes = Math.Max(maxQueuedBytes, queued);
                lastEnqueueAt = Stopwatch.GetTimestamp();
                return true;
            }
    }

    /// <summary>
    /// Rotates the queue exactly once, dropping tone chunks and keeping the other chunks in order.
    /// </summary>
    internal bool StopTestTone()
    {
        lock (gate)
        {
            var count = chunks.Count; var inspectedHead = headOffset; var removed = false;
            for (var i = 0; i < count; i++)
            {
                var chunk = chunks.Dequeue();
                if (chunk.TestTone)
                {
                    // A tone at the head may be partly read. Example: a 9600-byte tone with
                    // headOffset 4000 removes 5600 bytes.
                    var removedBytes = chunk.Pcm.Length - (i == 0 ? inspectedHead : 0);
                    queued -= removedBytes; discardedBytes += removedBytes; removed = true;
                    if (i == 0) headOffset = 0;
                }
                else chunks.Enqueue(chunk);
            }
            return removed;
        }
    }

    // Returns queued sample data followed by silence filling the complete read.
    // While draining, only the queued sample bytes are reported.
    public int Read(Span<byte> destination)
    {
        // The destination must hold whole sample frames. An empty span returns 0 without counting
        // a read.
        if (destination.Length % Format.BlockAlign != 0)
            throw new ArgumentException("Read must align to sample frames.");
        lock (gate)
        {
            destination.Clear();
            if (destination.IsEmpty)
                return 0;
            readCalls++;
            lastReadAt = Stopwatch.GetTimestamp();
            // Reset on each read, so the peak reflects only the latest block.
            peakAfterGain = 0;
            // Stopped or Backlogged reads return 0 with a zeroed destination.
            if (state is PlaybackBufferState.Stopped or PlaybackBufferState.Backlogged)
                return 0;
            if (state == PlaybackBufferState.Buffering)
            {
                // A whole segment may be shorter than the prebuffer. Once the
                // segment at the head has been completed, start playback
                // instead of waiting for bytes that will never arrive.
                if ((queued < prebufferBytes
                     && !(chunks.TryPeek(out var firstChunk)
                          && firstChunk.SegmentId is { } firstSegmentId
                          && completedSegments.Contains(firstSegmentId)))
                    || queued == 0)
                {
                    startupSilenceFrames += destination.Length / Format.BlockAlign;
                    return destination.Length;
                }
                state = PlaybackBufferState.Playing;
            }
            var returned = 0;
            while (returned < destination.Length && chunks.TryPeek(out var chunk))
            {
                // Wait is measured only when a chunk is first touched (headOffset 0). A missing or
                // negative stamp, or a clock that went backwards, counts as invalid and clears the
                // last values. Example: 500000 ticks at Frequency 10000000 is 50 ms.
                if (headOffset == 0 && !chunk.TestTone && queueClock is { } clock
                    && chunk.EnqueuedTimestamp is { } enqueued && enqueued >= 0
                    && clock.GetTimestamp() is var dequeued && dequeued >= enqueued)
                {
                    queueMeasuredChunks++;
                    queueReadTimestamp = dequeued;
                    lastQueueWaitMs = 1000.0 * (dequeued - enqueued) / clock.Frequency;
                }
                else if (headOffset == 0 && !chunk.TestTone && queueClock is not null)
                {
                    queueInvalidMeasurements++;
                    queueReadTimestamp = null;
                    lastQueueWaitMs = null;
                }
                // The first-read event fires only when the segment is audible, that is, not muted
                // and volume above 0.
                if (!muted && volume > 0 && chunk.SegmentId is { } notifiedSegmentId
                    && reportedSegments.Add(notifiedSegmentId)
                    && FirstSegmentRead is { } firstSubscribers)
                {
                    var firstTimestamp = Stopwatch.GetTimestamp();
                    QueueSegmentNotification(
                        firstSubscribers, notifiedSegmentId, firstTimestamp);
                }
                // Copies whichever is smaller: what remains of the chunk or what remains of the
                // destination.
                var count = Math.Min(chunk.Pcm.Length - headOffset, destination.Length - returned);
                chunk.Pcm.AsSpan(headOffset, count).CopyTo(destination[returned..]);
                headOffset += count; returned += count; queued -= count;
                // The last-read time is tracked only for segments whose first read was reported.
                if (count > 0 && chunk.SegmentId is { } readSegmentId && LastSegmentRead is not null
                    && reportedSegments.Contains(readSegmentId))
                    lastSegmentReads[readSegmentId] = Stopwatch.GetTimestamp();
                if (headOffset == chunk.Pcm.Length)
                {
                    chunks.Dequeue(); headOffset = 0;
                    if (chunk.SegmentId is { } dequeuedSegmentId
                        && completedSegments.Contains(dequeuedSegmentId))
                    {
                        // The producer may close another chunk belonging to
                        // the same segment before its previous chunk drains.
                        // Wait until the whole segment has drained.
                        if (!ContainsQueuedSegment(dequeuedSegmentId))
                        {
                            completedSegments.Remove(dequeuedSegmentId);
                            FinishSegmentRead(dequeuedSegmentId);
                        }
                    }
                }
            }
            // Gain touches only the real bytes; the padding stays zero from the earlier Clear.
            ApplyGain(destination[..returned]);
            if (returned > 0)
                SignalCapacity();
            consumedBytes += returned;
            if (peakAfterGain > 0)
                lastNonSilentAt = lastReadAt;
            // While draining, no underrun is counted and only real bytes are returned; an empty
            // queue moves to Stopped.
            if (state == PlaybackBufferState.Draining)
            {
                if (queued == 0) state = PlaybackBufferState.Stopped;
                return returned;
            }
            // A short read is reported as full length, with the remainder left as silence.
            if (returned < destination.Length)
            {
                underruns++;
                streamingSilenceFrames += (destination.Length - returned) / Format.BlockAlign;
                if (returned == 0) emptyReads++; else partialReads++;
            }
            return destination.Length;
        }
    }

    /// <summary>
    /// Subscribers run on the thread pool with exceptions swallowed, so no callback executes under
    /// the gate.
    /// </summary>
    private static void QueueSegmentNotification(
        Action<Guid, long> callback, Guid segmentId, long timestamp)
    {
        try
        {
            ThreadPool.QueueUserWorkItem(static state =>
            {
                try { state.Callback(state.SegmentId, state.Timestamp); }
                catch { }
            }, (Callback: callback, SegmentId: segmentId, Timestamp: timestamp), false);
        }
        catch { /* Never allow subscriber lifetimes to block native playback. */ }
    }

    /// <summary>
    /// The last-read event fires only if bytes were read after the first-read report. Removing the
    /// id lets a later segment with the same id report again.
    /// </summary>
    private void FinishSegmentRead(Guid segmentId)
    {
        if (lastSegmentReads.Remove(segmentId, out var lastTimestamp) && LastSegmentRead is { } lastSubscribers)
            QueueSegmentNotification(lastSubscribers, segmentId, lastTimestamp);
        reportedSegments.Remove(segmentId);
    }

    private bool ContainsQueuedSegment(Guid segmentId)
    {
        foreach (var chunk in chunks)
            if (chunk.SegmentId == segmentId)
                return true;
        return false;
    }

    /// <summary>
    /// 16-bit samples are scaled and rounded; example: 20000 at volume 50 becomes 10000, for a peak
    /// of 10000/32768 ≈ 0.305. Any other encoding is read as 32-bit float, with non-finite values
    /// zeroed and results clamped to [-1, 1].
    /// </summary>
    private void ApplyGain(Span<byte> pcm)
    {
        if (muted || volume == 0)
        {
            pcm.Clear();
            return;
        }
        var multiplier = volume / 100f;
        for (var offset = 0; offset < pcm.Length; offset += Format.BytesPerSample)
            if (Format.Encoding == PcmEncoding.Signed16LittleEndian)
            {
                var value = (short)Math.Round(
                    BinaryPrimitives.ReadInt16LittleEndian(pcm[offset..]) * multiplier);
                BinaryPrimitives.WriteInt16LittleEndian(pcm[offset..], value);
                peakAfterGain = Math.Max(peakAfterGain, Math.Abs((int)value) / 32_768.0);
            }
            else
            {
                var value = BinaryPrimitives.ReadSingleLittleEndian(pcm[offset..]);
                var gained = float.IsFinite(value) ? Math.Clamp(value * multiplier, -1f, 1f) : 0f;
                BinaryPrimitives.WriteSingleLittleEndian(pcm[offset..], gained);
                peakAfterGain = Math.Max(peakAfterGain, Math.Abs(gained));
            }
    }

    /// <summary>
    /// Counts queued bytes as discarded and drops segment bookkeeping without firing events.
    /// Waiters are woken so they re-evaluate.
    /// </summary>
    private void Clear()
    {
        discardedBytes += queued;
        chunks.Clear();
        queued = 0; headOffset = 0; completedSegments.Clear();
        reportedSegments.Clear(); lastSegmentReads.Clear();
        SignalCapacity();
    }

    /// <summary>
    /// Only Buffering or Playing can start draining.
    /// </summary>
    public void Drain()
    { lock (gate) if (state is PlaybackBufferState.Buffering or PlaybackBufferState.Playing)
            state = PlaybackBufferState.Draining; }
    public void Abort()
    { lock (gate) { Clear(); state = PlaybackBufferState.Stopped; } }
    internal void MarkBacklogged()
    { lock (gate) { Clear(); state = PlaybackBufferState.Backlogged; } }
    /// <summary>
    /// A PCM block with its optional segment, a test-tone flag and the queue-clock time it was
    /// enqueued.
    /// </summary>
    private sealed record PlaybackChunk(
        byte[] Pcm, Guid? SegmentId, bool TestTone = false,
        long? EnqueuedTimestamp = null);
}
