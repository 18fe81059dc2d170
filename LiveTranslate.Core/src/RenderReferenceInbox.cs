/*
 * Keeps one bounded queue of rendered PCM packets per endpoint, capped by packet count, total
 * duration and total bytes. Producer threads call Open to publish a stream and then TryEnqueue,
 * which reserves duration and byte budget before writing. One consumer calls DrainInto, which
 * releases that budget, keeps the bus's renderer registration in step with the active stream, and
 * forwards still-current blocks. Stop blocks new writes while queued packets can still be drained.
 * The active stream and the counters are shared across threads through Volatile and Interlocked.
 */
using System.Threading.Channels;

namespace LiveTranslate.Core;

public sealed record RenderReferenceInboxSnapshot(
    string EndpointId,
    TimeSpan QueuedDuration,
    long QueuedBytes,
    long DroppedBlocks,
    long StaleBlocks);

public sealed record RenderReferenceDrainResult(
    int Accepted,
    int Invalid,
    int Stale,
    bool NeedsReconvergence);

/// <summary>Session-bound data plane. It owns audio only and never exposes control-plane signatures.</summary>
public sealed class RenderReferenceInbox
{
    /// <summary>
    /// DurationTicks and Bytes hold the budget reserved by packets now queued; it is released on
    /// drain or when a write fails.
    /// </summary>
    private sealed class Endpoint
    {
        public Endpoint(string id, int capacity)
        {
            Id = id;
            MaximumDrainBlocks = capacity;
            // Wait mode with TryWrite means a full queue rejects the new packet instead of
            // evicting an old one.
            Queue = Channel.CreateBounded<RenderReferencePacket>(
                new BoundedChannelOptions(capacity)
                {
                    SingleReader = true,
                    SingleWriter = false,
                    FullMode = BoundedChannelFullMode.Wait,
                });
        }

        public string Id { get; }
        public int MaximumDrainBlocks { get; }
        public Channel<RenderReferencePacket> Queue { get; }
        /// <summary>
        /// Compared by reference: a packet whose Stream is not this instance is treated as stale.
        /// </summary>
        public RenderReferenceStream? Active;
        /// <summary>
        /// Renderer last pushed to the bus by Synchronize; Guid.Empty means none is registered.
        /// </summary>
        public Guid AppliedRenderer;
        public long DurationTicks;
        public long Bytes;
        public long Dropped;
        public long Stale;
    }

    private readonly long sessionGeneration;
    private readonly long maximumDurationTicks;
    private readonly long maximumBytes;
    private readonly Dictionary<string, Endpoint> endpoints;
    /// <summary>
    /// Zero while open, one after Stop.
    /// </summary>
    private int closed;

    public RenderReferenceInbox(long sessionGeneration, IEnumerable<string> endpointIds,
        TimeSpan? maximumQueuedDuration = null, int maximumQueuedBlocks = 32,
        long maximumQueuedBytes = 512 * 1024)
    {
        // Blocks must be 1 to 256 and bytes 1 KiB to 8 MiB.
        if (sessionGeneration < 0 || maximumQueuedBlocks is < 1 or > 256 ||
            maximumQueuedBytes is < 1024 or > 8 * 1024 * 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(sessionGeneration));
        }

