/*
 * Runs one live translation session in three steps. StartAsync reserves an audio input, opens a
 * playback output for each enabled route (grouped by target language), connects a realtime
 * recognizer and only then opens capture, building a Graph that owns every resource of that
 * attempt. Three loops then run on the graph: PumpCaptureAsync feeds capture frames to the
 * recognizer, ReceiveTranscriptsAsync publishes transcripts and passes finals to a
 * ContextualTranslationRunner, and one PlayTargetAsync per target turns the runner's text and
 * audio events into transcript updates and playback frames. SuperviseAsync waits on these loops,
 * tears the graph down through CleanupAsync and publishes the final state. Stop and pause ask for
 * a graceful drain bounded by the completion timeout, and domain or script switches change the
 * active context under contextGate for later phrases. A semaphore orders start and end commands,
 * and each graph's generation number lets stale events be dropped.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace LiveTranslate.Core;

/// <summary>
/// Domain and script mode. Captured audio goes to one realtime transcription session; each final
/// is translated and spoken per target by a ContextualTranslationRunner, and each target's speech
/// plays on that target's output routes. The domain or script can be switched while it runs.
/// </summary>
public sealed class ContextualSessionCoordinator(IAudioDeviceService devices, IAudioCaptureService capture,
    IAudioPlaybackService playback, IAudioFrameConverterFactory converters,
    IRealtimeTranscriptionProvider transcription, IContextualTranslationProvider translator,
    ITextToSpeechProvider speech, DomainTranslationProfile? domain, ScriptTranslationProfile? script,
    IAudioRecordingTap? recordingTap = null,
    IScriptAudioCache? audioCache = null,
    string? userId = null,
    IScriptEmbeddingProvider? scriptEmbeddings = null,
    IReadOnlyDictionary<string, IScriptEmbeddingProvider>? domainEmbeddings = null,
    IContextDetectionService? contextDetection = null,
    IReadOnlyList<DomainTranslationProfile>? switchDomains = null,
    IQuickAudioFrontEndFactory? quickAudioFrontEnd = null,
    AudioInputRouter? audioInputs = null,
    TimeSpan? completionTimeout = null,
    IDiagnosticLog? diagnosticLog = null,
    IContextualTranslationProvider? previewTranslator = null) : ISessionCoordinator, IContextualSessionSwitcher
{
    /// <summary>
    /// When no router is supplied, one is built over the capture devices alone. Its own
    /// RequiresRestart also feeds this coordinator's RequiresRestart.
    /// </summary>
    private readonly AudioInputRouter inputs = audioInputs ?? new AudioInputRouter([new CaptureDeviceAudioInputCatalog(devices, capture)]);
    private readonly IDiagnosticLog log = diagnosticLog ?? NullDiagnosticLog.Instance;
    /// <summary>
    /// Bounds a graceful stop or pause from the moment it is requested. It defaults to 180 seconds
    /// and is validated once at construction.
    /// </summary>
    private readonly TimeSpan drainTimeout = ValidateCompletionTimeout(completionTimeout);
    /// <summary>
    /// Shared by every runner this coordinator builds and by the preview path, which calls Build on
    /// it directly.
    /// </summary>
    private readonly ContextualTranslationPlanner planner = new(new LexicalTranslationExampleRetriever());
    /// <summary>
    /// Lets one StartAsync, or the waiting half of EndGraphAsync, change current at a time.
    /// EndGraphAsync signals the graph before taking this semaphore, so a stop can reach a graph
    /// that is still connecting inside StartAsync.
    /// </summary>
    private readonly SemaphoreSlim commands = new(1, 1);
    /// <summary>
    /// Guards activeDomain, activeScript, activeAlignment, activeMatcher and contextPrepared.
    /// Switch calls, transcript handling and previews read and write these from different threads.
    /// </summary>
    private readonly object contextGate = new();
    private DomainTranslationProfile? activeDomain = domain;
    private ScriptTranslationProfile? activeScript = script;
    private ScriptAlignmentEngine? activeAlignment;
    private ScriptSemanticMatcher? activeMatcher;
    /// <summary>
    /// Becomes true once the script aligner has been built or a switch has set the context. Later
    /// starts, including resumes, then keep the existing aligner instead of rebuilding it from
    /// activeScript.
    /// </summary>
    private bool contextPrepared;
    /// <summary>
    /// The graph of the latest start attempt. It stays set while paused, so a resume can reuse its
    /// input reservation and elapsed time. It is cleared after a stop or after a start that fails
    /// outside a resumable pause.
    /// </summary>
    private Graph? current;
    /// <summary>
    /// Incremented for every start attempt, so each graph and every event it raises carries a
    /// distinct generation, starting at 1.
    /// </summary>
    private long nextGeneration;
    private volatile SessionState state = SessionState.Idle;
    /// <summary>
    /// Set to 1 by CleanupAsync when any close failed, and never reset in this class. Once set,
    /// RequiresRestart stays true and StartAsync refuses to run.
    /// </summary>
    private int cleanupUncertain;

    private const string CleanupFailureMessage =
        "Không xác nhận được việc đóng thiết bị hoặc kết nối dịch. Hãy khởi động lại ứng dụng trước khi mở phiên mới.";

    public bool RequiresRestart => Volatile.Read(ref cleanupUncertain) != 0 || inputs.RequiresRestart;
    public SessionState State => state;
    /// <summary>
    /// With no graph this is an already completed task, so awaiting it never blocks.
    /// </summary>
    public Task Completion => Volatile.Read(ref current)?.Completion ?? Task.CompletedTask;
    public DomainTranslationProfile? ActiveProfile { get { lock (contextGate) return activeDomain; } }
    public QuickAudioProcessingSnapshot? QuickAudioSnapshot => Volatile.Read(ref current)?.FrontEnd?.Snapshot;

    /// <summary>
    /// Runner queues per target, each with its routes' playback buffers.
    /// </summary>
    public IReadOnlyList<ContextualQueueSnapshot> ContextualQueueSnapshots
    {
        get
        {
            // The graph is read once so that the runner, targets and buffers all come from the
            // same start attempt.
            var graph = Volatile.Read(ref current);
            if (graph?.Runner is not { } runner) return [];
            // Each runner queue gets the playback snapshots of the routes of its matching target.
            // Example: the queue for "de" belongs to a target with routes A and B, but only A's
            // buffer has been published so far; B yields default, whose null Snapshot is filtered
            // out, so Playback lists only A.
            return runner.QueueSnapshots.Select(queue => queue with
            {
                Playback = graph.Targets
                    .Where(target => target.Language.Equals(queue.TargetLanguage, StringComparison.OrdinalIgnoreCase))
                    .SelectMany(target => target.Configuration.Routes)
                    .Select(route => graph.Buffers.TryGetValue(route.Id, out var buffer) ? (route.Id, buffer.Snapshot) : default)
                    .Where(item => item.Snapshot is not null)
                    .Select(item => new ContextualPlaybackQueueSnapshot(item.Id, item.Snapshot.Bytes,
                        item.Snapshot.QueuedDuration.TotalMilliseconds, item.Snapshot.State))
                    .ToArray()
            }).ToArray();
        }
    }

    /// <summary>
    /// Recognizer reconnects come first, then speech reconnects; nothing here depends on a running
    /// graph.
    /// </summary>
    public IReadOnlyList<SessionProviderReconnectSnapshot> ContextualProviderReconnects =>
        [.. transcription.ReconnectSnapshots, .. speech.ReconnectSnapshots];

    /// <summary>
    /// Only the source is recorded, and only while the session runs.
    /// </summary>
    public IReadOnlyList<RecordingAudioStream> RecordingStreams =>
        Volatile.Read(ref current)?.SourceRecordingStream is { } source &&
        State is SessionState.Running or SessionState.PartiallyRunning ? [source] : [];

    /// <summary>
    /// StateChanged, RouteChanged and TranscriptReceived are raised inside try/catch blocks that
    /// discard handler exceptions, so a throwing listener cannot stop the session loops.
    /// </summary>
    public event Action<SessionUpdate>? StateChanged;
    public event Action<SessionRouteUpdate>? RouteChanged;
    public event Action<SessionTranscriptUpdate>? TranscriptReceived;
    public event Action<SessionInputLevel>? InputLevelChanged;
    public event Action<SessionOutputLevel>? OutputLevelChanged;
    public event Action<ContextualStageTimestamp>? StageTimestampRecorded;
    public event Action<ContextualUsageEvent>? UsageRecorded;
    public event Action<TtsSynthesisTelemetry>? TtsTelemetryRecorded;
    public event Action<bool>? ScriptSemanticAvailabilityChanged;
    public event Action<ScriptAlignmentResult>? ScriptAlignmentChanged;
    public event Action<ContextDetectionCandidate>? ContextCandidateDetected;

    /// <summary>
    /// The upper bound matches the largest delay CancellationTokenSource.CancelAfter accepts
    /// (uint.MaxValue - 1 ms), since drainTimeout is later passed to it. Example: null gives 180 s,
    /// while zero or a negative span throws.
    /// </summary>
    private static TimeSpan ValidateCompletionTimeout(TimeSpan? value)
    {
        var timeout = value ?? TimeSpan.FromSeconds(180);
        if (timeout <= TimeSpan.Zero || timeout.TotalMilliseconds > uint.MaxValue - 1) throw new ArgumentOutOfRangeException(nameof(value));
        return timeout;
    }

    /// <summary>
    /// One translation target: its routes, their outputs and the frame counter of its speech.
    /// Id is the stream id of the target's audio and transcript.
    /// </summary>
    private sealed class Target(TranslationGroup configuration)
    {
        /// <summary>
        /// A fresh id per start, used as the stream id of this target's speech frames, playback
        /// buffers and translated transcripts.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        public TranslationGroup Configuration { get; } = configuration;
        public string Language => Configuration.Key.TargetLanguage;
        /// <summary>
        /// Keyed by route id. PlayAudioAsync removes a route whose enqueue is rejected, and the
        /// target fails once this becomes empty.
        /// </summary>
        public Dictionary<Guid, IAudioPlaybackSession> Outputs { get; } = [];
        /// <summary>
        /// Routes already reported as Playing, so the Playing notification goes out once per route
        /// per graph.
        /// </summary>
        public HashSet<Guid> Playing { get; } = [];
        /// <summary>
        /// Frame sequence number, pre-incremented so the first speech frame is 1.
        /// </summary>
        public long Sequence;
        /// <summary>
        /// Running count of samples queued so far, passed to each new frame as its sample position.
        /// </summary>
        public long Samples;
        /// <summary>
        /// Bytes of an incomplete sample block left over from the last audio chunk. They are
        /// prepended to the next chunk and cleared when a segment completes.
        /// </summary>
        public byte[] Remainder = [];
    }

    /// <summary>
    /// Everything owned by one start attempt; Generation tags its events.
    /// </summary>
    private sealed class Graph(long generation, CancellationToken token)
    {
        /// <summary>
        /// Makes updating RouteGains and publishing a buffer into Buffers one step. A gain set
        /// during an output open is therefore either applied when the buffer is published or
        /// applied directly to the published buffer.
        /// </summary>
        public readonly object GainGate = new();
        public long Generation { get; } = generation;
        /// <summary>
        /// Kept on a paused graph so the next start can resume on it. Ownership moves to the new
        /// graph in StartAsync, and ReleaseReservation disposes it.
        /// </summary>
        public AudioInputRouter.Reservation? InputReservation;
        public IQuickAudioFrontEnd? FrontEnd;
        public IAudioInputCaptureLease? Capture;
        public CanonicalAudioStream? Input;
        public RecordingAudioStream? SourceRecordingStream;
        public IRealtimeTranscriptionSession? Transcription;
        public ContextualTranslationRunner? Runner;
        public ContextualTranslationPreview? Preview;
        public string SourceLanguage = "";
        /// <summary>
        /// Tail of the chain of context detection tasks. Each new phrase's detection awaits the
        /// previous one.
        /// </summary>
        public Task Detection = Task.CompletedTask;
        public List<Target> Targets { get; } = [];
        /// <summary>
        /// Concurrent because the queue snapshot getter and SetRouteGain read it while StartAsync
        /// is still adding buffers.
        /// </summary>
        public ConcurrentDictionary<Guid, RoutePlaybackBuffer> Buffers { get; } = new();
        /// <summary>
        /// Filled with every enabled route before any output opens, so SetRouteGain accepts a route
        /// even before its buffer exists.
        /// </summary>
        public Dictionary<Guid, (int Volume, bool Muted)> RouteGains { get; } = [];
        /// <summary>
        /// Becomes the SuperviseAsync task once all loops start. For a start that fails earlier it
        /// stays completed.
        /// </summary>
        public Task Completion = Task.CompletedTask;
        /// <summary>
        /// Completes after a graceful end was requested and capture has been stopped. It faults
        /// with cancellation if the graph is cancelled first.
        /// </summary>
        public Task ProducerStop = Task.CompletedTask;
        /// <summary>
        /// Linked to the token given to StartAsync, so cancelling that token later also cancels the
        /// running graph.
        /// </summary>
        public CancellationTokenSource Cancellation { get; } = CancellationTokenSource.CreateLinkedTokenSource(token);
        /// <summary>
        /// Ends only the transcript reader, after the input ended on a recognizer that cannot
        /// finish by itself.
        /// </summary>
        public CancellationTokenSource? TranscriptEnd;
        /// <summary>
        /// 0 means no end requested, 1 means stop and 2 means pause. A stop overrides an earlier
        /// pause, but a pause never overrides a stop.
        /// </summary>
        public int StopRequested;
        /// <summary>
        /// Set once a graceful drain has begun. It changes how each loop treats the end of its
        /// input, from failure to normal completion.
        /// </summary>
        public int GracefulEndRequested;
        /// <summary>
        /// Written under EndGate, so EndGraphAsync either sees a graph still starting (and cancels
        /// it) or one whose Completion is already set.
        /// </summary>
        public bool RuntimeReady;
        public bool DrainCompleted;
        /// <summary>
        /// Failed, CleanupFailed, CaptureStopped and InputMuted are ints so they can be set with
        /// Interlocked.Exchange and read with Volatile.Read across loops.
        /// </summary>
        public int Failed;
        public int CleanupFailed;
        public int CaptureStopped;
        public int InputMuted;
        public readonly object EndGate = new();
        /// <summary>
        /// Completed by EndGraphAsync while it holds EndGate. Asynchronous continuations keep
        /// StopProducerAsync from running on that thread inside the lock.
        /// </summary>
        public readonly TaskCompletionSource EndRequested = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Stopwatch Clock { get; } = new();
        /// <summary>
        /// Time accumulated by earlier graphs before a pause, so Elapsed continues across a resume
        /// instead of restarting at zero.
        /// </summary>
        public TimeSpan PreviousElapsed;
        public TimeSpan Elapsed => PreviousElapsed + Clock.Elapsed;
    }

    /// <summary>
    /// Consent and a non-blank credential are checked before waiting on the command semaphore, so
    /// these failures never queue behind another command.
    /// </summary>
    public async Task StartAsync(SessionStartRequest request, string credential, CancellationToken cancellationToken = default)
    {
        if (!request.AudioConsent) throw new InvalidOperationException("Cần xác nhận gửi âm thanh đến dịch vụ AI.");
        ArgumentException.ThrowIfNullOrWhiteSpace(credential);
        // Materialised once because the routes are enumerated many times below.
        var routes = request.Routes.ToArray();
        await commands.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A coordinator whose earlier cleanup is uncertain cannot start again.
            if (RequiresRestart) throw new InvalidOperationException(CleanupFailureMessage);
            // Resuming is decided by the Paused state alone. A resume reuses the previous graph's
            // reservation and carries its elapsed time forward.
            var resuming = state == SessionState.Paused;
            var paused = resuming ? current?.Elapsed : null;
            var previous = current;
            // A previous graph still completing blocks the start. A completed one, whether
            // stopped, faulted or paused, is replaced below.
            if (previous is not null && !previous.Completion.IsCompleted)
                throw new InvalidOperationException("Một phiên đang chạy hoặc kết nối.");

            // The source is taken in this order: the request's explicit InputSource, the paused
            // reservation's selection, the request's reservation, and finally a legacy lookup by
            // endpoint id.
            var reservation = resuming ? current?.InputReservation : null;
            var discovery = request.InputSource ?? reservation?.Selection ?? request.InputReservation?.Selection ??
                inputs.SelectLegacyDeviceInput(request.SourceEndpointId);
            // A resume keeps the paused source, as in quick mode.
            if (reservation is not null && (discovery != reservation.Selection || (request.InputSource is null && request.SourceEndpointId != reservation.Selection.Source.Selection.SourceId)))
                throw new InvalidOperationException("Dừng phiên trước khi thay đổi nguồn âm thanh.");
            // On resume the reservation's capture description is refreshed, and that refreshed
            // selection is what gets checked and opened.
            if (reservation is not null) discovery = reservation.RefreshCaptureForResume();
            // A selection the router no longer considers current is rejected before any resource
            // is opened.
            if (!inputs.IsCurrent(discovery)) throw new InvalidOperationException("Nguồn âm thanh đã thay đổi; hãy kiểm tra lại.");
            // The contextual providers check their own languages, so every enabled target counts
            // as supported here.
            var targetLanguages = routes.Where(route => route.Enabled).Select(route => route.Stream.TargetLanguage)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Readiness is reported as ready with every enabled target language, so only the
            // source, devices and routes can block the start here.
            var source = SessionPreflight.CheckSource(inputs.Describe(discovery.Source.Selection), devices.Enumerate(), routes,
                new ProviderReadiness(true, targetLanguages.ToHashSet(StringComparer.OrdinalIgnoreCase)), false, false);
            if (!source.CanStart) throw new InvalidOperationException(string.Join("\n", source.Issues.Select(i => i.Message)));
            // A resumed reservation must still be usable. A new one is created from the selection
            // only when not resuming.
            if (reservation is not null) reservation.ValidateReady();
            var selectedInput = reservation ?? inputs.ReserveSession(discovery, request.InputReservation);
            // The old graph gives up its reservation so that only the new graph can release it.
            // The old token source is then disposed.
            if (previous is not null)
            {
                previous.InputReservation = null;
                previous.Cancellation.Dispose();
                current = null;
            }
            // The new graph takes the next generation and is linked to the caller's token.
            var graph = new Graph(Interlocked.Increment(ref nextGeneration), cancellationToken)
            {
                PreviousElapsed = paused ?? TimeSpan.Zero,
                InputReservation = selectedInput
            };
            // Gains for every enabled route are recorded first, so gain changes made while outputs
            // open are not lost.
            foreach (var route in routes.Where(route => route.Enabled)) graph.RouteGains.Add(route.Id,
                (route.Volume, route.Muted));
            // current is set before connecting, so a stop or pause issued during the connect phase
            // finds this graph.
            current = graph;
            log.Write(DiagnosticLogLevel.Information, "contextual.start_requested", new Dictionary<string, object?>
            {
                ["generation"] = graph.Generation, ["routeCount"] = graph.RouteGains.Count,
                ["targetCount"] = targetLanguages.Length, ["sourceLanguage"] = request.SourceLanguageCode ?? "auto",
                ["resuming"] = resuming
            });
            // Connecting the recognizer, every playback open and the capture open share 30 s.
            graph.Cancellation.CancelAfter(TimeSpan.FromSeconds(30));
            // Entering Connecting also calls BeginResume on the reservation, through SetState.
            SetState(graph, SessionState.Connecting, "Đang mở kết nối dịch và thiết bị phát. Nguồn âm thanh chưa bật.");
            try
            {
                // Processing is prepared with the distinct endpoint ids of the enabled routes and
                // the recognizer's input format, before anything is opened.
                var processing = inputs.PrepareProcessing(
                    selectedInput, graph.Generation,
                    routes.Where(route => route.Enabled).Select(route => route.EndpointId).Distinct(StringComparer.Ordinal).ToArray(),
                    playback, transcription.InputFormat, quickAudioFrontEnd);
                graph.FrontEnd = processing.FrontEnd;
                DomainTranslationProfile? startDomain;
                ScriptTranslationProfile? startScript;
                // Reading the context and marking it prepared happen under one lock, so a
                // concurrent switch is seen either entirely before or entirely after.
                lock (contextGate)
                {
                    // The script's aligner is built once and kept across pause and resume.
                    if (!contextPrepared) UseScript(activeScript);
                    contextPrepared = true;
                    startDomain = activeDomain;
                    startScript = activeScript;
                }
                // The source language comes from the request, then the script, then the domain,
                // and otherwise "auto".
                graph.SourceLanguage = request.SourceLanguageCode ?? startScript?.SourceLanguage ??
                    startDomain?.SourceLanguage ?? "auto";
                ContextualTranslationRunner runner;
                // The runner takes the context as it stands at this moment, including the current
                // aligner and the domain embeddings.
                lock (contextGate)
                    runner = new ContextualTranslationRunner(planner, translator, speech, graph.SourceLanguage,
                        targetLanguages, activeDomain, activeScript, activeAlignment, audioCache, userId,
                        domainEmbeddings);
                graph.Runner = runner;
                // Stage events from the runner are tagged with this graph's generation, and
                // PublishStage drops them once the graph is no longer current.
                runner.StageTimestampRecorded += stage => PublishStage(graph, stage with { Generation = graph.Generation });
                // Usage events are forwarded with handler exceptions discarded.
                runner.UsageRecorded += usage => { try { UsageRecorded?.Invoke(usage); } catch { } };
                runner.TtsTelemetryRecorded += telemetry => TtsTelemetryRecorded?.Invoke(telemetry);
                ContextualValidationDiagnostics.Attach(runner, log);
                // One target per language: the runner has a single reader per target.
                foreach (var stream in routes.Where(route => route.Enabled)
                    .GroupBy(route => route.Stream.TargetLanguage, StringComparer.OrdinalIgnoreCase)
                    .Select(group => new TranslationGroup(group.First().Stream, [.. group])))
                {
                    // Each target gets a new Id, which becomes the stream id of its buffers and
                    // frames.
                    var target = new Target(stream);
                    graph.Targets.Add(target);
                    foreach (var route in stream.Routes)
                    {
                        // Playback buffers use sub-generation 1, while capture uses 0, under the
                        // same graph generation. The buffer starts with the route's requested
                        // gain.
                        var buffer = new RoutePlaybackBuffer(target.Id, new AudioGeneration(graph.Generation, 1), speech.OutputFormat,
                            TimeSpan.FromMilliseconds(150), TimeSpan.FromSeconds(5), 8 * 1024 * 1024);
                        buffer.Volume = route.Volume;
                        buffer.Muted = route.Muted;
                        // First-read and last-read callbacks on each route become playback_read
                        // and playback_end stage timestamps.
                        buffer.FirstSegmentRead += (segment, timestamp) => PublishStage(graph,
                            new ContextualStageTimestamp(segment, target.Language, "playback_read", timestamp, route.Id, null, graph.Generation));
                        buffer.LastSegmentRead += (segment, timestamp) => PublishStage(graph,
                            new ContextualStageTimestamp(segment, target.Language, "playback_end", timestamp, route.Id, null, graph.Generation));
                        // Outputs open one after another, and each open counts against the shared
                        // 30-second connect deadline.
                        var output = await playback.OpenAsync(route.EndpointId, buffer, graph.Cancellation.Token).ConfigureAwait(false);
                        target.Outputs.Add(route.Id, output);
                        // Gains changed while the output opened are applied under the same lock
                        // that publishes the buffer.
                        lock (graph.GainGate)
                        {
                            // The gain is read again here because SetRouteGain could not reach the
                            // buffer before it was added to Buffers.
                            var gains = graph.RouteGains[route.Id];
                            buffer.Volume = gains.Volume; buffer.Muted = gains.Muted;
                            graph.Buffers.TryAdd(route.Id, buffer);
                        }
                    }
                }
                // A custom vocabulary is built from the start domain and script only when the
                // recognizer supports it, within its item count and length limits. Otherwise the
                // list is empty.
                var capabilities = transcription.Capabilities;
                graph.Transcription = await transcription.ConnectAsync(credential, new TranscriptionSetup(
                    graph.SourceLanguage,
                    capabilities.SupportsCustomVocabulary
                        ? RecognitionVocabularyBuilder.Build(
                            startDomain is null ? [] : [startDomain],
                            capabilities.MaxCustomVocabularyItems,
                            capabilities.MaxCustomVocabularyItemLength,
                            startScript)
                        : []), graph.Cancellation.Token).ConfigureAwait(false);
                // Partial-transcript previews exist only when a preview translator was supplied.
                if (previewTranslator is not null)
                {
                    graph.Preview = new ContextualTranslationPreview((text, token) => PreviewAsync(graph, text, token));
                    graph.Preview.Changed += preview => PublishPreview(graph, preview);
                }
                // A stop requested while connecting never turns the source on.
                graph.Cancellation.Token.ThrowIfCancellationRequested();
                // Capture opens last, so no audio is taken before every output and the recognizer
                // are connected.
                graph.Capture = await selectedInput.OpenCaptureAsync(
                    new AudioGeneration(graph.Generation, 0), graph.Cancellation.Token).ConfigureAwait(false);
                log.Write(DiagnosticLogLevel.Information, "capture.started", new Dictionary<string, object?>
                {
                    ["generation"] = graph.Generation, ["sampleRate"] = graph.Capture.Format.SampleRate,
                    ["channels"] = graph.Capture.Format.Channels
                });
                // The input wraps the capture and converts it to the recognizer's format. From
                // here on, CleanupAsync disposes the input instead of the capture.
                graph.Input = inputs.CreateOutput(graph.Capture, converters, transcription.InputFormat, graph.FrontEnd);
                // The recording stream describes the converted source audio. ObserveRecording
                // accepts only frames whose stream, generation and format match it.
                graph.SourceRecordingStream = new RecordingAudioStream(graph.Capture.StreamId,
                    new AudioGeneration(graph.Generation, 0), transcription.InputFormat,
                    true, null, RecordingAudioSourceMetadata.FromSource(graph.Input.Source));
                // Linked to the graph token, so a full cancellation also ends the transcript
                // reader. Its own cancellation ends only the reader.
                graph.TranscriptEnd = CancellationTokenSource.CreateLinkedTokenSource(graph.Cancellation.Token);
                // Removes the 30-second connect deadline now that everything is open. The next
                // check still catches a cancel that fired earlier.
                graph.Cancellation.CancelAfter(Timeout.InfiniteTimeSpan);
                graph.Cancellation.Token.ThrowIfCancellationRequested();
                // The clock starts only once capture is live, so Elapsed counts running time.
                graph.Clock.Start();
                // ProducerStop starts first because it only waits for EndRequested. The loops and
                // their supervisor start after it.
                graph.ProducerStop = StopProducerAsync(graph);
                if (contextDetection is not null) graph.Detection = PrepareDetectionAsync(graph);
                var pump = PumpCaptureAsync(graph);
                var transcripts = ReceiveTranscriptsAsync(graph);
                var targets = Task.WhenAll(graph.Targets.Select(target => PlayTargetAsync(graph, target)).ToArray());
                graph.Completion = SuperviseAsync(graph, pump, transcripts, targets);
                // Marks the runtime ready under EndGate, after Completion is assigned, so an end
                // request can never see ready without a Completion to wait on.
                lock (graph.EndGate) graph.RuntimeReady = true;
                // A stop or pause that arrived during the connect phase suppresses Running and the
                // Listening route notices.
                if (graph.StopRequested == 0 && !graph.Cancellation.IsCancellationRequested)
                {
                    SetState(graph, SessionState.Running, "Đang gửi âm thanh đến dịch vụ AI.");
                    foreach (var route in graph.Targets.SelectMany(target => target.Configuration.Routes))
                        NotifyRoute(new SessionRouteUpdate(graph.Generation, route.Id, RouteState.Listening));
                }
            }
            catch (Exception error)
            {
                // Any failure during start, including cancellation, is logged, cleaned up and
                // rethrown after a final state is set.
                log.Write(DiagnosticLogLevel.Error, "contextual.start_failed", new Dictionary<string, object?>
                {
                    ["generation"] = graph.Generation, ["resuming"] = resuming
                }, error);
                // Cancelling first unblocks any pending opens before CleanupAsync closes them.
                // retainForResume keeps the reservation for a resume that may be retried.
                graph.Cancellation.Cancel();
                await CleanupAsync(graph, resuming).ConfigureAwait(false);
                // A failed resume that nobody stopped and that cleaned up stays Paused, so it can be
                // tried again.
                var pausedResume = resuming && graph.StopRequested == 0 && graph.CleanupFailed == 0;
                // Audio input startup failures get their own message and failure origin.
                var audioInputFailure = error is AudioInputStartupException;
                // Example of the state chosen: a stop arrived and cleanup succeeded gives Stopped;
                // an unstopped, cleanly cleaned-up resume gives Paused; everything else gives
                // Faulted. A cleanup failure always uses the cleanup message.
                SetState(graph, graph.StopRequested != 0 && graph.CleanupFailed == 0 ? SessionState.Stopped :
                    pausedResume ? SessionState.Paused : SessionState.Faulted,
                    graph.CleanupFailed != 0 ? CleanupFailureMessage :
                    pausedResume ? "Không thể kết nối lại. Phiên vẫn tạm dừng; bạn có thể thử tiếp tục hoặc dừng."
                    : audioInputFailure ? "Không thể mở nguồn âm thanh đã chọn. Đã đóng các tài nguyên đã mở."
                    : "Không khởi động được phiên. Đã đóng các tài nguyên đã mở.",
                    graph.CleanupFailed != 0 ? SessionFailureOrigin.Cleanup : audioInputFailure ? SessionFailureOrigin.AudioInput : SessionFailureOrigin.Unspecified);
                // A retriable paused resume keeps the graph as current, so the next start can find
                // its reservation and elapsed time.
                if (!pausedResume) { graph.Cancellation.Dispose(); current = null; }
                // Rethrows with the original stack trace.
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }
        finally { commands.Release(); }
    }

    /// <summary>
    /// Makes the script (or none) active with its aligner; semantic matching is added when script
    /// embeddings exist. Called under contextGate.
    /// </summary>
    private void UseScript(ScriptTranslationProfile? selected)
    {
        // No matcher without a script, for a "live-only" script, or without script embeddings. A
        // "live-only" script also gets no aligner.
        var matcher = selected is null || selected.Kind == "live-only" || scriptEmbeddings is null
            ? null
            : new ScriptSemanticMatcher(selected, scriptEmbeddings);
        // Built before anything changes, so a script the aligner refuses leaves the context as it
        // was.
        var alignment = selected is null || selected.Kind == "live-only"
            ? null
            : new ScriptAlignmentEngine(selected, matcher);
        // Assigned only after both objects were built, so a constructor that throws leaves all
        // three fields as they were.
        activeScript = selected;
        activeMatcher = matcher;
        activeAlignment = alignment;
        // Semantic preparation runs in the background, and its outcome reaches listeners only
        // through ScriptSemanticAvailabilityChanged.
        if (matcher is not null) _ = Task.Run(() => PrepareSemanticAsync(matcher));
    }

    /// <summary>
    /// Preparation is not cancellable. A failure is logged and reported as unavailable.
    /// </summary>
    private async Task PrepareSemanticAsync(ScriptSemanticMatcher matcher)
    {
        try
        {
            await matcher.PrepareAsync(default).ConfigureAwait(false);
            ReportSemanticAvailability(true);
        }
        catch (Exception error)
        {
            log.Write(DiagnosticLogLevel.Warning, "contextual.script_semantic_unavailable", null, error);
            ReportSemanticAvailability(false);
        }
    }

    private void ReportSemanticAvailability(bool available)
    {
        try { ScriptSemanticAvailabilityChanged?.Invoke(available); } catch { }
    }

    /// <summary>
    /// A preparation failure is only logged and detection stays wired. A failure after the graph
    /// was cancelled propagates to the task, which SuperviseAsync awaits and ignores.
    /// </summary>
    private async Task PrepareDetectionAsync(Graph graph)
    {
        try { await contextDetection!.PrepareAsync(graph.Cancellation.Token).ConfigureAwait(false); }
        catch (Exception error) when (!graph.Cancellation.IsCancellationRequested)
        {
            log.Write(DiagnosticLogLevel.Warning, "contextual.detection_prepare_failed", null, error);
        }
    }

    /// <summary>
    /// Completes synchronously. The change applies to the running graph's runner immediately and to
    /// any later start.
    /// </summary>
    public Task SwitchDomainAsync(DomainTranslationProfile profile, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(profile);
        cancellationToken.ThrowIfCancellationRequested();
        // Only the domains this session was opened with can be switched to.
        if (switchDomains is not null && !switchDomains.Any(item => item.Id == profile.Id))
            throw new InvalidOperationException("Hồ sơ không thuộc phiên Chuyên ngành này.");
        lock (contextGate)
        {
            // Switching to a domain clears any script, its aligner and matcher.
            UseScript(null);
            activeDomain = profile;
            // Marked prepared so the next start does not rebuild a script aligner from
            // activeScript.
            contextPrepared = true;
            // Later phrases use the new domain; phrases already queued keep their own.
            current?.Runner?.SetActiveContext(profile, null, null);
        }
        // Logged after the lock is released, with the current generation or null when no graph
        // exists.
        Log("contextual.domain_switched", profile.Id);
        return Task.CompletedTask;
    }

    /// <summary>
    /// If the new script's aligner cannot be built, UseScript throws before anything changes, so
    /// the domain stays as it was too.
    /// </summary>
    public Task SwitchScriptAsync(ScriptTranslationProfile nextScript, DomainTranslationProfile supportProfile,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(nextScript);
        cancellationToken.ThrowIfCancellationRequested();
        lock (contextGate)
        {
            UseScript(nextScript);
            activeDomain = supportProfile;
            contextPrepared = true;
            // The runner gets the aligner just built for the new script.
            current?.Runner?.SetActiveContext(supportProfile, nextScript, activeAlignment);
        }
        Log("contextual.script_switched", nextScript.Id);
        return Task.CompletedTask;
    }

    private void Log(string name, Guid id)
        => log.Write(DiagnosticLogLevel.Information, name, new Dictionary<string, object?>
        {
            ["generation"] = Volatile.Read(ref current)?.Generation, ["id"] = id
        });

    /// <summary>
    /// Waits until a graceful end is requested, then stops capture. If the graph is cancelled
    /// first, WaitAsync throws, which surfaces through SuperviseAsync's WhenAny.
    /// </summary>
    private async Task StopProducerAsync(Graph graph)
    {
        await graph.EndRequested.Task.WaitAsync(graph.Cancellation.Token).ConfigureAwait(false);
        await graph.Capture!.StopAsync(graph.Cancellation.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends canonical capture audio to the recognizer. During a graceful end the recognizer is
    /// told the input ended; any other end of input is a lost source.
    /// </summary>
    private async Task PumpCaptureAsync(Graph graph)
    {
        // The loop ends when the input returns null, either after capture stopped on request or
        // after the source ended by itself.
        var session = graph.Transcription!;
        while (await graph.Input!.ReadAsync(graph.Cancellation.Token).ConfigureAwait(false) is { } batch)
        {
            // Mute is read once per batch, so a batch is either sent in full or held back in full.
            var muted = Volatile.Read(ref graph.InputMuted) != 0;
            if (!muted)
                foreach (var frame in batch.SourceRecordingFrames)
                    ObserveRecording(graph, frame);
            foreach (var frame in batch.Frames)
            {
                // Cancellation is checked per frame, so a long batch does not delay teardown.
                graph.Cancellation.Token.ThrowIfCancellationRequested();
                try
                {
                    InputLevelChanged?.Invoke(new SessionInputLevel(graph.Generation,
                        muted ? 0d : frame.MeasurePeak(), graph.Elapsed, frame.MonotonicTimestamp));
                }
                catch { }
                // Muted frames are not sent, but their level is still published as zero.
                if (muted) continue;
                await session.SendAudioAsync(frame, graph.Cancellation.Token).ConfigureAwait(false);
            }
        }
        graph.Cancellation.Token.ThrowIfCancellationRequested();
        // In a graceful end the recognizer gets an end-of-stream only after capture has stopped
        // and the input has delivered its last frames.
        if (Volatile.Read(ref graph.GracefulEndRequested) != 0)
        {
            await graph.ProducerStop.ConfigureAwait(false);
            await graph.Input.CaptureCompletion.ConfigureAwait(false);
            await session.EndAudioStreamAsync(graph.Cancellation.Token).ConfigureAwait(false);
            // A recognizer that cannot finish by itself gets two seconds for its last final.
            if (!session.SupportsFiniteInputCompletion) graph.TranscriptEnd!.CancelAfter(TimeSpan.FromSeconds(2));
            return;
        }
        // An end of input without an end request is a lost source. CaptureStopped lets
        // SuperviseAsync choose the audio-input message.
        Interlocked.Exchange(ref graph.CaptureStopped, 1);
        await graph.Input.CaptureCompletion.ConfigureAwait(false);
        throw new IOException("Nguồn âm thanh đã dừng ngoài yêu cầu.");
    }

    /// <summary>
    /// Frames from another stream, generation or format are ignored, as are all frames once the
    /// graph is cancelled.
    /// </summary>
    private void ObserveRecording(Graph graph, AudioFrame frame)
    {
        var stream = graph.SourceRecordingStream!;
        if (recordingTap is null || graph.Cancellation.IsCancellationRequested ||
            frame.StreamId != stream.StreamId || frame.Generation != stream.Generation ||
            frame.Format != stream.Format) return;
        // A failed enqueue is logged but never stops the pump.
        try { recordingTap.TryEnqueue(stream, frame); }
        catch (Exception error)
        {
            log.Write(DiagnosticLogLevel.Warning, "recording.frame_enqueue_failed",
                new Dictionary<string, object?> { ["generation"] = graph.Generation, ["streamId"] = stream.StreamId }, error);
        }
    }

    /// <summary>
    /// Publishes source transcripts and hands every final to the runner. Partials and the final of
    /// one utterance share its id, which is also the id of its translations.
    /// </summary>
    private async Task ReceiveTranscriptsAsync(Graph graph)
    {
        // The id of the current utterance, shared by its partials, its final and its translations.
        // revision counts updates within it from 0.
        var utterance = Guid.NewGuid();
        long revision = 0;
        long firstTranscriptAt = 0;
        try
        {
            await foreach (var update in graph.Transcription!.ReadUpdatesAsync(graph.TranscriptEnd!.Token)
                .ConfigureAwait(false))
            {
                // Taken before filtering, so the stage timestamps reflect when each update
                // arrived.
                var now = Stopwatch.GetTimestamp();
                // A blank update is skipped even when final, so the next text continues the same
                // utterance id.
                if (string.IsNullOrWhiteSpace(update.Text)) continue;
                // The first non-blank update of an utterance records transcript_first_partial and
                // starts its source timing.
                if (firstTranscriptAt == 0)
                {
                    firstTranscriptAt = now;
                    PublishStage(graph, new ContextualStageTimestamp(utterance, null!, "transcript_first_partial", now,
                        null, null, graph.Generation));
                }
                // The source transcript is labelled with the first target's language and addressed
                // to every route of every target.
                NotifyTranscript(graph, new SessionTranscriptUpdate(graph.Generation, graph.SourceRecordingStream!.StreamId,
                    graph.Targets[0].Language, new TranslationTranscript(true, update.Text, graph.SourceLanguage),
                    graph.Targets.SelectMany(target => target.Configuration.Routes).Select(route => route.Id).ToArray(),
                    DateTimeOffset.UtcNow, utterance.ToString("N"), revision++,
                    TranscriptMutation.Replace,
                    update.IsFinal ? TranscriptSegmentState.Final : TranscriptSegmentState.Provisional));
                // Partials only feed the preview. Only finals are translated and spoken.
                if (!update.IsFinal)
                {
                    graph.Preview?.Submit(utterance, update.Text);
                    continue;
                }
                // The final replaces any preview in flight for this utterance.
                graph.Preview?.Retire(utterance);
                PublishStage(graph, new ContextualStageTimestamp(utterance, null!, "transcript_final", now,
                    null, null, graph.Generation));
                // Awaited, so finals reach the runner in the order the recognizer produced them.
                await EnqueueFinalAsync(graph, update.Text, utterance, new ContextualSourceTiming(firstTranscriptAt, now))
                    .ConfigureAwait(false);
                // Reset for the next utterance: a new id, revision 0, and no first-transcript
                // time.
                utterance = Guid.NewGuid();
                revision = 0;
                firstTranscriptAt = 0;
            }
        }
        catch (OperationCanceledException) when (graph.TranscriptEnd!.IsCancellationRequested &&
            !graph.Cancellation.IsCancellationRequested && Volatile.Read(ref graph.GracefulEndRequested) != 0)
        {
        }
        // The preceding catch swallows only the two-second TranscriptEnd cutoff of a graceful end.
        // Any other cancellation rethrows here, and an unrequested end of stream is a failure.
        graph.Cancellation.Token.ThrowIfCancellationRequested();
        if (Volatile.Read(ref graph.GracefulEndRequested) == 0)
            throw new IOException("Dịch vụ nhận dạng đã kết thúc luồng.");
        // Every queued phrase is still translated and spoken before the targets end.
        try { await graph.Runner!.CompleteInputAsync(graph.Cancellation.Token).ConfigureAwait(false); }
        catch (Exception error) when (!graph.Cancellation.IsCancellationRequested)
        {
            log.Write(DiagnosticLogLevel.Warning, "contextual.runner_drain_failed",
                new Dictionary<string, object?> { ["generation"] = graph.Generation }, error);
        }
    }

    /// <summary>
    /// The context is read under contextGate so the aligner, matcher and context id belong together
    /// even while a switch runs.
    /// </summary>
    private async Task EnqueueFinalAsync(Graph graph, string text, Guid utterance, ContextualSourceTiming timing)
    {
        ScriptAlignmentEngine? alignment;
        ScriptSemanticMatcher? matcher;
        Guid? contextId;
        lock (contextGate)
        {
            alignment = activeAlignment;
            matcher = activeMatcher;
            contextId = activeScript?.Id ?? activeDomain?.Id;
        }
        // Semantic matching is asked only when the words alone cannot place the phrase.
        if (alignment is not null && matcher is not null && !alignment.CanMatchWithoutSemantic(text))
        {
            // A semantic failure clears the matcher's spoken text and reports it as unavailable,
            // but the phrase is still enqueued.
            try
            {
                await matcher.SetSpokenAsync(text, alignment.CandidateSegments(text), graph.Cancellation.Token)
                    .ConfigureAwait(false);
            }
            catch (Exception error) when (!graph.Cancellation.IsCancellationRequested)
            {
                matcher.ClearSpoken();
                log.Write(DiagnosticLogLevel.Warning, "contextual.script_semantic_failed", null, error);
                ReportSemanticAvailability(false);
            }
        }
        // The runner plans the phrase and reports its script alignment, if any, and any targets
        // whose queue was backlogged.
        var result = graph.Runner!.EnqueueFinal(text, utterance, timing);
        // An alignment result is forwarded, with handler exceptions discarded.
        if (result.Plan.ScriptAlignment is { } aligned)
            try { ScriptAlignmentChanged?.Invoke(aligned); } catch { }
        // Backlogged targets are only logged; the phrase is not retried.
        if (result.BackloggedTargets.Count > 0)
            log.Write(DiagnosticLogLevel.Warning, "contextual.segment_backlogged", new Dictionary<string, object?>
            {
                ["generation"] = graph.Generation, ["segmentId"] = utterance,
                ["targets"] = string.Join(",", result.BackloggedTargets)
            });
        // Detection runs only when a detection service was supplied.
        if (contextDetection is not null)
        {
            // Detection runs one phrase at a time behind the transcript reader.
            var previous = graph.Detection;
            // Each phrase chains onto the previous detection task. Example: phrases P1 and P2
            // arrive quickly, and P2's detection starts only after P1's finishes. An empty Guid
            // stands for no active context.
            graph.Detection = DetectContextAsync(previous, graph, text, contextId ?? Guid.Empty);
        }
    }

    /// <summary>
    /// The previous task's outcome is ignored, so one failure does not end the chain.
    /// </summary>
    private async Task DetectContextAsync(Task previous, Graph graph, string text, Guid activeId)
    {
        try { await previous.ConfigureAwait(false); } catch { }
        try
        {
            // A detected candidate is raised to listeners, and a failure while the graph is live
            // is logged.
            if (await contextDetection!.ObserveAsync(text, activeId, graph.Cancellation.Token).ConfigureAwait(false) is { } candidate)
                ContextCandidateDetected?.Invoke(candidate);
        }
        catch (Exception error) when (!graph.Cancellation.IsCancellationRequested)
        {
            log.Write(DiagnosticLogLevel.Warning, "contextual.detection_failed", null, error);
        }
    }

    /// <summary>
    /// Translates a growing partial for every target with the active domain only, so the script
    /// position is never moved by a partial.
    /// </summary>
    private async Task<IReadOnlyList<ContextualPreviewTranslation>> PreviewAsync(Graph graph, string text,
        CancellationToken cancellationToken)
    {
        // Only the domain is read, matching the summary: no script or aligner is passed to the
        // planner.
        DomainTranslationProfile? profile;
        lock (contextGate) profile = activeDomain;
        var plan = planner.Build(text, graph.SourceLanguage, graph.Targets.Select(target => target.Language).ToArray(),
            profile, null, null);
        // Only targets whose plan has a live request are translated, in parallel, and the result
        // lists just those targets.
        return await Task.WhenAll(plan.Targets.Where(target => target.LiveRequest is not null).Select(async target =>
            new ContextualPreviewTranslation(target.TargetLanguage,
                await previewTranslator!.TranslateAsync(target.LiveRequest!, cancellationToken).ConfigureAwait(false))))
            .ConfigureAwait(false);
    }

    private void PublishPreview(Graph graph, ContextualPreviewUpdate preview)
    {
        var target = graph.Targets.FirstOrDefault(item =>
            item.Language.Equals(preview.TargetLanguage, StringComparison.OrdinalIgnoreCase));
        // A withdrawn preview has no target; the final translation replaces it anyway.
        if (target is null || string.IsNullOrWhiteSpace(preview.Text)) return;
        // Preview text is sent as a provisional replacement under the utterance id with the
        // preview's own revision, and marked as a translation preview.
        NotifyTranscript(graph, new SessionTranscriptUpdate(graph.Generation, target.Id, target.Language,
            new TranslationTranscript(false, preview.Text, target.Language),
            target.Configuration.Routes.Select(route => route.Id).ToArray(), DateTimeOffset.UtcNow,
            preview.UtteranceId.ToString("N"), preview.Revision, TranscriptMutation.Replace,
            TranscriptSegmentState.Provisional) { IsTranslationPreview = true });
    }

    /// <summary>
    /// Publishes one target's translations and plays its speech on the target's routes. A route
    /// whose output fails is retired; the target itself ends when the runner closes it.
    /// </summary>
    private async Task PlayTargetAsync(Graph graph, Target target)
    {
        // The graph token covers both reading runner events and waiting for playback room.
        var token = graph.Cancellation.Token;
        // The loop ends when the runner closes this target, either after CompleteInputAsync during
        // a drain or on its own.
        await foreach (var item in graph.Runner!.ReadTargetAsync(target.Language, token).ConfigureAwait(false))
        {
            switch (item)
            {
                case ContextualTextEvent text:
                    // A translated text is published as the final version of its segment, with
                    // revision 1.
                    NotifyTranscript(graph, new SessionTranscriptUpdate(graph.Generation, target.Id, target.Language,
                        new TranslationTranscript(false, text.TranslatedText, target.Language),
                        target.Configuration.Routes.Select(route => route.Id).ToArray(), DateTimeOffset.UtcNow,
                        text.SegmentId.ToString("N"), 1, TranscriptMutation.Replace, TranscriptSegmentState.Final));
                    break;
                case ContextualAudioEvent audio:
                    // Awaited, so a target's audio is queued in event order and backpressure from
                    // full buffers slows this reader.
                    await PlayAudioAsync(graph, target, audio, token).ConfigureAwait(false);
                    break;
                // The end of a segment completes it on every remaining output of the target.
                case ContextualAudioCompleted completed:
                    // A trailing partial sample frame is dropped with its segment.
                    target.Remainder = [];
                    foreach (var output in target.Outputs.Values) output.Buffer.CompleteSegment(completed.SegmentId);
                    break;
                // A rejected segment is only logged; the target keeps running.
                case ContextualRouteError error:
                    log.Write(DiagnosticLogLevel.Warning, "contextual.segment_rejected", new Dictionary<string, object?>
                    {
                        ["generation"] = graph.Generation, ["segmentId"] = error.SegmentId,
                        ["targetLanguage"] = error.TargetLanguage, ["stage"] = error.Stage
                    });
                    break;
            }
        }
        // A cancelled graph ends here with cancellation and is not reported as a target failure.
        token.ThrowIfCancellationRequested();
        // During a graceful end each output is given its queued duration plus five seconds to play
        // out. Example: 2.4 s queued allows 7.4 s.
        if (Volatile.Read(ref graph.GracefulEndRequested) != 0)
        {
            // Queued speech plays out, with a five second margin.
            await Task.WhenAll(target.Outputs.Values.Select(output =>
                output.FinishAsync(output.Buffer.Snapshot.QueuedDuration + TimeSpan.FromSeconds(5), token)))
                .ConfigureAwait(false);
            return;
        }
        // The runner closed this target on its own, so its translations failed.
        log.Write(DiagnosticLogLevel.Error, "contextual.target_failed", new Dictionary<string, object?>
        {
            ["generation"] = graph.Generation, ["targetLanguage"] = target.Language
        });
        // Every route of the failed target is marked as Error, while other targets continue.
        foreach (var route in target.Configuration.Routes)
            NotifyRoute(new SessionRouteUpdate(graph.Generation, route.Id, RouteState.Error));
        // SetState ignores this once a stop or pause owns the graph.
        SetState(graph, SessionState.PartiallyRunning, "Một bản dịch đã dừng do lỗi; các bản dịch khác tiếp tục.");
    }

    /// <summary>
    /// Cuts speech into 100 ms frames of whole samples and queues each on every live route,
    /// waiting for room instead of dropping speech.
    /// </summary>
    private async Task PlayAudioAsync(Graph graph, Target target, ContextualAudioEvent audio, CancellationToken token)
    {
        // Worked example with 24 kHz mono 16-bit speech: BlockAlign is 2 and a frame is 2400
        // samples, or 4800 bytes. A 10001-byte chunk gives 10000 usable bytes cut into frames of
        // 4800, 4800 and 400 bytes, and 1 byte carried over.
        var format = speech.OutputFormat;
        // Leftover bytes from the previous chunk are joined to the front of this one.
        var pcm = target.Remainder.Length == 0 ? audio.Pcm : [.. target.Remainder, .. audio.Pcm];
        var usable = pcm.Length - pcm.Length % format.BlockAlign;
        target.Remainder = pcm[usable..];
        // Math.Max keeps the frame length at least one sample for very low sample rates.
        var frameBytes = Math.Max(1, format.SampleRate / 10) * format.BlockAlign;
        for (var offset = 0; offset < usable; offset += frameBytes)
        {
            var length = Math.Min(frameBytes, usable - offset);
            // Each frame gets the next sequence number and the running sample position of the
            // target.
            var frame = new AudioFrame(target.Id, new AudioGeneration(graph.Generation, 1), ++target.Sequence,
                Stopwatch.GetTimestamp(), target.Samples, format, pcm.AsSpan(offset, length));
            target.Samples += frame.SampleCount;
            var delivered = false;
            // Iterates over a copy because rejected routes are removed from Outputs inside the
            // loop.
            foreach (var (routeId, output) in target.Outputs.ToArray())
            {
                // An output that has already completed counts as Closed without trying to enqueue.
                var result = output.Completion.IsCompleted
                    ? PlaybackEnqueueResult.Closed
                    : await output.Buffer.EnqueueWhenReadyAsync(frame, audio.SegmentId, token).ConfigureAwait(false);
                // Waiting here for room means speech is delayed, not dropped, while a route is
                // slow.
                if (result == PlaybackEnqueueResult.Accepted)
                {
                    delivered = true;
                    if (target.Playing.Add(routeId))
                        NotifyRoute(new SessionRouteUpdate(graph.Generation, routeId, RouteState.Playing));
                    continue;
                }
                // A Stale result skips this route for this frame without failing it.
                if (result == PlaybackEnqueueResult.Stale) continue;
                // Outputs closed by teardown are not route failures.
                token.ThrowIfCancellationRequested();
                // Any other result retires the route and reports Backlogged or Error, but only
                // after the cancellation check above.
                log.Write(DiagnosticLogLevel.Warning, "playback.enqueue_rejected", new Dictionary<string, object?>
                {
                    ["generation"] = graph.Generation, ["routeId"] = routeId, ["result"] = result.ToString()
                });
                // The route leaves the target; the others keep playing.
                target.Outputs.Remove(routeId);
                target.Playing.Remove(routeId);
                // The buffer is aborted before the output is disposed, and a failed dispose marks
                // cleanup as failed.
                output.Buffer.Abort();
                NotifyRoute(new SessionRouteUpdate(graph.Generation, routeId,
                    result == PlaybackEnqueueResult.Backlogged ? RouteState.Backlogged : RouteState.Error));
                SetState(graph, SessionState.PartiallyRunning, "Một thiết bị phát đã dừng; các nhánh còn lại tiếp tục.");
                try { await output.DisposeAsync().ConfigureAwait(false); }
                catch { Interlocked.Exchange(ref graph.CleanupFailed, 1); }
            }
            // The output level is published only for frames that reached some route and only while
            // no stop is requested.
            if (delivered && graph.StopRequested == 0)
                try
                {
                    OutputLevelChanged?.Invoke(new SessionOutputLevel(graph.Generation, target.Language,
                        frame.MeasurePeak(), Stopwatch.GetTimestamp()));
                }
                catch { }
        }
        // Throwing here faults PlayTargetAsync, and with it the targets task watched by
        // SuperviseAsync.
        if (target.Outputs.Count == 0)
            throw new PlaybackUnavailableException("Không còn đầu ra hoạt động cho bản dịch này.");
    }

    /// <summary>
    /// Waits for the first of capture, transcripts, targets or producer stop to finish; during a
    /// graceful end it waits for all of them. It then tears the graph down and publishes one final
    /// state.
    /// </summary>
    private async Task SuperviseAsync(Graph graph, Task pump, Task transcripts, Task targets)
    {
        try
        {
            // ProducerStop is included so that a cancellation before any end request also wakes
            // the supervisor.
            var finished = await Task.WhenAny(pump, transcripts, targets, graph.ProducerStop).ConfigureAwait(false);
            // Awaiting the finished task rethrows its exception or cancellation into the handlers
            // below.
            await finished.ConfigureAwait(false);
            // During a graceful end, the first loop to finish is expected. The supervisor then
            // waits for all of them, bounded by the drain deadline on the graph token.
            if (Volatile.Read(ref graph.GracefulEndRequested) != 0)
            {
                // The drain deadline set when the end was requested bounds this wait.
                await Task.WhenAll(pump, transcripts, targets, graph.ProducerStop)
                    .WaitAsync(graph.Cancellation.Token).ConfigureAwait(false);
                graph.Cancellation.Token.ThrowIfCancellationRequested();
                graph.DrainCompleted = true;
            }
            else Interlocked.Exchange(ref graph.Failed, 1);
        }
        catch (OperationCanceledException) when (graph.Cancellation.IsCancellationRequested)
        {
            // Cancellation is a failure only if a drain was underway and did not complete, for
            // example when the drain deadline fired.
            if (Volatile.Read(ref graph.GracefulEndRequested) != 0 && !graph.DrainCompleted)
                Interlocked.Exchange(ref graph.Failed, 1);
        }
        catch (Exception exception)
        {
            log.Write(DiagnosticLogLevel.Error, "contextual.supervision_failed",
                new Dictionary<string, object?> { ["generation"] = graph.Generation }, exception);
            Interlocked.Exchange(ref graph.Failed, 1);
        }
        // Read before teardown, because disposing the input may change how its capture completion
        // looks.
        var captureLost = graph.CaptureStopped != 0 || graph.Input?.CaptureCompletion.IsFaulted == true;
        graph.Clock.Stop();
        // Cancelling and aborting every buffer unblocks any loop still waiting on audio or
        // playback room.
        graph.Cancellation.Cancel();
        foreach (var buffer in graph.Buffers.Values) buffer.Abort();
        // All loops and the detection chain are awaited with their errors discarded, so cleanup
        // runs only after they have stopped touching the graph.
        foreach (var task in new[] { pump, transcripts, targets, graph.ProducerStop, graph.Detection })
            try { await task.ConfigureAwait(false); } catch { }
        await CleanupAsync(graph).ConfigureAwait(false);
        // Faulted when cleanup failed, or when a failure occurred and either no stop was requested
        // or a drain was in progress. Example: a plain stop that cancels a still-starting graph is
        // not faulted, but a drain that times out is.
        var faulted = graph.CleanupFailed != 0 || (graph.Failed != 0 && (graph.StopRequested == 0 ||
            Volatile.Read(ref graph.GracefulEndRequested) != 0));
        // A clean pause publishes Paused, which also confirms to the reservation that the paused
        // capture is closed.
        SetState(graph, faulted ? SessionState.Faulted : graph.StopRequested == 2 ? SessionState.Paused : SessionState.Stopped,
            graph.CleanupFailed != 0 ? CleanupFailureMessage
            : faulted && captureLost ? "Nguồn âm thanh đã ngắt. Phiên dịch đã dừng; hãy kiểm tra và chọn lại nguồn trước khi bắt đầu phiên mới."
            : faulted ? "Phiên đã dừng do lỗi thiết bị hoặc dịch vụ."
            : graph.StopRequested == 2 ? "Đã tạm dừng; nguồn âm thanh và kết nối dịch đã đóng."
            : "Phiên đã dừng; không tự lưu thêm âm thanh hoặc transcript.",
            graph.CleanupFailed != 0 ? SessionFailureOrigin.Cleanup : faulted && captureLost ? SessionFailureOrigin.AudioInput : SessionFailureOrigin.Unspecified);
    }

    /// <summary>
    /// Closes the input (which owns the capture), the preview, the recognizer, the runner and the
    /// outputs. Any close failure makes the coordinator require a restart.
    /// </summary>
    private async Task CleanupAsync(Graph graph, bool retainForResume = false)
    {
        // The input owns the capture, so the capture is disposed directly only when the input was
        // never created.
        if (graph.Input is not null) { try { await graph.Input.DisposeAsync().ConfigureAwait(false); } catch { Interlocked.Exchange(ref graph.CleanupFailed, 1); } }
        else if (graph.Capture is not null) { try { await graph.Capture.DisposeAsync().ConfigureAwait(false); } catch { Interlocked.Exchange(ref graph.CleanupFailed, 1); } }
        // A router that needs a restart also marks this graph's cleanup as failed.
        if (inputs.RequiresRestart) Interlocked.Exchange(ref graph.CleanupFailed, 1);
        // Preview close failures are ignored and do not require a restart.
        if (graph.Preview is not null) try { await graph.Preview.DisposeAsync().ConfigureAwait(false); } catch { }
        if (graph.Transcription is not null) try { await graph.Transcription.DisposeAsync().ConfigureAwait(false); }
            catch { Interlocked.Exchange(ref graph.CleanupFailed, 1); }
        // A target that failed earlier surfaces its fault here; it was already reported.
        if (graph.Runner is not null) try { await graph.Runner.DisposeAsync().ConfigureAwait(false); }
            catch (Exception error)
            {
                // Runner close failures are logged but do not mark cleanup as failed.
                log.Write(DiagnosticLogLevel.Warning, "contextual.runner_close_failed",
                    new Dictionary<string, object?> { ["generation"] = graph.Generation }, error);
            }
        // Each output is closed separately, so one failing close does not skip the rest.
        foreach (var output in graph.Targets.SelectMany(target => target.Outputs.Values))
            try { await output.DisposeAsync().ConfigureAwait(false); }
            catch { Interlocked.Exchange(ref graph.CleanupFailed, 1); }
        graph.TranscriptEnd?.Dispose();
        graph.Buffers.Clear();
        // A front end that was never handed to an input is disposed here, unless the router
        // already requires a restart.
        if (graph.Input is null && !inputs.RequiresRestart && graph.FrontEnd is { } unprocessedFrontEnd)
        {
            try { unprocessedFrontEnd.Dispose(); graph.FrontEnd = null; }
            catch { Interlocked.Exchange(ref graph.CleanupFailed, 1); }
        }
        if (graph.CleanupFailed == 0) graph.FrontEnd = null;
        // Any failure flags the coordinator, reports it to the reservation and hands any
        // unprocessed front end to the router. Otherwise the reservation is released unless this
        // is a pause, or an unstopped start failure that may be resumed.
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
    /// Returns false when no graph exists or the route is not one of its enabled routes. The range
    /// check comes after that lookup.
    /// </summary>
    public bool SetRouteGain(Guid routeId, int volume, bool muted)
    {
        var graph = Volatile.Read(ref current);
        if (graph is null) return false;
        lock (graph.GainGate)
        {
            // An unknown route returns false before the volume is checked, so an out-of-range
            // volume for such a route does not throw.
            if (!graph.RouteGains.ContainsKey(routeId)) return false;
            if (volume is < 0 or > 100) throw new ArgumentOutOfRangeException(nameof(volume));
            graph.RouteGains[routeId] = (volume, muted);
            // A buffer not yet published picks up the stored gain when StartAsync publishes it.
            if (graph.Buffers.TryGetValue(routeId, out var buffer)) { buffer.Volume = volume; buffer.Muted = muted; }
        }
        return true;
    }

    /// <summary>
    /// Only a running graph can be muted. The pump applies the flag from its next batch.
    /// </summary>
    public bool SetMicrophoneMuted(bool muted)
    {
        var graph = Volatile.Read(ref current);
        if (graph is null || state is not (SessionState.Running or SessionState.PartiallyRunning)) return false;
        Interlocked.Exchange(ref graph.InputMuted, muted ? 1 : 0);
        return true;
    }

    /// <summary>
    /// Pause ends the graph but keeps its reservation, so StartAsync can later resume on the same
    /// source.
    /// </summary>
    public Task PauseAsync(CancellationToken cancellationToken = default)
        => EndGraphAsync(stopRequested: 2, cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken = default)
        => EndGraphAsync(stopRequested: 1, cancellationToken);

    /// <summary>
    /// A running graph drains: capture stops, the recognizer finishes, queued phrases are
    /// translated and spoken, all within the completion timeout. A graph still starting is
    /// cancelled.
    /// </summary>
    private async Task EndGraphAsync(int stopRequested, CancellationToken cancellationToken)
    {
        // Pause is ignored unless the state is Running, PartiallyRunning, Pausing or Stopping.
        // Stop acts on any existing graph.
        var pending = Volatile.Read(ref current);
        if (pending is null ||
            (stopRequested is 2 && state is not (SessionState.Running or SessionState.PartiallyRunning or
                SessionState.Pausing or SessionState.Stopping))) return;
        lock (pending.EndGate)
        {
            // Example: a pause (2) followed by a stop (1) leaves 1, while a stop followed by a
            // pause stays at 1.
            if (stopRequested == 1 || pending.StopRequested == 0)
                Interlocked.Exchange(ref pending.StopRequested, stopRequested);
            // Stopping the clock here freezes Elapsed at the moment of the request, not at the end
            // of the drain.
            pending.Clock.Stop();
            // A running graph gets one graceful end: the drain deadline is armed and the producer
            // is told to stop capture.
            if (!pending.Completion.IsCompleted && pending.RuntimeReady && !pending.Cancellation.IsCancellationRequested)
            {
                if (Volatile.Read(ref pending.GracefulEndRequested) == 0)
                {
                    Interlocked.Exchange(ref pending.GracefulEndRequested, 1);
                    pending.Cancellation.CancelAfter(drainTimeout);
                    pending.EndRequested.TrySetResult();
                }
            }
            else if (!pending.RuntimeReady || !pending.Completion.IsCompleted)
            {
                // A graph still starting is cancelled outright. The token source may already have
                // been disposed by a start that failed concurrently.
                try { pending.Cancellation.Cancel(); }
                catch (ObjectDisposedException) { }
            }
        }
        await commands.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A newer graph replaced this one while waiting for the semaphore, so there is nothing
            // left to do.
            if (!ReferenceEquals(current, pending)) return;
            if (!pending.Completion.IsCompleted)
                SetState(pending, pending.StopRequested == 2 ? SessionState.Pausing : SessionState.Stopping,
                    pending.StopRequested == 2 ? "Đang tạm dừng nguồn âm thanh và đóng kết nối dịch."
                        : "Đang dừng nguồn âm thanh và các đầu ra.");
            // Waits for supervision to publish its final state. The caller's token can abandon the
            // wait but not the teardown.
            await pending.Completion.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Only a stop releases the reservation and clears current; a pause keeps both for a
            // resume.
            if (stopRequested == 1)
            {
                if (pending.CleanupFailed == 0) ReleaseReservation(pending);
                // A Faulted state from a failed drain or failed cleanup is kept. Other outcomes
                // are overwritten with Stopped.
                if (state != SessionState.Faulted || (pending.GracefulEndRequested == 0 && pending.CleanupFailed == 0))
                    SetState(pending, SessionState.Stopped, "Phiên đã dừng.");
                pending.Cancellation.Dispose();
                current = null;
            }
        }
        finally { commands.Release(); }
    }

    private void SetState(Graph graph, SessionState value, string message,
        SessionFailureOrigin failureOrigin = SessionFailureOrigin.Unspecified)
    {
        // Once a stop or pause owns the graph, late Running events cannot reopen it.
        if (graph.StopRequested != 0 && value is SessionState.Running or SessionState.PartiallyRunning)
            return;
        // The failure origin is kept only for Faulted, and a cleanup problem takes precedence over
        // the origin passed in.
        var origin = value != SessionState.Faulted ? SessionFailureOrigin.Unspecified :
            RequiresRestart || graph.CleanupFailed != 0 ? SessionFailureOrigin.Cleanup : failureOrigin;
        // Paused confirms the capture is closed, and Connecting marks the start of a resume on the
        // reservation.
        if (value == SessionState.Paused) graph.InputReservation?.ConfirmPausedCaptureClosed();
        else if (value == SessionState.Connecting) graph.InputReservation?.BeginResume();
        state = value;
        log.Write(value == SessionState.Faulted ? DiagnosticLogLevel.Error : DiagnosticLogLevel.Information,
            "session.state_changed", new Dictionary<string, object?>
            {
                ["generation"] = graph.Generation, ["state"] = value.ToString(), ["mode"] = "contextual",
                ["elapsedMs"] = (long)graph.Elapsed.TotalMilliseconds, ["message"] = message, ["failureOrigin"] = origin
            });
        // Listeners get the generation, the state, the message and the elapsed time.
        try { StateChanged?.Invoke(new SessionUpdate(graph.Generation, value, message, graph.Elapsed) { FailureOrigin = origin }); }
        catch { }
    }

    private void NotifyRoute(SessionRouteUpdate update)
    {
        var graph = current;
        // Route notices are dropped once a stop or pause was requested or when they come from an
        // older generation.
        if (graph is null || graph.StopRequested != 0 || graph.Generation != update.Generation) return;
        try { RouteChanged?.Invoke(update); }
        catch { }
    }

    private void NotifyTranscript(Graph graph, SessionTranscriptUpdate update)
    {
        // Transcripts still flow during a graceful drain so the last phrases reach listeners.
        if (ReferenceEquals(graph, current) && !graph.Cancellation.IsCancellationRequested &&
            (graph.StopRequested == 0 || Volatile.Read(ref graph.GracefulEndRequested) != 0))
            try { TranscriptReceived?.Invoke(update); } catch { }
    }

    /// <summary>
    /// Stage timestamps from a graph that is no longer current are dropped.
    /// </summary>
    private void PublishStage(Graph graph, ContextualStageTimestamp stage)
    {
        if (!ReferenceEquals(graph, current)) return;
        try { StageTimestampRecorded?.Invoke(stage); } catch { }
    }

    /// <summary>
    /// Disposal is a full stop, including any drain up to the completion timeout.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}
