/*
 * Fans one producer's audio frames out to per-route queues, each attached with its own byte and
 * duration limits and overflow policy. One lock guards the route table, the current generation and
 * the last accepted sequence. A frame is taken only if it matches the stream id and current
 * generation and has a strictly higher sequence. Publish writes without waiting, while
 * PublishWhenReadyAsync snapshots the routes and awaits each queue outside the lock. Complete
 * postpones completing the queues until an in-flight async publication ends, and AdvanceGeneration
 * restarts sequence numbering and clears every queue.
 */
using System.Threading.Channels;
using System.Collections.Concurrent;

namespace LiveTranslate.Core;

public sealed class AudioFanout(Guid streamId, AudioGeneration generation) : IDisposable
{
    private readonly object gate = new();
    private readonly Dictionary<Guid, AudioRouteQueue> routes = [];
    /// <summary>
    /// The identity is checked once here: an empty stream id or a negative generation part throws
    /// during construction.
    /// </summary>
    private readonly Guid streamId = streamId != Guid.Empty && generation.Session >= 0 && generation.Stream >= 0
        ? streamId : throw new ArgumentException("Invalid stream identity.");
    private AudioGeneration generation = generation;
    /// <summary>
    /// Starting at -1 lets a first frame with sequence 0 pass the strictly-greater check.
    /// </summary>
    private long lastSequence = -1;
    private bool disposed;
    private bool completed;
    /// <summary>
    /// Set while PublishWhenReadyAsync is awaiting queues; meanwhile every other publication is
    /// rejected, and Complete leaves queue completion to that call's finally block.
    /// </summary>
    private bool pendingPublication;
    /// <summary>
    /// Nothing shown clears this flag, so after BeginDrain every PublishAsync call takes the
    /// waiting path.
    /// </summary>
    private bool drainRequested;
    public AudioRouteQueue Attach(Guid routeId, long maxBytes, TimeSpan maxDuration,
        AudioQueueOverflowPolicy overflowPolicy = AudioQueueOverflowPolicy.CloseOnOverflow) { lock (gate) {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (completed) throw new InvalidOperationException("Audio producer đã kết thúc.");
            if (routeId == Guid.Empty || routes.ContainsKey(routeId)) throw new ArgumentException("Route already attached or empty.", nameof(routeId));
            AudioRouteQueue queue = new(maxBytes, maxDuration, overflowPolicy); routes.Add(routeId, queue); return queue; } }
    /// <summary>
    /// Detaching an unknown route does nothing.
    /// </summary>
    public void Detach(Guid routeId) { lock (gate) { if (routes.Remove(routeId, out AudioRouteQueue? queue)) queue.Close(); } }
    public bool IsBacklogged(Guid routeId) { lock (gate) return routes.TryGetValue(routeId, out AudioRouteQueue? queue) && queue.Snapshot.State == AudioQueueState.Backlogged; }

    public AudioPublishResult Publish(AudioFrame frame) { lock (gate) {
            // With lastSequence 5, a frame with sequence 5 is rejected and 6 is accepted; the
            // sequence is recorded even if every queue then refuses the write.
            if (disposed || completed || pendingPublication || frame.StreamId != streamId || frame.Generation != generation || frame.Sequence <= lastSequence) return new AudioPublishResult(false, []);
            lastSequence = frame.Sequence; List<Guid>? backlogged = null;
            foreach ((Guid routeId, AudioRouteQueue queue) in routes)
                if (!queue.TryWrite(frame) && queue.Snapshot.State == AudioQueueState.Backlogged) (backlogged ??= []).Add(routeId);
            return new AudioPublishResult(true, backlogged ?? (IReadOnlyList<Guid>)[]); } }
    public void BeginDrain() { lock (gate) if (!disposed && !completed) drainRequested = true; }

    public ValueTask<AudioPublishResult> PublishAsync(AudioFrame frame,
        CancellationToken cancellationToken = default)
    { cancellationToken.ThrowIfCancellationRequested(); lock (gate) return drainRequested
            ? PublishWhenReadyAsync(frame, cancellationToken) : ValueTask.FromResult(Publish(frame)); }

