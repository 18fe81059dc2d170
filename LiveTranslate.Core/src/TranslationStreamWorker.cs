/*
 * Streams captured audio frames from an AudioRouteQueue into a translation session while reading
 * translated events back at the same time, and fans translated audio out to every playback route
 * plus an optional recording tap. RunAsync starts a sender, a receiver, an output monitor, an
 * optional receive-progress monitor and a periodic statistics logger on linked cancellation
 * scopes; the first of the first four to finish decides how the run ends. The sender applies a
 * noise gate and writes timing state into fields shared through Interlocked and Volatile; the
 * receiver and the TransportMetrics getter read that state to detect stalled or bursty delivery.
 * When delivery stalls or bursts, the code asks for a live catch-up by throwing. Routes that fail
 * or fall behind are removed from the shared outputs map, aborted and closed asynchronously, and
 * the finally block of RunAsync closes whatever remains.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace LiveTranslate.Core;

/// <summary>
/// RunAsync may run only once per instance; the constructor only captures and validates
/// configuration, and all tasks are created inside RunAsync.
/// </summary>
public sealed class TranslationStreamWorker
{
    private readonly ITranslationSession session;
    private readonly AudioRouteQueue input;
    /// <summary>
    /// Holds the routes that are still live. Retire removes entries, so this map shrinks during a
    /// run and the receive loop always works on a snapshot of it.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, IAudioPlaybackSession> outputs;
    /// <summary>
    /// Fixed copy of every route taken at construction, so shutdown can abort every buffer,
    /// including buffers of routes already removed from outputs.
    /// </summary>
    private readonly IAudioPlaybackSession[] allOutputs;
    /// <summary>
    /// Ensures playback.final is logged at most once per route id, however many CloseSinkAsync
    /// calls reach that id.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> finalizedOutputs = new();
    private int started;
    /// <summary>
    /// Becomes 1 when disposing the session or aborting or disposing a sink throws; it never
    /// returns to 0.
    /// </summary>
    private int cleanupFailed;
    /// <summary>
    /// Close tasks queued by Retire and by shutdown; RunAsync awaits all of them as its last step.
    /// </summary>
    private readonly ConcurrentBag<Task> retiring = [];
    /// <summary>
    /// Last state reported per route, used to suppress repeated notifications; every access is
    /// under a lock on this dictionary.
    /// </summary>
    private readonly Dictionary<Guid, RouteState> reportedStates = new();
    /// <summary>
    /// Set to 1 only when the source queue ended normally, just before CompleteInputAsync. After
    /// that, the end of the receive stream counts as a normal finish, and playback waits for buffer
    /// space instead of using live admission.
    /// </summary>
    private int inputEndRequested;
    private readonly Func<bool>? inputCompletionRequested;
    private readonly TimeSpan? livePlaybackAdmissionTimeout;
    /// <summary>
    /// When present, this token enables the progress monitor, the burst check, the recovery event
    /// and the tail drain at shutdown; it also bounds how long that drain may play.
    /// </summary>
    private readonly CancellationToken? recoveryPlaybackCancellation;
    private readonly bool monitorReceiveProgress;
    private readonly bool monitorMissingResponse;
    /// <summary>
    /// Seconds of unanswered voiced input tolerated before the first response arrives; after any
    /// response, the limit in TransportMetrics becomes 7 seconds.
    /// </summary>
    private const int InitialReceiveProgressSeconds = 4;
    private int receivedProgress;
    /// <summary>
    /// Sum of the durations of voiced frames sent since the last transcript or audio arrived, in
    /// ticks; ReceiveAsync clears it to 0.
    /// </summary>
    private long voicedInputTicksWithoutResponse;
    /// <summary>
    /// Clock timestamp of the most recent live enqueue that had to wait for buffer space; -1 until
    /// that first happens.
    /// </summary>
    private long lastLivePlaybackWaitTimestamp = -1;
    /// <summary>
    /// Counts back-to-back translated audio receipts whose gap exceeded the slow threshold in
    /// ReceiveAsync; any normal gap or lack of recent voice resets it.
    /// </summary>
    private int consecutiveSlowAudioReceipts;
    /// <summary>
    /// The four burst fields are touched only by ObserveLiveReceiveBurst, which runs inside the
    /// receive loop.
    /// </summary>
    private long burstAudioTicks;
    private double burstGapMs;
    /// <summary>
    /// Timestamp of the first voiced frame sent since the last response, or -1 when no unanswered
    /// window is open.
    /// </summary>
    private long firstVoicedInputWithoutResponseAt = -1;
    private long lastVoicedInputAt = -1;
    /// <summary>
    /// Pairs of send timestamp and duration in ticks for recent voiced frames. SendMeasuredAsync
    /// trims it to the last 7 seconds and to at most 2048 entries.
    /// </summary>
    private readonly ConcurrentQueue<(long Timestamp, long Ticks)> recentVoicedInput = new();
    private long previousAudioReceiptAt = -1;
    private long lastBurstAudioAt = -1;
    private long burstResumedAt = -1;
    /// <summary>
    /// Set once by RequestLiveCatchUp; a second request returns silently, and a set flag also stops
    /// tail playback from being kept at shutdown.
    /// </summary>
    private int latestInputRequired;
    private int deliveredAudio;
    private readonly RecordingAudioStream? recordingStream;
    private readonly IAudioRecordingTap? recordingTap;
    /// <summary>
    /// Highest frame sequence handed to the recording tap; frames with an equal or lower sequence
    /// are not recorded again.
    /// </summary>
    private long recordedSequence = -1;
    private int recordingFailed;
    /// <summary>
    /// Replaced as a whole by SetNoiseGate; the sender reads it again for every frame, so a change
    /// takes effect on the next frame.
    /// </summary>
    private NoiseGateSettings noiseGate;
    private readonly IDiagnosticLog log;
    private int firstTranscriptLogged;
    private int firstAudioLogged;
    private long receivedAudioFrames;
    private long receivedAudioBytes;
    private readonly IAudioMasterClock audioClock;
    /// <summary>
    /// The six latency windows are either all null or all created together in the constructor. The
    /// null-forgiving operators in SendMeasuredAsync and ObserveReceive rely on this.
    /// </summary>
    private readonly ProcessingLatencyWindow? processedToSendStart;
    private readonly ProcessingLatencyWindow? processedToSendCompleted;
    private readonly ProcessingLatencyWindow? sendCall;
    private readonly ProcessingLatencyWindow? receiveInterval;
    private readonly ProcessingLatencyWindow? packetInterval;
    private readonly ProcessingLatencyWindow? captureToGemini;
    /// <summary>
    /// Stays zero without timing configuration. With zero, every window counts as stale in
    /// TransportMetrics, while send jitter is still reported.
    /// </summary>
    private readonly TimeSpan receiveWindowLifetime;
    /// <summary>
    /// Starts as connected with no packets sent. Each update replaces the whole record, so a reader
    /// using Volatile.Read always sees one consistent snapshot.
    /// </summary>
    private TranslationSendMetrics sendMetrics = new(
        true, 0, null, null, null, 0, TimeSpan.Zero, 0, null,
        null, null, null, null, null, null, null, null,
        null, null, null, null, 0, null);
    /// <summary>
    /// Null until the first received frame is observed, which happens only when timing
    /// configuration was supplied.
    /// </summary>
    private TranslationReceiveMetrics? receiveMetrics;

    /// <summary>
    /// Builds a snapshot from the shared fields and can be read from any thread. Windows are
    /// dropped when the session is disconnected or their timestamp is outside
    /// receiveWindowLifetime.
    /// </summary>
    public TranslationTransportMetrics TransportMetrics
    {
        get
        {
            var send = Volatile.Read(ref sendMetrics);
            var source = input.Snapshot;
            var now = audioClock.GetTimestamp();
            // Milliseconds since the current send started, or null when nothing is in flight. For
            // example, a Frequency of 10,000,000 and a difference of 2,500,000 ticks give 250 ms.
            double? inFlight = send.InFlightAudioDuration <= TimeSpan.Zero
                ? null : Math.Max(0, 1000d * (now - send.InFlightTimestamp) / audioClock.Frequency);
            var transportReceive = Volatile.Read(ref receiveMetrics);
            // Hides the receive interval window when disconnected, when the clock reads negative,
            // when the window's timestamp is ahead of now, or when it is at least
            // receiveWindowLifetime old. With a 10 s lifetime, a window stamped 12 s ago is
            // dropped.
            if (transportReceive?.IntervalWindow is not null &&
                (!send.Connected || now < 0 ||
                 transportReceive.IntervalWindow.Timestamp > now ||
                 (double)(now - transportReceive.IntervalWindow.Timestamp) /
                     audioClock.Frequency >= receiveWindowLifetime.TotalSeconds))
            {
                transportReceive = transportReceive with { IntervalWindow = null };
            }
            // Same freshness rule for the send-side windows. It also requires the window to be no
            // newer than now and strictly younger than the lifetime.
            bool Fresh(ProcessingLatencyWindowMetrics? value) =>
                send.Connected && value is not null && now >= value.Timestamp &&
                (double)(now - value.Timestamp) / audioClock.Frequency <
                    receiveWindowLifetime.TotalSeconds;
            // Jitter is kept when no timing configuration exists. Otherwise it needs at least two
            // packets and a last send that is still within the lifetime.
            var transportSend = send with
            {
                PacketIntervalWindow = Fresh(send.PacketIntervalWindow)
                    ? send.PacketIntervalWindow : null,
                CaptureToGeminiSendWindow = Fresh(send.CaptureToGeminiSendWindow)
                    ? send.CaptureToGeminiSendWindow : null,
                PacketJitterMs = receiveWindowLifetime == TimeSpan.Zero ||
                    (send.SentPackets > 1 && now >= send.LastSendTimestamp &&
                    (double)(now - send.LastSendTimestamp) / audioClock.Frequency <
                        receiveWindowLifetime.TotalSeconds)
                        ? send.PacketJitterMs : null
            };
            var firstNoResponseAt =
                Interlocked.Read(ref firstVoicedInputWithoutResponseAt);
            var lastVoiceAt = Interlocked.Read(ref lastVoicedInputAt);
            // True when a live enqueue waited for buffer space within the last 10 seconds.
            var playbackFullThisTick =
                Interlocked.Read(ref lastLivePlaybackWaitTimestamp) is var waitedAt &&
                waitedAt >= 0 && now >= waitedAt &&
                (double)(now - waitedAt) / audioClock.Frequency < 10;
            // Before any response, for example: voiced input first unanswered 5 s ago, the latest
            // voiced frame 1 s ago, and 3.2 s of voiced audio sent gives true. After a first
            // response, the first condition needs 7 s instead of 4.
            var noResponseWindow = monitorMissingResponse &&
                firstNoResponseAt >= 0 &&
                now >= firstNoResponseAt && now >= lastVoiceAt &&
                (double)(now - firstNoResponseAt) / audioClock.Frequency >=
                    (Volatile.Read(ref receivedProgress) == 0
                        ? InitialReceiveProgressSeconds
                        : 7) &&
                (double)(now - lastVoiceAt) / audioClock.Frequency <= 2 &&
                Interlocked.Read(ref voicedInputTicksWithoutResponse) >=
                    TimeSpan.FromSeconds(3).Ticks;
            // Requires 3 or more slow audio receipts in a row, a voiced frame within 2 s, and at
            // least 3 s of voiced audio in the last 7 s. It is only possible when
            // monitorReceiveProgress was requested.
            var receiveProgressStalled =
                monitorReceiveProgress &&
                Volatile.Read(ref consecutiveSlowAudioReceipts) >= 3 &&
                lastVoiceAt >= 0 && now >= lastVoiceAt &&
                (double)(now - lastVoiceAt) / audioClock.Frequency <= 2 &&
                recentVoicedInput.ToArray()
                    .Where(point => now >= point.Timestamp &&
                        (double)(now - point.Timestamp) / audioClock.Frequency <= 7)
                    .Sum(point => point.Ticks) >= TimeSpan.FromSeconds(3).Ticks;
            // The total buffered duration adds the frame currently being sent to what is still
            // queued at the source.
            return new TranslationTransportMetrics(
                transportSend, source,
                source.Duration + send.InFlightAudioDuration, inFlight,
                transportReceive, playbackFullThisTick, noResponseWindow,
                receiveProgressStalled);
        }
    }

    public bool CleanupFailed => Volatile.Read(ref cleanupFailed) != 0;
    public bool HasDeliveredAudio => Volatile.Read(ref deliveredAudio) != 0;
    /// <summary>
    /// True when any live route's device has not completed and its buffer is buffering or playing.
    /// </summary>
    public bool HasHealthyPlayback => outputs.Values.Any(sink =>
        !sink.Completion.IsCompleted &&
        sink.Buffer.Snapshot.State is PlaybackBufferState.Buffering or
            PlaybackBufferState.Playing or PlaybackBufferState.Buffering);
    /// <summary>
    /// Raised under the reportedStates lock, and handler exceptions are swallowed; a handler that
    /// blocks delays every other route notification.
    /// </summary>
    public event Action<Guid, RouteState>? RouteStateChanged;
    /// <summary>
    /// Raised at most once per worker, just before TranslationCatchUpRequiredException is thrown
    /// and ends the run.
    /// </summary>
    public event Action? LiveCatchUpRequested;
    /// <summary>
    /// Raised only when a recovery token was supplied and the run ends with an IOException that is
    /// not a PlaybackUnavailableException.
    /// </summary>
    public event Action? LiveConnectionRecoveryRequested;
    public event Action<TranslationTranscript>? TranscriptReceived;

    // Peak level of translated audio, raised only for frames accepted for playback.
    public event Action<double>? AudioLevelReceived;
    /// <summary>
    /// Raised with the frame itself, only after at least one route accepted it.
    /// </summary>
    public event Action<AudioFrame>? AudioFrameReceived;

    /// <summary>
    /// Rejects an empty outputs map, an admission timeout outside the range above zero and up to 5
    /// s, and a clock whose Frequency is not positive. Every elapsed-time calculation divides by
    /// that Frequency.
    /// </summary>
    public TranslationStreamWorker(
        ITranslationSession session,
        AudioRouteQueue input,
        IReadOnlyDictionary<Guid, IAudioPlaybackSession> outputs,
        RecordingAudioStream? recordingStream = null,
        IAudioRecordingTap? recordingTap = null,
        NoiseGateSettings? noiseGate = null,
        IDiagnosticLog? diagnosticLog = null,
        IAudioMasterClock? audioClock = null,
        AudioHealthConfiguration? timingConfiguration = null,
        Func<bool>? inputCompletionRequested = null,
        TimeSpan? livePlaybackAdmissionTimeout = null,
        bool monitorReceiveProgress = false,
        CancellationToken? recoveryPlaybackCancellation = null,
        bool monitorMissingResponse = false)
    {
        if (outputs.Count == 0) throw new ArgumentException("Cần ít nhất một đầu ra.", nameof(outputs));
        this.session = session;
        this.input = input;
        // Copies the entries so that removals by Retire never touch the caller's dictionary.
        this.outputs = new(outputs);
        this.inputCompletionRequested = inputCompletionRequested;
        if (livePlaybackAdmissionTimeout is { } timeout &&
            (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromSeconds(5)))
            throw new ArgumentOutOfRangeException(nameof(livePlaybackAdmissionTimeout));
        this.livePlaybackAdmissionTimeout = livePlaybackAdmissionTimeout;
        this.monitorReceiveProgress = monitorReceiveProgress;
        // Receive-progress monitoring depends on the no-response counters, so requesting it turns
        // on missing-response tracking as well.
        this.monitorMissingResponse = monitorReceiveProgress || monitorMissingResponse;
        allOutputs = [.. outputs.Values];
        this.recordingStream = recordingStream;
        this.recordingTap = recordingTap;
        // Without settings, the gate is disabled and every frame is sent unchanged.
        this.noiseGate = noiseGate ?? new(NoiseGateMode.Disabled, NoiseGateSettings.DefaultThresholdDb);
        this.noiseGate.Validate();
        log = diagnosticLog ?? NullDiagnosticLog.Instance;
        this.audioClock = audioClock ?? AudioMasterClock.Instance;
        this.recoveryPlaybackCancellation = recoveryPlaybackCancellation;
        if (this.audioClock.Frequency <= 0)
            throw new ArgumentOutOfRangeException(nameof(audioClock));
        // Timing configuration is validated first, and its window length also becomes the
        // freshness limit used by TransportMetrics.
        if (timingConfiguration is { } timing)
        {
            timing.Validate();
            receiveWindowLifetime = timing.Window;
            processedToSendStart = new(
                this.audioClock, timing.Window, timing.Warmup,
                timing.MaximumObservations);
            processedToSendCompleted = new(
                this.audioClock, timing.Window, timing.Warmup,
                timing.MaximumObservations);
            sendCall = new(this.audioClock, timing.Window, timing.Warmup,
                timing.MaximumObservations);
            receiveInterval = new(this.audioClock, timing.Window,
                timing.Warmup, timing.MaximumObservations);
            packetInterval = new(this.audioClock, timing.Window,
                timing.Warmup, timing.MaximumObservations);
            captureToGemini = new(this.audioClock, timing.Window,
                timing.Warmup, timing.MaximumObservations);
        }
    }

    /// <summary>
    /// Can be called while the worker runs; invalid settings throw before they are published, so
    /// the sender never sees them.
    /// </summary>
    public void SetNoiseGate(NoiseGateSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.Validate();
        Volatile.Write(ref noiseGate, settings);
    }

    /// <summary>
    /// Returns normally when the source ended and playback finished, or when the caller cancelled.
    /// It throws for catch-up, for connection failure and when no playback remains, and in each
    /// case cleans up in finally.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // A second call throws even after the first run has ended.
        if (Interlocked.Exchange(ref started, 1) != 0)
            throw new InvalidOperationException("Worker chỉ được chạy một lần.");
        // scope cancels everything. receivingScope lets the sender stop only the receive loop, and
        // outputMonitoring lets the output monitor stop without cancelling the other tasks.
        using var scope = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        using var receivingScope = CancellationTokenSource.CreateLinkedTokenSource(scope.Token);
        using var outputMonitoring = CancellationTokenSource.CreateLinkedTokenSource(scope.Token);
        var sending = SendAndCloseLocalReceiveAsync(scope.Token, receivingScope);
        var receiving = ReceiveAsync(scope.Token, receivingScope.Token);
        var monitoring = MonitorOutputsAsync(outputMonitoring.Token);
        // Without the progress monitor, a delay that ends only on cancellation takes its place, so
        // WhenAny is unaffected.
        var progressMonitoring = monitorMissingResponse && recoveryPlaybackCancellation is not null
            ? MonitorReceiveProgressAsync(scope.Token)
            : Task.Delay(Timeout.InfiniteTimeSpan, scope.Token);
        // The statistics logger is left out of WhenAny, so its ending never decides the run.
        var diagnostics = ReportPlaybackAsync(scope.Token);
        var recoverableConnectionFailure = false;
        var catchUpRequired = false;
        try
        {
            var completed = await Task.WhenAny(sending, receiving, monitoring,
                    progressMonitoring)
                .ConfigureAwait(false);
            // Awaiting the finished task rethrows its exception, which is how failures from any
            // loop reach the catch blocks below.
            await completed.ConfigureAwait(false);
            // After a normal end of input, this branch waits up to 30 s for both sending and
            // receiving. If monitoring fails first, its exception surfaces, and WaitAsync throws
            // TimeoutException after 30 s.
            if (completed != monitoring && Volatile.Read(ref inputEndRequested) != 0)
            {
                var terminal = Task.WhenAll(sending, receiving);
                await (await Task.WhenAny(terminal, monitoring)
                    .WaitAsync(TimeSpan.FromSeconds(30), scope.Token)
                    .ConfigureAwait(false)).ConfigureAwait(false);
                await terminal.ConfigureAwait(false);
                // The monitor is stopped before FinishAsync so that devices completing normally
                // are not retired as errors; after cancellation it throws before reaching Retire.
                outputMonitoring.Cancel();
                try { await monitoring.ConfigureAwait(false); }
                catch (OperationCanceledException) when (outputMonitoring.IsCancellationRequested) { }
                // Lets each remaining route play its tail, allowing the queued duration plus 5 s.
                // For example, 2 s queued gives a 7 s limit.
                await Task.WhenAll(outputs.Values.Select(sink =>
                    sink.FinishAsync(
                        sink.Buffer.Snapshot.QueuedDuration + TimeSpan.FromSeconds(5),
                        scope.Token))).ConfigureAwait(false);
            }
        }
        catch (TranslationCatchUpRequiredException)
        {
            // Recorded so that the finally block does not keep tail playback after a catch-up.
            catchUpRequired = true;
            throw;
        }
        catch (IOException error) when (error is not PlaybackUnavailableException)
        {
            // Any IOException except PlaybackUnavailableException counts as a connection failure
            // that may be recovered, and it is still rethrown to the caller.
            recoverableConnectionFailure = true;
            if (recoveryPlaybackCancellation is not null)
                LiveConnectionRecoveryRequested?.Invoke();
            throw;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        finally
        {
            // Cancelling the scope stops every loop, and closing the input ends the source for
            // good before cleanup starts.
            scope.Cancel();
            input.Close();
            try { await diagnostics.ConfigureAwait(false); } catch { }
            // Tail playback is kept only with no catch-up requested, a live recovery token, no
            // input completion requested, and a run ended by a connection failure or by the
            // caller's cancellation.
            var preserveTailPlayback = !catchUpRequired && Volatile.Read(ref latestInputRequired) == 0 &&
                recoveryPlaybackCancellation is { IsCancellationRequested: false } &&
                inputCompletionRequested?.Invoke() != true &&
                (recoverableConnectionFailure || cancellationToken.IsCancellationRequested);
            // Only routes still buffering or playing with 0 < queued ≤ 1 s are drained. A route
            // holding 700 ms is drained; one holding 1.4 s, or nothing, is aborted.
            var drain = preserveTailPlayback
                ? outputs.Values.Where(sink =>
                    !sink.Completion.IsCompleted &&
                    sink.Buffer.Snapshot is { } snapshot &&
                    snapshot.State is PlaybackBufferState.Buffering
                        or PlaybackBufferState.Playing &&
                    snapshot.QueuedDuration > TimeSpan.Zero &&
                    snapshot.QueuedDuration <= TimeSpan.FromSeconds(1))
                  .ToArray()
                : [];
            // Uses allOutputs so routes already retired are aborted too.
            foreach (var sink in allOutputs.Except(drain))
                sink.Buffer.Abort();
            // A failure to dispose the session is recorded in CleanupFailed rather than replacing
            // the exception already propagating.
            try { await session.DisposeAsync().ConfigureAwait(false); }
            catch { Interlocked.Exchange(ref cleanupFailed, 1); }
            // Waits for every loop to stop; their exceptions are discarded here because the
            // outcome was already decided above.
            try { await Task.WhenAll(sending, receiving, monitoring, progressMonitoring)
                    .ConfigureAwait(false); }
            catch { }
            if (drain.Length > 0)
            {
                // preserveTailPlayback requires a recovery token, so the Value access holds
                // whenever drain is not empty.
                using var tail = CancellationTokenSource.CreateLinkedTokenSource(
                    recoveryPlaybackCancellation!.Value);
                // Each drained route gets at most 1.5 s, cut shorter if the recovery token fires;
                // its buffer is aborted afterwards in every case.
                tail.CancelAfter(TimeSpan.FromMilliseconds(1500));
                await Task.WhenAll(drain.Select(async sink =>
                {
                    try
                    {
                        await sink.FinishAsync(
                                TimeSpan.FromMilliseconds(1500), tail.Token)
                            .ConfigureAwait(false);
                    }
                    catch (Exception error)
                    {
                        log.Write(
                            DiagnosticLogLevel.Warning,
                            "playback.recovery_drain_failed",
                            new Dictionary<string, object?>
                            {
                                ["errorType"] = error.GetType().FullName
                            });
                    }
                    finally
                    {
                        sink.Buffer.Abort();
                    }
                })).ConfigureAwait(false);
            }
            // Marks the transport disconnected so TransportMetrics stops reporting windows and
            // in-flight audio after the run.
            Volatile.Write(ref sendMetrics, Volatile.Read(ref sendMetrics) with
            {
                Connected = false,
                InFlightAudioDuration = TimeSpan.Zero
            });
            // Routes still in the map are closed here; retired routes queued their close in
            // Retire, and every close task is awaited together.
            foreach (var entry in outputs.ToArray())
                retiring.Add(CloseSinkAsync(entry.Key, entry.Value));
            await Task.WhenAll(retiring).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Some sessions cannot end their event stream when input finishes. For those, the receive
    /// scope is cancelled, and ReadAdmittedEventsAsync turns that cancellation into a normal end.
    /// </summary>
    private async Task SendAndCloseLocalReceiveAsync(
        CancellationToken token,
        CancellationTokenSource receivingScope)
    {
        await SendAsync(token).ConfigureAwait(false);
        if (Volatile.Read(ref inputEndRequested) != 0 &&
            !session.SupportsFiniteInputCompletion)
        {
            receivingScope.Cancel();
        }
    }

    /// <summary>
    /// Noise gate state machine. While closed, it keeps up to 3 recent frames as lead-in and opens
    /// after 180 ms of uninterrupted voice. While open, it sends every frame and closes after 800
    /// ms of uninterrupted quiet by calling EndAudioStreamAsync.
    /// </summary>
    private async Task SendAsync(CancellationToken cancellationToken)
    {
        var quiet = TimeSpan.Zero;
        var candidate = TimeSpan.Zero;
        var speaking = false;
        var noiseFloor = 0.0;
        var noiseFloorInitialized = false;
        var leadIn = new Queue<AudioFrame>(3);
        // ReadAsync returns null when the queue ends, which leads to the completion checks after
        // the loop.
        while (await input.ReadAsync(cancellationToken).ConfigureAwait(false) is { } frame)
        {
            var currentGate = Volatile.Read(ref noiseGate);
            // With the gate disabled, any held lead-in is sent first to keep frame order. Gate
            // state is reset so that re-enabling the gate starts again from a new noise floor.
            if (currentGate.Mode == NoiseGateMode.Disabled)
            {
                while (leadIn.TryDequeue(out var held)) await SendMeasuredAsync(held, cancellationToken).ConfigureAwait(false);
                await SendMeasuredAsync(frame, cancellationToken).ConfigureAwait(false);
                speaking = false;
                candidate = quiet = TimeSpan.Zero;
                noiseFloorInitialized = false;
                continue;
            }
            var rms = frame.MeasureRms();
            if (!noiseFloorInitialized)
            {
                // The floor is seeded from the first measured frame but capped at 0.01, so a loud
                // first frame cannot raise the threshold.
                noiseFloor = Math.Min(rms, 0.01);
                noiseFloorInitialized = true;
            }
            var threshold = ResolveVoiceThreshold(currentGate, noiseFloor);
            var voice = rms >= threshold;
            if (!speaking)
            {
                // Only the 3 most recent frames are kept; older held frames are never sent.
                leadIn.Enqueue(frame);
                while (leadIn.Count > 3) leadIn.Dequeue();
                // Only consecutive voiced frames count toward opening. With 20 ms frames, 9 in a
                // row reach 180 ms, and one quiet frame starts the count again.
                if (voice) candidate += frame.Duration; else candidate = TimeSpan.Zero;
                // The floor falls faster than it rises. For example, a floor of 0.004 and a quiet
                // frame at 0.002 give 0.004 - 0.002 × 0.35 = 0.0033.
                if (!voice && !speaking) noiseFloor += (rms - noiseFloor) * (rms < noiseFloor ? .35 : .12);
                // Frames before the gate opens stay only in the lead-in queue and are not sent.
                if (candidate < TimeSpan.FromMilliseconds(180)) continue;
                speaking = true;
                quiet = TimeSpan.Zero;
                log.Write(
                    DiagnosticLogLevel.Debug,
                    "noise_gate.opened",
                    new Dictionary<string, object?>
                    {
                        ["mode"] = Volatile.Read(ref noiseGate).Mode.ToString(),
                        ["rmsDb"] = ToDb(rms),
                        ["thresholdDb"] = ToDb(threshold),
                        ["preRollFrames"] = leadIn.Count
                    });
                // The frame that opened the gate is already in the lead-in, so the flush sends it
                // with up to 2 earlier frames. The continue keeps it from being sent twice.
                while (leadIn.TryDequeue(out var leadInFrame))
                    await SendMeasuredAsync(leadInFrame, cancellationToken).ConfigureAwait(false);
                continue;
            }
            // While open, quiet frames are sent too, so short pauses inside speech reach the
            // session.
            await SendMeasuredAsync(frame, cancellationToken).ConfigureAwait(false);
            if (voice) quiet = TimeSpan.Zero; else quiet += frame.Duration;
            if (!voice) noiseFloor += (rms - noiseFloor) * (rms < noiseFloor ? .35 : .12);
            // Closing needs 800 ms of consecutive quiet, for example 40 quiet frames of 20 ms; any
            // voiced frame sets the count back to zero.
            if (quiet < TimeSpan.FromMilliseconds(800)) continue;
            await session.EndAudioStreamAsync(cancellationToken).ConfigureAwait(false);
            log.Write(
                DiagnosticLogLevel.Debug,
                "noise_gate.closed",
                new Dictionary<string, object?>
                {
                    ["mode"] = Volatile.Read(ref noiseGate).Mode.ToString(),
                    ["rmsDb"] = ToDb(rms),
                    ["thresholdDb"] = ToDb(threshold),
                    ["quietMs"] = (long)quiet.TotalMilliseconds
                });
            speaking = false;
            candidate = TimeSpan.Zero;
            quiet = TimeSpan.Zero;
            leadIn.Clear();
        }
        // Cancellation is checked first so that a cancelled read is not reported as the end of the
        // source.
        cancellationToken.ThrowIfCancellationRequested();
        // A producer that completed means the input ended normally. The flag is set before
        // CompleteInputAsync so the receiver and RunAsync treat the coming end of the stream as
        // expected. Any other close becomes an IOException.
        if (input.IsProducerCompleted)
        {
            Interlocked.Exchange(ref inputEndRequested, 1);
            await session.CompleteInputAsync(cancellationToken).ConfigureAwait(false);
        }
        else throw new IOException("Luồng nguồn đã đóng hoặc không theo kịp.");
    }

    /// <summary>
    /// Sends one frame and publishes new send metrics. It also updates the shared voiced-input
    /// counters that the no-response and stall checks read.
    /// </summary>
    private async Task SendMeasuredAsync(AudioFrame frame, CancellationToken token)
    {
        var before = Volatile.Read(ref sendMetrics);
        var startedAt = audioClock.GetTimestamp();
        // A frame counts as voiced when its peak is at least 0.02, a fixed test independent of the
        // noise gate.
        if (monitorMissingResponse && frame.MeasurePeak() >= .02)
        {
            // Opens the unanswered window only if none is open; a response sets it back to -1.
            Interlocked.CompareExchange(ref firstVoicedInputWithoutResponseAt, startedAt, -1);
            var previousVoicedAt = Interlocked.Exchange(
                ref lastVoicedInputAt, startedAt);
            // A gap of more than 2 s between voiced frames starts a new window. For example, a
            // previous voiced frame at 10.0 s and this one at 12.5 s reset the counters, the
            // slow-receipt count and the receipt timestamp.
            if (previousVoicedAt >= 0 && startedAt >= previousVoicedAt &&
                (double)(startedAt - previousVoicedAt) / audioClock.Frequency > 2)
            {
                Interlocked.Exchange(ref firstVoicedInputWithoutResponseAt, startedAt);
                Interlocked.Exchange(ref voicedInputTicksWithoutResponse, 0);
                Interlocked.Exchange(ref consecutiveSlowAudioReceipts, 0);
                Interlocked.Exchange(ref previousAudioReceiptAt, -1);
            }
            Interlocked.Add(
                ref voicedInputTicksWithoutResponse, frame.Duration.Ticks);
            if (startedAt >= 0)
            {
                recentVoicedInput.Enqueue((startedAt, frame.Duration.Ticks));
                // Trims from the oldest entry while the queue holds more than 2048 entries or the
                // oldest is more than 7 s older than this frame.
                while (recentVoicedInput.TryPeek(out var oldest) &&
                    (recentVoicedInput.Count > 2048 ||
                     (startedAt >= oldest.Timestamp &&
                      (double)(startedAt - oldest.Timestamp) / audioClock.Frequency > 7)))
                    recentVoicedInput.TryDequeue(out _);
            }
        }
        // In-flight data is published before awaiting the send, so TransportMetrics can show how
        // long a blocked send has been waiting.
        Volatile.Write(ref sendMetrics, before with
        {
            InFlightAudioDuration = frame.Duration,
            InFlightTimestamp = startedAt
        });
        try
        {
            await session.SendAudioAsync(frame, token).ConfigureAwait(false);
            var sentAt = audioClock.GetTimestamp();
            double? processingToSendStart = null;
            double? processingToSendCompleted = null;
            ProcessingLatencyWindowMetrics? processingStart = null;
            ProcessingLatencyWindowMetrics? processedCompletion = null;
            ProcessingLatencyWindowMetrics? sendCallWindow = null;
            // sendCall is non-null only when all the timing windows exist, which makes the
            // null-forgiving accesses below hold.
            if (sendCall is not null)
            {
                // If the clock reads negative or goes backwards across the send, the windows are
                // reset instead of taking a negative sample.
                if (startedAt >= 0 && sentAt >= startedAt)
                {
                    sendCallWindow = sendCall.Observe(
                        sentAt, 1000d * (sentAt - startedAt) / audioClock.Frequency,
                        frame.Duration);
                    // Processing latency is measured only when processing finished no later than
                    // the send start; otherwise both processing windows start over.
                    if (frame.ProcessingCompletedTimestamp is { } processedAt &&
                        processedAt <= startedAt)
                    {
                        processingToSendStart = 1000d *
                            (startedAt - processedAt) / audioClock.Frequency;
                        processingToSendCompleted = 1000d *
                            (sentAt - processedAt) / audioClock.Frequency;
                        processingStart = processedToSendStart!.Observe(
                            sentAt, processingToSendStart.Value, frame.Duration);
                        processedCompletion = processedToSendCompleted!.Observe(
                            sentAt, processingToSendCompleted.Value, frame.Duration);
                    }
                    else
                    {
                        processedToSendStart!.Reset();
                        processedToSendCompleted!.Reset();
                    }
                }
                else
                {
                    sendCall.Reset();
                    processedToSendStart!.Reset();
                    processedToSendCompleted!.Reset();
                }
            }
            // Interval between this send's completion and the previous one's; it is null for the
            // first packet.
            double? interval = before.SentPackets > 0 &&
                before.LastSendTimestamp >= 0 && sentAt >= before.LastSendTimestamp
                ? 1000d * (sentAt - before.LastSendTimestamp) /
                  audioClock.Frequency
                : null;
            // Deviation of that interval from the previous packet's duration. For example, a 20 ms
            // packet followed 26 ms later gives 6 ms.
            double? jitter = interval is not null && before.PacketDuration is not null
                ? Math.Abs(interval.Value -
                    before.PacketDuration.Value.TotalMilliseconds)
                : null;
            // Smooths jitter with a 1/16 gain. For example, a previous 2.0 ms and a new 6 ms give
            // 2.0 + 4/16 = 2.25 ms.
            double? nextJitter = jitter is null ? null :
                before.PacketJitterMs is { } previousJitter
                    ? previousJitter + (jitter.Value - previousJitter) / 16
                    : jitter;
            // This local shadows the receiveInterval field; it holds the packetInterval
            // observation, which is stored in the send metrics.
            var receiveInterval = interval is not null &&
                sentAt > before.LastSendTimestamp
                    ? packetInterval?.Observe(
                        sentAt, interval.Value, frame.Duration)
                    : null;
            if (interval is null || sentAt <= before.LastSendTimestamp)
                packetInterval?.Reset();
            double? captureToSendStart = null;
            double? workerQueueStart = null;
            double? workerQueueToSend = null;
            double? captureToPacketReady = null;
            double? channelToDownmix = null;
            ProcessingLatencyWindowMetrics? captureWindow = null;
            // Capture timing is used only when the device clock qualifies and the timestamps do
            // not decrease from capture through processing and packet-ready to send start and
            // completion.
            if (frame.PacketTiming is { DeviceQpcQualified: true } timing &&
                timing.CaptureTimestamp >= 0 &&
                timing.CaptureTimestamp <= timing.FirstProcessedTimestamp &&
                timing.FirstProcessedTimestamp <= timing.LastProcessedTimestamp &&
                timing.LastProcessedTimestamp <= timing.PacketReadyTimestamp &&
                timing.PacketReadyTimestamp <= startedAt &&
                sentAt >= startedAt)
            {
                // Each Elapsed call gives milliseconds between the two timestamps passed in; the
                // results fill the matching positions of the metrics record below.
                captureToSendStart = Elapsed(
                    timing.CaptureTimestamp, sentAt);
                captureToPacketReady = Elapsed(
                    timing.CaptureTimestamp, timing.FirstProcessedTimestamp);
                workerQueueStart = Elapsed(
                    timing.PacketReadyTimestamp, sentAt);
                channelToDownmix = Elapsed(
                    timing.LastProcessedTimestamp, timing.PacketReadyTimestamp);
                workerQueueToSend = Elapsed(
                    timing.FirstProcessedTimestamp, timing.LastProcessedTimestamp);
                captureWindow = captureToGemini?.Observe(
                    sentAt, captureToSendStart.Value, frame.Duration);
            }
            else captureToGemini?.Reset();
            // A successful send clears in-flight audio, adds one to the packet count and keeps the
            // previous transport error count.
            Volatile.Write(ref sendMetrics, new(
                true, before.SentPackets + 1, frame.Duration, interval,
                nextJitter, sentAt, TimeSpan.Zero, 0,
                Math.Max(0, 1000d * (sentAt - startedAt) /
                    audioClock.Frequency),
                processingToSendStart, processingToSendCompleted,
                processingStart, processedCompletion, sendCallWindow,
                receiveInterval, captureToSendStart, captureWindow,
                captureToPacketReady, channelToDownmix, workerQueueToSend,
                workerQueueStart, before.TransportErrors, frame.Format));
        }
        catch
        {
            // On failure the transport is marked disconnected; an error is counted only when the
            // token was not cancelled.
            Volatile.Write(ref sendMetrics, before with
            {
                Connected = false, InFlightAudioDuration = TimeSpan.Zero,
                TransportErrors = before.TransportErrors +
                    (!token.IsCancellationRequested ? 1 : 0)
            });
            throw;
        }
    }

    /// <summary>
    /// Converts an amplitude to dB rounded to 0.1, with -120 for zero or negative input. For
    /// example, 0.01 gives -40.
    /// </summary>
    private static double ToDb(double value) => value <= 0 ? -120 :
        Math.Round(20 * Math.Log10(value), 1);

    /// <summary>
    /// Adaptive modes take the larger of a fixed level and a multiple of the noise floor. In
    /// Automatic mode, -38 dB is about 0.0126 and a floor of 0.008 gives 0.02, so 0.02 wins. Custom
    /// uses its fixed threshold.
    /// </summary>
    private static double ResolveVoiceThreshold(
        NoiseGateSettings settings, double noiseFloor)
    {
        static double Db(double value) => Math.Pow(10, value / 20);
        return settings.Mode switch
        {
            NoiseGateMode.Sensitive => Math.Max(Db(-48), noiseFloor * 1.6),
            NoiseGateMode.Automatic => Math.Max(Db(-38), noiseFloor * 2.5),
            NoiseGateMode.LowSensitivity => Math.Max(Db(-30), noiseFloor * 3.5),
            NoiseGateMode.Custom => Db(settings.CustomThresholdDb),
            _ => throw new InvalidOperationException("Chế độ độ nhạy microphone không hợp lệ.")
        };
    }

    /// <summary>
    /// Wraps the session's events so that the sender's cancellation of the receive scope, for
    /// sessions without finite completion, ends the sequence normally instead of throwing.
    /// </summary>
    private async IAsyncEnumerable<TranslationEvent> ReadAdmittedEventsAsync(
        CancellationToken root, [EnumeratorCancellation] CancellationToken receiveToken)
    {
        await using var eventEnumerator = session.ReadEventsAsync(receiveToken)
            .GetAsyncEnumerator(receiveToken);
        while (true)
        {
            // C# forbids yield return inside a try that has a catch clause, so the event is copied
            // out of the try and yielded afterwards.
            TranslationEvent current;
            try
            {
                receiveToken.ThrowIfCancellationRequested();
                if (!await eventEnumerator.MoveNextAsync().ConfigureAwait(false)) break;
                // Checked again after MoveNext so that an event arriving after cancellation is
                // dropped.
                receiveToken.ThrowIfCancellationRequested();
                current = eventEnumerator.Current;
            }
            catch (OperationCanceledException) when (
                !root.IsCancellationRequested &&
                receiveToken.IsCancellationRequested &&
                Volatile.Read(ref inputEndRequested) != 0 &&
                !session.SupportsFiniteInputCompletion)
            {
                yield break;
            }
            yield return current;
        }
    }

    /// <summary>
    /// Handles each event in order; an audio event is awaited across all routes before the next
    /// event is read, so a slow route delays receiving.
    /// </summary>
    private async Task ReceiveAsync(CancellationToken cancellationToken, CancellationToken receiveToken)
    {
        await foreach (var item in ReadAdmittedEventsAsync(cancellationToken, receiveToken)
            .ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Any transcript or audio resets the no-response counters, even before playback
            // accepts anything.
            if (monitorMissingResponse && item is TranslationTranscript or TranslatedAudio)
            {
                Volatile.Write(ref receivedProgress, 1);
                // Any decoded response proves provider delivery even if playback queues back up.
                // Clear the undelivered-input window immediately instead of waiting for enqueue.
                Interlocked.Exchange(ref firstVoicedInputWithoutResponseAt, -1);
                Interlocked.Exchange(ref voicedInputTicksWithoutResponse, 0);
            }
            switch (item)
            {
                case TranslationTranscript transcript:
                    if (Interlocked.Exchange(ref firstTranscriptLogged, 1) == 0)
                    {
                        log.Write(
                            DiagnosticLogLevel.Information,
                            "provider.first_transcript_received",
                            new Dictionary<string, object?>
                            {
                                ["isSource"] = transcript.IsSource,
                                ["language"] = transcript.LanguageCode ?? "unknown"
                            });
                    }
                    // Handler exceptions are swallowed so a subscriber cannot stop the receive
                    // loop.
                    try { TranscriptReceived?.Invoke(transcript); } catch { }
                    break;
                // Becomes an IOException, which RunAsync treats as a connection failure that may
                // be recovered.
                case TranslationInterrupted:
                    throw new IOException("Dịch vụ đã ngắt nội dung đang phát; cần kết nối lại bản dịch.");
                case TranslatedAudio audio:
                    // Bursts are checked only while input is live: with a recovery token, before
                    // any input end, and with no completion requested.
                    if (monitorReceiveProgress &&
                        recoveryPlaybackCancellation is not null &&
                        Volatile.Read(ref inputEndRequested) == 0 &&
                        inputCompletionRequested?.Invoke() != true)
                        ObserveLiveReceiveBurst(audio.Frame);
                    // Record provider-delivery cadence before ordinary backlog decides playback.
                    if (monitorReceiveProgress)
                    {
                        // A gap counts as slow when it exceeds the larger of 1000 ms and 3 frame
                        // durations, and only with voiced input in the last 2 s. For example, with
                        // 100 ms frames a gap of 1.4 s adds one.
                        var now = audioClock.GetTimestamp();
                        var previous = Interlocked.Exchange(
                            ref previousAudioReceiptAt, now);
                        var lastVoicedAt = Interlocked.Read(
                            ref lastVoicedInputAt);
                        if (previous < 0 || now < previous ||
                            lastVoicedAt < 0 || now < lastVoicedAt ||
                            (double)(now - lastVoicedAt) /
                                audioClock.Frequency > 2)
                        {
                            Interlocked.Exchange(
                                ref consecutiveSlowAudioReceipts, 0);
                        }
                        else
                        {
                            var gapMs = 1000d * (now - previous) /
                                audioClock.Frequency;
                            var slowThreshold = Math.Max(
                                1000, 3 * audio.Frame.Duration.TotalMilliseconds);
                            if (gapMs > slowThreshold)
                            {
                                Interlocked.Increment(
                                    ref consecutiveSlowAudioReceipts);
                            }
                            else
                            {
                                Interlocked.Exchange(
                                    ref consecutiveSlowAudioReceipts, 0);
                            }
                        }
                    }
                    // The receive timestamp is taken only when receive timing is enabled, which
                    // keeps ObserveReceive off when it is not.
                    var receivedAt = receiveInterval is null
                        ? (long?)null : audioClock.GetTimestamp();
                    Interlocked.Increment(ref receivedAudioFrames);
                    Interlocked.Add(ref receivedAudioBytes, audio.Frame.ByteCount);
                    if (Interlocked.Exchange(ref firstAudioLogged, 1) == 0)
                    {
                        log.Write(
                            DiagnosticLogLevel.Information,
                            "provider.first_audio_received",
                            new Dictionary<string, object?>
                            {
                                ["streamId"] = audio.Frame.StreamId,
                                ["generation"] = audio.Frame.Generation.Session
                            });
                    }
                    // A frame is recorded only if it matches the recording stream's id, generation
                    // and format and has a higher sequence than the last recorded frame.
                    var recordingEligible = RecordingActive() &&
                        recordingStream is { } recordingOnlyStream &&
                        audio.Frame.StreamId == recordingOnlyStream.StreamId &&
                        audio.Frame.Generation == recordingOnlyStream.Generation &&
                        audio.Frame.Format == recordingOnlyStream.Format &&
                        audio.Frame.Sequence > recordedSequence;
                    if (recordingEligible &&
                        recordingStream is { } recordingPriorityStream &&
                        audio.Frame.Sequence > recordedSequence)
                    {
                        // The sequence advances before the tap call, so a frame that fails in the
                        // tap is not offered again.
                        recordedSequence = audio.Frame.Sequence;
                        try
                        {
                            recordingTap!.TryEnqueue(
                                recordingPriorityStream, audio.Frame);
                        }
                        catch
                        {
                            // After any tap failure, RecordingActive returns false for the rest of
                            // the run.
                            Interlocked.Exchange(ref recordingFailed, 1);
                        }
                    }
                    // Enqueues concurrently to a snapshot of the live routes and reports whether
                    // any route accepted the frame.
                    var delivered = (await Task.WhenAll(outputs.ToArray().Select(async pair =>
                    {
                        var (routeId, sink) = pair;
                        // A route whose device already completed is retired as an error instead of
                        // receiving audio.
                        if (sink.Completion.IsCompleted)
                        {
                            Retire(routeId, sink, RouteState.Error);
                            return false;
                        }
                        // Once input has ended or completion is requested, the enqueue waits for
                        // buffer space so the tail is not dropped; otherwise it goes through live
                        // admission.
                        var result = Volatile.Read(ref inputEndRequested) != 0 ||
                            inputCompletionRequested?.Invoke() == true
                            ? await sink.Buffer.EnqueueWhenReadyAsync(
                                audio.Frame, cancellationToken).ConfigureAwait(false)
                            : await EnqueueLiveAsync(
                                sink.Buffer, audio.Frame,
                                cancellationToken).ConfigureAwait(false);
                        if (result == PlaybackEnqueueResult.Accepted)
                        {
                            Notify(routeId, RouteState.Playing);
                            return true;
                        }
                        // Stale frames are skipped without retiring the route.
                        if (result == PlaybackEnqueueResult.Stale) return false;
                        LogPlayback(
                            "playback.enqueue_rejected", routeId, sink,
                            result.ToString());
                        // Any other rejection retires the route, as Backlogged when the buffer
                        // reported a backlog and as Error otherwise.
                        Retire(routeId, sink,
                            result == PlaybackEnqueueResult.Backlogged
                                ? RouteState.Backlogged : RouteState.Error);
                        return false;
                    })).ConfigureAwait(false)).Any(value => value);
                    // Receive cadence is sampled only for frames that went to playback or
                    // recording.
                    if (receivedAt is { } courierTimestamp &&
                        (delivered || recordingEligible))
                        ObserveReceive(courierTimestamp,
                            audio.Frame.Duration);
                    if (delivered)
                    {
                        Volatile.Write(ref deliveredAudio, 1);
                        try { AudioFrameReceived?.Invoke(audio.Frame); }
                        catch { }
                        try { AudioLevelReceived?.Invoke(audio.Frame.MeasurePeak()); } catch { }
                    }
                    // With no routes and no recording left, the run ends with
                    // PlaybackUnavailableException, which RunAsync keeps out of the recoverable
                    // path.
                    if (outputs.Count == 0 && !RecordingActive())
                        throw new PlaybackUnavailableException(
                            "Không còn đầu ra hoặc nhánh ghi hoạt động cho bản dịch này.");
                    break;
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The stream ending is normal only after input end; any other end is reported as a
        // connection failure.
        if (Volatile.Read(ref inputEndRequested) != 0) return;
        throw new IOException("Dịch vụ đã kết thúc luồng nhận.");
    }

    /// <summary>
    /// Detects a resume after a gap of at least 3 s. If at least 2 s of audio arrives within 1 s of
    /// the resume and the fullest live queue plus this frame reaches 1.5 s, a catch-up is
    /// requested, which throws out of the receive loop.
    /// </summary>
    private void ObserveLiveReceiveBurst(AudioFrame frame)
    {
        var now = audioClock.GetTimestamp();
        var previous = Interlocked.Exchange(ref lastBurstAudioAt, now);
        if (previous >= 0 && now >= previous &&
            (double)(now - previous) / audioClock.Frequency >= 3)
        {
            burstResumedAt = now;
            burstAudioTicks = 0;
            burstGapMs = 1000d * (now - previous) / audioClock.Frequency;
        }
        // -1 means no burst is being tracked.
        if (burstResumedAt < 0) return;
        // Tracking lasts 1 s after the resume; after that, or if the clock went backwards, it
        // stops until the next gap.
        if (now < burstResumedAt || (double)(now - burstResumedAt) /
            audioClock.Frequency > 1)
        {
            burstResumedAt = -1;
            burstAudioTicks = 0;
            return;
        }
        burstAudioTicks += frame.Duration.Ticks;
        // Takes the largest queue among routes whose devices are still running, or zero when none
        // remain.
        var queued = outputs.Values
            .Where(sink => !sink.Completion.IsCompleted)
            .Select(sink => sink.Buffer.Snapshot.QueuedDuration)
            .DefaultIfEmpty(TimeSpan.Zero)
            .Max();
        var projectedQueued = queued + frame.Duration;
        if (burstAudioTicks < TimeSpan.FromSeconds(2).Ticks ||
            projectedQueued < TimeSpan.FromMilliseconds(1500))
            return;
        RequestLiveCatchUp(
            "provider.live_catchup_requested",
            new()
            {
                ["receiveGapMs"] = burstGapMs,
                ["burstAudioMs"] = TimeSpan.FromTicks(
                    burstAudioTicks).TotalMilliseconds,
                ["queuedMs"] = queued.TotalMilliseconds,
                ["reason"] = "receive_burst",
                ["scope"] =
                    "decoded_receive_delivery_not_physical_network; old_unplayed_content_may_be_skipped"
            });
    }

    /// <summary>
    /// Every 250 ms, while input is live, checks the stall flag from TransportMetrics and the
    /// voiced input in the last 7 s. If both hold, it requests a catch-up, which ends this task by
    /// throwing.
    /// </summary>
    private async Task MonitorReceiveProgressAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
        while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
        {
            if (Volatile.Read(ref inputEndRequested) != 0 ||
                inputCompletionRequested?.Invoke() == true ||
                !TransportMetrics.ReceiveProgressStalled) continue;
            var now = audioClock.GetTimestamp();
            var voicedTicks = recentVoicedInput.ToArray()
                .Where(point => now >= point.Timestamp &&
                    (double)(now - point.Timestamp) / audioClock.Frequency <= 7)
                .Sum(point => point.Ticks);
            // Needs at least 3 s of voiced audio sent in the last 7 s, counted again at this tick.
            if (voicedTicks < TimeSpan.FromSeconds(3).Ticks) continue;
            token.ThrowIfCancellationRequested();
            if (Volatile.Read(ref inputEndRequested) != 0 ||
                inputCompletionRequested?.Invoke() == true) continue;
            RequestLiveCatchUp(
                "provider.live_no_progress_requested",
                new()
                {
                    ["noProgressMs"] = 1000d *
                        (now - Interlocked.Read(ref firstVoicedInputWithoutResponseAt)) /
                        audioClock.Frequency,
                    ["voicedMs"] = TimeSpan.FromTicks(voicedTicks).TotalMilliseconds,
                    ["reason"] = "no_response",
                    ["scope"] =
                        "recent_voiced_input_without_transcript_or_audio; not_physical_network_cause"
                });
        }
    }

    /// <summary>
    /// Only the first caller logs, raises LiveCatchUpRequested and throws. Later callers return
    /// silently because latestInputRequired stays 1.
    /// </summary>
    private void RequestLiveCatchUp(
        string name, Dictionary<string, object?> values)
    {
        if (Interlocked.CompareExchange(ref latestInputRequired, 1, 0) != 0) return;
        log.Write(DiagnosticLogLevel.Warning, name, values);
        LiveCatchUpRequested?.Invoke();
        throw new TranslationCatchUpRequiredException();
    }

    /// <summary>
    /// Without a timeout, the buffer decides at once. With one, it waits up to the timeout for
    /// space, then falls back to an immediate Enqueue that may reject the frame.
    /// </summary>
    private async Task<PlaybackEnqueueResult> EnqueueLiveAsync(
        RoutePlaybackBuffer buffer, AudioFrame frame, CancellationToken token)
    {
        if (livePlaybackAdmissionTimeout is not { } timeout)
            return buffer.Enqueue(frame);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(timeout);
        var started = Stopwatch.GetTimestamp();
        var pending = buffer.EnqueueWhenReadyAsync(frame, deadline.Token);
        // A wait counts only when the enqueue did not finish synchronously, and only then is the
        // playback-full timestamp updated.
        var waited = !pending.IsCompleted;
        if (waited)
            Interlocked.Exchange(ref lastLivePlaybackWaitTimestamp, audioClock.GetTimestamp());
        try { return await pending.ConfigureAwait(false); }
        catch (OperationCanceledException)
        when (!token.IsCancellationRequested && deadline.IsCancellationRequested)
        {
            return buffer.Enqueue(frame);
        }
        finally
        {
            if (waited)
            {
                log.Write(
                    DiagnosticLogLevel.Debug,
                    "playback.admission_wait",
                    new Dictionary<string, object?>
                    {
                        ["waitMs"] = Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                        ["timeoutMs"] = timeout.TotalMilliseconds,
                        ["timedOut"] = deadline.IsCancellationRequested &&
                            !token.IsCancellationRequested
                    });
            }
        }
    }

    /// <summary>
    /// Records the interval between successive received frames that were used. It resets the window
    /// when there is no earlier frame or the clock did not move forward, and it is called only when
    /// the receive window exists.
    /// </summary>
    private void ObserveReceive(long timestamp, TimeSpan duration)
    {
        var before = Volatile.Read(ref receiveMetrics);
        double? interval = null;
        ProcessingLatencyWindowMetrics? intervalWindow = null;
        if (timestamp >= 0 && before?.LastTimestamp is { } previous && timestamp > previous)
        {
            interval = 1000d * (timestamp - previous) / audioClock.Frequency;
            intervalWindow = receiveInterval!.Observe(timestamp, interval.Value, duration);
        }
        else receiveInterval!.Reset();
        Volatile.Write(ref receiveMetrics, new(
            (before?.Frames ?? 0) + 1, timestamp < 0 ? null : timestamp,
            duration, interval, intervalWindow));
    }

    /// <summary>
    /// Once recordingFailed is set, recording stays inactive; an exception from the tap's check
    /// also sets it.
    /// </summary>
    private bool RecordingActive()
    {
        if (recordingStream is null || recordingTap is null ||
            Volatile.Read(ref recordingFailed) != 0) return false;
        try { return recordingTap.HasActiveConsumer(recordingStream); }
        catch
        {
            Interlocked.Exchange(ref recordingFailed, 1);
            return false;
        }
    }

    /// <summary>
    /// The lock orders notifications. Playing is ignored for routes already removed, so a late
    /// acceptance cannot overwrite a retired state, and repeating the last state is suppressed.
    /// </summary>
    private void Notify(Guid id, RouteState state)
    {
        lock (reportedStates)
        {
            if (state == RouteState.Playing && !outputs.ContainsKey(id)) return;
            if (reportedStates.TryGetValue(id, out var previous) && previous == state) return;
            reportedStates[id] = state;
            try { RouteStateChanged?.Invoke(id, state); } catch { }
        }
    }

    /// <summary>
    /// Whichever caller wins TryRemove aborts the buffer, reports the state and queues the close;
    /// any other caller returns at once.
    /// </summary>
    private void Retire(Guid id, IAudioPlaybackSession sink, RouteState state)
    {
        // Only a confirmed removal may retire a sink or emit lifecycle telemetry.
        if (!outputs.TryRemove(id, out _)) return;
        LogPlayback("playback.retired", id, sink, state.ToString());
        // A retired route must stop admitting audio.
        sink.Buffer.Abort();
        Notify(id, state);
        retiring.Add(CloseSinkAsync(id, sink, state.ToString()));
    }

    /// <summary>
    /// Logs closure once per route; closureConfirmed is true only when no closing step failed and
    /// the device completed successfully.
    /// </summary>
    private void LogPlaybackFinal(
        Guid id,
        IAudioPlaybackSession sink,
        bool closureConfirmed,
        string? reason,
        Exception? error)
    {
        if (finalizedOutputs.TryAdd(id, 0))
        {
            LogPlayback(
                "playback.final", id, sink, reason, error, closureConfirmed);
        }
    }

    /// <summary>
    /// Watches only the routes present at start. When any device completes, normally or with a
    /// fault, its route is retired as an error. Once all have ended, it waits in 100 ms steps while
    /// recording stays active, then throws PlaybackUnavailableException.
    /// </summary>
    private async Task MonitorOutputsAsync(CancellationToken cancellationToken)
    {
        await Task.WhenAll(outputs.ToArray().Select(async pair =>
        {
            var (id, sink) = pair;
            try { await sink.Completion.WaitAsync(cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            { throw; }
            catch (Exception error)
            {
                LogPlayback("playback.device_failed", id, sink, error.GetType().Name, error);
            }
            cancellationToken.ThrowIfCancellationRequested();
            Retire(id, sink, RouteState.Error);
        })).ConfigureAwait(false);
        while (RecordingActive()) await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        throw new PlaybackUnavailableException("Tất cả thiết bị phát của bản dịch đã dừng.");
    }

    /// <summary>
    /// Does nothing when Information logging is off; otherwise it logs statistics for each live
    /// route every 5 s until cancelled.
    /// </summary>
    private async Task ReportPlaybackAsync(CancellationToken token)
    {
        if (!log.IsEnabled(DiagnosticLogLevel.Information)) return;
        var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        try
        {
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                foreach (var entry in outputs.ToArray())
                    LogPlayback("playback.statistics", entry.Key, entry.Value);
            }
        }
        finally
        {
            timer.Dispose();
        }
    }

    /// <summary>
    /// Builds on the buffer's own diagnostic values. The level is Information only when there is no
    /// reason, no error and no failed closure, and logging failures are swallowed.
    /// </summary>
    private void LogPlayback(
        string name,
        Guid routeId,
        IAudioPlaybackSession sink,
        string? reason = null,
        Exception? error = null,
        bool? closureConfirmed = null)
    {
        try
        {
            var values = sink.Buffer.DiagnosticSnapshot();
            values["pipeline"] = "quick";
            values["routeId"] = routeId;
            values["targetLanguage"] = recordingStream?.TargetLanguage;
            values["sourceType"] = recordingStream?.Source?.SourceType.ToString();
            values["processingProfile"] = recordingStream?.Source?.ProcessingProfile.ToString();
            values["receivedAudioFrames"] = Interlocked.Read(ref receivedAudioFrames);
            values["receivedAudioBytes"] = Interlocked.Read(ref receivedAudioBytes);
            values["deviceTaskStatus"] = sink.Completion.Status.ToString();
            values["deviceClosureConfirmed"] = closureConfirmed;
            values["reason"] = reason;
            values["errorType"] = error?.GetType().FullName;
            values["errorHResult"] = error?.HResult;
            values["innerErrorType"] = error?.InnerException?.GetType().FullName;
            values["innerErrorHResult"] = error?.InnerException?.HResult;
            log.Write(
                reason is null && error is null &&
                    closureConfirmed is not false
                    ? DiagnosticLogLevel.Information
                    : DiagnosticLogLevel.Warning,
                name, values);
        }
        catch { }
    }

    /// <summary>
    /// Aborts and then disposes the sink, trying each step even if the first fails; the first error
    /// is kept for the final log and any failure sets CleanupFailed.
    /// </summary>
    private async Task CloseSinkAsync(
        Guid id,
        IAudioPlaybackSession sink,
        string? reason = null)
    {
        Exception? closureError = null;
        try { await sink.AbortAsync().ConfigureAwait(false); }
        catch (Exception error)
        {
            closureError = error;
            Interlocked.Exchange(ref cleanupFailed, 1);
        }
        try { await sink.DisposeAsync().ConfigureAwait(false); }
        catch (Exception error)
        {
            closureError ??= error;
            Interlocked.Exchange(ref cleanupFailed, 1);
        }
        LogPlaybackFinal(
            id,
            sink,
            closureError is null &&
                sink.Completion.IsCompletedSuccessfully,
            reason,
            closureError);
    }

    /// <summary>
    /// Milliseconds between two clock timestamps; for example, 480,000 ticks at a Frequency of
    /// 10,000,000 give 48 ms.
    /// </summary>
    private double Elapsed(long start, long end) =>
        1000d * (end - start) / audioClock.Frequency;
}
