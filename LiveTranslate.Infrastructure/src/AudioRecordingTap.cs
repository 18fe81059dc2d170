/*
 * Routes audio frames to per-stream queue workers and controls how those workers shut down. Attach
 * registers a worker under the stream's id and generation. TryEnqueue and HasActiveConsumer read
 * that registration without the lock and act only for the same stream instance. StopAsync moves an
 * entry from the active map to the closing map under the lock, then awaits the worker. The closing
 * record is dropped only once the worker reports closed, so the key cannot be reattached before
 * then.
 */
using System.Collections.Concurrent;
using System.Linq;
using LiveTranslate.Core;

namespace LiveTranslate.Infrastructure;

public sealed class AudioRecordingTap : IAudioRecordingTap, IAsyncDisposable
{
    private sealed record Entry(RecordingAudioStream Stream, RecordingQueueWorker Worker);
    /// <summary>
    /// Concurrent so the lock-free lookups can run alongside writes, which happen only under
    /// registrationGate.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid StreamId, AudioGeneration Generation), Entry> streams = new();
    /// <summary>
    /// Entries whose stop has begun but whose worker has not yet reported closed; guarded by
    /// registrationGate.
    /// </summary>
    private readonly Dictionary<(Guid, AudioGeneration), Entry> closing = [];
    private readonly object registrationGate = new();
    private bool disposed;
    private Task? disposal;

    public RecordingQueueWorker Attach(
        RecordingAudioStream stream,
        IRecordingFrameSink sink,
        long maximumBytes,
        TimeSpan maximumDuration)
    {
        lock (registrationGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            var key = (stream.StreamId, stream.Generation);
            // A key stays blocked while its worker is active or its closure is unconfirmed.
            if (streams.ContainsKey(key) || closing.ContainsKey(key))
                throw new InvalidOperationException("This stream already has a recording consumer or unconfirmed closure.");
            stream.Format.Validate();
            var worker = new RecordingQueueWorker(sink, stream.StreamId, stream.Generation, maximumBytes, maximumDuration);
            streams[key] = new Entry(stream, worker);
            return worker;
        }
    }
    public bool TryEnqueue(RecordingAudioStream stream, AudioFrame frame) =>
        streams.TryGetValue((stream.StreamId, stream.Generation), out var entry) &&
        entry.Stream == stream && frame.Format == stream.Format && entry.Worker.TryEnqueue(frame);
    public bool HasActiveConsumer(RecordingAudioStream stream) =>
        streams.TryGetValue((stream.StreamId, stream.Generation), out var entry) &&
        entry.Stream == stream && entry.Worker.IsAccepting;
    public async Task<RecordingResult?> StopAsync(RecordingAudioStream stream, bool drain = true)
    {
        Entry entry;
        lock (registrationGate)
        {
            var key = (stream.StreamId, stream.Generation);
            if (streams.TryGetValue(key, out var active))
            {
                // Another stream instance that shares this key is left running.
                if (active.Stream != stream || !streams.TryRemove(key, out _)) return null;
                closing.Add(key, active);
                entry = active;
            }
            else if (!closing.TryGetValue(key, out var closingEntry) || closingEntry.Stream != stream)
            {
                return null;
            }
            else
            {
                entry = closingEntry;
            }
        }
        try { return await entry.Worker.StopAsync(drain).ConfigureAwait(false); }
        finally
        {
            lock (registrationGate)
            {
                var key = (stream.StreamId, stream.Generation);
                // If the worker did not close, the record stays so a later StopAsync or disposal
                // can retry it.
                if (entry.Worker.IsClosed && closing.TryGetValue(key, out var current) && ReferenceEquals(current, entry))
                    closing.Remove(key);
            }
        }
    }
    public ValueTask DisposeAsync()
    {
        lock (registrationGate)
        {
            disposed = true;
            foreach (var pair in streams) closing.Add(pair.Key, pair.Value);
            streams.Clear();
            // Later calls share the same disposal task, unless it faulted or was canceled; then
            // whatever is still closing is stopped again.
            if (disposal is null || disposal.IsFaulted || disposal.IsCanceled)
                disposal = DisposeCoreAsync(closing.Values.ToArray());
            return new(disposal);
        }
    }
    private async Task DisposeCoreAsync(Entry[] pending)
    {
        // Workers are stopped without draining their queued frames.
        try { await Task.WhenAll(pending.Select(entry => entry.Worker.StopAsync(false))).ConfigureAwait(false); }
        finally
        {
            lock (registrationGate)
            {
                foreach (var entry in pending)
                {
                    var key = (entry.Stream.StreamId, entry.Stream.Generation);
                    if (entry.Worker.IsClosed && closing.TryGetValue(key, out var current) && ReferenceEquals(current, entry))
                        closing.Remove(key);
                }
            }
        }
    }
}
