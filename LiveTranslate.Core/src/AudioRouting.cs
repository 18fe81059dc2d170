namespace LiveTranslate.Core;

/// <summary>Snapshot of a route's current backpressure state.</summary>
public sealed record AudioQueueSnapshot(AudioQueueState State, int Frames, long Bytes, TimeSpan Duration, long Discontinuities, long DroppedFrames = 0);

public sealed record AudioPublishResult(bool Accepted, IReadOnlyList<Guid> BackloggedRoutes);

/// <summary>Per-route bounded queue with an independent hard capacity.</summary>
public sealed class AudioRouteQueue
{
    private readonly long maxBytes;
    private readonly long maxTicks;
    private readonly AudioQueueOverflowPolicy overflowPolicy;
    private readonly object gate = new();
    private readonly Queue<AudioFrame> frames = new();
    private TaskCompletionSource changed = NewSignal();
    private long bytes, ticks, discontinuities, droppedFrames;
    private AudioQueueState state = AudioQueueState.Active;
    private bool producerCompleted;
    private long writeEpoch;
    private int capacityWaiters;

    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    internal AudioRouteQueue(long maxBytes, TimeSpan maxDuration, AudioQueueOverflowPolicy overflowPolicy = AudioQueueOverflowPolicy.CloseOnOverflow)
    {
        if (maxBytes <= 0 || maxDuration <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        this.maxBytes = maxBytes;
        maxTicks = maxDuration.Ticks;
        if (!Enum.IsDefined(overflowPolicy)) throw new ArgumentOutOfRangeException(nameof(overflowPolicy));
        this.overflowPolicy = overflowPolicy;
    }

    public AudioQueueSnapshot Snapshot { get { lock (gate) return new(state, frames.Count, bytes, TimeSpan.FromTicks(ticks), discontinuities, droppedFrames); } }
    public bool IsProducerCompleted { get { lock (gate) return producerCompleted; } }
    internal long WriteEpoch { get { lock (gate) return writeEpoch; } }

    private void Wake()
    {
        // The signal is swapped before completing the old one, so continuations that wait again
        // get the new task. RunContinuationsAsynchronously keeps them from running inside the
        // lock.
        var old = changed;
        changed = NewSignal();
        old.TrySetResult();
    }

    /// <summary>
    /// Non-blocking enqueue used by the capture hot path. Preserve the full requested
    /// history by default. Overflow closes the route and reports explicitly; it never
    /// silently pretends timestamps remained continuous.
    /// </summary>
    internal bool TryWrite(AudioFrame frame)
    {
        lock (gate)
        {
            if (state != AudioQueueState.Active) { droppedFrames++; return false; }
            // Compares against remaining room instead of adding to the totals, so a huge frame
            // cannot overflow the long arithmetic. Either limit alone counts as full.
            if (frame.ByteCount > maxBytes - bytes || frame.Duration.Ticks > maxTicks - ticks)
            {
                if (overflowPolicy == AudioQueueOverflowPolicy.DropOldest)
                {
                    discontinuities++;
                    // A frame bigger than the whole capacity could never fit even after emptying
                    // the queue, so it is refused and the queued audio is kept.
                    if (frame.ByteCount > maxBytes || frame.Duration.Ticks > maxTicks)
                    {
                        // Preserve the oldest payload. One frame larger than the
                        // complete queue is a deterministic data discontinuity.
                        droppedFrames++;
                        return false;
                    }
                    // Evicts oldest frames until both byte and duration room exist. This cannot
                    // empty past zero because the frame alone fits within capacity.
                    while (frame.ByteCount > maxBytes - bytes ||
                           frame.Duration.Ticks > maxTicks - ticks)
                    {
                        var oldest = frames.Dequeue();
                        bytes -= oldest.ByteCount;
                        ticks -= oldest.Duration.Ticks;
                        droppedFrames++;
                    }
                    frames.Enqueue(frame);
                    bytes += frame.ByteCount;
                    ticks += frame.Duration.Ticks;
                    Wake();
                    return true;
                }

                // Close-on-overflow discards everything, counting the queued frames plus the
                // rejected one as dropped, and leaves the route refusing writes until reset or
                // closed.
                state = AudioQueueState.Backlogged;
                droppedFrames += frames.Count + 1L;
                frames.Clear();
                bytes = ticks = 0;
                discontinuities++;
                Wake();
                return false;
            }
            frames.Enqueue(frame); bytes += frame.ByteCount; ticks += frame.Duration.Ticks;
            Wake();
            return true;
        }
    }

    /// <summary>
    /// Backpressure enqueue used by the shared routing reader. A full bounded
    /// queue pauses the single producer until the consumer frees capacity; it
    /// does not copy or duplicate bytes. The epoch prevents a stalled old
    /// producer from writing after stop/start/channel replacement.
    /// </summary>
    internal async ValueTask<bool> WriteWhenReadyAsync(AudioFrame frame, long expectedEpoch, CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Task waitFor;
            lock (gate)
            {
                // A producer from an older epoch or a route no longer open gets false, so it stops
                // instead of waiting forever.
                if (writeEpoch != expectedEpoch || state != AudioQueueState.Active)
                    return false;
                // An oversized frame would wait forever for room that can never exist, so it is
                // dropped at once.
                if (frame.ByteCount > maxBytes || frame.Duration.Ticks > maxTicks)
                {
                    droppedFrames++;
                    return false;
                }
                if (frame.ByteCount <= maxBytes - bytes && frame.Duration.Ticks <= maxTicks - ticks)
                {
                    frames.Enqueue(frame);
                    bytes += frame.ByteCount; ticks += frame.Duration.Ticks;
                    Wake();
                    return true;
                }
                // The signal is captured under the lock, so any Wake after this point completes
                // this task and no wakeup is lost.
                waitFor = changed.Task;
                capacityWaiters++;
            }
            try
            {
                await waitFor.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // The waiter count is undone even on cancellation, so readers stop waking
                // producers that already left.
                lock (gate)
                    capacityWaiters--;
            }
        }
    }

