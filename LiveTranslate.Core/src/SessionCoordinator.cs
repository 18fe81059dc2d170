/*
 * Runs one live translation session at a time. StartAsync reserves an audio input and connects one
 * provider session per target-language group. It opens a playback buffer for each route, then
 * opens capture and starts a capture pump, a producer stopper and one worker task per group, all
 * under SuperviseAsync. Captured batches go through the canonical input stream into an
 * AudioFanout, which feeds each group's TranslationStreamWorker; the worker plays provider output
 * into the route buffers. Each session's state lives in a Graph held in current. The commands
 * semaphore orders StartAsync, the waiting half of stop and pause, and closed-source refreshes.
 * Atomic flags such as StopRequested and GracefulEndRequested let the background tasks and the
 * command methods agree on how the session ends.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace LiveTranslate.Core;

/// <summary>
/// Only the device, capture, playback, converter and provider services are required. When
/// audioInputs is omitted, a router is built over a single capture-device catalog. When
/// completionTimeout is omitted, the graceful drain gets 180 seconds. When
/// refreshRecoveryCredential is omitted, reconnects reuse the credential passed to StartAsync.
/// </summary>
public sealed class SessionCoordinator(IAudioDeviceService devices, IAudioCaptureService capture,
    IAudioPlaybackService playback, IAudioFrameConverterFactory converters, ITranslationProvider provider,
    IAudioRecordingTap? recordingTap = null,
    IDiagnosticLog? diagnosticLog = null,
    IQuickAudioFrontEndFactory? quickAudioFrontEnd = null,
    AudioInputRouter? audioInputs = null,
    TimeSpan? completionTimeout = null,
    Func<CancellationToken, Task<string>>? refreshRecoveryCredential = null) : ISessionCoordinator
{
    private readonly IAudioDeviceService devices = devices;
    private readonly IAudioPlaybackService playback = playback;
    private readonly IAudioFrameConverterFactory converters = converters;
    private readonly ITranslationProvider provider = provider;
    private readonly IAudioRecordingTap? recordingTap = recordingTap;
    private readonly IQuickAudioFrontEndFactory? quickAudioFrontEnd = quickAudioFrontEnd;
    private readonly Func<CancellationToken, Task<string>>? refreshRecoveryCredential = refreshRecoveryCredential;
    /// <summary>
    /// Validated once at construction, because it is later passed to CancelAfter, which rejects
    /// values outside its range. It bounds how long a graceful stop may drain before the graph is
    /// cancelled.
    /// </summary>
    private readonly TimeSpan drainTimeout = ValidateCompletionTimeout(completionTimeout);
    /// <summary>
    /// The router owns input discovery, reservations, processing and restart tracking, so
    /// RequiresRestart also depends on its state.
    /// </summary>
    private readonly AudioInputRouter inputs = audioInputs ?? new AudioInputRouter([new CaptureDeviceAudioInputCatalog(devices, capture)]);
    private readonly IDiagnosticLog log = diagnosticLog ?? NullDiagnosticLog.Instance;
    /// <summary>
    /// Permits one holder at a time. StartAsync holds it for the whole start, EndGraphAsync holds
    /// it only while waiting for completion, and RefreshClosedSourceHealth tries it without
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim commands = new(1, 1);
    /// <summary>
    /// The graph of the running, paused or last failed session, or null when there is none. Readers
    /// outside the semaphore use Volatile.Read because StartAsync and EndGraphAsync replace it.
    /// </summary>
    private Graph? current;
    /// <summary>
    /// Incremented for each graph, including a resume, so every start gets a new generation number.
    /// Route and transcript notifications from an older generation are dropped by comparing against
    /// current.Generation.
    /// </summary>
    private long nextGeneration;
    private volatile SessionState state = SessionState.Idle;
    /// <summary>
    /// Latched to 1 by CleanupAsync when any resource could not be confirmed closed; nothing in
    /// this class resets it. While it is set, StartAsync refuses to run and failed states report
    /// the Cleanup origin.
    /// </summary>
    private int cleanupUncertain;

    /// <summary>
    /// The single message used wherever cleanup could not be confirmed, whether from startup,
    /// supervision, recovery or stop.
    /// </summary>
    private const string CleanupFailureMessage =
        "Không xác nhận được việc đóng thiết bị hoặc kết nối dịch. Hãy khởi động lại ứng dụng trước khi mở phiên mới.";

    public bool RequiresRestart => Volatile.Read(ref cleanupUncertain) != 0 || inputs.RequiresRestart;

    public SessionState State => state;
    public Task Completion => Volatile.Read(ref current)?.Completion ?? Task.CompletedTask;
    /// <summary>
    /// Non-null only while a user stop (StopRequested 1) is draining a live graph that is neither
    /// cancelled nor complete. A pause (StopRequested 2) and a cancelled stop both report null, and
    /// so does any state that needs a restart.
    /// </summary>
    public TimeSpan? RemainingStopDrainTime
    {
        get
        {
            var graph = Volatile.Read(ref current);
            return graph is null || RequiresRestart || graph.Cancellation.IsCancellationRequested || graph.Completion.IsCompleted ||
                Volatile.Read(ref graph.StopRequested) != 1 ? null : Volatile.Read(ref graph.DrainObservation)?.Remaining;
        }
    }
    public QuickAudioProcessingSnapshot? QuickAudioSnapshot => Volatile.Read(ref current)?.FrontEnd?.Snapshot;
    public SessionAudioHealthUpdate? QuickAudioHealthSnapshot => Volatile.Read(ref current)?.HealthSnapshot;
    public event Action<SessionAudioHealthUpdate>? AudioHealthChanged;
    /// <summary>
    /// Lists streams only while Running or PartiallyRunning. The source stream comes first,
    /// followed by one output stream per group still active. Each output stream uses the stable
    /// group.Id and the channel 1 generation, so it matches the ids RecoveryRecordingTap writes
    /// across reconnects.
    /// </summary>
    public IReadOnlyList<RecordingAudioStream> RecordingStreams
    {
        get
        {
            var graph = Volatile.Read(ref current);
            var source = graph?.SourceRecordingStream;
            if (graph is null || source is null ||
                State is not (SessionState.Running or SessionState.PartiallyRunning))
                return [];

            return new[] { source }
                .Concat(graph.Groups.Where(group => Volatile.Read(ref group.Active) != 0)
                    .Select(group => new RecordingAudioStream(group.Id,
                        new AudioGeneration(graph.Generation, 1),
                        provider.OutputFormat, false,
                        group.Configuration.Key.TargetLanguage, source.Source)))
                .ToArray();
        }
    }
    public event Action<SessionUpdate>? StateChanged;
    public event Action<SessionRouteUpdate>? RouteChanged;
    public event Action<SessionTranscriptUpdate>? TranscriptReceived;
    public event Action<SessionInputLevel>? InputLevelChanged;
    public event Action<SessionOutputLevel>? OutputLevelChanged;

    /// <summary>
    /// Defaults to 180 s. Zero, negative values and anything above uint.MaxValue - 1 milliseconds
    /// are rejected, because CancelAfter cannot take them. For example, 72 hours is 259,200,000 ms
    /// and passes.
    /// </summary>
    private static TimeSpan ValidateCompletionTimeout(TimeSpan? value)
    {
        var timeout = value ?? TimeSpan.FromSeconds(180);
        if (timeout <= TimeSpan.Zero || timeout.TotalMilliseconds > uint.MaxValue - 1) throw new ArgumentOutOfRangeException(nameof(value));
        return timeout;
    }

    public async Task StartAsync(SessionStartRequest request, string credential, CancellationToken cancellationToken = default)
    {
        // Consent and credential are checked before the semaphore is taken, so an invalid request
        // fails at once instead of queuing behind another command. The routes are copied once,
        // because they are enumerated many times below.
        if (!request.AudioConsent) throw new InvalidOperationException("Cần xác nhận gửi âm thanh đến dịch vụ AI.");
        ArgumentException.ThrowIfNullOrWhiteSpace(credential);
        var routes = request.Routes.ToArray();
        await commands.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A cleanup failure from any earlier graph blocks every later start until the
            // application restarts.
            if (RequiresRestart) throw new InvalidOperationException(CleanupFailureMessage);
            // A paused graph carries its elapsed time and input reservation into the new graph, so
            // the session clock continues and the same source is reopened.
            var resuming = state == SessionState.Paused;
            var paused = resuming ? current?.Elapsed : null;
            var previous = current;
            // A completed previous graph, such as a paused or faulted one, may be replaced. A
            // graph whose Completion is still pending means a session is still live.
            if (previous is not null && !previous.Completion.IsCompleted)
                throw new InvalidOperationException("Một phiên đang chạy hoặc kết nối.");

            var reservation = resuming ? current?.InputReservation : null;
            // The source is chosen in this order: the explicit InputSource, the paused
            // reservation, the request's own reservation, and finally a legacy lookup by
            // SourceEndpointId.
            var discovery = request.InputSource ?? reservation?.Selection ?? request.InputReservation?.Selection ??
                inputs.SelectLegacyDeviceInput(request.SourceEndpointId);
            // While resuming, the source cannot change. The chosen selection must be the reserved
            // one, and without an explicit InputSource the endpoint id must equal the reserved
            // source id. The reservation then refreshes its capture discovery for the reopen.
            if (reservation is not null && (discovery != reservation.Selection || (request.InputSource is null && request.SourceEndpointId != reservation.Selection.Source.Selection.SourceId)))
                throw new InvalidOperationException("Dừng phiên trước khi thay đổi nguồn âm thanh.");
            if (reservation is not null) discovery = reservation.RefreshCaptureForResume();
            if (!inputs.IsCurrent(discovery)) throw new InvalidOperationException("Nguồn âm thanh đã thay đổi; hãy kiểm tra lại.");
            // Preflight checks the described source against the current devices and the routes,
            // with the provider assumed ready for its supported targets. Every issue message is
            // joined into the error when the start is refused.
            var source = SessionPreflight.CheckSource(inputs.Describe(discovery.Source.Selection), devices.Enumerate(), routes,
                new ProviderReadiness(true, provider.SupportedTargets), false, false);
            if (!source.CanStart) throw new InvalidOperationException(string.Join("\n", source.Issues.Select(i => i.Message)));
            // Every enabled route's stream must name this provider's Id, Environment and Model and
            // pass the fingerprint comparison. Otherwise the start is refused before anything is
            // opened.
            if (routes.Where(r => r.Enabled).Any(route =>
                route.Stream.Provider != provider.Id || route.Stream.Environment != provider.Environment ||
                route.Stream.Model != provider.Model ||
                route.Stream.OptionsFingerprint != ""))
                throw new InvalidOperationException("Cấu hình dịch không khớp adapter hiện tại.");
            var processingPolicy = inputs.GetProcessingPolicy(discovery);
            // A requested gate is used only when the input's processing policy supports it.
            // Otherwise the gate is forced to Disabled with the default threshold, whatever the
            // request asked for.
            var noiseGate = processingPolicy.SupportsNoiseGate
                ? request.NoiseGate ?? new NoiseGateSettings(NoiseGateMode.Disabled, NoiseGateSettings.DefaultThresholdDb) : new(NoiseGateMode.Disabled, NoiseGateSettings.DefaultThresholdDb);
            noiseGate.Validate();
            if (reservation is not null) reservation.ValidateReady();
            // A resume reuses its reservation after ValidateReady. A fresh start takes a new
            // reservation from the router, which the graph then owns until release or a cleanup
            // failure.
            var selectedInput = reservation ?? inputs.ReserveSession(discovery, request.InputReservation);
            // The old graph's reservation is detached first, so disposing or replacing that graph
            // cannot release the reservation the new graph now holds.
            if (previous is not null)
            {
                previous.InputReservation = null;
                previous.Cancellation.Dispose();
                current = null;
            }
            // Graph cancellation is linked to the caller's token. Cancelling that token cancels
            // the whole session, during startup or later, not just this call.
            var graph = new Graph(Interlocked.Increment(ref nextGeneration), cancellationToken)
            {
                PreviousElapsed = paused ?? TimeSpan.Zero,
                NoiseGate = noiseGate,
                SupportsNoiseGate = processingPolicy.SupportsNoiseGate,
                InputReservation = selectedInput
            };
            // RouteGains is seeded for enabled routes only. SetRouteGain refuses any route missing
            // from it, and playback buffers read their final gain from it.
            foreach (var route in routes.Where(route => route.Enabled)) graph.RouteGains.Add(route.Id,
                (route.Volume, route.Muted));
            // Published before connecting, so stop, pause, gain and noise-gate commands reach the
            // graph while startup is still awaiting connections.
            current = graph;
            log.Write(DiagnosticLogLevel.Information, "session.start_requested", new Dictionary<string, object?>
            {
                ["generation"] = graph.Generation, ["routeCount"] = routes.Count(route => route.Enabled),
                ["targetCount"] = routes.Where(route => route.Enabled).Select(route => route.Stream.TargetLanguage).Distinct().Count(),
                ["sourceLanguage"] = request.SourceLanguageCode ?? "auto", ["noiseGateMode"] = noiseGate.Mode.ToString(),
                ["noiseGateThresholdDb"] = noiseGate.CustomThresholdDb, ["resuming"] = resuming
            });
            // Startup as a whole, covering every provider connect, playback open and the capture
            // open, gets 30 s. The deadline is removed once everything is wired.
            graph.Cancellation.CancelAfter(TimeSpan.FromSeconds(30));
            // Entering Connecting also calls BeginResume on the reservation through SetState.
            SetState(graph, SessionState.Connecting, "Đang mở kết nối dịch và thiết bị phát. Nguồn âm thanh chưa bật.");
            try
            {
                // Each playback endpoint is passed once, even when several routes share it, using
                // ordinal comparison.
                var processing = inputs.PrepareProcessing(
                    selectedInput, graph.Generation,
                    routes.Where(route => route.Enabled).Select(route => route.EndpointId).Distinct(StringComparer.Ordinal).ToArray(),
                    playback, provider.InputFormat, quickAudioFrontEnd);
                graph.FrontEnd = processing.FrontEnd;
                // Without a health configuration there is no monitor or latency window.
                // ObserveAudioHealth then returns at once, and the buffers get no master clock.
                if (processing.HealthConfiguration is { } healthConfiguration)
                {
                    graph.HealthConfiguration = healthConfiguration;
                    graph.HealthMonitor = new(AudioMasterClock.Instance, graph.HealthConfiguration);
                    graph.CaptureLatency = new(AudioMasterClock.Instance, graph.HealthConfiguration.Window, graph.HealthConfiguration.Warmup, graph.HealthConfiguration.MaximumObservations);
                }
                // Groups connect one after another. A failure here leaves the already connected
                // sessions and outputs in graph.Groups, and CleanupAsync disposes them directly
                // because no workers exist yet.
                foreach (var stream in RoutingPolicy.GroupStreams(routes))
                {
                    var group = new Group(stream, graph.Cancellation.Token);
                    graph.Groups.Add(group);
                    log.Write(DiagnosticLogLevel.Debug, "session.translation_group_connecting", new Dictionary<string, object?>
                    {
                        ["generation"] = graph.Generation, ["streamId"] = group.StreamId,
                        ["targetLanguage"] = stream.Key.TargetLanguage, ["routeCount"] = stream.Routes.Count
                    });
                    group.Session = await provider.ConnectAsync(credential, stream.Key.TargetLanguage, group.StreamId,
                        new AudioGeneration(graph.Generation, 1), group.Cancellation.Token,
                        request.SourceLanguageCode).ConfigureAwait(false);
                    foreach (var route in stream.Routes)
                    {
                        // Output frames use channel 1 of the generation, while capture uses
                        // channel 0. This keeps translated and source streams distinct in the
                        // recording and health data.
                        var buffer = new RoutePlaybackBuffer(group.StreamId, new AudioGeneration(graph.Generation, 1), provider.OutputFormat,
                            TimeSpan.FromMilliseconds(150), TimeSpan.FromSeconds(5), 8 * 1024 * 1024, graph.HealthMonitor is null ? null : AudioMasterClock.Instance);
                        // The gains set here are provisional. A SetRouteGain call made while
                        // playback opens updates RouteGains but cannot reach this buffer yet, so
                        // the lock block below re-reads the gains.
                        buffer.Volume = route.Volume;
                        buffer.Muted = route.Muted;
                        var output = await OpenPlaybackAsync(graph, group, route.EndpointId, buffer).ConfigureAwait(false);
                        group.Outputs.Add(route.Id, output);
                        // Reading the gains, checking the interruption flag and adding the buffer
                        // all happen under GainGate. A concurrent SetRouteGain or
                        // InterruptUnsafeSystemInput therefore either sees this buffer or is seen
                        // by it, never neither.
                        lock (graph.GainGate)
                        {
                            var gains = graph.RouteGains[route.Id];
                            buffer.Volume = gains.Volume; buffer.Muted = gains.Muted;
                            if (Volatile.Read(ref graph.UnsafeInputInterrupted) != 0) buffer.Abort();
                            graph.Buffers.TryAdd(route.Id, buffer);
                        }
                        log.Write(DiagnosticLogLevel.Debug, "playback.opened", new Dictionary<string, object?>
                        {
                            ["generation"] = graph.Generation, ["routeId"] = route.Id,
                            ["targetLanguage"] = stream.Key.TargetLanguage,
                            ["playbackId"] = buffer.DiagnosticId,
                            ["endpointId"] = route.EndpointId, ["volume"] = route.Volume, ["muted"] = route.Muted
                        });
                    }
                }
                // A stop or the 30 s deadline that fired during the playback opens stops startup
                // here, before capture is opened.
                graph.Cancellation.Token.ThrowIfCancellationRequested();
                // Capture is opened last, so the audio source is turned on only after every
                // translation connection and playback output is ready.
                graph.Capture = await selectedInput.OpenCaptureAsync(
                    new AudioGeneration(graph.Generation, 0), graph.Cancellation.Token).ConfigureAwait(false);
                log.Write(DiagnosticLogLevel.Information, "capture.started",
                    new Dictionary<string, object?>
                    {
                        ["generation"] = graph.Generation,
                        ["sampleRate"] = graph.Capture.Format.SampleRate,
                        ["channels"] = graph.Capture.Format.Channels,
                        ["encoding"] = graph.Capture.Format.Encoding.ToString()
                    });
                // Converts the leased capture into the provider's input format, through the front
                // end when one was prepared.
                graph.Input = inputs.CreateOutput(graph.Capture, converters, provider.InputFormat, graph.FrontEnd);
                graph.Source = new AudioFanout(graph.Capture.StreamId, new AudioGeneration(graph.Generation, 0));
                graph.SourceRecordingStream = new RecordingAudioStream(graph.Capture.StreamId,
                    new AudioGeneration(graph.Generation, 0), provider.InputFormat,
                    true, null, RecordingAudioSourceMetadata.FromSource(graph.Input.Source));
                // Workers are created while the startup deadline still applies. Each creation
                // attaches its group to the fanout and registers it in StreamWorkers.
                var workers = new List<(Group Group, TranslationStreamWorker Worker)>();
                foreach (var group in graph.Groups)
                {
                    var worker = CreateWorker(graph, group);
                    workers.Add((group, worker));
                }
                // Clears the startup deadline, then checks once more. A stop that cancelled during
                // the last steps still fails startup and triggers cleanup.
                graph.Cancellation.CancelAfter(Timeout.InfiniteTimeSpan);
                graph.Cancellation.Token.ThrowIfCancellationRequested();
                graph.Clock.Start();
                // Parked until a graceful end signals EndRequested; only then does it stop the
                // capture producer.
                graph.ProducerStop = StopProducerAsync(graph);
                graph.Workers = workers.Select(pair => RunGroupAsync(graph, pair.Group, pair.Worker, credential, request.SourceLanguageCode)).ToArray();
                // PumpCaptureAsync starts here. SuperviseAsync watches the pump, the workers and
                // the producer stop, and its task becomes the graph's Completion.
                graph.Completion = SuperviseAsync(graph, PumpCaptureAsync(graph));
                // Set under EndGate, the lock EndGraphAsync holds while choosing between graceful
                // drain and immediate cancellation. Before this point a stop always cancels.
                lock (graph.EndGate) graph.RuntimeReady = true;
                // A stop that arrived during startup wins, and Running is not announced; neither is
                // it over a route failure a worker already reported while starting.
                if (graph.StopRequested == 0 && !graph.Cancellation.IsCancellationRequested &&
                    State == SessionState.Connecting)
                    SetState(graph, SessionState.Running, "Đang gửi âm thanh đến dịch vụ AI.");
            }
            catch (Exception error)
            {
                log.Write(DiagnosticLogLevel.Error, "session.start_failed", new Dictionary<string, object?>
                {
                    ["generation"] = graph.Generation,
                    ["resuming"] = resuming
                }, error);
                // Cancelling first ends any connect, open or read still running, so CleanupAsync
                // can dispose everything. Cleanup keeps the reservation when a resume failed
                // without a stop.
                graph.Cancellation.Cancel();
                await CleanupAsync(graph, resuming).ConfigureAwait(false);
                // The final state is chosen as follows. A stop during startup with clean cleanup
                // gives Stopped. A failed resume with no stop and clean cleanup stays Paused and
                // keeps the graph for another try. Every other case gives Faulted.
                var pausedResume = resuming && graph.StopRequested == 0 && graph.CleanupFailed == 0;
                var audioInputFailure = error is AudioInputStartupException;
                SetState(graph, graph.StopRequested != 0 && graph.CleanupFailed == 0 ? SessionState.Stopped :
                    pausedResume ? SessionState.Paused :
                    SessionState.Faulted,
                    graph.CleanupFailed != 0 ? CleanupFailureMessage :
                    pausedResume
                        ? audioInputFailure ? "Không thể mở lại nguồn âm thanh. Phiên vẫn tạm dừng; hãy kiểm tra nguồn trước khi tiếp tục hoặc dừng."
                        : "Không thể kết nối lại. Phiên vẫn tạm dừng; bạn có thể thử tiếp tục hoặc dừng."
                        : audioInputFailure ? "Không thể mở nguồn âm thanh đã chọn. Đã đóng các tài nguyên đã mở."
                        : "Không khởi động được phiên. Đã đóng các tài nguyên đã mở.",
                    graph.CleanupFailed != 0 ? SessionFailureOrigin.Cleanup : audioInputFailure ? SessionFailureOrigin.AudioInput : SessionFailureOrigin.Unspecified);
                // A graph kept for a paused resume stays in current with its token source alive.
                // Otherwise both are released.
                if (!pausedResume) { graph.Cancellation.Dispose(); current = null; }
                // An input startup error raised before cleanup failed is re-raised marked as
                // cleanup-uncertain, so callers can tell that a restart is needed.
                if (error is AudioInputStartupException { SessionCleanupUncertain: false } inputFailure && graph.CleanupFailed != 0)
                    throw new AudioInputStartupException(inputFailure.SourceType, inputFailure.SourceDisplayName, inputFailure, true);
                // Rethrows the original error with its stack trace.
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }
        finally { commands.Release(); }
    }

    /// <summary>
    /// For one specific provider Id, the playback session is wrapped with a lifetime token linked
    /// to the graph. The group's attempt token is registered only during the open, so a later group
    /// cancellation for recovery does not end this output. Other providers open directly under the
    /// group token.
    /// </summary>
    private async Task<IAudioPlaybackSession> OpenPlaybackAsync(Graph graph, Group group, string endpoint, RoutePlaybackBuffer buffer)
    {
        if (provider.Id != "gemini") return await playback.OpenAsync(endpoint, buffer, group.Cancellation.Token).ConfigureAwait(false);
        var lifetime = CancellationTokenSource.CreateLinkedTokenSource(graph.Cancellation.Token);
        try
        {
            using var attempt = group.Cancellation.Token.Register(lifetime.Cancel);
            return new RecoveryPlaybackSession(await playback.OpenAsync(endpoint, buffer, lifetime.Token).ConfigureAwait(false), lifetime);
        }
        catch { lifetime.Cancel(); lifetime.Dispose(); throw; }
    }

    /// <summary>
    /// One translation connection for a target language and its routes. Id stays fixed for the
    /// session, while StreamId, Session, Outputs and Cancellation are replaced on each reconnect.
    /// Gate serializes recovery requests, worker callbacks, recording remaps and output changes.
    /// </summary>
    private sealed class Group(TranslationGroup configuration, CancellationToken token)
    {
        public Guid Id { get; } = Guid.NewGuid();
        public Guid StreamId = Guid.NewGuid();
        public TranslationGroup Configuration { get; } = configuration;
        public readonly object Gate = new();
        /// <summary>
        /// Set to 1 by RequestRecovery and cleared only when a reconnect succeeds. While it is set,
        /// worker failures are swallowed and the session reports PartiallyRunning.
        /// </summary>
        public int Recovering;
        /// <summary>
        /// Set to 1 only while RunGroupAsync waits for the user after three failed attempts.
        /// RetryRoute completes Retry only in that window.
        /// </summary>
        public int RetryAvailable;
        public TaskCompletionSource Retry = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// These counters continue across reconnects, so recordings of this group see one unbroken
        /// frame sequence and sample position.
        /// </summary>
        public long RecordingSequence;
        public long RecordingSamples;
        /// <summary>
        /// Dropped-frame totals from workers that have already ended. They are added to the live
        /// worker's count, so health reports cumulative drops.
        /// </summary>
        public long RetiredTransportDrops;
        public long ReconnectAttempts;
        public long ReconnectConnectionsEstablished;
        public long ReconnectConnectionsFailed;
        public Dictionary<Guid, IAudioPlaybackSession> Outputs { get; } = [];
        public ITranslationSession? Session;
        /// <summary>
        /// Cleared when RunGroupAsync exits. RecordingStreams, the drain decision and the
        /// last-group check all read it.
        /// </summary>
        public int Active = 1;
        /// <summary>
        /// Replaced for each reconnect attempt. Callbacks captured with an older source see it
        /// cancelled, or not equal to this one, and ignore their events.
        /// </summary>
        public CancellationTokenSource Cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
    }

    /// <summary>
    /// All state of one session generation. It is shared by the command methods, the capture pump,
    /// group workers and SuperviseAsync, which is why most flags are ints read and written with
    /// Volatile or Interlocked.
    /// </summary>
    private sealed class Graph(long generation, CancellationToken token)
    {
        /// <summary>
        /// Orders RouteGains updates against registering, replacing and aborting buffers.
        /// </summary>
        public readonly object GainGate = new();
        public long Generation { get; } = generation;
        public IAudioInputCaptureLease? Capture;
        public CanonicalAudioStream? Input;
        public AudioInputRouter.Reservation? InputReservation;
        public IQuickAudioFrontEnd? FrontEnd;
        public AudioHealthMonitor? HealthMonitor;
        public AudioHealthConfiguration? HealthConfiguration;
        public ProcessingLatencyWindow? CaptureLatency;
        /// <summary>
        /// -1 means no capture timestamp has been recorded yet. Latency observations require
        /// strictly increasing timestamps after it.
        /// </summary>
        public long LastCaptureLatencyTimestamp = -1;
        public readonly CaptureContinuityTracker CaptureContinuity = new();
        /// <summary>
        /// Set by ResetAudioHealth and consumed by the next ObserveAudioHealth call, so the reset
        /// runs on the thread that updates health.
        /// </summary>
        public int ResetHealthRequested;
        public readonly object ClosedHealthGate = new();
        public SessionAudioHealthUpdate? HealthSnapshot;
        public long LastHealthNotification;
        /// <summary>
        /// CaptureStopped marks input that ended on its own, PipelineFailed any other pump failure,
        /// and InputReadFailed a read error. Together they decide whether the final state blames
        /// the audio input.
        /// </summary>
        public int CaptureStopped;
        public int PipelineFailed;
        public int InputReadFailed;
        public AudioFanout? Source;
        public RecordingAudioStream? SourceRecordingStream;
        public readonly object SourceTranscriptGate = new();
        /// <summary>
        /// The group whose source-language transcripts are forwarded. Empty until the first group
        /// delivers one, so only one copy of the source text reaches listeners.
        /// </summary>
        public Guid SourceTranscriptGroup = Guid.Empty;
        public Task[] Workers = [];
        public NoiseGateSettings NoiseGate = new(NoiseGateMode.Disabled, NoiseGateSettings.DefaultThresholdDb);
        public bool SupportsNoiseGate;
        public Task Completion = Task.CompletedTask;
        public CancellationTokenSource Cancellation { get; } = CancellationTokenSource.CreateLinkedTokenSource(token);
        public List<Group> Groups { get; } = [];
        public ConcurrentDictionary<Guid, RoutePlaybackBuffer> Buffers { get; } = new();
        public Dictionary<Guid, (int Volume, bool Muted)> RouteGains { get; } = [];
        public ConcurrentDictionary<Guid, TranslationStreamWorker> StreamWorkers { get; } = new();
        /// <summary>
        /// 0 means no end requested, 1 stop and 2 pause. A stop may overwrite a pause, but a pause
        /// never overwrites a stop. Once it is non-zero, Running-type states, route notifications
        /// and health observation are suppressed.
        /// </summary>
        public int StopRequested;
        /// <summary>
        /// Marks an abnormal end. SuperviseAsync turns it into Faulted unless the user stopped
        /// without a graceful drain.
        /// </summary>
        public int Failed;
        public int CleanupFailed;
        public readonly object EndGate = new();
        /// <summary>
        /// Completed once when a graceful drain begins; this releases StopProducerAsync to stop
        /// capture.
        /// </summary>
        public readonly TaskCompletionSource EndRequested = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task ProducerStop = Task.CompletedTask;
        /// <summary>
        /// Read and written under EndGate. It is true once all runtime tasks exist and Completion
        /// is the supervisor task.
        /// </summary>
        public bool RuntimeReady;
        public bool DrainCompleted;
        /// <summary>
        /// Set to 1 while a graceful drain is in progress. Workers and the pump then finish their
        /// queued audio instead of being cancelled, and a failure during the drain faults the
        /// session.
        /// </summary>
        public int GracefulEndRequested;
        public int UnsafeInputInterrupted;
        public OwnedSessionDrainWindow? DrainObservation;
        public Stopwatch Clock { get; } = new();
        /// <summary>
        /// Set when at least one provider session cannot complete finite input. The pump then
        /// treats the end of its reads as the end of the drain, even if the producer has not
        /// completed.
        /// </summary>
        public int LocalInputEndRequested;
        public int InputMuted;
        public TimeSpan PreviousElapsed;
        public TimeSpan Elapsed => PreviousElapsed + Clock.Elapsed;
    }

    /// <summary>
    /// Runs a group's worker until it ends normally. When a recovery is requested, it reconnects
    /// with growing delays. After three attempts without progress, it waits for RetryRoute. A fatal
    /// error marks the group's routes as Error. When the last group ends, the session may be
    /// cancelled.
    /// </summary>
    private async Task RunGroupAsync(Graph graph, Group group, TranslationStreamWorker worker,
        string credential, string? sourceLanguage)
    {
        // Failed attempts since the last progress. Progress means the previous worker delivered
        // audio for a recoverable provider, or 30 s passed since the last successful recovery.
        long attemptsSinceProgress = 0;
        var lastRecovery = Stopwatch.GetTimestamp();

        void LogRecoveryConnection(string name, long attempt, string? failure = null)
            => log.Write(failure is null ? DiagnosticLogLevel.Information : DiagnosticLogLevel.Warning, name,
                new Dictionary<string, object?>
                {
                    ["provider"] = provider.Id, ["model"] = provider.Model, ["generation"] = graph.Generation,
                    ["groupId"] = group.Id, ["streamId"] = group.StreamId,
                    ["targetLanguage"] = group.Configuration.Key.TargetLanguage,
                    ["reconnectAttempt"] = attempt,
                    ["failureKind"] = failure,
                    ["measurementScope"] = "quick_graph_recovery_credential_and_handshake_not_sustained_recovery"
                });

        try
        {
            while (true)
            {
                // The filters are tried in order. Any exception while Recovering is set belongs to
                // an intentional recovery. A catch-up exception or a provider IOException requests
                // one itself. Anything else, including cancellation, leaves the loop for the outer
                // handlers.
                try { await worker.RunAsync(group.Cancellation.Token).ConfigureAwait(false); }
                catch (Exception) when (group.Recovering != 0 && !graph.Cancellation.IsCancellationRequested) { }
                catch (TranslationCatchUpRequiredException) when (!graph.Cancellation.IsCancellationRequested &&
                    graph.StopRequested == 0)
                {
                    RequestRecovery(graph, group, group.Cancellation, "latency");
                }
                catch (IOException error) when (error is not PlaybackUnavailableException && provider.ReconnectAfterStreamFailure &&
                    !graph.Cancellation.IsCancellationRequested && graph.StopRequested == 0)
                {
                    RequestRecovery(graph, group, group.Cancellation, "provider_connection");
                }
                // The retiring worker's drops are folded into the group and the worker is
                // unregistered under Gate, so a concurrent health snapshot does not count drops
                // twice or miss them.
                lock (group.Gate)
                {
                    group.RetiredTransportDrops += worker.TransportMetrics.Queue.DroppedFrames;
                    graph.StreamWorkers.TryRemove(group.Id, out _);
                }
                // A worker that could not close its resources ends the group and latches a restart
                // requirement through the graph.
                if (worker.CleanupFailed)
                {
                    Interlocked.Exchange(ref graph.CleanupFailed, 1);
                    throw new IOException(CleanupFailureMessage);
                }
                graph.Source!.Detach(group.Id);
                graph.Cancellation.Token.ThrowIfCancellationRequested();
                // No pending recovery means the worker finished normally, for example after a
                // graceful drain, so the group is done.
                if (group.Recovering == 0) break;
                if (graph.StopRequested != 0) throw new IOException("Không thể khôi phục kết nối sau khi yêu cầu kết thúc phiên.");
                var providerIsRecoverable = provider.Id is "gemini" or "openai";
                // Example: a recoverable provider whose last worker delivered audio, or a recovery
                // more than 30 s after the previous one, starts again at attempt 1 with a 500 ms
                // delay.
                if ((providerIsRecoverable && worker.HasDeliveredAudio) || Stopwatch.GetElapsedTime(lastRecovery) >= TimeSpan.FromSeconds(30))
                    attemptsSinceProgress = 0;
                while (true)
                {
                    // After three consecutive failures, the group offers a manual retry and parks
                    // until RetryRoute completes Retry or the graph is cancelled. It then gets a
                    // fresh Retry source and a new three-attempt budget.
                    if (attemptsSinceProgress >= 3)
                    {
                        Volatile.Write(ref group.RetryAvailable, 1);
                        foreach (var route in group.Configuration.Routes)
                            NotifyRoute(new SessionRouteUpdate(graph.Generation, route.Id, RouteState.RecoveryFailed));
                        SetState(graph, SessionState.PartiallyRunning, "Không thể khôi phục bản dịch. Chọn Thử lại ở ngôn ngữ bị lỗi.");
                        await group.Retry.Task.WaitAsync(graph.Cancellation.Token).ConfigureAwait(false);
                        lock (group.Gate)
                        {
                            group.Retry = new(TaskCreationOptions.RunContinuationsAsynchronously);
                            Volatile.Write(ref group.RetryAvailable, 0);
                        }
                        attemptsSinceProgress = 0;
                    }
                    // The delay grows linearly: 500 ms, 1,000 ms, then 1,500 ms for attempts 1 to
                    // 3.
                    var attempt = ++attemptsSinceProgress;
                    foreach (var route in group.Configuration.Routes)
                        NotifyRoute(new SessionRouteUpdate(graph.Generation, route.Id, RouteState.Recovering));
                    await Task.Delay(TimeSpan.FromMilliseconds(500 * attempt), graph.Cancellation.Token).ConfigureAwait(false);
                    group.Cancellation.Dispose();
                    // Each attempt gets a new cancellation linked to the graph. This makes
                    // callbacks from the previous worker stale and gives the attempt its own
                    // deadline.
                    group.Cancellation = CancellationTokenSource.CreateLinkedTokenSource(graph.Cancellation.Token);
                    // Each reconnect attempt, covering credential refresh, connect and every
                    // playback open, has 15 s. The deadline is cleared once the attempt
                    // succeeds.
                    group.Cancellation.CancelAfter(TimeSpan.FromSeconds(15));
                    // A new StreamId means the new connection, buffers and recording stream cannot
                    // be confused with frames from the retired one.
                    group.StreamId = Guid.NewGuid();
                    // Outputs now holds only what this attempt opens, so the failure handler below
                    // disposes nothing that belongs to another attempt.
                    lock (group.Gate) group.Outputs.Clear();
                    group.Session = null;
                    try
                    {
                        var reconnectAttempt = Interlocked.Increment(ref group.ReconnectAttempts);
                        LogRecoveryConnection("provider.reconnect_attempt", reconnectAttempt);
                        // Labels the phase that failed for the reconnect-failed log: credential
                        // refresh when a refresher exists, otherwise the connection. A
                        // cancellation or timeout is logged as cancelled_or_timeout instead.
                        var refreshResult = refreshRecoveryCredential is null ? "connection" : "credential_refresh";
                        try
                        {
                            var recoveryCredential = refreshRecoveryCredential is not null
                                ? await refreshRecoveryCredential(group.Cancellation.Token).ConfigureAwait(false)
                                : credential;
                            group.Cancellation.Token.ThrowIfCancellationRequested();
                            refreshResult = "connection";
                            group.Session = await provider.ConnectAsync(recoveryCredential, group.Configuration.Key.TargetLanguage,
                                group.StreamId, new AudioGeneration(graph.Generation, 1), group.Cancellation.Token,
                                sourceLanguage).ConfigureAwait(false);
                            lock (group.Gate) group.ReconnectConnectionsEstablished++;
                            LogRecoveryConnection("provider.reconnect_connected", reconnectAttempt);
                        }
                        catch (Exception connectionError)
                        {
                            lock (group.Gate) group.ReconnectConnectionsFailed++;
                            LogRecoveryConnection("provider.reconnect_failed", reconnectAttempt,
                                connectionError is OperationCanceledException ? "cancelled_or_timeout" : refreshResult);
                            throw;
                        }
                        // Each route gets a new buffer bound to the new StreamId, starting with
                        // the old buffer's gain. As at startup, the gain is re-read from
                        // RouteGains and the interruption flag is checked under GainGate before
                        // the buffer replaces the old one.
                        foreach (var route in group.Configuration.Routes)
                        {
                            var oldBuffer = graph.Buffers[route.Id];
                            var replacement = new RoutePlaybackBuffer(group.StreamId, new AudioGeneration(graph.Generation, 1),
                                provider.OutputFormat, TimeSpan.FromMilliseconds(150), TimeSpan.FromSeconds(5),
                                8 * 1024 * 1024, graph.HealthMonitor is null ? null : AudioMasterClock.Instance);
                            replacement.Volume = oldBuffer.Volume; replacement.Muted = oldBuffer.Muted;
                            var output = await OpenPlaybackAsync(graph, group, route.EndpointId, replacement).ConfigureAwait(false);
                            lock (group.Gate) group.Outputs.Add(route.Id, output);
                            lock (graph.GainGate)
                            {
                                var gains = graph.RouteGains[route.Id];
                                replacement.Volume = gains.Volume; replacement.Muted = gains.Muted;
                                if (Volatile.Read(ref graph.UnsafeInputInterrupted) != 0) replacement.Abort();
                                graph.Buffers[route.Id] = replacement;
                            }
                            log.Write(DiagnosticLogLevel.Debug, "playback.opened", new Dictionary<string, object?>
                            {
                                ["generation"] = graph.Generation, ["routeId"] = route.Id,
                                ["targetLanguage"] = group.Configuration.Key.TargetLanguage,
                                ["playbackId"] = replacement.DiagnosticId,
                                ["endpointId"] = route.EndpointId, ["volume"] = replacement.Volume, ["muted"] = replacement.Muted
                            });
                        }
                        // Confirms the 15 s deadline did not fire during the last open, then
                        // clears it, so the recovered connection can run indefinitely.
                        group.Cancellation.Token.ThrowIfCancellationRequested();
                        group.Cancellation.CancelAfter(Timeout.InfiniteTimeSpan);
                        // Clearing Recovering and creating the worker under Gate means a
                        // RequestRecovery that takes the lock next sees the new attempt.
                        // CreateWorker captures the current group.Cancellation as that attempt.
                        lock (group.Gate)
                        {
                            graph.Cancellation.Token.ThrowIfCancellationRequested();
                            Volatile.Write(ref group.Recovering, 0);
                            worker = CreateWorker(graph, group);
                        }
                        log.Write(DiagnosticLogLevel.Information, "session.backlog_recovered", new Dictionary<string, object?>
                        {
                            ["generation"] = graph.Generation, ["streamId"] = group.StreamId,
                            ["targetLanguage"] = group.Configuration.Key.TargetLanguage, ["attempt"] = attempt
                        });
                        foreach (var route in group.Configuration.Routes)
                            NotifyRoute(new SessionRouteUpdate(graph.Generation, route.Id, RouteState.Listening));
                        lastRecovery = Stopwatch.GetTimestamp();
                        // Running returns only when every group is active and none is recovering.
                        // SetState still suppresses it if a stop has been requested.
                        if (graph.Groups.All(g => g.Recovering == 0 && g.Active != 0))
                            SetState(graph, SessionState.Running, "Đang gửi âm thanh đến dịch vụ AI.");
                        break;
                    }
                    catch (Exception error)
                    {
                        // A failed attempt is cancelled first so its playback lifetimes end, and
                        // then everything it opened is disposed. A dispose failure turns into a
                        // restart requirement and ends the group through the CleanupFailed check below.
                        group.Cancellation.Cancel();
                        if (group.Session is { } failedSession) try { await failedSession.DisposeAsync().ConfigureAwait(false); }
                        catch { Interlocked.Exchange(ref graph.CleanupFailed, 1); }
                        foreach (var output in group.Outputs.Values) try { await output.DisposeAsync().ConfigureAwait(false); }
                        catch { Interlocked.Exchange(ref graph.CleanupFailed, 1); }
                        group.Session = null;
                        log.Write(DiagnosticLogLevel.Warning, "session.backlog_recovery_failed", new Dictionary<string, object?>
                        {
                            ["generation"] = graph.Generation, ["targetLanguage"] = group.Configuration.Key.TargetLanguage, ["attempt"] = attempt
                        }, error);
                        // A graph cancellation ends the group quietly through the outer filter. A
                        // cleanup failure ends it with the restart message. Otherwise the inner
                        // loop tries again.
                        graph.Cancellation.Token.ThrowIfCancellationRequested();
                        if (graph.CleanupFailed != 0)
                            throw new IOException(CleanupFailureMessage);
                    }
                }
            }
        }
        catch (OperationCanceledException) when (graph.Cancellation.IsCancellationRequested) { }
        catch (Exception error)
        {
            log.Write(DiagnosticLogLevel.Error, "session.translation_group_failed", new Dictionary<string, object?>
            {
                ["generation"] = graph.Generation, ["streamId"] = group.StreamId,
                ["targetLanguage"] = group.Configuration.Key.TargetLanguage
            }, error);
            foreach (var route in group.Configuration.Routes)
                NotifyRoute(new SessionRouteUpdate(graph.Generation, route.Id, RouteState.Error));
            if (Volatile.Read(ref graph.GracefulEndRequested) != 0)
            {
                Interlocked.Exchange(ref graph.Failed, 1);
                graph.Cancellation.Cancel();
            }
            else SetState(graph, SessionState.PartiallyRunning, "Một bản dịch đã dừng do lỗi; các bản dịch khác tiếp tục.");
        }
        finally
        {
            // Cleared on every exit, so RecordingStreams, the drain decision and the last-group
            // check stop counting this group. Detaching again is harmless after the earlier
            // detach.
            Volatile.Write(ref group.Active, 0);
            graph.Source?.Detach(group.Id);
            // When the last group ends outside a drain or cancellation and no one is recording the
            // source, nothing would consume capture, so the session is failed and cancelled. With
            // an active recording consumer, SuperviseAsync keeps capture running.
            if (!graph.Cancellation.IsCancellationRequested && Volatile.Read(ref graph.GracefulEndRequested) == 0 &&
                graph.Groups.All(g => Volatile.Read(ref g.Active) == 0) && !RecordingActive(graph.SourceRecordingStream))
            {
                Interlocked.Exchange(ref graph.Failed, 1);
                graph.Cancellation.Cancel();
            }
        }
    }

    /// <summary>
    /// Succeeds only while the route's group is parked after three failed reconnects. A second call
    /// before the group picks up the result returns false, because the result is already set.
    /// </summary>
    public bool RetryRoute(Guid routeId)
    {
        var graph = Volatile.Read(ref current);
        var group = graph?.Groups.FirstOrDefault(g => g.Configuration.Routes.Any(r => r.Id == routeId));
        if (graph is null || group is null || graph.Cancellation.IsCancellationRequested ||
            group.RetryAvailable == 0) return false;
        return group.Retry.TrySetResult();
    }

    /// <summary>
    /// Reads canonical batches and sends each frame to the fanout. A null batch means the input
    /// ended, which completes the pump only during a graceful drain with the producer stopped or
    /// local input end requested. Any other end, or any failure while not cancelled, faults the
    /// pump.
    /// </summary>
    private async Task PumpCaptureAsync(Graph graph)
    {
        try
        {
            while (true)
            {
                CanonicalAudioBatch? batch;
                // A read error while the graph is live is flagged as InputReadFailed, so the final
                // state can report the audio input as the cause.
                try { batch = await graph.Input!.ReadAsync(graph.Cancellation.Token).ConfigureAwait(false); }
                catch (Exception) when (!graph.Cancellation.IsCancellationRequested)
                {
                    Interlocked.Exchange(ref graph.InputReadFailed, 1);
                    throw;
                }
                if (batch is null) break;
                // While muted, source recording frames are not passed to the recording tap, so the
                // recording does not contain muted audio.
                if (Volatile.Read(ref graph.InputMuted) == 0)
                    foreach (var frame in batch.SourceRecordingFrames)
                        ObserveRecording(graph, graph.SourceRecordingStream!, frame);
                var processingCompleted = AudioMasterClock.Instance.GetTimestamp();
                // The final batch carries no health observation. Every other batch updates health
                // stamped with the same processing-completed time as its frames.
                if (!batch.IsFinal) ObserveAudioHealth(graph, batch.Observation, processingCompletedTimestamp: processingCompleted);
                foreach (var frame in batch.Frames)
                {
                    graph.Cancellation.Token.ThrowIfCancellationRequested();
                    // Muted frames are dropped before the fanout, and listeners see a level of
                    // zero, so no muted audio reaches any provider.
                    if (Volatile.Read(ref graph.InputMuted) != 0)
                    {
                        // Listener exceptions are swallowed so a faulty subscriber cannot stop the
                        // capture pump.
                        try {InputLevelChanged?.Invoke(new SessionInputLevel(graph.Generation, 0d,
                            graph.Elapsed, Stopwatch.GetTimestamp()));}
                        catch {}
                        continue;
                    }
                    try {InputLevelChanged?.Invoke(new SessionInputLevel(graph.Generation,
                        frame.MeasurePeak(), graph.Elapsed, frame.MonotonicTimestamp));}
                    catch {}
                    var fannedFrame = frame.WithProcessingCompletedTimestamp(processingCompleted);
                    // If the fanout refuses a frame, the pump faults. Groups the fanout reports as
                    // backlogged get an input recovery, which RequestRecovery checks again against
                    // the fanout.
                    var publish = await graph.Source!.PublishAsync(fannedFrame, graph.Cancellation.Token)
                        .ConfigureAwait(false);
                    if (!publish.Accepted)
                        throw new IOException("Không chuyển được phần audio input đã nhận đến bản dịch.");
                    foreach (var id in publish.BackloggedRoutes)
                    {
                        var group = graph.Groups.First(g => g.Id == id);
                        RequestRecovery(graph, group, group.Cancellation, "input");
                    }
                }
            }
            // A graceful end completes the fanout only after the producer stop and capture
            // completion finish. Completing it earlier could let workers finish before the last
            // captured audio was sent.
            graph.Cancellation.Token.ThrowIfCancellationRequested();
            if (Volatile.Read(ref graph.GracefulEndRequested) != 0)
            {
                if (graph.Capture!.Frames.IsProducerCompleted || Volatile.Read(ref graph.LocalInputEndRequested) != 0)
                {
                    await graph.ProducerStop.ConfigureAwait(false);
                    await graph.Input!.CaptureCompletion.ConfigureAwait(false);
                    graph.Cancellation.Token.ThrowIfCancellationRequested();
                    graph.Source!.Complete();
                    return;
                }
            }
            // The input ended without a usable graceful end, so it counts as a capture loss.
            // CaptureCompletion is awaited first so any capture error surfaces in place of the
            // generic one.
            Interlocked.Exchange(ref graph.CaptureStopped, 1);
            await graph.Input!.CaptureCompletion.ConfigureAwait(false);
            throw new IOException("Nguồn âm thanh đã dừng ngoài yêu cầu.");
        }
        catch (Exception) when (!graph.Cancellation.IsCancellationRequested)
        {
            // Capture loss and pipeline failure are kept apart. A forced health observation
            // publishes the final state before the exception reaches SuperviseAsync.
            if (graph.CaptureStopped == 0) Interlocked.Exchange(ref graph.PipelineFailed, 1);
            ObserveAudioHealth(graph, null, force: true);
            throw;
        }
    }

    /// <summary>
    /// Builds one health snapshot from capture, front end, per-route playback and per-group
    /// transport data, and feeds it to the monitor. It also tracks capture latency and continuity.
    /// Listeners are notified when the monitor's result changes, when forced, or at most every 0.2
    /// s while the state is unchanged.
    /// </summary>
    private void ObserveAudioHealth(Graph graph, AudioInputObservation? native, bool force = false,
        long? processingCompletedTimestamp = null)
    {
        if (graph.HealthMonitor is null || graph.StopRequested != 0) return;
        // The pending reset is taken atomically, so one ResetAudioHealth call clears transient
        // health, processing measurements, the latency window and the notification throttle
        // exactly once.
        if (Interlocked.Exchange(ref graph.ResetHealthRequested, 0) != 0)
        {
            graph.HealthMonitor.ResetTransient();
            graph.Input?.ResetProcessingMeasurements();
            graph.LastHealthNotification = 0;
            graph.CaptureLatency?.Reset();
            graph.LastCaptureLatencyTimestamp = -1;
        }
        var timestamp = AudioMasterClock.Instance.GetTimestamp();
        var processing = graph.FrontEnd?.Snapshot;
        var inputProcessing = graph.Input?.ProcessingSnapshot;
        var chrome = graph.Input?.ChromeHealth;
        // Render snapshots from the front end, keyed by endpoint id with ordinal comparison. They
        // are used when an output reports no render timing of its own.
        var renderSnapshots = processing?.RenderEndpoints?.ToDictionary(
            endpoint => endpoint.EndpointId, StringComparer.Ordinal);
        var outputs = new List<AudioOutputHealthObservation>();
        var streamMetrics = new List<SessionTransportHealthMetrics>();
        foreach (var group in graph.Groups)
        {
            // Read under the group's Gate, so the worker, outputs and counters come from the same
            // attempt and are not swapped halfway by a reconnect.
            lock (group.Gate)
            {
                graph.StreamWorkers.TryGetValue(group.Id, out var streamWorker);
                var streamTransport = streamWorker?.TransportMetrics;
                streamMetrics.Add(new SessionTransportHealthMetrics(group.Id,
                    group.Configuration.Key.TargetLanguage, streamTransport,
                    group.RetiredTransportDrops + (streamTransport?.Queue.DroppedFrames ?? 0),
                    new SessionProviderReconnectMetrics(
                        Interlocked.Read(ref group.ReconnectAttempts),
                        Interlocked.Read(ref group.ReconnectConnectionsEstablished),
                        Interlocked.Read(ref group.ReconnectConnectionsFailed)),
                    provider.Id, provider.Model));
                foreach (var route in group.Configuration.Routes)
                {
                    graph.Buffers.TryGetValue(route.Id, out var buffer);
                    var snapshot = buffer?.Snapshot;
                    RenderReferenceEndpointSnapshot? render = null;
                    renderSnapshots?.TryGetValue(route.EndpointId, out render);
                    group.Outputs.TryGetValue(route.Id, out var routeOutput);
                    var nativeTiming = routeOutput?.RenderTiming;
                    var nativeStream = nativeTiming?.Stream;
                    // Native timing counts only if it reports this route's endpoint, this
                    // generation and a real renderer id. Timing from another session or endpoint
                    // is not trusted.
                    var nativeOwned = nativeStream?.EndpointId == route.EndpointId &&
                        nativeStream.SessionGeneration == graph.Generation &&
                        nativeStream.RendererId != Guid.Empty;
                    // Owned native timing wins. Native timing that is present but not owned gives
                    // no timing at all. Without native timing, the front end's render snapshot for
                    // the endpoint is used.
                    var timingSnapshot = nativeOwned ? nativeTiming!.Timing :
                        nativeTiming is not null ? null : render?.Timing;
                    var active = snapshot is { State: PlaybackBufferState.Buffering or PlaybackBufferState.Playing or PlaybackBufferState.Draining };
                    // Timing is discarded when the buffer is idle, the timestamp is invalid, in
                    // the future or at least one health window old, pending render is outside 0 to
                    // 60 s, padding or latency is negative, or drift is not finite. Example: with
                    // a 2 s window, timing 2.5 s old is dropped.
                    if (timingSnapshot is not null && (!active || timingSnapshot.MasterTimestamp < 0 ||
                        timingSnapshot.MasterTimestamp > timestamp ||
                        (double)(timestamp - timingSnapshot.MasterTimestamp) / AudioMasterClock.Instance.Frequency >= graph.HealthConfiguration!.Window.TotalSeconds ||
                        timingSnapshot.PendingRenderDuration < TimeSpan.Zero ||
                        timingSnapshot.PendingRenderDuration > TimeSpan.FromSeconds(60) ||
                        timingSnapshot.PaddingFrames < 0 || timingSnapshot.StreamLatency < TimeSpan.Zero ||
                        (timingSnapshot.DriftPpm is { } drift && !double.IsFinite(drift))))
                        timingSnapshot = null;
                    outputs.Add(new(route.EndpointId, group.Configuration.Key.TargetLanguage,
                        active, snapshot?.QueuedDuration ?? TimeSpan.Zero, snapshot?.Underruns ?? 0, false,
                        timingSnapshot?.PendingRenderDuration.TotalMilliseconds, timingSnapshot?.DriftPpm,
                        timingSnapshot?.WarmingUp ?? true, nativeOwned ? nativeTiming!.Stream.RendererId :
                            (nativeTiming is null ? render?.RendererId ?? buffer?.DiagnosticId ?? Guid.Empty : Guid.Empty),
                        timingSnapshot?.MasterTimestamp, null, routeOutput?.Scheduling,
                        snapshot?.InsertedSilence, snapshot?.QueueWait, AudioHealthState.Unknown, null, 0,
                        render is { BufferedBlocks: > 0 } && (nativeTiming is null ||
                            (nativeOwned && nativeTiming.Stream.RendererId == render.RendererId)),
                        true, Volatile.Read(ref group.Recovering) != 0));
                }
            }
        }
        // Transport counts as connected only if every group has a live worker and all report
        // connected. Pending audio, jitter and in-flight age take the worst group, and drops are
        // summed. The format check expects the provider input format in 100 ms packets.
        var liveStreamMetrics = streamMetrics.Where(stream => stream.Metrics is not null)
            .Select(stream => stream.Metrics!).ToArray();
        var intervals = liveStreamMetrics.Select(stream => stream.Send.PacketJitterMs).Where(value => value.HasValue)
            .Select(value => value!.Value).ToArray();
        var ages = liveStreamMetrics.Select(stream => stream.InFlightAgeMs).Where(value => value.HasValue)
            .Select(value => value!.Value).ToArray();
        var transport = new AudioTransportHealthObservation(
            liveStreamMetrics.Length == streamMetrics.Count && liveStreamMetrics.All(stream => stream.Send.Connected),
            liveStreamMetrics.Length == 0 ? TimeSpan.Zero : liveStreamMetrics.Max(stream => stream.PendingAudioDuration),
            streamMetrics.Sum(stream => stream.DroppedPackets),
            intervals.Length == 0 ? null : intervals.Max(),
            ages.Length == 0 ? null : ages.Max(),
            liveStreamMetrics.Length == streamMetrics.Count && liveStreamMetrics.Length != 0 &&
                liveStreamMetrics.All(stream => stream.Send.PacketIntervalWindow is not null),
            liveStreamMetrics.Length == 0 || liveStreamMetrics.Any(stream => stream.Send.Format is null) ? null :
                liveStreamMetrics.All(stream =>
                    stream.Send.Format == provider.InputFormat &&
                    stream.Send.PacketDuration == TimeSpan.FromMilliseconds(100)),
            true,
            liveStreamMetrics.Any(stream => stream.RecentPlaybackBackpressure),
            liveStreamMetrics.Any(stream => stream.ReceiveProgressStalled),
            liveStreamMetrics.Any(stream => stream.ReceiveAudioSlow));
        // The native age is the observation's duration capped at 1 s, for example 250 ms stays 250
        // ms and 1.5 s becomes 1 s. A forced observation without native data uses 1 ms.
        var nativeAge = native is null ? TimeSpan.FromMilliseconds(1) :
            native.Duration <= TimeSpan.FromSeconds(1) ? native.Duration : TimeSpan.FromSeconds(1);
        var captureSnapshot = graph.Capture!.Frames.Snapshot;
        var captureProcessing = graph.Capture.CaptureProcessing;
        var observation = graph.HealthMonitor.Observe(new AudioHealthObservation(
            timestamp, nativeAge,
            native is null ? null : processing?.InputSignal ?? native.Signal,
            true, Volatile.Read(ref graph.InputMuted) != 0, false,
            processing?.NoiseFloorRmsEstimate, false, processing?.AecAvailable ?? false, false, null, null,
            false, captureSnapshot.DroppedFrames,
            processing?.CaptureDiscontinuities ?? inputProcessing?.Discontinuities ?? 0, outputs, transport,
            graph.CaptureStopped != 0, graph.PipelineFailed != 0, true,
            native is null ? 0 : processing?.ExpectedReferenceSamples ?? 0,
            native is null ? 0 : processing?.CoveredReferenceSamples ?? 0,
            processing?.ReferenceEpoch ?? 0,
            captureProcessing?.StreamEffectsMonitoring?.ReportedAecActive(
                timestamp, AudioMasterClock.Instance.Frequency),
            null, null, false,
            graph.Input?.Source,
            graph.CaptureStopped == 0,
            null,
            chrome,
            processing?.AecEnabled ?? false));
        processingCompletedTimestamp ??= timestamp;
        var captureContinuity = graph.CaptureContinuity.Snapshot;
        // Continuity advances only with a native observation, so forced observations report the
        // last snapshot unchanged.
        var observedContinuity = native is null ? captureContinuity : graph.CaptureContinuity.Observe(native);
        var captureLatency = inputs.MeasureCaptureLatency(
            graph.Input?.Source, native, processingCompletedTimestamp.Value,
            AudioMasterClock.Instance.Frequency);
        ProcessingLatencyWindowMetrics? processingLatency = null;
        if (native is not null && captureLatency is { } latency && graph.CaptureLatency is not null)
        {
            // The latency window restarts on a reported discontinuity, on a timestamp that does
            // not move forward, or on a new position gap or rewind. Otherwise latency from before
            // and after the break would be mixed.
            if (native.CaptureObservation?.Discontinuity == true ||
                native.MonotonicTimestamp <= graph.LastCaptureLatencyTimestamp ||
                observedContinuity.PositionGapEvents != captureContinuity.PositionGapEvents ||
                observedContinuity.PositionRewinds != captureContinuity.PositionRewinds)
                graph.CaptureLatency.Reset();
            graph.LastCaptureLatencyTimestamp = native.MonotonicTimestamp;
            processingLatency = graph.CaptureLatency.Observe(
                processingCompletedTimestamp.Value, latency, native.Duration);
        }
        else if (native is not null)
        {
            // A native observation without a latency measurement invalidates the window, so later
            // samples do not average across the gap.
            graph.CaptureLatency?.Reset();
            graph.LastCaptureLatencyTimestamp = -1;
        }
        // The monitor returning the same observation object as the stored snapshot means nothing
        // changed, so no new update is built unless forced.
        if (!force && ReferenceEquals(Volatile.Read(ref graph.HealthSnapshot)?.Health, observation)) return;
        var update = new SessionAudioHealthUpdate(graph.Generation, observation, processing,
            graph.Capture.Format, streamMetrics,
            new SessionCaptureHealthMetrics(
                captureSnapshot, native?.MonotonicTimestamp, processingCompletedTimestamp.Value,
                captureLatency, native?.CaptureObservation, captureProcessing, processingLatency, observedContinuity),
            inputProcessing, null, observation.ChromeSource);
        var previous = Volatile.Read(ref graph.HealthSnapshot);
        Volatile.Write(ref graph.HealthSnapshot, update);
        // The snapshot is always stored. The event is raised for a new state, a forced call, or at
        // least 0.2 s after the last notification. Example: a stable state observed every 50 ms
        // notifies about every fourth call.
        if (!force && previous?.Health.State == observation.State &&
            (double)(timestamp - graph.LastHealthNotification) / AudioMasterClock.Instance.Frequency < .2) return;
        graph.LastHealthNotification = timestamp;
        try {AudioHealthChanged?.Invoke(update);} catch {}
    }

    /// <summary>
    /// Only sets the flag. The reset happens on the next health observation, so this returns true
    /// even though nothing has been reset yet.
    /// </summary>
    public bool ResetAudioHealth()
    {
        var graph = Volatile.Read(ref current);
        if (graph?.HealthMonitor is null || graph.Cancellation.IsCancellationRequested || State is not
            (SessionState.Running or SessionState.PartiallyRunning)) return false;
        Interlocked.Exchange(ref graph.ResetHealthRequested, 1); return true;
    }

    /// <summary>
    /// Queues a 250 ms, 440 Hz sine at amplitude 0.035 on the route's buffer. It ramps in and out
    /// over 1% of the sample rate. Example: at 48,000 Hz there are 12,000 frames, the ramp covers
    /// 480 frames (10 ms), and the 16-bit peak is 0.035 × 32,767 ≈ 1,147.
    /// </summary>
    public bool PlayAudioTestTone(Guid routeId)
    {
        var graph = Volatile.Read(ref current);
        if (graph is null || graph.Cancellation.IsCancellationRequested || State is not (
            SessionState.Running or SessionState.PartiallyRunning) ||
            !graph.Buffers.TryGetValue(routeId, out var buffer)) return false;
        var format = buffer.Format;
        var frames = format.SampleRate / 4;
        var pcm = new byte[frames * format.BlockAlign];
        for (var frame = 0; frame < frames; frame++)
        {
            var envelope = Math.Min(1, Math.Min(frame, frames - 1 - frame) / Math.Max(1d, format.SampleRate * .01));
            var value = .035 * envelope * Math.Sin(2 * Math.PI * 440 * frame / format.SampleRate);
            for (var channel = 0; channel < format.Channels; channel++)
            {
                var offset = (frame * format.Channels + channel) * format.BytesPerSample;
                // Any encoding other than Signed16LittleEndian is written as 32-bit little-endian
                // float.
                if (format.Encoding == PcmEncoding.Signed16LittleEndian)
                    BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(offset), (short)Math.Round(value * short.MaxValue));
                else
                    BinaryPrimitives.WriteSingleLittleEndian(pcm.AsSpan(offset), (float)value);
            }
        }
        // The graph is checked again because the session may have been cancelled while the tone
        // was being built.
        return !graph.Cancellation.IsCancellationRequested && buffer.EnqueueTestTone(pcm);
    }

    public bool StopAudioTestTone(Guid routeId)
    {
        var graph = Volatile.Read(ref current);
        return graph is not null && !graph.Cancellation.IsCancellationRequested && graph.Buffers.TryGetValue(routeId,
            out var buffer) && buffer.StopTestTone();
    }

    /// <summary>
    /// Frames go to the tap only if they match the stream's id, generation and format. They are
    /// also refused after a non-graceful stop or any cancellation, so nothing is recorded once the
    /// user ended the session outright. Tap errors are logged and never stop the pump.
    /// </summary>
    private void ObserveRecording(Graph graph, RecordingAudioStream stream, AudioFrame frame)
    {
        if (recordingTap is null ||
            (Volatile.Read(ref graph.StopRequested) != 0 && Volatile.Read(ref graph.GracefulEndRequested) == 0) ||
            graph.Cancellation.IsCancellationRequested ||
            frame.StreamId != stream.StreamId || frame.Generation != stream.Generation ||
            frame.Format != stream.Format) return;
        try { recordingTap.TryEnqueue(stream, frame); }
        catch (Exception error)
        {
            log.Write(DiagnosticLogLevel.Warning, "recording.frame_enqueue_failed",
                new Dictionary<string, object?> { ["generation"] = graph.Generation, ["streamId"] = stream.StreamId }, error);
        }
    }

    /// <summary>
    /// Only flips the flag. The pump checks it on every frame, so muting takes effect from the next
    /// frame.
    /// </summary>
    public bool SetMicrophoneMuted(bool muted)
    {
        var graph = Volatile.Read(ref current);
        if (graph is null || state is not (SessionState.Running or SessionState.PartiallyRunning)) return false;
        Interlocked.Exchange(ref graph.InputMuted, muted ? 1 : 0);
        return true;
    }

    /// <summary>
    /// Also allowed while Connecting. The settings are stored on the graph, so workers created
    /// later pick them up through CreateWorker, and they are pushed to every registered worker now.
    /// </summary>
    public bool SetNoiseGate(NoiseGateSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.Validate();
        var graph = Volatile.Read(ref current);
        if (graph is null || !graph.SupportsNoiseGate || state is not (
            SessionState.Connecting or SessionState.Running or SessionState.PartiallyRunning))
        {
            log.Write(DiagnosticLogLevel.Debug, "noise_gate.apply_skipped", new Dictionary<string, object?>
            {
                ["state"] = state.ToString(), ["mode"] = settings.Mode.ToString(),
                ["thresholdDb"] = settings.CustomThresholdDb
            });
            return false;
        }
        Volatile.Write(ref graph.NoiseGate, settings);
        foreach (var worker in graph.StreamWorkers.Values) worker.SetNoiseGate(settings);
        log.Write(DiagnosticLogLevel.Information, "noise_gate.applied", new Dictionary<string, object?>
        {
            ["generation"] = graph.Generation, ["state"] = state.ToString(), ["mode"] = settings.Mode.ToString(),
            ["thresholdDb"] = settings.CustomThresholdDb, ["workerCount"] = graph.StreamWorkers.Count
        });
        return true;
    }

    /// <summary>
    /// A tap that throws is treated as having no consumer, so a broken tap cannot keep capture
    /// alive.
    /// </summary>
    private bool RecordingActive(RecordingAudioStream? stream)
    {
        if (stream is null || recordingTap is null) return false;
        try { return recordingTap.HasActiveConsumer(stream); }
        catch { return false; }
    }

    /// <summary>
    /// Waits for a graceful end and then stops the capture producer. Graph cancellation ends it
    /// with an OperationCanceledException, which SuperviseAsync ignores.
    /// </summary>
    private async Task StopProducerAsync(Graph graph)
    {
        await graph.EndRequested.Task.WaitAsync(graph.Cancellation.Token).ConfigureAwait(false);
        await graph.Capture!.StopAsync(graph.Cancellation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Waits for the first of the pump, the workers and the producer stop. In a graceful drain it
    /// waits for all three. When only recording still needs capture, it keeps capture running. It
    /// then tears the graph down in a fixed order, cleans up, and publishes the final state.
    /// </summary>
    private async Task SuperviseAsync(Graph graph, Task captureTask)
    {
        Exception? error = null;
        try
        {
            try
            {
                var workers = Task.WhenAll(graph.Workers);
                var finished = await Task.WhenAny(captureTask, workers, graph.ProducerStop).ConfigureAwait(false);
                // Awaiting the finished task rethrows its failure, which the handlers below turn
                // into Failed.
                await finished.ConfigureAwait(false);
                if (Volatile.Read(ref graph.GracefulEndRequested) != 0)
                {
                    // All three must finish within the drain deadline that EndGraphAsync set. If
                    // the deadline fires first, the cancellation path marks the drain as failed.
                    await Task.WhenAll([captureTask, workers, graph.ProducerStop])
                        .WaitAsync(graph.Cancellation.Token).ConfigureAwait(false);
                    graph.Cancellation.Token.ThrowIfCancellationRequested();
                    graph.DrainCompleted = true;
                }
                else if (ReferenceEquals(finished, workers) && RecordingActive(graph.SourceRecordingStream))
                {
                    SetState(graph, SessionState.PartiallyRunning,
                        "Các bản dịch đã dừng; nguồn âm thanh vẫn hoạt động để ghi nguồn theo lựa chọn của bạn.");
                    while (!captureTask.IsCompleted && RecordingActive(graph.SourceRecordingStream))
                    {
                        graph.Cancellation.Token.ThrowIfCancellationRequested();
                        await Task.WhenAny(captureTask, Task.Delay(100, graph.Cancellation.Token)).ConfigureAwait(false);
                    }
                    if (captureTask.IsCompleted) await captureTask.ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (graph.Cancellation.IsCancellationRequested)
            {
                // A cancellation that interrupts an unfinished graceful drain, for example when
                // the drain timeout expires, counts as failure. A plain cancellation does not.
                if (Volatile.Read(ref graph.GracefulEndRequested) != 0 && !graph.DrainCompleted)
                    Interlocked.Exchange(ref graph.Failed, 1);
            }
            catch (Exception exception)
            {
                log.Write(DiagnosticLogLevel.Error, "session.supervision_failed",
                    new Dictionary<string, object?> { ["generation"] = graph.Generation }, exception);
                Interlocked.Exchange(ref graph.Failed, 1);
            }
        }
        catch (Exception exception)
        {
            // Errors raised by the handlers themselves are kept and rethrown only after teardown,
            // so cleanup and the final state always run first.
            error = exception;
        }
        // Measured before cancelling, because cancellation could change how capture completion
        // looks.
        var captureLost = graph.CaptureStopped != 0 || graph.InputReadFailed != 0 ||
            graph.Input?.CaptureCompletion.IsFaulted == true;
        // The teardown order matters. Stop the clock, cancel everything, abort every buffer, close
        // the fanout, let the pump and producer finish without rethrowing, then dispose resources.
        graph.Clock.Stop();
        graph.Cancellation.Cancel();
        foreach (var buffer in graph.Buffers.Values) buffer.Abort();
        graph.Source?.Dispose();
        try { await captureTask.ConfigureAwait(false); } catch { }
        try { await graph.ProducerStop.ConfigureAwait(false); } catch { }
        await CleanupAsync(graph).ConfigureAwait(false);
        if (captureLost) TryPublishChromeSourceClosure(graph);
        // Faulted when cleanup failed, or when a failure happened with no user stop or during a
        // graceful drain. Example: a stop whose drain timed out gives Faulted, while a stop that
        // cancelled directly gives Stopped, or Paused when StopRequested is 2.
        var faulted = graph.CleanupFailed != 0 || (graph.Failed != 0 && (graph.StopRequested == 0 ||
            Volatile.Read(ref graph.GracefulEndRequested) != 0));
        SetState(graph, faulted ? SessionState.Faulted : graph.StopRequested == 2 ? SessionState.Paused : SessionState.Stopped,
            graph.CleanupFailed != 0 ? CleanupFailureMessage : faulted && captureLost ? "Nguồn âm thanh đã ngắt. Phiên dịch đã dừng; hãy kiểm tra và chọn lại nguồn trước khi bắt đầu phiên mới."
            : faulted ? "Phiên đã dừng do lỗi thiết bị hoặc dịch vụ."
            : graph.StopRequested == 2 ? "Đã tạm dừng; nguồn âm thanh và kết nối dịch đã đóng."
            : "Phiên đã dừng; không tự lưu thêm âm thanh hoặc transcript.",
            graph.CleanupFailed != 0 ? SessionFailureOrigin.Cleanup : faulted && captureLost ? SessionFailureOrigin.AudioInput : SessionFailureOrigin.Unspecified);
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>
    /// Uses a zero-timeout wait, so it returns false instead of blocking when another command is
    /// running. It applies only to the completed, faulted graph that is still current.
    /// </summary>
    public bool RefreshClosedSourceHealth()
    {
        if (!commands.Wait(0)) return false;
        try
        {
            var graph = Volatile.Read(ref current);
            return graph is not null && graph.Completion.IsCompleted && State == SessionState.Faulted &&
                ReferenceEquals(graph, Volatile.Read(ref current)) && TryPublishChromeSourceClosure(graph);
        }
        finally { commands.Release(); }
    }

    /// <summary>
    /// Publishes a fresh health snapshot only when capture was lost and the stored ChromeSource
    /// showed the remote capture still open. The refreshed ChromeHealth must report it closed for
    /// the same stream, generation, capture identity and format. Otherwise it returns false.
    /// </summary>
    private bool TryPublishChromeSourceClosure(Graph graph)
    {
        lock (graph.ClosedHealthGate)
        {
            if (graph.StopRequested != 0 || graph.CaptureStopped == 0 && graph.InputReadFailed == 0 &&
                graph.Input?.CaptureCompletion.IsFaulted != true ||
                graph.HealthSnapshot?.ChromeSource is not { RemoteCaptureClosed: false } previous ||
                graph.Input?.ChromeHealth is not { RemoteCaptureClosed: true } refreshed || refreshed.StreamId !=
                previous.StreamId || refreshed.Generation != previous.Generation ||
                refreshed.CaptureIdentity != previous.CaptureIdentity || refreshed.Format != previous.Format)
                return false;
            ObserveAudioHealth(graph, null, force: true);
            return graph.HealthSnapshot?.ChromeSource?.RemoteCaptureClosed == true;
        }
    }

    /// <summary>
    /// Disposes in order: the canonical input, or the bare capture lease if conversion never
    /// started, then the groups, then the fanout and buffers, the front end and the group token
    /// sources. Any dispose failure latches CleanupFailed.
    /// </summary>
    private async Task CleanupAsync(Graph graph, bool retainForResume = false)
    {
        if (graph.Input is not null) { try { await graph.Input.DisposeAsync().ConfigureAwait(false); } catch { Interlocked.Exchange(ref graph.CleanupFailed, 1); } }
        else if (graph.Capture is not null) { try { await graph.Capture.DisposeAsync().ConfigureAwait(false); } catch { Interlocked.Exchange(ref graph.CleanupFailed, 1); } }
        if (inputs.RequiresRestart) Interlocked.Exchange(ref graph.CleanupFailed, 1);
        // With workers running, cleanup waits for their tasks. Without workers, startup failed
        // early and the sessions and outputs are disposed here directly.
        if (graph.Workers.Length > 0) try { await Task.WhenAll(graph.Workers).ConfigureAwait(false); } catch { }
        else foreach (var group in graph.Groups)
        {
            if (group.Session is not null) try { await group.Session.DisposeAsync().ConfigureAwait(false); }
                catch { Interlocked.Exchange(ref graph.CleanupFailed, 1); }
            foreach (var output in group.Outputs.Values) try { await output.DisposeAsync().ConfigureAwait(false); }
                catch { Interlocked.Exchange(ref graph.CleanupFailed, 1); }
        }
        graph.Source?.Dispose(); graph.Buffers.Clear();
        // A front end that never reached an Input is disposed here. When that fails, or the router
        // needs a restart, the front end is handed to the router instead of being dropped.
        if (graph.Input is null && !inputs.RequiresRestart && graph.FrontEnd is { } unprocessedFrontEnd)
        {
            try { unprocessedFrontEnd.Dispose(); graph.FrontEnd = null; }
            catch { Interlocked.Exchange(ref graph.CleanupFailed, 1); }
        }
        if (graph.CleanupFailed == 0) graph.FrontEnd = null;
        foreach (var group in graph.Groups) group.Cancellation.Dispose();
        // A failure latches the restart requirement for the coordinator, reports it to the
        // reservation and keeps the reservation in the graph rather than releasing it.
        if (graph.CleanupFailed != 0)
        {
            Interlocked.Exchange(ref cleanupUncertain, 1);
            graph.InputReservation?.ReportCleanupFailure();
            if (graph.Input is null && graph.FrontEnd is { } uncertainFrontEnd)
                inputs.RetainUnprocessedFrontEnd(uncertainFrontEnd);
        }
        else if (graph.StopRequested != 2 && !(retainForResume && graph.StopRequested == 0)) ReleaseReservation(graph);
    }

    private static void ReleaseReservation(Graph graph)
    {
        graph.InputReservation?.Dispose();
        graph.InputReservation = null;
    }

    /// <summary>
    /// Unknown routes return false before the range check. Volume must be 0 to 100. The gain is
    /// stored even if the route's buffer is not open yet, because the buffer takes its gain from
    /// RouteGains when it is registered.
    /// </summary>
    public bool SetRouteGain(Guid routeId, int volume, bool muted)
    {
        var graph = Volatile.Read(ref current);
        if (graph is null) return false;
        RoutePlaybackBuffer? buffer;
        lock (graph.GainGate)
        {
            if (!graph.RouteGains.ContainsKey(routeId)) return false;
            if (volume is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(volume));
            graph.RouteGains[routeId] = (volume, muted);
            if (graph.Buffers.TryGetValue(routeId, out buffer)) { buffer.Volume = volume; buffer.Muted = muted; }
        }
        try { log.Write(DiagnosticLogLevel.Information, "playback.gain_changed", new Dictionary<string, object?>
        {
            ["generation"] = graph.Generation, ["routeId"] = routeId, ["playbackId"] = buffer?.DiagnosticId,
            ["volume"] = volume,
            ["muted"] = muted
        }); } catch { }
        return true;
    }

    /// <summary>
    /// Ends a session at once when a system loopback input must stop. It applies only if this exact
    /// graph holds a reservation with the same Root as the admission. Marking a stop and clearing
    /// any drain under EndGate keeps EndGraphAsync from starting a graceful end afterwards.
    /// </summary>
    public bool InterruptUnsafeSystemInput(AudioInputRouter.Reservation admission)
    {
        ArgumentNullException.ThrowIfNull(admission);
        var graph = Volatile.Read(ref current);
        if (graph is null) return false;
        lock (graph.EndGate)
        {
            var claimed = graph.InputReservation;
            if (!ReferenceEquals(graph, Volatile.Read(ref current)) || claimed is null ||
                !ReferenceEquals(claimed.Root, admission.Root) ||
                claimed.Selection.Source.Selection.Type != AudioInputSourceType.SystemLoopback)
                return false;
            Interlocked.Exchange(ref graph.UnsafeInputInterrupted, 1);
            Interlocked.Exchange(ref graph.StopRequested, 1);
            Interlocked.Exchange(ref graph.GracefulEndRequested, 0);
            Volatile.Write(ref graph.DrainObservation, null);
            graph.Clock.Stop();
            // Aborting under GainGate, together with the flag set above, means a buffer registered
            // during startup or recovery is aborted as well.
            lock (graph.GainGate) foreach (var buffer in graph.Buffers.Values) buffer.Abort();
        }
        // Cancellation runs outside EndGate so callbacks it triggers cannot deadlock on that lock.
        // A graph already disposed is ignored, and callback errors are logged.
        try { graph.Cancellation.Cancel(); }
        catch (ObjectDisposedException) { }
        catch (AggregateException error)
        {
            log.Write(DiagnosticLogLevel.Warning, "session.unsafe_input_cancel_failed",
                new Dictionary<string, object?> { ["errorType"] = error.GetType().Name });
        }
        return true;
    }

    /// <summary>
    /// Pause is StopRequested 2: capture and connections close, but the graph and reservation stay
    /// for a resume.
    /// </summary>
    public Task PauseAsync(CancellationToken cancellationToken = default)
        => EndGraphAsync(stopRequested: 2, cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken = default)
        => EndGraphAsync(stopRequested: 1, cancellationToken);

    /// <summary>
    /// First decides, under EndGate and without the semaphore, whether to drain gracefully or
    /// cancel, so it can interrupt a StartAsync that holds the semaphore. Then it takes the
    /// semaphore and waits for completion. A stop releases the graph, while a pause leaves it
    /// current.
    /// </summary>
    private async Task EndGraphAsync(int stopRequested, CancellationToken cancellationToken)
    {
        var pending = Volatile.Read(ref current);
        if (pending is null ||
            (stopRequested is 2 && state is not (SessionState.Running or SessionState.PartiallyRunning or
                SessionState.Pausing or SessionState.Stopping))) return;
        var ownedEnd = pending.EndGate;
        var endRoleHeld = false;
        try
        {
            Monitor.Enter(ownedEnd, ref endRoleHeld);
            // A stop always records 1. A pause records 2 only if no end was requested before, so a
            // pause cannot downgrade an earlier stop.
            if (stopRequested == 1 || pending.StopRequested == 0)
                Interlocked.Exchange(ref pending.StopRequested, stopRequested);
            pending.Clock.Stop();
            // Drain only when the runtime is live and not cancelled or interrupted, and every
            // group is active and not recovering. A drain already under way also qualifies, so a
            // later stop joins it instead of cancelling.
            var drainOwnedInput = !pending.Completion.IsCompleted && pending.RuntimeReady && !pending.Cancellation.IsCancellationRequested &&
                Volatile.Read(ref pending.UnsafeInputInterrupted) == 0 &&
                (Volatile.Read(ref pending.GracefulEndRequested) != 0 || pending.Groups.All(
                    group => group.Active != 0 && group.Recovering == 0));
            if (drainOwnedInput)
            {
                // Only the first request starts the drain. It stops admitting new input, arms the
                // drain deadline, records the window shown by RemainingStopDrainTime, flags local
                // input end if any session lacks finite input completion, and releases the
                // producer stop.
                if (Volatile.Read(ref pending.GracefulEndRequested) == 0)
                {
                    pending.Source!.BeginDrain();
                    Interlocked.Exchange(ref pending.GracefulEndRequested, 1);
                    pending.Cancellation.CancelAfter(drainTimeout);
                    Volatile.Write(ref pending.DrainObservation, new OwnedSessionDrainWindow(drainTimeout));
                    if (pending.Groups.Any(group => !group.Session!.SupportsFiniteInputCompletion))
                        Interlocked.Exchange(ref pending.LocalInputEndRequested, 1);
                    pending.EndRequested.TrySetResult();
                }
            }
            else if (!pending.RuntimeReady || !pending.Completion.IsCompleted)
            {
                // Reached during startup, or when a live session cannot drain, for example with a
                // group recovering. Cancelling makes startup fail into Stopped or Paused, and
                // makes SuperviseAsync tear down.
                try { pending.Cancellation.Cancel(); }
                catch (ObjectDisposedException) { }
            }
        }
        finally { if (endRoleHeld) Monitor.Exit(ownedEnd); }
        // Waiting here means a stop issued during StartAsync waits until startup has finished or
        // failed before reporting its result.
        await commands.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The graph was already replaced, for example by a new start, so this end request has
            // nothing left to report.
            if (!ReferenceEquals(current, pending)) return;
            if (!pending.Completion.IsCompleted)
                SetState(pending, pending.StopRequested == 2 ? SessionState.Pausing : SessionState.Stopping,
                    pending.StopRequested == 2 ? "Đang tạm dừng nguồn âm thanh và đóng kết nối dịch."
                        : "Đang dừng nguồn âm thanh và các đầu ra.");
            await pending.Completion.WaitAsync(cancellationToken).ConfigureAwait(false);
            if (stopRequested == 1)
            {
                if (pending.CleanupFailed == 0) ReleaseReservation(pending);
                // A drain failure or cleanup failure keeps the Faulted state. Otherwise the
                // session reports Stopped, even after a plain fault, because the user asked for
                // it.
                if (state != SessionState.Faulted || (pending.GracefulEndRequested == 0 && pending.CleanupFailed == 0))
                    SetState(pending, SessionState.Stopped, "Phiên đã dừng.");
                pending.Cancellation.Dispose();
                current = null;
            }
        }
        finally { commands.Release(); }
    }

    /// <summary>
    /// Every state change goes through here. Besides the rule below, Paused asks the reservation to
    /// confirm capture is closed and Connecting begins its resume, before the state and the event
    /// are published.
    /// </summary>
    private void SetState(Graph graph, SessionState value, string message,
        SessionFailureOrigin failureOrigin = SessionFailureOrigin.Unspecified, bool recoveryInProgress = false)
    {
        // A user command linearizes its final state here before callbacks drain.
        // Once it owns shutdown, late Running events cannot reopen input.
        if (graph.StopRequested != 0 && value is SessionState.Running or SessionState.PartiallyRunning)
            return;
        // A failure origin is reported only for Faulted. Any outstanding restart requirement
        // overrides the caller's origin with Cleanup.
        var origin = value != SessionState.Faulted ? SessionFailureOrigin.Unspecified :
            RequiresRestart || graph.CleanupFailed != 0 ? SessionFailureOrigin.Cleanup : failureOrigin;
        if (value == SessionState.Paused) graph.InputReservation?.ConfirmPausedCaptureClosed();
        else if (value == SessionState.Connecting) graph.InputReservation?.BeginResume();
        state = value;
        log.Write(value == SessionState.Faulted ? DiagnosticLogLevel.Error : DiagnosticLogLevel.Information,
            "session.state_changed", new Dictionary<string, object?>
            {
                ["generation"] = graph.Generation,
                ["state"] = value.ToString(),
                ["elapsedMs"] = (long)graph.Elapsed.TotalMilliseconds,
                ["message"] = message, ["failureOrigin"] = origin, ["recoveryInProgress"] = recoveryInProgress
            });
        try
        {
            StateChanged?.Invoke(new SessionUpdate(graph.Generation, value, message, graph.Elapsed)
            {
                FailureOrigin = origin, RecoveryInProgress = recoveryInProgress
            });
        }
        catch {}
    }

    /// <summary>
    /// Uses the current graph, not the one the update came from. Updates from another generation,
    /// or any update after a stop or pause request, are dropped.
    /// </summary>
    private void NotifyRoute(SessionRouteUpdate update)
    {
        var graph = current;
        if (graph is null || graph.StopRequested != 0 || graph.Generation != update.Generation) return;
        log.Write(update.State is RouteState.Error or RouteState.RecoveryFailed ? DiagnosticLogLevel.Warning : DiagnosticLogLevel.Debug,
            "route.state_changed", new Dictionary<string, object?>
            {
                ["generation"] = update.Generation,
                ["routeId"] = update.RouteId,
                ["state"] = update.State.ToString()
            });
        try { RouteChanged?.Invoke(update); }
        catch { }
    }

    /// <summary>
    /// Transcripts continue during a graceful drain, so text for the final audio still arrives.
    /// They stop on cancellation, on a non-graceful end, and for other generations.
    /// </summary>
    private void NotifyTranscript(SessionTranscriptUpdate update)
    {
        var graph = current;
        if (graph is not null && graph.Generation == update.Generation &&
            !graph.Cancellation.IsCancellationRequested &&
            (graph.StopRequested == 0 || Volatile.Read(ref graph.GracefulEndRequested) != 0))
            try { TranscriptReceived?.Invoke(update); } catch { }
    }

    /// <summary>
    /// Disposing is a full stop, so the reservation is released unless cleanup failed.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);

    /// <summary>
    /// Starts a recovery for one group unless the request comes from a stale attempt, or the
    /// attempt or graph is already cancelled or ending. Under Gate it sets Recovering, detaches the
    /// group from the fanout, updates the routes, cancels the attempt so the worker exits, and
    /// reports PartiallyRunning with recovery in progress.
    /// </summary>
    private void RequestRecovery(Graph graph, Group group, CancellationTokenSource attempt, string reason)
    {
        lock (group.Gate)
        {
            if (!ReferenceEquals(attempt, group.Cancellation) || attempt.IsCancellationRequested ||
                graph.Cancellation.IsCancellationRequested || graph.StopRequested != 0) return;
            // A stale arming from one input generation cannot tear down a newly admitted stream.
            if (reason == "input" && !graph.Source!.IsBacklogged(group.Id)) return;
            Volatile.Write(ref group.Recovering, 1);
            graph.Source!.Detach(group.Id);
            foreach (var route in group.Configuration.Routes)
            {
                // For one specific provider Id, buffers keep their queued audio unless the reason
                // is latency. For every other provider they are aborted.
                if (provider.Id != "gemini" || reason == "latency")
                    if (graph.Buffers.TryGetValue(route.Id, out var buffer)) buffer.Abort();
                NotifyRoute(new SessionRouteUpdate(graph.Generation, route.Id, RouteState.Recovering));
            }
            attempt.Cancel();
            log.Write(DiagnosticLogLevel.Warning, "session.backlog_recovery_requested", new Dictionary<string, object?>
            {
                ["generation"] = graph.Generation, ["streamId"] = group.StreamId,
                ["targetLanguage"] = group.Configuration.Key.TargetLanguage,
                ["provider"] = provider.Id, ["model"] = provider.Model, ["reason"] = reason
            });
            SetState(graph, SessionState.PartiallyRunning,
                reason == "provider_connection" ? "Đang khôi phục kết nối bản dịch; các đầu ra khác tiếp tục." :
                reason == "latency" ? "Đang bắt kịp âm thanh hiện tại; một phần nội dung chưa phát được bỏ qua." :
                "Đang khôi phục bản dịch bị quá tải; đã bỏ âm thanh tồn đọng.",
                SessionFailureOrigin.Unspecified, true);
        }
    }

    /// <summary>
    /// Attaches the group to the fanout with a limit equal to one second of provider input bytes,
    /// sample rate × block align. Example: 16,000 Hz mono 16-bit input gives 32,000. The attachment
    /// closes on overflow. The worker is registered in StreamWorkers, and its events are tied to
    /// the attempt captured here.
    /// </summary>
    private TranslationStreamWorker CreateWorker(Graph graph, Group group)
    {
        var input = graph.Source!.Attach(group.Id, provider.InputFormat.SampleRate * (long)provider.InputFormat.BlockAlign,
            TimeSpan.FromSeconds(1), AudioQueueOverflowPolicy.CloseOnOverflow);
        var streamId = group.StreamId;
        var attempt = group.Cancellation;
        var stream = new RecordingAudioStream(streamId, new AudioGeneration(graph.Generation, 1),
            provider.OutputFormat, false, group.Configuration.Key.TargetLanguage, graph.SourceRecordingStream!.Source);
        var recording = recordingTap is null ? null : new RecoveryRecordingTap(recordingTap, group, attempt, graph.Generation);
        var snapshot = Volatile.Read(ref graph.NoiseGate);
        // The provider-specific arguments follow the provider Id as it stands. The graceful-end
        // callback lets the worker read the drain flag live rather than a value fixed at creation.
        var worker = new TranslationStreamWorker(group.Session!, input, group.Outputs, stream, recording,
            snapshot, log, null,
            graph.HealthConfiguration, () => Volatile.Read(ref graph.GracefulEndRequested) != 0,
            provider.Id == "gemini" ? TimeSpan.FromSeconds(2) : null,
            provider.Id == "gemini",
            provider.Id is "gemini" or "openai" ? graph.Cancellation.Token : null,
            provider.Id == "openai");
        graph.StreamWorkers[group.Id] = worker;
        worker.LiveCatchUpRequested += () => RequestRecovery(graph, group, attempt, "latency");
        if (provider.ReconnectAfterStreamFailure) worker.LiveConnectionRecoveryRequested += () => RequestRecovery(graph, group, attempt, "provider_connection");
        worker.RouteStateChanged += (id, status) =>
        {
            // A backlog with no healthy playback left triggers a full recovery instead of a route
            // notification.
            if (status == RouteState.Backlogged && !worker.HasHealthyPlayback)
            {
                RequestRecovery(graph, group, attempt, "playback");
                return;
            }
            lock (group.Gate)
            {
                if (attempt.IsCancellationRequested || graph.Cancellation.IsCancellationRequested) return;
                NotifyRoute(new SessionRouteUpdate(graph.Generation, id, status));
                if (status is RouteState.Error or RouteState.RecoveryFailed) SetState(graph, SessionState.PartiallyRunning, "Một thiết bị phát đã dừng; các nhánh còn lại tiếp tục.");
            }
        };
        worker.TranscriptReceived += text =>
        {
            lock (group.Gate)
            {
                if (attempt.IsCancellationRequested || graph.Cancellation.IsCancellationRequested) return;
                if (text.IsSource)
                {
                    lock (graph.SourceTranscriptGate)
                    {
                        // The first group to deliver source text becomes its owner, and ownership
                        // moves only when the owner is inactive or recovering. Example: groups A
                        // and B both transcribe the source, so only A's lines are forwarded until
                        // A starts recovering.
                        var active = graph.Groups.FirstOrDefault(candidate => candidate.Id == graph.SourceTranscriptGroup);
                        if (active is null || Volatile.Read(ref active.Active) == 0 ||
                            Volatile.Read(ref active.Recovering) != 0) graph.SourceTranscriptGroup = group.Id;
                        if (graph.SourceTranscriptGroup != group.Id) return;
                    }
                }
                // Source text is attributed to the source recording stream. Translated text uses
                // the stable group.Id rather than the per-attempt StreamId.
                var nativeStreamId = text.IsSource ? graph.SourceRecordingStream!.StreamId : group.Id;
                NotifyTranscript(new SessionTranscriptUpdate(graph.Generation, nativeStreamId,
                    group.Configuration.Key.TargetLanguage, text,
                    group.Configuration.Routes.Select(r => r.Id).ToArray(), DateTimeOffset.UtcNow, null,
                    0, TranscriptMutation.Append, TranscriptSegmentState.Unverified, 0,
                    graph.HealthMonitor is null ? null : new(Volatile.Read(ref graph.HealthSnapshot)?.Health,
                        AudioMasterClock.Instance.GetTimestamp(), false)));
            }
        };
        worker.AudioLevelReceived += peak =>
        {
            lock (group.Gate)
            {
                if (attempt.IsCancellationRequested || graph.Cancellation.IsCancellationRequested ||
                    graph.StopRequested != 0) return;
                try {OutputLevelChanged?.Invoke(new SessionOutputLevel(graph.Generation,
                    group.Configuration.Key.TargetLanguage, peak, Stopwatch.GetTimestamp()));}
                catch {}
            }
        };
        return worker;
    }

    /// <summary>
    /// Presents every worker's recording as a single stream keyed by group.Id. Sequence numbers and
    /// sample positions continue across reconnects. Example: after 3 frames of 480 samples, the
    /// next attempt's first frame has sequence 3 and sample offset 1,440.
    /// </summary>
    private sealed class RecoveryRecordingTap(IAudioRecordingTap inner, Group group, CancellationTokenSource attempt, long generation) : IAudioRecordingTap
    {
        private RecordingAudioStream Map(RecordingAudioStream stream)
            => stream with { StreamId = group.Id };
        /// <summary>
        /// Once the attempt is cancelled, this tap reports no consumer and refuses frames, so a
        /// retired worker cannot write into the group's recording.
        /// </summary>
        public bool HasActiveConsumer(RecordingAudioStream stream) => !attempt.IsCancellationRequested && inner.HasActiveConsumer(Map(stream));
        public bool TryEnqueue(RecordingAudioStream stream, AudioFrame frame)
        {
            lock (group.Gate)
            {
                if (attempt.IsCancellationRequested) return false;
                // The PCM is copied, and the counters advance under Gate, so interleaved writers
                // never reuse a sequence number or sample position.
                var mapped = new AudioFrame(group.Id, new AudioGeneration(generation, 1),
                    group.RecordingSequence++, frame.MonotonicTimestamp, group.RecordingSamples, frame.Format,
                    frame.CopyPcm(), null);
                group.RecordingSamples += frame.SampleCount;
                return inner.TryEnqueue(Map(stream), mapped);
            }
        }
    }

    /// <summary>
    /// Wraps a playback session so that disposing it also disposes its lifetime source, after the
    /// inner session has closed. Every other member passes straight through.
    /// </summary>
    private sealed class RecoveryPlaybackSession(IAudioPlaybackSession inner, CancellationTokenSource lifetime) : IAudioPlaybackSession
    {
        private readonly object gate = new();
        private Task? closing;
        public RoutePlaybackBuffer Buffer => inner.Buffer;
        public Task Completion => inner.Completion;
        public AudioThreadSchedulingSnapshot Scheduling => inner.Scheduling;
        public AudioPlaybackTimingSnapshot? RenderTiming => inner.RenderTiming;
        public Task FinishAsync(TimeSpan deadline, CancellationToken cancellationToken = default)
            => inner.FinishAsync(deadline, cancellationToken);
        public Task AbortAsync(CancellationToken cancellationToken = default)
            => inner.AbortAsync(cancellationToken);
        public ValueTask DisposeAsync()
        {
            // Concurrent or repeated disposals share one close task, so the inner session and
            // lifetime source are disposed at most once.
            lock (gate) return new(closing ??= CloseAsync());
        }

        private async Task CloseAsync()
        {
            try { await inner.DisposeAsync().ConfigureAwait(false); }
            finally { lifetime.Dispose(); }
        }
    }
}
