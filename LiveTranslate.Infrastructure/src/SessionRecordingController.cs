/*
 * Records a chosen set of audio streams to disk, one sink per stream, and keeps a JSON manifest
 * beside them. StartAsync validates the streams, creates a part directory, writes a "Preparing"
 * manifest, opens every sink and then attaches each one to the shared tap, which routes frames
 * from TryEnqueue to a per-stream queue worker. StartAsync and both stop methods run one at a time
 * under the semaphore. A Startup object, published outside that lock, lets a stop request cancel a
 * start that is still running. StopJobAsync ends the tap routes and workers within timeouts and
 * writes the final "Completed" or "Interrupted" manifest.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using LiveTranslate.Core;

namespace LiveTranslate.Infrastructure;

public sealed class SessionRecordingController : ISessionRecordingController, IAudioRecordingTap, IAsyncDisposable
{
    /// <summary>
    /// One tap serves every job, and frames are routed by stream, so a track stays attached until
    /// StopJobAsync stops its route.
    /// </summary>
    private readonly AudioRecordingTap tap = new();
    /// <summary>
    /// Takes the part directory, the stream and a token, and returns the sink with its own
    /// directory. It defaults to OpenWaveAsync.
    /// </summary>
    private readonly Func<string, RecordingAudioStream, CancellationToken, Task<OpenedRecordingSink>> openSink;
    /// <summary>
    /// Allows one Start or Stop command at a time.
    /// </summary>
    private readonly SemaphoreSlim commands = new(1, 1);
    private readonly TimeSpan drainTimeout;
    private readonly TimeSpan abortTimeout;
    /// <summary>
    /// Still holds the last job after it stops, so Status keeps reporting it. It is read with
    /// Volatile outside the semaphore.
    /// </summary>
    private Job? current;
    /// <summary>
    /// Set only during StartAsync's startup section. This lets stop calls cancel it without first
    /// taking the semaphore.
    /// </summary>
    private Startup? starting;
    private int disposed;
    private readonly object disposalGate = new();
    /// <summary>
    /// The cached disposal task. DisposeAsync rebuilds it only if it faulted or was canceled.
    /// </summary>
    private Task? disposal;

    public SessionRecordingController(
        Func<string, RecordingAudioStream, CancellationToken, Task<OpenedRecordingSink>>? openSink = null,
        TimeSpan? drainTimeout = null,
        TimeSpan? abortTimeout = null)
    {
        this.openSink = openSink ?? OpenWaveAsync;
        this.drainTimeout = drainTimeout ?? TimeSpan.FromSeconds(10);
        this.abortTimeout = abortTimeout ?? TimeSpan.FromSeconds(5);
        // A zero or negative value for either timeout is rejected.
        if (this.drainTimeout <= TimeSpan.Zero || this.abortTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(drainTimeout));
    }

    private static async Task<OpenedRecordingSink> OpenWaveAsync(
        string folder, RecordingAudioStream stream, CancellationToken token)
    {
        // Creates a segmented WAVE sink in the part folder, keyed by the stream's id and
        // generation.
        var sink = await SegmentedWaveRecordingSink
            .CreateAsync(folder, stream.StreamId, stream.Generation, 1_000_000_000, token)
            .ConfigureAwait(false);
        return new OpenedRecordingSink(sink, sink.DirectoryPath);
    }

    public RecordingJobStatus Status
    {
        get
        {
            // Status runs without the semaphore, so every shared field is read with Volatile.
            var job = Volatile.Read(ref current);
            if (job is null)
                return new RecordingJobStatus(null, null, false, false, false, Array.Empty<RecordingTrackStatus>());
            // A track reports a result only when its worker is closed and its completion
            // succeeded; otherwise the result is null.
            var tracks = Volatile.Read(ref job.Tracks).Select(track =>
                new RecordingTrackStatus(track.Stream, track.DirectoryPath, track.Worker.IsAccepting,
                    track.Worker.IsClosed && track.Worker.Completion.IsCompletedSuccessfully
                        ? track.Worker.Completion.Result : null)).ToArray();
            return new RecordingJobStatus(job.Directory, job.StartedAtUtc, Volatile.Read(ref job.Preparing) != 0,
                Volatile.Read(ref job.Stopping) != 0, Volatile.Read(ref job.StartFailed) != 0,
                Array.AsReadOnly(tracks));
        }
    }

    public bool TryEnqueue(RecordingAudioStream stream, AudioFrame frame) => tap.TryEnqueue(stream, frame);
    public bool HasActiveConsumer(RecordingAudioStream stream) => tap.HasActiveConsumer(stream);

    public async Task StartAsync(
        string selectedFolder,
        IReadOnlyList<RecordingAudioStream> selectedStreams,
        CancellationToken cancellationToken = default,
        Guid? archiveId = null)
    {
        // Checked again after the semaphore is acquired, because disposal may begin while this
        // call waits.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        if (archiveId == Guid.Empty) throw new ArgumentException("Archive ID must not be empty.", nameof(archiveId));
        var selected = selectedStreams.ToArray();
        if (!Path.IsPathFullyQualified(selectedFolder) || !Directory.Exists(selectedFolder))
            throw new ArgumentException("Choose an existing absolute folder.", nameof(selectedFolder));
        // Two entries with the same StreamId and Generation are rejected, and so are streams from
        // sessions 3 and 4 together. Later code relies on selected[0] standing for the whole
        // session.
        if (selected.Length == 0 ||
            selected.Select(stream => (stream.StreamId, stream.Generation)).Distinct().Count() != selected.Length ||
            selected.Select(stream => stream.Generation.Session).Distinct().Count() != 1)
        {
            throw new ArgumentException("Choose distinct streams from one session generation.", nameof(selectedStreams));
        }
        foreach (var stream in selected)
        {
            if (stream.Source is not null && !stream.Source.IsValid)
                throw new ArgumentException("Recording source metadata is invalid.", nameof(selectedStreams));
            stream.Format.Validate();
            // Only PCM16 little-endian audio with 1 or 2 channels is accepted.
            if (stream.StreamId == Guid.Empty || stream.Generation.Session < 0 || stream.Generation.Stream < 0 ||
                stream.Format.Encoding != PcmEncoding.Signed16LittleEndian || stream.Format.Channels is < 1 or > 2)
            {
                throw new ArgumentException("Recording requires valid PCM16 mono/stereo streams.", nameof(selectedStreams));
            }
        }
        await commands.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            var previous = current;
            // A previous job with any worker still running blocks the start. A job whose workers
            // have all finished is stopped again with drain, which rewrites its final manifest.
            if (previous is not null &&
                previous.Tracks.Any(track => !track.Worker.Completion.IsCompleted))
            {
                throw new InvalidOperationException("A recording is already active or closing.");
            }
            if (previous is not null)
            {
                // Errors from that stop are ignored only when the caller has not cancelled and
                // every previous worker is closed and complete.
                try { await StopJobAsync(previous, drain: true, cancellationToken).ConfigureAwait(false); }
                catch when (!cancellationToken.IsCancellationRequested &&
                    previous.Tracks.All(track => track.Worker.IsClosed && track.Worker.Completion.IsCompleted)) { }
            }
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The whole startup is capped at 30 seconds, and the caller's token also cancels it.
            linked.CancelAfter(TimeSpan.FromSeconds(30));
            var startup = new Startup(selected[0].Generation.Session, linked);
            // Published before the first await, so StopAsync can cancel this startup while
            // StartAsync holds the semaphore.
            Volatile.Write(ref starting, startup);
            var opened = new List<(RecordingAudioStream Stream, OpenedRecordingSink Sink)>();
            var attached = new List<Track>();
            var folder = Path.GetFullPath(selectedFolder);
            // The archive folder is the archive id as 32 hex digits, or "session-recording-" plus
            // a new GUID. With an id, each start gets its own subfolder; session 7 gives
            // "part-000000000007-" plus a new GUID.
            var archiveDirectory = Path.Combine(folder, archiveId?.ToString("N") ?? "session-recording-" + Guid.NewGuid().ToString("N"));
            var directory = archiveId is null
                ? archiveDirectory
                : Path.Combine(archiveDirectory, $"part-{selected[0].Generation.Session:D12}-{Guid.NewGuid():N}");
            var job = new Job(archiveDirectory, directory, selected, archiveId);
            // Replaces current before any I/O, so Status shows this job as preparing.
            Volatile.Write(ref current, job);
            var startFailed = false;
            object? startupFailure = null;
            try
            {
                linked.Token.ThrowIfCancellationRequested();
                Directory.CreateDirectory(job.PartDirectory);
                await WriteManifestAsync(job, "Preparing", linked.Token).ConfigureAwait(false);
                foreach (var stream in selected)
                {
                    // Sinks are opened one after another. If one fails, those already opened
                    // remain in opened so the catch block can close them.
                    opened.Add((stream, await openSink(job.PartDirectory, stream, linked.Token).ConfigureAwait(false)));
                }
                linked.Token.ThrowIfCancellationRequested();
                // Attachment waits until every sink is open, so a failed open never leaves some
                // streams routed through the tap.
                foreach (var (stream, sink) in opened)
                    attached.Add(new Track(stream, sink.DirectoryPath,
                        tap.Attach(stream, sink.Sink, 1024 * 1024, TimeSpan.FromSeconds(2))));
                Volatile.Write(ref job.Tracks, attached.ToArray());
                await WriteManifestAsync(job, "Recording", linked.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                startFailed = true;
                Volatile.Write(ref job.StartFailed, 1);
                // Opened sinks that were never attached get a standalone worker, so StopJobAsync
                // closes them like attached tracks.
                foreach (var (stream, sink) in opened.Where(item => attached.All(track => track.Stream != item.Stream)))
                    attached.Add(new Track(stream, sink.DirectoryPath,
                        new RecordingQueueWorker(sink.Sink, stream.StreamId, stream.Generation,
                            1024 * 1024, TimeSpan.FromSeconds(2))));
                Volatile.Write(ref job.Tracks, attached.ToArray());
                // An abort stop whose errors are swallowed, so the startup exception is the one
                // that surfaces.
                try { await StopJobAsync(job, drain: false, CancellationToken.None).ConfigureAwait(false); }
                catch { }
                // Captured so it can be rethrown after the startup object is sealed, keeping its
                // original stack.
                startupFailure = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                // Waits for any cancellation already requested, then seals the startup so later
                // Cancel calls never touch the linked source after it is disposed. A cancellation
                // error is ignored only if the start already failed.
                try { await startup.JoinAndSeal().ConfigureAwait(false); }
                catch when (startFailed) { }
                finally
                {
                    // Cleared on both success and failure.
                    Volatile.Write(ref job.Preparing, 0);
                    Volatile.Write(ref starting, null);
                }
                (startupFailure as ExceptionDispatchInfo)?.Throw();
            }
        }
        finally { commands.Release(); }
    }

    /// <summary>
    /// A null generation matches any startup in progress; otherwise only a startup for that session
    /// generation is cancelled.
    /// </summary>
    private Task CancelStartup(long? generation = null)
    {
        var startup = Volatile.Read(ref starting);
        return startup is null || generation is not null && startup.Generation != generation
            ? Task.CompletedTask : startup.Cancel();
    }

    public async Task StopAsync(bool drain = true, CancellationToken cancellationToken = default)
    {
        // Cancelled before waiting on the semaphore, because a running StartAsync holds it and
        // could otherwise make this call wait up to 30 seconds.
        var startupCancellation = CancelStartup();
        await commands.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var job = current;
            if (job is not null) await StopJobAsync(job, drain, cancellationToken).ConfigureAwait(false);
            await startupCancellation.ConfigureAwait(false);
        }
        finally { commands.Release(); }
    }

    public async Task StopGenerationAsync(
        long generation,
        CancellationToken cancellationToken = default)
    {
        var startupCancellation = CancelStartup(generation);
        await commands.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var job = current;
            // Checking the first stream is enough, because StartAsync requires all selected
            // streams to share one session.
            if (job is not null && job.Selected[0].Generation.Session == generation)
                await StopJobAsync(job, drain: true, cancellationToken).ConfigureAwait(false);
            await startupCancellation.ConfigureAwait(false);
        }
        finally { commands.Release(); }
    }

    /// <summary>
    /// Sets Stopping, then stops each tap route and each worker together, using the drain or abort
    /// timeout.
    /// </summary>
    private async Task StopJobAsync(Job job, bool drain, CancellationToken token)
    {
        Volatile.Write(ref job.Stopping, 1);
        var tracks = Volatile.Read(ref job.Tracks);
        var tapStops = tracks.Select(track => tap.StopAsync(track.Stream, drain)).ToArray();
        var completion = Task.WhenAll(tapStops.Cast<Task>().Concat(tracks.Select(track => track.Worker.StopAsync(drain))));
        try
        {
            // On timeout or cancellation with work still pending, workers get a non-draining stop.
            // Another abortTimeout is allowed, and the caller's token is ignored. If that also
            // times out, the exception propagates, no final manifest is written and Stopping stays
            // 1.
            try { await completion.WaitAsync(drain ? drainTimeout : abortTimeout, token).ConfigureAwait(false); }
            catch when (!completion.IsCompleted)
            {
                var abort = Task.WhenAll(tracks.Select(track => track.Worker.StopAsync(false)));
                await Task.WhenAll(completion, abort).WaitAsync(abortTimeout, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            // "Completed" only when startup did not fail and every worker ended with reason
            // Completed.
            await WriteManifestAsync(job,
                job.StartFailed == 0 && !tracks.Any(track => track.Worker.Completion.Result.Reason != RecordingEndReason.Completed)
                    ? "Completed" : "Interrupted",
                CancellationToken.None).ConfigureAwait(false);
            Volatile.Write(ref job.Stopping, 0);
        }
        catch { throw; }
    }

    private static async Task WriteManifestAsync(Job job, string state, CancellationToken token)
    {
        // Does nothing when the part directory is absent, for example when its creation failed.
        if (!Directory.Exists(job.PartDirectory)) return;
        var manifest = new
        {
            Version = 1,
            ArchiveId = job.ArchiveId,
            State = state,
            StartedAtUtc = job.StartedAtUtc,
            StartedAtTimestamp = job.StartedAtTimestamp,
            TimestampFrequency = Stopwatch.Frequency,
            EffectivePoint = "PCM trước volume/mute của loa; một tệp theo luồng dịch, không theo số loa.",
            Streams = job.Selected,
            Tracks = job.Tracks.Select(track => new
            {
                Stream = track.Stream,
                Directory = Path.GetFileName(track.DirectoryPath),
                Result = track.Worker.Completion.IsCompletedSuccessfully
                    ? track.Worker.Completion.Result : null
            })
        };
        var path = Path.Combine(job.PartDirectory, "recording.json");
        var temporary = path + ".tmp";
        // Written to a .tmp file and then moved over the old manifest, so a reader never sees a
        // partial file.
        await File.WriteAllBytesAsync(temporary,
            JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions { WriteIndented = true }), token)
            .ConfigureAwait(false);
        File.Move(temporary, path, true);
    }

    public ValueTask DisposeAsync()
    {
        // The lock makes concurrent callers share one disposal task.
        lock (disposalGate)
        {
            if (disposal is null || disposal.IsFaulted || disposal.IsCanceled)
                disposal = DisposeCoreAsync();
            return new ValueTask(disposal);
        }
    }

    private async Task DisposeCoreAsync()
    {
        // Set first so any new StartAsync call throws, including one already waiting on the
        // semaphore.
        Interlocked.Exchange(ref disposed, 1);
        await StopAsync(false).ConfigureAwait(false);
        await tap.DisposeAsync().ConfigureAwait(false);
    }

    private sealed record Track(RecordingAudioStream Stream, string DirectoryPath, RecordingQueueWorker Worker);

    /// <summary>
    /// Int fields act as 0/1 flags read and written with Volatile. Tracks is replaced as a whole
    /// array, never changed in place.
    /// </summary>
    private sealed class Job
    {
        public readonly string Directory;
        public readonly string PartDirectory;
        public readonly Guid? ArchiveId;
        /// <summary>
        /// Wall-clock time and Stopwatch timestamp are taken together when the job is built. The
        /// manifest pairs the timestamp with Stopwatch.Frequency.
        /// </summary>
        public readonly DateTimeOffset StartedAtUtc = DateTimeOffset.UtcNow;
        public readonly long StartedAtTimestamp = Stopwatch.GetTimestamp();
        public readonly RecordingAudioStream[] Selected;
        public Track[] Tracks = Array.Empty<Track>();
        public int Preparing = 1;
        public int Stopping;
        public int StartFailed;

        public Job(
            string directory,
            string partDirectory,
            RecordingAudioStream[] selected,
            Guid? archiveId)
        {
            Directory = directory;
            PartDirectory = partDirectory;
            ArchiveId = archiveId;
            Selected = selected;
        }
    }

    /// <summary>
    /// Wraps one StartAsync's linked token source so cancellation is requested at most once and
    /// stops being possible once sealed.
    /// </summary>
    private sealed class Startup
    {
        private CancellationTokenSource cancellation;
        private readonly object gate;
        private Task? cancelling;
        private bool sealedForClosure;

        public Startup(long generation, CancellationTokenSource cancellation)
        {
            this.cancellation = cancellation;
            Generation = generation;
            gate = new object();
        }

        public long Generation { get; }

        public Task Cancel()
        {
            lock (gate)
            {
                if (sealedForClosure)
                    return cancelling ?? Task.CompletedTask;
                // The first call starts CancelAsync and caches it, and later callers get the same
                // task.
                return cancelling ??= cancellation.CancelAsync();
            }
        }

        public Task JoinAndSeal()
        {
            lock (gate)
            {
                sealedForClosure = true;
                return cancelling ?? Task.CompletedTask;
            }
        }
    }
}