        // Defaults to one second and must be positive and no more than five seconds.
        maximumDurationTicks = (maximumQueuedDuration ?? TimeSpan.FromSeconds(1)).Ticks;
        if (maximumDurationTicks <= 0 || maximumDurationTicks > TimeSpan.FromSeconds(5).Ticks)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumQueuedDuration));
        }

        this.sessionGeneration = sessionGeneration;
        maximumBytes = maximumQueuedBytes;
        // ToDictionary throws on a duplicate id, and ordinal comparison makes ids case-sensitive.
        endpoints = endpointIds.ToDictionary(id => id, id => new Endpoint(id, maximumQueuedBlocks),
            StringComparer.Ordinal);
        if (endpoints.Count is < 1 or > 8 || endpoints.Keys.Any(string.IsNullOrWhiteSpace))
        {
            throw new ArgumentException("One to eight unique endpoint identities are required.", nameof(endpointIds));
        }
    }

    /// <summary>
    /// Requests for a closed inbox, another session, an empty renderer or an unknown endpoint are
    /// ignored.
    /// </summary>
    public void Open(RenderReferenceStream stream)
    {
        if (Volatile.Read(ref closed) != 0 || stream.SessionGeneration != sessionGeneration ||
            stream.RendererId == Guid.Empty || !endpoints.TryGetValue(stream.EndpointId, out var endpoint))
        {
            return;
        }

        Volatile.Write(ref endpoint.Active, stream);
        // If Stop ran between the first check and the write, the stream is cleared again, but only
        // if no newer Open has replaced it.
        if (Volatile.Read(ref closed) != 0)
        {
            Interlocked.CompareExchange(ref endpoint.Active, null, stream);
        }
    }

    /// <summary>
    /// Only the stream that is still current is cleared, so closing an older stream leaves a newer
    /// one attached.
    /// </summary>
    public void Close(RenderReferenceStream stream)
    {
        if (!endpoints.TryGetValue(stream.EndpointId, out var endpoint))
        {
            return;
        }

        var current = Volatile.Read(ref endpoint.Active);
        if (current == stream)
        {
            Interlocked.CompareExchange(ref endpoint.Active, null, current);
        }
    }

    public bool TryEnqueue(RenderReferencePacket packet)
    {
        if (!endpoints.TryGetValue(packet.Stream.EndpointId, out var endpoint))
        {
            return false;
        }

        if (Volatile.Read(ref closed) != 0 || Volatile.Read(ref endpoint.Active) != packet.Stream)
        {
            Interlocked.Increment(ref endpoint.Stale);
            return false;
        }

        var block = packet.Block;
        var format = block.Format;
        // Blocks must hold whole frames; an empty or malformed block counts as dropped.
        if (format.SampleRate is < 8000 or > 96000 ||
            format.Channels is < 1 or > 2 ||
            format.Encoding is not (PcmEncoding.Signed16LittleEndian or PcmEncoding.Float32LittleEndian) || block.Pcm.IsEmpty ||
            block.Pcm.Length % format.BlockAlign != 0)
        {
            Interlocked.Increment(ref endpoint.Dropped);
            return false;
        }

        // One block over 200 ms is refused outright; otherwise its duration is reserved against
        // the cap.
        var duration = DurationTicks(block);
        if (duration > TimeSpan.FromMilliseconds(200).Ticks ||
            !Reserve(ref endpoint.DurationTicks, duration, maximumDurationTicks))
        {
            Interlocked.Increment(ref endpoint.Dropped);
            return false;
        }

        // A failed byte reservation rolls back the duration reservation so both counters match the
        // queued packets.
        if (!Reserve(ref endpoint.Bytes, block.Pcm.Length, maximumBytes))
        {
            Interlocked.Add(ref endpoint.DurationTicks, -duration);
            Interlocked.Increment(ref endpoint.Dropped);
            return false;
        }

        // Checked again because Stop or another Open may have run during reservation; TryWrite
        // also fails on a full or completed queue.
        if (Volatile.Read(ref closed) == 0 && Volatile.Read(ref endpoint.Active) == packet.Stream &&
            endpoint.Queue.Writer.TryWrite(packet))
        {
            return true;
        }

        Interlocked.Add(ref endpoint.DurationTicks, -duration);
        Interlocked.Add(ref endpoint.Bytes, -block.Pcm.Length);
        Interlocked.Increment(ref endpoint.Dropped);
        return false;
    }

    /// <summary>Control-plane/collector boundary. Stop mutation before the final drain.</summary>
    public RenderReferenceDrainResult DrainInto(RenderReferenceBus bus)
    {
        // Each endpoint gives up at most its capacity in packets per call.
        int accepted = 0, invalid = 0, stale = 0;
        bool reconverging = false;
        foreach (var endpoint in endpoints.Values)
        {
            // Syncing before reading lets the bus know the current renderer before any block
            // arrives.
            reconverging |= Synchronize(endpoint, bus);
            for (int i = 0; i < endpoint.MaximumDrainBlocks && endpoint.Queue.Reader.TryRead(out var packet); i++)
            {
                // Budget is released before the staleness check, so stale packets also free their
                // share.
                Interlocked.Add(ref endpoint.DurationTicks, -DurationTicks(packet.Block));
                Interlocked.Add(ref endpoint.Bytes, -packet.Block.Pcm.Length);
                // Open or Close may run during the drain, so registration is re-synced for every
                // packet.
                reconverging |= Synchronize(endpoint, bus);
                if (Volatile.Read(ref endpoint.Active) != packet.Stream)
                {
                    stale++;
                    Interlocked.Increment(ref endpoint.Stale);
                    continue;
                }

                var block = packet.Block;
                var result = bus.Accept(endpoint.Id, packet.Stream.RendererId, block.Sequence,
                    block.FirstSubmittedFrame, block.Format, block.Pcm.Span,
                    block.Timing);
                switch (result)
                {
                    case RenderReferenceResult.Accepted:
                        accepted++; break;
                    case RenderReferenceResult.Reconverging:
                        // A reconverging result still counts as accepted but raises the flag.
                        accepted++; reconverging = true; break;
                    case RenderReferenceResult.Stale:
                        stale++; Interlocked.Increment(ref endpoint.Stale); break;
                    default:
                        invalid++; break;
                }
            }

            // Catches stream changes that happened after the last packet was read.
            reconverging |= Synchronize(endpoint, bus);
        }

        return new RenderReferenceDrainResult(accepted, invalid, stale, reconverging);
    }

    public void Stop()
    {
        // Closed is set first so the re-checks in Open and TryEnqueue see it; completed writers
        // refuse new packets while queued ones remain readable.
        Interlocked.Exchange(ref closed, 1);
        foreach (var endpoint in endpoints.Values)
        {
            Volatile.Write(ref endpoint.Active, null);
            endpoint.Queue.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Duration and byte readings below zero are shown as zero.
    /// </summary>
    public IReadOnlyList<RenderReferenceInboxSnapshot> Snapshot() => endpoints.Values
        .Select(endpoint => new RenderReferenceInboxSnapshot(endpoint.Id,
            TimeSpan.FromTicks(Math.Max(0, Interlocked.Read(ref endpoint.DurationTicks))),
            Math.Max(0, Interlocked.Read(ref endpoint.Bytes)), Interlocked.Read(ref endpoint.Dropped),
            Interlocked.Read(ref endpoint.Stale)))
        .ToArray();

    /// <summary>
    /// Returns true when it changed the bus registration: a new renderer is registered, or the one
    /// last applied is removed when none is active.
    /// </summary>
    private static bool Synchronize(Endpoint endpoint, RenderReferenceBus bus)
    {
        var current = Volatile.Read(ref endpoint.Active)?.RendererId ?? Guid.Empty;
        if (current == endpoint.AppliedRenderer)
        {
            return false;
        }

        if (current == Guid.Empty)
        {
            bus.RemoveRenderer(endpoint.Id, endpoint.AppliedRenderer);
        }
        else
        {
            bus.RegisterRenderer(endpoint.Id, current);
        }

        endpoint.AppliedRenderer = current;
        return true;
    }

    /// <summary>
    /// Frames are length divided by BlockAlign, rounded down, then converted to ticks and rounded
    /// up; 1 frame at 44100 Hz gives 226.76 and so 227 ticks, and overflow throws.
    /// </summary>
    private static long DurationTicks(RenderedPcmBlock block) =>
        checked((long)Math.Ceiling(block.Pcm.Length / block.Format.BlockAlign *
            (double)TimeSpan.TicksPerSecond / block.Format.SampleRate));

    /// <summary>
    /// Lock-free compare-and-swap loop that retries when another thread changed the value;
    /// comparing against maximum minus observed avoids overflow, so with maximum 1000 and observed
    /// 900 an amount of 150 fails.
    /// </summary>
    private static bool Reserve(ref long current, long amount, long maximum)
    {
        while (true)
        {
            var observed = Interlocked.Read(ref current);
            if (amount > maximum - observed)
            {
                return false;
            }

            if (Interlocked.CompareExchange(ref current, observed + amount, observed) == observed)
            {
                return true;
            }
        }
    }
}
