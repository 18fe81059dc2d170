/*
 * Records one stream generation's audio frames. Producers queue frames and a background loop,
 * started by the constructor, writes them to a sink. TryEnqueue, StopAsync and the loop share the
 * queue, the buffered totals and the flags under one lock. Each state change replaces a one-shot
 * signal that wakes the waiting loop. The loop stops on a requested end, on a write failure, or on
 * an empty queue after acceptance stops. It then completes the sink only on a normal drain,
 * disposes it, waits for pending cancellation and reports the reason and counts.
 */
using LiveTranslate.Core;

namespace LiveTranslate.Infrastructure;
/// Drains accepted recording frames in order into the sink from a single writer task.
/// When a frame would exceed the byte or duration bound given to the constructor,
/// acceptance stops for good, the queued frames are dropped and the recording ends.
/// StopAsync and DisposeAsync end the recording and confirm that the sink was closed.
public sealed class RecordingQueueWorker : IAsyncDisposable
{
    private readonly IRecordingFrameSink sink;
    private readonly Guid streamId;
    private readonly AudioGeneration generation;
    private readonly long maxBytes, maxTicks;
    private readonly object gate = new();
    private readonly Queue<AudioFrame> queue = new();
    private readonly CancellationTokenSource cancellation = new();
    private TaskCompletionSource changed = NewSignal();
    /// <summary>
    /// The buffered totals cover frames that are queued or still being written. lastSequence starts
    /// at -1, so the first accepted frame may have sequence 0.
    /// </summary>
    private long bufferedBytes, bufferedTicks, lastSequence = -1;
    private bool accepting = true, finished, sinkClosed;
    /// <summary>
    /// Shared retry of sink disposal for after the loop has finished with the sink still open. It
    /// is replaced only when an earlier retry faulted or was canceled.
    /// </summary>
    private Task<RecordingResult>? cleanupRetry;
    private Task? cancellationCallbacks;
    private RecordingEndReason? requestedEnd;
    public Task<RecordingResult> Completion { get; }
    public bool IsAccepting { get { lock (gate) return accepting; } }
    public bool IsClosed { get { lock (gate) return sinkClosed; } }
    /// <summary>
    /// Continuations run asynchronously, so completing a signal inside the lock never resumes the
    /// loop inline while the lock is held.
    /// </summary>
    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    public RecordingQueueWorker(
        IRecordingFrameSink sink,
        Guid streamId,
        AudioGeneration generation,
        long maxBytes,
        TimeSpan maxDuration)
    {
        ArgumentNullException.ThrowIfNull(sink);
        if (streamId == Guid.Empty || generation.Session < 0 || generation.Stream < 0
            || maxBytes <= 0 || maxDuration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        this.sink = sink; this.streamId = streamId; this.generation = generation;
        this.maxBytes = maxBytes; maxTicks = maxDuration.Ticks;
        Completion = Task.Run(RunAsync);
    }
    private void Wake()
    {
        // A fresh signal is installed before the old one completes, so the loop's next wait uses a
        // signal that later changes will complete.
        var previous = changed;
        changed = NewSignal();
        previous.TrySetResult();
    }
    public bool TryEnqueue(AudioFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        lock (gate)
        {
            // A foreign or repeated frame is refused with no change in state; after sequence 5,
            // frames 5 and 3 both return false.
            if (!accepting || frame.StreamId != streamId || frame.Generation != generation
                || frame.Sequence <= lastSequence) return false;
            // The limit is compared by subtraction, so the sum cannot overflow. With maxBytes 1000
            // and 900 buffered, a 150-byte frame exceeds the remaining 100 and ends acceptance for
            // good.
            if (frame.ByteCount > maxBytes - bufferedBytes || frame.Duration.Ticks > maxTicks - bufferedTicks)
            {
                accepting = false;
                requestedEnd = RecordingEndReason.Overflow;
                queue.Clear();
                Wake();
                return false;
            }
            lastSequence = frame.Sequence;
            bufferedBytes += frame.ByteCount; bufferedTicks += frame.Duration.Ticks;
            queue.Enqueue(frame);
            Wake();
            return true;
        }
    }
    public Task<RecordingResult> StopAsync(bool drain = true)
    {
        lock (gate)
        {
            // Once the loop has finished, repeat calls return Completion when the sink is closed,
            // or else a disposal retry.
            if (finished)
            {
                if (sinkClosed) return Completion;
                if (cleanupRetry is null || cleanupRetry.IsFaulted || cleanupRetry.IsCanceled)
                    cleanupRetry = Task.Run(RetryCleanupAsync);
                return cleanupRetry;
            }
            accepting = false;
            // ??= keeps an Overflow end that was already requested. With drain true, the loop
            // writes the remaining frames and completes the sink.
            if (!drain) requestedEnd ??= RecordingEndReason.Aborted;
            if (!drain)
            {
                queue.Clear();
                // Retain no per-frame storage once abort is requested, even when the
                // drain task is blocked inside sink.WriteAsync during this signal.
                cancellationCallbacks ??= Task.Run(CancelWithoutBlockingProducerAsync);
            }
            Wake();
        }
        return ConfirmClosureAsync();
    }
    /// <summary>
    /// Passes on the loop's exception. It throws IOException when disposal failed, so a later
    /// StopAsync can retry the cleanup.
    /// </summary>
    private async Task<RecordingResult> ConfirmClosureAsync()
    {
        var result = await Completion.ConfigureAwait(false);
        if (!IsClosed)
            throw new IOException("Recording sink closure remains unconfirmed.");
        return result;
    }
    private async Task<RecordingResult> RetryCleanupAsync()
    {
        var result = await Completion.ConfigureAwait(false);
        // If this throws, sinkClosed stays false and the faulted task lets the next StopAsync
        // start another retry.
        await sink.DisposeAsync().ConfigureAwait(false);
        lock (gate) sinkClosed = true;
        return result;
    }
    private async Task CancelWithoutBlockingProducerAsync()
    {
        try { await cancellation.CancelAsync(); }
        catch (Exception) { /* Drain completion and sink closure report the cancellation outcome. */ }
    }
    private async Task<RecordingResult> RunAsync()
    {
        long frames = 0, bytes = 0;
        var reason = RecordingEndReason.Completed;
        object? failure = null;
        try
        {
            for (var drained = false; !drained;)
            {
                AudioFrame? frame = null;
                Task? waiting = null;
                lock (gate)
                {
                    // A requested end is checked before dequeuing, so frames still queued are not
                    // written after an overflow or an abort.
                    if (requestedEnd is { } requested) { reason = requested; break; }
                    if (queue.Count > 0) frame = queue.Dequeue();
                    else if (!accepting) break;
                    else waiting = changed.Task;
                }
                if (waiting is not null) { await waiting; continue; }
                try { await sink.WriteAsync(frame!, cancellation.Token); }
                catch (Exception)
                {
                    // A write that throws after an end was requested reports that end, not
                    // WriteFailed, since the throw is usually the cancellation itself.
                    lock (gate) reason = requestedEnd ?? RecordingEndReason.WriteFailed; break;
                }
                frames++; bytes += frame!.ByteCount;
                // Buffered totals are released only after a successful write, so the frame in
                // flight still counts against both limits.
                lock (gate) { bufferedBytes -= frame.ByteCount; bufferedTicks -= frame.Duration.Ticks; }
            }
            if (reason == RecordingEndReason.Completed)
            {
                try
                {
                    // Only a clean drain completes the sink; a throw here becomes WriteFailed
                    // unless an end was requested.
                    await sink.CompleteAsync(cancellation.Token);
                }
                catch (Exception)
                {
                    lock (gate) reason = requestedEnd ?? RecordingEndReason.WriteFailed;
                }
            }
        }
        catch (Exception ex) { failure = ex; }
        // Unexpected exceptions were kept in failure and are rethrown with their stack only after
        // this cleanup runs.
        lock (gate)
        {
            accepting = false;
            queue.Clear();
            bufferedBytes = bufferedTicks = 0;
        }
        try
        {
            await sink.DisposeAsync();
            lock (gate) sinkClosed = true;
        }
        catch (Exception)
        {
            // A disposal failure changes only a Completed reason. sinkClosed stays false, so
            // confirmation by StopAsync throws.
            if (reason == RecordingEndReason.Completed) reason = RecordingEndReason.CleanupFailed;
        }
        // The check is repeated under the lock because StopAsync can start cancellation until
        // finished is set. The token source is therefore never disposed while CancelAsync is
        // running.
        while (true)
        {
            Task? callbacks;
            lock (gate)
            {
                callbacks = cancellationCallbacks;
                if (callbacks is null or { IsCompleted: true })
                {
                    // An end requested by a limit or an abort outranks the reason found by the
                    // drain, so a write that failed from cancellation still reports Aborted or
                    // Overflow.
                    if (requestedEnd is { } requested) reason = requested;
                    finished = true;
                    break;
                }
            }
            await callbacks.ConfigureAwait(false);
        }
        cancellation.Dispose();
        if (failure is not null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture((Exception)failure).Throw();
        // frames and bytes count only writes that succeeded.
        return new RecordingResult(reason, frames, bytes);
    }
    /// <summary>
    /// Disposal aborts the recording: queued frames are dropped and the write in progress is
    /// canceled.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync(false);
}

public sealed record RecordingUploadTicket(
    bool AlreadyUploaded, string SessionUri, string ObjectPath);

public sealed record RecordingUploadCheck(bool Uploaded, string ObjectPath);

public sealed record CloudArchive(Guid ArchiveId, DateTimeOffset? UploadedAtUtc);

public sealed record CloudArchivePage(CloudArchive[] Archives, string? NextPageToken);