    public async ValueTask<AudioPublishResult> PublishWhenReadyAsync(AudioFrame frame,
        CancellationToken cancellationToken = default)
    { cancellationToken.ThrowIfCancellationRequested();
        (Guid RouteId, AudioRouteQueue Queue, long Epoch)[] targets;
        lock (gate)
        {
            if (disposed || completed || pendingPublication || routes.Count == 0 ||
                frame.StreamId != streamId || frame.Generation != generation || frame.Sequence <= lastSequence)
                return new(false, []);
            // Routes and their current WriteEpoch are copied so the awaits run without holding the
            // lock; a route attached later does not receive this frame.
            targets = routes.Select(pair => (pair.Key, pair.Value, pair.Value.WriteEpoch)).ToArray();
            // Claiming the sequence before awaiting means a retry of the same frame is rejected as
            // stale.
            pendingPublication = true; lastSequence = frame.Sequence;
        }
        try { bool accepted = true; List<Guid>? backlogged = null;
            foreach ((Guid routeId, AudioRouteQueue queue, long epoch) in targets)
                if (!await queue.WriteWhenReadyAsync(frame, epoch, cancellationToken).ConfigureAwait(false))
                {
                    accepted = false;
                    if (queue.Snapshot.State == AudioQueueState.Backlogged) (backlogged ??= []).Add(routeId);
                }
            // If cancelled after the writes, the call throws instead of returning, and the finally
            // block still runs.
            cancellationToken.ThrowIfCancellationRequested();
            // Reports failure if the fanout was disposed or the generation advanced while the
            // writes were awaited.
            lock (gate) return new(accepted && !disposed && frame.Generation == generation,
                backlogged ?? (IReadOnlyList<Guid>)[]);
        }
        finally { lock (gate) { pendingPublication = false; if (completed && !disposed) foreach (AudioRouteQueue queue in routes.Values) queue.Complete(); } }
    }
    public void AdvanceGeneration(AudioGeneration next) { lock (gate) {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (completed) throw new InvalidOperationException("Không đổi generation khi audio producer đã kết thúc.");
            // The session may not go down, and within one session the stream must rise: from
            // (2,5), (2,6) and (3,0) pass while (2,5) throws.
            if (next.Session < generation.Session || next.Stream < 0 || (next.Session == generation.Session && next.Stream <= generation.Stream)) throw new ArgumentException("Generation must advance.", nameof(next));
            generation = next; lastSequence = -1; foreach (AudioRouteQueue queue in routes.Values) queue.ClearForGeneration(); } }
    /// <summary>
    /// After completion, only frames at or below the last accepted sequence still count as current.
    /// </summary>
    public bool IsCurrent(AudioFrame frame) { lock (gate) return !disposed && frame.StreamId == streamId && frame.Generation == generation && (!completed || frame.Sequence <= lastSequence); }
    public bool SubmitIfCurrent(AudioFrame frame, Action<AudioFrame> submit) { ArgumentNullException.ThrowIfNull(submit); lock (gate) {
            if (disposed || frame.StreamId != streamId || frame.Generation != generation || (completed && frame.Sequence > lastSequence)) return false;
            // submit runs while the lock is held, so no generation change or completion can happen
            // between the check and the call.
            submit(frame); return true; } }
    public void Complete() { lock (gate) { if (!disposed && !completed) { completed = true; if (!pendingPublication) foreach (AudioRouteQueue queue in routes.Values) queue.Complete(); } } }
    /// <summary>
    /// Queues are closed here, not completed.
    /// </summary>
    public void Dispose() { lock (gate) { if (disposed) return; disposed = true; foreach (AudioRouteQueue queue in routes.Values) queue.Close(); routes.Clear(); } }
}
public readonly record struct AudioGeneration(long Session, long Stream);
public sealed record AudioCaptureObservation(AudioTimestampSource TimestampSource, long? DeviceSamplePosition,
    bool Discontinuity, bool TimestampError, long? ReportedDeviceSamplePosition = null);
public sealed record AudioPacketTiming(long CaptureTimestamp, long FirstProcessedTimestamp,
    long LastProcessedTimestamp, long PacketReadyTimestamp, bool DeviceQpcQualified);
public sealed record PcmFormat(int SampleRate, int Channels, PcmEncoding Encoding)
{ public int BytesPerSample => Encoding switch { PcmEncoding.Signed16LittleEndian => 2, PcmEncoding.Float32LittleEndian => 4, _ => throw new ArgumentOutOfRangeException(nameof(Encoding)) };
  public int BlockAlign => checked(Channels * BytesPerSample);
  /// <summary>
  /// Reading BytesPerSample makes Validate throw for an unknown encoding; with two channels of
  /// Float32, BlockAlign is 8.
  /// </summary>
  public void Validate() { if (SampleRate is < 8_000 or > 384_000 || Channels is < 1 or > 32) throw new ArgumentOutOfRangeException(nameof(SampleRate), "Invalid PCM format."); _ = BytesPerSample; } }