    /// <summary>Wait for this queue's next frame. No polling timer and no busy loop.</summary>
    public async ValueTask<AudioFrame?> ReadAsync(CancellationToken cancellationToken = default)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Task waitFor;
            lock (gate)
            {
                if (frames.TryDequeue(out var frame))
                {
                    bytes -= frame.ByteCount; ticks -= frame.Duration.Ticks;
                    // Draining becomes Closed once the last frame is taken, so later reads return
                    // null.
                    if (state == AudioQueueState.Draining && frames.Count == 0) state = AudioQueueState.Closed;
                    // A backpressured producer waits on the same event as a
                    // consumer waiting for data; after releasing capacity we
                    // must wake only producers that actually registered.
                    if (capacityWaiters != 0) Wake();
                    return frame;
                }
                // Null means end of stream: Backlogged, Draining with nothing left, or Closed all
                // end the read.
                if (state != AudioQueueState.Active) return null;
                waitFor = changed.Task;
            }
            await waitFor.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    internal void ClearForGeneration()
    {
        lock (gate)
        {
            // Bumping the epoch makes producers blocked in WriteWhenReadyAsync return false. The
            // state is left unchanged, so a Backlogged route stays Backlogged.
            frames.Clear(); bytes = ticks = 0; discontinuities++; writeEpoch++; Wake();
        }
    }

    internal void Close()
    {
        // Queued frames are discarded, not drained, and pending readers and writers are woken to
        // see Closed.
        lock (gate) { writeEpoch++; producerCompleted = false; state = AudioQueueState.Closed; frames.Clear(); bytes = ticks = 0; Wake(); }
    }

    internal void Complete()
    {
        // Only an Open route can complete. Queued frames stay readable while Draining.
        lock (gate) { if (state != AudioQueueState.Active) return; producerCompleted = true; state = frames.Count == 0 ? AudioQueueState.Closed : AudioQueueState.Draining; Wake(); }
    }

}
