/*
 * Runs a live translation pipeline in which each final source phrase is planned once, fanned out
 * to one worker per target language, translated with recent memory, optional semantic examples,
 * validation and retries, then voiced from cached or freshly synthesized audio. Every voiced
 * phrase is published as text, audio and completion events on that target's output channel.
 * EnqueueFinal writes into each worker's bounded input, and a loop per worker pulls translations
 * from an async iterator and synthesizes them, optionally fetching the next translation while the
 * current one is spoken. OutstandingWork follows each phrase from enqueue until the stage that
 * finishes or drops it gives its slot back. When a maximum unstarted age is configured, phrases
 * overtaken by newer speech are dropped at several checkpoints. Callers finish with
 * CompleteInputAsync or DisposeAsync, and stage, usage, telemetry and validation handlers are
 * invoked with their exceptions swallowed.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace LiveTranslate.Core;

public sealed class ContextualTranslationRunner : IAsyncDisposable
{
    /// <summary>
    /// Thrown once both budgeted attempts have hit their progress deadline; the preparation loop's
    /// general catch turns it into a "translation" route error for the phrase.
    /// </summary>
    private sealed class TranslationProgressTimeoutException : TimeoutException;
    // A newer boundary makes queued audio for an old phrase impossible to start.
    // This exception lets the worker advance past the obsolete phrase.
    private sealed class SupersededTranslationException : Exception;
    /// <summary>
    /// One translation attempt inside the bounded hedge: its running task plus the stopwatch
    /// timestamp of its first text, which stays 0 until reported and is set at most once through
    /// CompareExchange.
    /// </summary>
    private sealed class TranslationAttempt
    {
        public Task<string>? Completion;
        public long FirstTextTimestamp;
    }

    /// <summary>
    /// Used only when maximumUnstartedAge is set: each attempt gets a deadline of that age, which
    /// first-text or reconnect progress can stretch once, and a phrase that stays stalled is
    /// retried once before it fails with TranslationProgressTimeoutException. At every deadline the
    /// phrase is checked for supersession first, so an obsolete phrase is abandoned instead of
    /// retried.
    /// </summary>
    private async Task<string> TranslateWithProgressBudgetAsync(
        ContextualTranslationRequest request,
        SegmentWork work,
        TargetWorker worker,
        CancellationToken token)
    {
        // Without an age limit there is no deadline, only the unbounded retry helper under the
        // caller's token.
        if (maximumUnstartedAge is not TimeSpan budget)
            return await TranslateWithOneRetryAsync(
                request,
                work,
                worker.Target,
                token).ConfigureAwait(false);

        // Two budgeted attempts at most; each still goes through TranslateWithOneRetryAsync, so a
        // failure that is not a deadline can be retried inside an attempt as well.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // A fresh linked source for every attempt, so the first attempt's expired deadline
            // does not cancel the second.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(budget);
            var started = Stopwatch.GetTimestamp();
            var extended = 0;

            // Called from provider progress callbacks. Example with a 3 s budget and first text at
            // 1 s: grace is 2 s, remaining is 3 + 2 − 1 = 4 s, capped to the 3 s budget, so the
            // deadline moves from 3 s to 4 s after the start. At 4.5 s remaining would be 0.5 s,
            // moving it to 5 s; the total never passes budget plus grace.
            void Extend(string stage)
            {
                // Grace is at most 2 s and never longer than the budget, so a 500 ms budget gets
                // 500 ms of grace.
                var grace = TimeSpan.FromMilliseconds(Math.Min(2_000, budget.TotalMilliseconds));
                var remaining = budget + grace - Stopwatch.GetElapsedTime(started);
                // Only one extension per attempt: the Exchange on extended lets a later first-text
                // or reconnect signal do nothing, and a deadline that has already fired is not
                // revived.
                if (remaining <= TimeSpan.Zero
                    || deadline.IsCancellationRequested
                    || Interlocked.Exchange(ref extended, 1) != 0)
                    return;
                // Re-arming CancelAfter replaces the pending timer, which is measured from now, so
                // the new deadline is now plus the smaller of what is left and one budget.
                deadline.CancelAfter(remaining < budget ? remaining : budget);
                ReportStage(work, worker.Target, stage);
            }
            try
            {
                return await TranslateWithOneRetryAsync(
                    request,
                    work,
                    worker.Target,
                    deadline.Token,
                    firstTextProgress: () => Extend("translation_completion_grace"),
                    reconnectProgress: () => Extend("translation_reconnect_grace")).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (
                !token.IsCancellationRequested && deadline.IsCancellationRequested)
            {
                ReportStage(
                    work,
                    worker.Target,
                    "translation_progress_deadline");
                // A phrase that fell behind while stalled is dropped through
                // SupersededTranslationException, which the preparation loop treats as a silent
                // skip.
                if (SkipSupersededUnstarted(
                    work,
                    worker,
                    "catchup_skipped_during_translation"))
                {
                    throw new SupersededTranslationException();
                }
                // The retry stage is reported only before the second attempt; after it the loop
                // ends and the timeout exception is thrown.
                if (attempt == 0)
                {
                    ReportStage(
                        work,
                        worker.Target,
                        "translation_progress_retry");
                }
            }
        }

        throw new TranslationProgressTimeoutException();
    }

    /// <summary>
    /// Starts a primary attempt and, if it has not finished within delay, starts a secondary
    /// attempt on the same request, then returns the first usable text. Both attempts share one
    /// linked cancellation source, so cancelling it stops whichever attempt lost.
    /// </summary>
    private async Task<string> TranslateWithBoundedHedgeAsync(
        ContextualTranslationRequest request,
        SegmentWork work,
        string target,
        TimeSpan delay,
        CancellationToken token,
        Action? firstTextProgress = null)
    {
        // Checked before any provider work starts, so a cancelled caller never launches an
        // attempt.
        token.ThrowIfCancellationRequested();
        using var attempts = CancellationTokenSource.CreateLinkedTokenSource(token);
        var notified = 0;
        var hedged = false;
        TranslationAttempt? primary = null;

        TranslationAttempt Start()
        {
            // Repeated here because the secondary is started after an await, when the caller may
            // already have cancelled.
            token.ThrowIfCancellationRequested();
            var attempt = new TranslationAttempt();
            attempt.Completion = RunAsync(attempt);
            return attempt;
        }

        async Task<string> RunAsync(TranslationAttempt attempt)
        {
            // Providers with first-text support report progress per attempt; others are called
            // plainly and record no first-text timestamp.
            var operation = translator is IContextualFirstTextTranslationProvider first
                ? first.TranslateWithFirstTextAsync(
                    request,
                    timestamp => ReportFeedback(attempt, timestamp),
                    attempts.Token)
                : translator.TranslateAsync(request, attempts.Token);
            return await operation.ConfigureAwait(false);
        }

        // Reports how the returned text was chosen: its first-text timestamp when one was
        // recorded, and which attempt won when a secondary was started.
        string Selected(TranslationAttempt attempt, string text)
        {
            token.ThrowIfCancellationRequested();
            if (attempt.FirstTextTimestamp > 0)
                ReportStage(
                    work,
                    target,
                    "translation_selected_first_text",
                    attempt.FirstTextTimestamp);
            if (hedged)
                ReportStage(
                    work,
                    target,
                    ReferenceEquals(attempt, primary)
                        ? "translation_hedge_selected_primary"
                        : "translation_hedge_selected_secondary");
            return text;
        }

        // Feedback arriving after the losing attempt is cancelled, or with a non-positive
        // timestamp, is ignored. The per-attempt timestamp keeps its first value, while notified
        // makes the shared progress callback and stage fire once across both attempts.
        void ReportFeedback(TranslationAttempt attempt, long timestamp)
        {
            if (attempts.IsCancellationRequested || timestamp <= 0)
                return;
            Interlocked.CompareExchange(
                ref attempt.FirstTextTimestamp,
                timestamp,
                0);
            if (Interlocked.Exchange(ref notified, 1) == 0)
            {
                firstTextProgress?.Invoke();
                ReportStage(work, target, "translation_first_text", timestamp);
            }
        }

        primary = Start();
        // The delay also observes the caller's token, so cancellation ends the race wait as well.
        var timeout = Task.Delay(delay, token);
        var completed = await Task.WhenAny(
            primary.Completion!,
            timeout).ConfigureAwait(false);
        if (ReferenceEquals(completed, primary.Completion))
        {
            await timeout.ConfigureAwait(false);
        }
        else
        {
            // From here both attempts run; hedged makes Selected report which one was picked.
            hedged = true;
            var secondary = Start();
            var attemptCompletions = new[]
            {
                primary.Completion!,
                secondary.Completion!
            };
            var settled = await Task.WhenAny(attemptCompletions).ConfigureAwait(false);
            // A settled attempt that did not fault is accepted immediately; if it was cancelled,
            // awaiting it below rethrows that cancellation.
            if (!settled.IsFaulted)
            {
                var winner = ReferenceEquals(settled, primary.Completion)
                    ? primary
                    : secondary;
                // The loser is cancelled before the winner's text is read, so it stops consuming
                // provider capacity.
                attempts.Cancel();
                token.ThrowIfCancellationRequested();
                return Selected(winner, await settled.ConfigureAwait(false));
            }

            // A connection reset is not consumer intent. Join both attempts only
            // when no success has arrived while accepting the first completion.
            try { await Task.WhenAll(attemptCompletions).ConfigureAwait(false); }
            catch { }
            // Completed attempts are ordered with the primary first, so when both succeeded the
            // primary's text wins.
            var succeeded = attemptCompletions
                .Where(task => task is
                {
                    IsCompletedSuccessfully: true
                })
                .OrderBy(task => ReferenceEquals(task, primary.Completion) ? 0 : 1)
                .ToArray();
            if (succeeded.Length == 0)
                throw attemptCompletions[0].Exception!.Flatten().InnerExceptions[0];

            attempts.Cancel();
            token.ThrowIfCancellationRequested();
            var text = await succeeded[0].ConfigureAwait(false);
            var survivor = ReferenceEquals(succeeded[0], primary.Completion)
                ? primary
                : secondary;
            return Selected(survivor, text);
        }

        return Selected(
            primary,
            await primary.Completion!.ConfigureAwait(false));
    }

    /// <summary>
    /// All four events are raised from worker threads; the helpers that raise them swallow handler
    /// exceptions so observers cannot break the pipeline.
    /// </summary>
    public event Action<ContextualStageTimestamp>? StageTimestampRecorded;
    public event Action<ContextualUsageEvent>? UsageRecorded;
    public event Action<TtsSynthesisTelemetry>? TtsTelemetryRecorded;
    public event Action<ContextualValidationObservation>? ValidationObserved;
    /// <summary>
    /// Guards activeDomain, activeScript, activeAlignment and activeRetrievers so a phrase is
    /// planned against one consistent context.
    /// </summary>
    private readonly Object contextGate = new Object();
    /// <summary>
    /// Keyed by target language and replaced as a whole on a context switch, never mutated, so a
    /// snapshot taken under the gate stays valid after release.
    /// </summary>
    private IReadOnlyDictionary<string, SemanticDomainExampleRetriever>
        activeRetrievers = new Dictionary<
        string,
        SemanticDomainExampleRetriever>();
    private readonly ContextualTranslationPlanner planner;
    private readonly IContextualTranslationProvider translator;
    private readonly ITextToSpeechProvider speech;
    private readonly string sourceLanguage;
    /// <summary>
    /// One worker per distinct target, looked up case-insensitively and fixed after construction.
    /// </summary>
    private readonly Dictionary<string, TargetWorker> workers;
    /// <summary>
    /// Cancelled only by disposal; every worker loop and the input join run under its token.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Serializes enqueue, input completion and disposal; it is also what keeps each input
    /// channel's single-writer option true.
    /// </summary>
    private readonly Object inputGate = new Object();
    private DomainTranslationProfile? activeDomain;
    private ScriptTranslationProfile? activeScript;
    private ScriptAlignmentEngine? activeAlignment;
    private readonly IReadOnlyDictionary<string, IScriptEmbeddingProvider>? domainEmbeddings;
    private readonly IScriptAudioCache? audioCache;
    private readonly string? userId;
    private readonly TimeSpan segmentTimeout;
    private readonly bool overlapTranslationAndSpeech;
    /// <summary>
    /// Null disables every supersession skip, the translation progress budget and the budgeted
    /// correction retry.
    /// </summary>
    private readonly TimeSpan? maximumUnstartedAge;
    /// <summary>
    /// When set, a phrase may also be skipped before it reaches the age limit if its projected
    /// playback start would pass this delay.
    /// </summary>
    private readonly TimeSpan? maximumProjectedStartDelay;
    private readonly Func<long, bool>? hasNewerSourceActivity;
    private readonly Func<long, bool>? hasContinuingSourceSpeech;
    private readonly Func<string, double>? pendingPlaybackDurationMs;
    /// <summary>
    /// Set under inputGate by completion or disposal; further EnqueueFinal calls then throw.
    /// </summary>
    private bool inputCompleted;
    /// <summary>
    /// The join task created by the first CompleteInputAsync and handed back to later calls.
    /// </summary>
    private Task? inputCompletion;
    private Task? disposal;
    /// <summary>
    /// 0 while live, 1 once disposal starts; read with Volatile so enqueue fails fast after
    /// disposal.
    /// </summary>
    private int disposed;

    /// <summary>
    /// Validates the limits, creates one worker per distinct target language and starts every
    /// worker loop before returning, so the instance is already consuming input when the
    /// constructor finishes.
    /// </summary>
    public ContextualTranslationRunner(
        ContextualTranslationPlanner planner,
        IContextualTranslationProvider translator,
        ITextToSpeechProvider speech,
        string sourceLanguage,
        IReadOnlyList<string> targetLanguages,
        DomainTranslationProfile? domain = null,
        ScriptTranslationProfile? script = null,
        ScriptAlignmentEngine? alignment = null,
        IScriptAudioCache? audioCache = null,
        string? userId = null,
        IReadOnlyDictionary<string, IScriptEmbeddingProvider>? domainEmbeddings = null,
        TimeSpan? segmentTimeout = null,
        Func<string, double>? pendingPlaybackDurationMs = null,
        TimeSpan? maximumUnstartedAge = null,
        TimeSpan? maximumProjectedStartDelay = null,
        Func<long, bool>? hasNewerSourceActivity = null,
        bool overlapTranslationAndSpeech = false,
        Func<long, bool>? hasContinuingSourceSpeech = null)
    {
        this.overlapTranslationAndSpeech = overlapTranslationAndSpeech;
        this.planner = planner;
        this.translator = translator;
        this.speech = speech;
        this.sourceLanguage = sourceLanguage;
        this.domainEmbeddings = domainEmbeddings;
        activeDomain = domain;
        activeScript = script;
        activeAlignment = alignment;
        this.audioCache = audioCache;
        this.userId = userId;
        // Defaults to 60 s; this is the segment budget the correction retry draws on.
        this.segmentTimeout = segmentTimeout ?? TimeSpan.FromSeconds(60);
        this.pendingPlaybackDurationMs = pendingPlaybackDurationMs;
        this.maximumUnstartedAge = maximumUnstartedAge;
        this.maximumProjectedStartDelay = maximumProjectedStartDelay;
        this.hasNewerSourceActivity = hasNewerSourceActivity;
        this.hasContinuingSourceSpeech = hasContinuingSourceSpeech;
        // Validation runs after the fields are stored but before any worker loop starts, so a
        // rejected configuration leaves nothing running.
        if (maximumUnstartedAge is not null && maximumUnstartedAge <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(maximumUnstartedAge));
        // The projected start delay must be strictly over one second, since the skip rule below
        // adds a one-second margin to the projection.
        if (maximumProjectedStartDelay is not null
            && maximumProjectedStartDelay <= TimeSpan.FromSeconds(1))
            throw new ArgumentOutOfRangeException(nameof(maximumProjectedStartDelay));
        if (this.segmentTimeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(segmentTimeout));
        // Speech-cadence tracking needs two continuous source finals only when the speech provider
        // says so, and three in every other case.
        var cadenceFinals = speech is IContextualSpeechPacingProvider pacing
            && pacing.MinimumContinuousSourceFinals == 2 ? 2 : 3;
        // Duplicates that differ only in case are collapsed; Distinct keeps the first spelling,
        // which becomes the key TargetLanguages reports.
        workers = targetLanguages.Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                target => target,
                target => new TargetWorker(target, cadenceFinals),
                StringComparer.OrdinalIgnoreCase);
        // An empty or all-duplicate list leaves no worker and is rejected.
        if (workers.Count == 0)
            throw new ArgumentException("Cần ít nhất một ngôn ngữ đích.", nameof(targetLanguages));
        // Loops start after all fields are assigned, since ProcessTargetAsync reads them straight
        // away.
        foreach (var worker in workers.Values)
            worker.Loop = ProcessTargetAsync(worker, stop.Token);
        activeRetrievers = BuildRetrievers(domain);
    }

    /// <summary>
    /// Semantic retrieval exists only for a high-accuracy domain with embedding providers: one
    /// retriever per embedding key, keyed case-insensitively so lookups by target language match.
    /// In every other case the map is empty and no phrase retrieves examples.
    /// </summary>
    private IReadOnlyDictionary<string, SemanticDomainExampleRetriever>
        BuildRetrievers(DomainTranslationProfile? selectedDomain)
    {
        if (selectedDomain?.Quality != DomainTranslationQuality.HighAccuracy ||
            domainEmbeddings is null)
        {
            return new Dictionary<string, SemanticDomainExampleRetriever>();
        }

        return domainEmbeddings.ToDictionary(
            item => item.Key,
            item => new SemanticDomainExampleRetriever(
                selectedDomain,
                item.Key,
                item.Value),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Switches the context used by later phrases; phrases already queued keep the domain, script
    /// and retriever captured when they were enqueued.
    /// </summary>
    public void SetActiveContext(
        DomainTranslationProfile? selectedDomain,
        ScriptTranslationProfile? selectedScript,
        ScriptAlignmentEngine? selectedAlignment)
    {
        // At least one of domain or script is required; a script other than kind "live-only" also
        // needs an alignment engine.
        if (selectedDomain is null && selectedScript is null)
            throw new ArgumentException("Cần hồ sơ hoặc kịch bản đang hoạt động.");
        if (selectedScript is not null &&
            selectedAlignment is null &&
            selectedScript.Kind != "live-only")
            throw new ArgumentException("Kịch bản cần bộ đối chiếu.");
        // All four fields change together under contextGate, so EnqueueFinalCore never plans with
        // a new script and an old alignment or retriever.
        lock (contextGate)
        {
            activeDomain = selectedDomain;
            activeScript = selectedScript;
            activeAlignment = selectedAlignment;
            activeRetrievers = BuildRetrievers(selectedDomain);
        }
    }

    public PcmFormat OutputFormat => speech.OutputFormat;
    public IReadOnlyCollection<string> TargetLanguages => workers.Keys;
    /// <summary>
    /// One snapshot per target; counters are read individually, so the values may come from
    /// slightly different moments.
    /// </summary>
    public IReadOnlyList<ContextualQueueSnapshot> QueueSnapshots => workers.Values.Select(worker =>
    {
        var bytes = Math.Max(0, Interlocked.Read(in worker.StagedAudioBytes));
        // Queued work is OutstandingWork minus one, clamped at zero. Buffered milliseconds are
        // bytes ÷ BlockAlign ÷ SampleRate × 1000; for example 96 000 bytes at 48 kHz with a
        // BlockAlign of 2 is 1 000 ms.
        return new ContextualQueueSnapshot(
            worker.Target,
            Math.Max(0, Volatile.Read(in worker.OutstandingWork) - 1),
            Volatile.Read(in worker.ActiveTts),
            bytes,
            1_000d * bytes / speech.OutputFormat.BlockAlign /
            speech.OutputFormat.SampleRate,
            Interlocked.Read(in worker.RejectedSegments));
    }).ToArray();

    /// <summary>
    /// Plans one final phrase and queues it for every target in the plan; targets that cannot take
    /// it are listed as rejected instead of throwing.
    /// </summary>
    public ContextualEnqueueResult EnqueueFinal(
        string sourceText,
        Guid? utteranceId = null,
        ContextualSourceTiming? sourceTiming = null)
    {
        // Holding inputGate means a phrase cannot be written after CompleteInputAsync or disposal
        // has completed the input channels, and only one thread writes each channel at a time.
        lock (inputGate)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(in disposed) != 0, this);
            if (inputCompleted)
                throw new InvalidOperationException("Input của phiên dịch đã kết thúc.");
            return EnqueueFinalCore(sourceText, utteranceId, sourceTiming);
        }
    }

    /// <summary>
    /// Callers must hold inputGate. The plan is built from one snapshot of the active context, and
    /// every SegmentWork carries that snapshot so later context switches do not affect it.
    /// </summary>
    private ContextualEnqueueResult EnqueueFinalCore(
        string sourceText,
        Guid? utteranceId,
        ContextualSourceTiming? sourceTiming)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(in disposed) != 0, this);
        ContextualTranslationPlan plan;
        DomainTranslationProfile? domain;
        ScriptTranslationProfile? script;
        IReadOnlyDictionary<string, SemanticDomainExampleRetriever> retrievers;
        // Planning runs inside the gate so the domain, script, alignment and retrievers it sees
        // belong to the same SetActiveContext call.
        lock (contextGate)
        {
            domain = activeDomain;
            script = activeScript;
            retrievers = activeRetrievers;
            plan = planner.Build(
                sourceText,
                sourceLanguage,
                workers.Keys.ToArray(),
                domain,
                script,
                activeAlignment);
        }
        // Without a caller-supplied id a new one is generated; all targets share it, so route
        // events can be matched across languages.
        var id = utteranceId ?? Guid.NewGuid();
        var rejected = new List<string>();
        foreach (var target in plan.Targets)
        {
            var worker = workers[target.TargetLanguage];
            retrievers.TryGetValue(target.TargetLanguage, out var retriever);
            // The slot is claimed before writing. Capacity plus one allows 32 queued phrases and
            // one being worked, so the 34th outstanding phrase is refused; TryWrite also fails on
            // a full or completed channel. Either refusal gives the slot back.
            if (Interlocked.Increment(ref worker.OutstandingWork) > TargetWorker.Capacity + 1
                || !worker.Input.Writer.TryWrite(new SegmentWork(
                    id,
                    sourceText,
                    target,
                    plan.ScriptAlignment?.Segment?.Id,
                    plan.ScriptAlignment?.Route,
                    domain,
                    script,
                    retriever,
                    Stopwatch.GetTimestamp(),
                    sourceTiming)))
            {
                Interlocked.Decrement(ref worker.OutstandingWork);
                Interlocked.Increment(ref worker.RejectedSegments);
                rejected.Add(target.TargetLanguage);
                // The backlog error goes to the target's output without waiting; if that channel
                // is full or completed, the error is dropped.
                worker.Output.Writer.TryWrite(
                    new ContextualRouteError(
                        target.TargetLanguage,
                        id,
                        "backlog"));
            }
        }
        return new ContextualEnqueueResult(plan, rejected);
    }

    /// <summary>
    /// Completes every target's input once and returns a task that finishes when each worker has
    /// drained its queue. Repeat calls share the same join task, and the caller's token only stops
    /// that caller's waiting, not the workers.
    /// </summary>
    public Task CompleteInputAsync(CancellationToken cancellationToken = default)
    {
        lock (inputGate)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(in disposed) != 0, this);
            if (inputCompletion is null)
            {
                inputCompleted = true;
                foreach (var worker in workers.Values)
                    worker.Input.Writer.TryComplete();
                inputCompletion = JoinCompletedInputAsync(stop.Token);
            }
            return inputCompletion.WaitAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Waits for every worker loop, then throws if disposal cancelled stop, so a join ended by
    /// disposal is not reported as a normal drain.
    /// </summary>
    private async Task JoinCompletedInputAsync(CancellationToken token)
    {
        await Task.WhenAll(workers.Values.Select(worker => worker.Loop)).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Returns the output stream for one target; an unknown language throws immediately instead of
    /// on first enumeration.
    /// </summary>
    public IAsyncEnumerable<ContextualRouteEvent> ReadTargetAsync(
        string targetLanguage,
        CancellationToken cancellationToken = default)
    {
        if (!workers.TryGetValue(targetLanguage, out var worker))
            throw new ArgumentException("Ngôn ngữ đích không có trong phiên.", nameof(targetLanguage));
        return ReadOutputAsync(worker, cancellationToken);
    }

    /// <summary>
    /// Output is created with SingleReader, so each target should be enumerated by one consumer at
    /// a time. Staged audio bytes are released as each audio event is handed over, which feeds both
    /// the queue snapshots and the supersession projection.
    /// </summary>
    private static async IAsyncEnumerable<ContextualRouteEvent> ReadOutputAsync(
        TargetWorker worker,
        [EnumeratorCancellation] CancellationToken token)
    {
        await foreach (var item in worker.Output.Reader.ReadAllAsync(token)
            .ConfigureAwait(false))
        {
            if (item is ContextualAudioEvent staged)
                Interlocked.Add(ref worker.StagedAudioBytes, -staged.Pcm.Length);
            yield return item;
        }
    }

    /// <summary>
    /// Bytes are counted before the write so audio waiting for room in a full output channel
    /// already counts as backlog, and the count is undone if the write is cancelled or fails.
    /// </summary>
    private static async Task WriteAudioAsync(
        TargetWorker worker,
        ContextualAudioEvent audio,
        CancellationToken token)
    {
        Interlocked.Add(ref worker.StagedAudioBytes, audio.Pcm.Length);
        try
        {
            await worker.Output.Writer.WriteAsync(audio, token).ConfigureAwait(false);
        }
        catch
        {
            Interlocked.Add(ref worker.StagedAudioBytes, -audio.Pcm.Length);
            throw;
        }
    }

    /// <summary>
    /// One loop per target: translations come from PrepareTranslationsAsync and are synthesized in
    /// order. With overlap enabled, the next translation is fetched while the current one is
    /// spoken; otherwise the fetch starts only after synthesis ends.
    /// </summary>
    private async Task ProcessTargetAsync(TargetWorker worker, CancellationToken cancellationToken)
    {
        // A private linked source lets the finally block stop the preparation iterator even when
        // stop has not fired.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        await using var preparation = PrepareTranslationsAsync(worker, lifetime.Token)
            .GetAsyncEnumerator(lifetime.Token);
        Task<bool>? next = null;
        try
        {
            // Every MoveNextAsync is held in next so that a fetch in flight at shutdown can be
            // awaited before the enumerator is disposed.
            next = preparation.MoveNextAsync().AsTask();
            while (await next.ConfigureAwait(false))
            {
                var ready = preparation.Current;
                next = null;
                // Starting the next fetch before synthesis is what lets translation and speech
                // overlap; Current must be read first because MoveNextAsync replaces it.
                if (overlapTranslationAndSpeech)
                    next = preparation.MoveNextAsync().AsTask();
                try
                {
                    await SynthesizeTranslationAsync(
                        worker,
                        ready,
                        lifetime.Token).ConfigureAwait(false);
                }
                finally
                {
                    // Retire exactly the consumed ready item only after this target finishes it.
                    Interlocked.Decrement(ref worker.OutstandingWork);
                }

                // In the sequential mode the fetch begins only now, after the current phrase has
                // been fully voiced.
                if (next is null)
                    next = preparation.MoveNextAsync().AsTask();
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        finally
        {
            // Cancelling lifetime first makes a pending fetch finish quickly; awaiting it
            // afterwards keeps the enumerator from being disposed while MoveNextAsync is still
            // running.
            await lifetime.CancelAsync().ConfigureAwait(false);
            // Drain an in-flight preparation fetch before the target shuts down.
            if (next is not null)
            {
                try { await next.ConfigureAwait(false); }
                catch { }
            }
            // A torn-down target has no pending-ready set; reopen its public capacity.
            Volatile.Write(ref worker.OutstandingWork, 0);
            // Completing output ends ReadTargetAsync streams for this target, whether the loop
            // drained normally, was cancelled or faulted.
            worker.Output.Writer.TryComplete();
        }
    }

    /// <summary>
    /// Turns queued work into ready translations for one target, running sequentially on that
    /// target's loop, which is what makes the worker's unlocked recent memory safe to touch here.
    /// Each dropped phrase gives back its own slot; each yielded item's slot is given back by the
    /// consumer after synthesis.
    /// </summary>
    private async IAsyncEnumerable<PreparedTranslation> PrepareTranslationsAsync(
        TargetWorker worker,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await foreach (var work in worker.Input.Reader.ReadAllAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            // Checked before any translation cost is spent; without an age limit nothing is ever
            // skipped here.
            if (maximumUnstartedAge is not null
                && SkipSupersededUnstarted(
                    work,
                    worker,
                    "catchup_skipped_before_translation"))
            {
                Interlocked.Decrement(ref worker.OutstandingWork);
                continue;
            }

            var (domain, script) = (work.Domain, work.Script);
            var scriptId = work.ScriptSegmentId;
            ScriptSegment? segment = null;
            // The resolved script segment is looked up by id and stays null when the plan has no
            // script segment.
            if (script is not null && scriptId is not null)
                segment = script.Segments.FirstOrDefault(item => item.Id == scriptId.Value);
            var sourceText = work.SourceText;
            if (work.Plan.PreparedText is { } reference)
            {
                // The packaged script contains this phrase. Do not send the same
                // text through a remote LLM and then have it asserted against the
                // text that was already supplied. Subtitle timing remains script-owned.
                ReportStage(work, worker.Target, "translation_start");
                ReportStage(work, worker.Target, "translation_first_text");
                ReportStage(work, worker.Target, "translation_received");
                // ReferenceCount here is the number of non-empty trimmed lines in the prepared
                // text, and no validation or correction runs on it.
                yield return new PreparedTranslation(
                    work,
                    reference,
                    reference
                        .Split(
                            '\n',
                            StringSplitOptions.TrimEntries |
                            StringSplitOptions.RemoveEmptyEntries)
                        .Length,
                    ValidationCount: 0,
                    ValidationFailureCount: 0,
                    CorrectionPassCount: 0,
                    SuppressAudio: false);
                continue;
            }
            // A WarnOnly plan carries neither prepared text nor a request, so nothing is sent for
            // translation.
            if (work.Plan.LiveRequest is not { } planned)
            {
                Interlocked.Decrement(ref worker.OutstandingWork);
                continue;
            }
            var semantic = work.SemanticRetriever;
            // A domain can exclude semantic retrieval for certain source languages; the match
            // ignores case.
            if (domain?.ExcludedSemanticSourceLanguages.Contains(
                    sourceLanguage,
                    StringComparer.OrdinalIgnoreCase) == true)
                semantic = null;
            // Semantic references exist only for high-accuracy domains with embeddings; otherwise
            // the planned examples stand alone.
            var references = semantic is null
                ? Array.Empty<ContextualExample>()
                : await semantic.RetrieveAsync(
                    sourceText,
                    domain?.HighAccuracySettings?.MaxRelevantExamples ?? 5,
                    cancellationToken).ConfigureAwait(false);
            // Reported even when no retrieval ran, so every live phrase has this stage.
            ReportStage(work, worker.Target, "retrieval_done");

            // A different profile or script, or a switch between domain and script answers, starts
            // a fresh target memory.
            worker.UseRecentContextFor(domain?.Id, script?.Id, domain is not null && script is null);
            // Planned examples come first, so when a retrieved example has the same source and
            // target pair, DistinctBy keeps the planned one. RecentContext runs before
            // RecentExamples, so entries older than two minutes are already pruned when the
            // examples are copied.
            var request = planned with
            {
                Examples = planned.Examples
                    .Concat(references)
                    .DistinctBy(example => (example.Source, example.Target))
                    .ToArray(),
                RecentConversationContext = worker.RecentContext(),
                RecentExamples = worker.RecentExamples()
            };
            // From here the phrase costs provider time, so every exit below must settle its
            // outstanding slot exactly once.
            ReportStage(work, worker.Target, "translation_start");
            string text;
            try
            {
                // The age limit selects the progress-budgeted path; otherwise one plain retry
                // under the worker's token is used.
                text = maximumUnstartedAge is null
                    ? await TranslateWithOneRetryAsync(
                        request,
                        work,
                        worker.Target,
                        cancellationToken).ConfigureAwait(false)
                    : await TranslateWithProgressBudgetAsync(
                        request,
                        work,
                        worker,
                        cancellationToken).ConfigureAwait(false);
            }
            catch (SupersededTranslationException)
            {
                // A superseded phrase was already reported as skipped, so it leaves quietly
                // without an error event.
                Interlocked.Decrement(ref worker.OutstandingWork);
                continue;
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // A phrase whose translation failed after its retry gives back its slot; the
                // target goes on with the next phrase.
                Interlocked.Decrement(ref worker.OutstandingWork);
                // Cancellation of the worker is not caught here, so it ends the iterator instead
                // of producing an error event.
                worker.Output.Writer.TryWrite(new ContextualRouteError(worker.Target, work.Id, "translation"));
                continue;
            }
            ReportStage(work, worker.Target, "translation_received");

            var validationCount = 0;
            var validationFailureCount = 0;
            var correctionCount = 0;
            // Example: with the 60 s default and a phrase enqueued 4 s ago, the correction retry
            // gets at most 56 s; once the budget is spent, the retry runs only under the worker
            // token.
            var remainingBudget = segmentTimeout -
                Stopwatch.GetElapsedTime(work.EnqueuedAt);
            // The correction retry shares the remaining segment budget.
            var budgetedRetry = (domain is { ThreeSecondTimeoutRetry: true } ||
                maximumUnstartedAge is not null) &&
                remainingBudget > TimeSpan.Zero;
            // The linked source exists only when a budgeted retry applies; otherwise the retry
            // uses the worker token directly.
            using var budget = budgetedRetry
                ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
                : null;
            budget?.CancelAfter(remainingBudget);
            var budgetToken = budget?.Token ?? cancellationToken;
            // Only domain answers without a script are validated. Every branch breaks except a
            // passing correction, which returns to the check once and then breaks, so the loop
            // runs at most twice.
            while (domain is not null && script is null)
            {
                // Each check is reported through ValidationObserved, and the correction flag marks
                // checks made after a retry.
                var validation = DomainTranslationValidation.Check(
                    request,
                    text,
                    domain.HighAccuracySettings);
                validationCount++;
                ObserveValidation(work.Id, request, text, validation, correctionCount > 0);
                if (validation.Passed) break;
                validationFailureCount++;
                ReportStage(work, worker.Target, "validation_failed");
                // Warning-only yields the failed text at once with SuppressAudio set, then clears
                // text so it is neither remembered nor yielded a second time.
                if (domain.ValidationPolicy == DomainValidationPolicy.WarningOnly)
                {
                    yield return new PreparedTranslation(
                        work, text, references.Count, validationCount,
                        validationFailureCount, correctionCount, true);
                    text = "";
                    break;
                }
                // Any policy other than warning-only or one retry fails the phrase on the first
                // failed validation; the empty text below gives back its slot.
                if (domain.ValidationPolicy != DomainValidationPolicy.RetryOnceThenReference)
                {
                    worker.Output.Writer.TryWrite(new ContextualRouteError(worker.Target, work.Id, "validation"));
                    text = "";
                    break;
                }
                // The retry sends the failed translation and the validator feedback with the
                // original request.
                correctionCount++;
                ReportStage(work, worker.Target, "retry_started");
                // Runner owns the one bounded correction retry.
                text = await TranslateWithOneRetryAsync(
                    request with {
                        PriorTranslation = text,
                        ValidationFeedback = validation.Feedback },
                    work, worker.Target, budgetToken).ConfigureAwait(false);
                // This count covers the correction check; a passing correction is checked again at
                // the loop head, where its observation is recorded and validationCount rises once
                // more.
                validationCount++;
                // The corrected text is validated once more; a second failure fails the phrase.
                if (!DomainTranslationValidation.Check(
                        request,
                        text,
                        domain.HighAccuracySettings).Passed)
                {
                    worker.Output.Writer.TryWrite(new ContextualRouteError(worker.Target, work.Id, "validation"));
                    text = "";
                    break;
                }
            }
            // Empty translations never enter recent memory or synthesis. They give back their
            // slot, unless a warning-only text was already yielded, whose consumer retires it.
            if (string.IsNullOrEmpty(text))
            {
                // A warning-only phrase was already yielded and its consumer will retire it; every
                // other empty result gives back its slot here.
                if (validationFailureCount == 0 || domain!.ValidationPolicy != DomainValidationPolicy.WarningOnly)
                    Interlocked.Decrement(ref worker.OutstandingWork);
                continue;
            }
            // Only a validated or unvalidated live translation enters memory; prepared script text
            // and warning-only text do not.
            worker.Remember(sourceText, text);
            // Domain answers without a script are marked SuppressAudio; the flag blocks cache
            // lookup and cached replay below and marks the phrase for cadence tracking.
            yield return new PreparedTranslation(
                work with { Domain = domain, Script = script },
                text,
                references.Count,
                validationCount,
                validationFailureCount,
                correctionCount,
                SuppressAudio: domain is not null && script is null);
        }
    }

    /// <summary>
    /// Publishes the text event, then decides whether audio still makes sense: it may skip a late
    /// phrase, replay cached script audio, or stream fresh synthesis. Each path, including early
    /// returns and failures, ends with an audio-completed event for the phrase.
    /// </summary>
    private async Task SynthesizeTranslationAsync(
        TargetWorker worker,
        PreparedTranslation ready,
        CancellationToken cancellationToken)
    {
        var work = ready.Work;
        var text = ready.Text;
        var referenceCount = ready.ReferenceCount;
        var validationCount = ready.ValidationCount;
        var validationFailureCount = ready.ValidationFailureCount;
        var correctionCount = ready.CorrectionPassCount;
        var suppressAudio = ready.SuppressAudio;
        // The synthesis token is a separate linked source only when an age limit is configured;
        // otherwise synthesis runs under the worker token.
        using var synthesisLifetime = maximumUnstartedAge is null
            ? null
            : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var synthesisToken = synthesisLifetime?.Token ?? cancellationToken;

        // Telemetry from the speech provider is forwarded with handler exceptions swallowed.
        void ReportTelemetry(TtsSynthesisTelemetry telemetry)
        {
            // A cancellation seen on the synthesis token but not on the worker token is reported
            // as a timeout instead of a cancellation.
            if (telemetry.ErrorType == "cancelled" &&
                synthesisToken.IsCancellationRequested &&
                !cancellationToken.IsCancellationRequested)
            {
                telemetry = telemetry with { ErrorType = "timeout" };
            }
            try { TtsTelemetryRecorded?.Invoke(telemetry); }
            catch { }
        }

        // The script segment is resolved again from the work's own script, so a later context
        // switch does not change which cached audio applies.
        var segment = work.ScriptSegmentId is { } scriptSegmentId
            ? work.Script?.Segments.FirstOrDefault(item => item.Id == scriptSegmentId)
            : null;
        // Cache lookup needs a script, a cache, a user and a resolved segment whose prepared
        // translation is the text being spoken; the speech provider names the candidate keys.
        var cacheKeys = work.Script is { } script &&
            audioCache is not null && userId is not null && segment is not null &&
            segment.PreparedTranslations.TryGetValue(work.Plan.TargetLanguage, out var prepared) &&
            prepared.Text == text
            ? ScriptPreparedAudioCache.Candidates(
                script.Id, segment.Id, work.Plan.TargetLanguage, prepared,
                speech.ForPreparedAudio(script.PreparedAudioTtsQuality, script.AudioSpeechStyle),
                script.VoiceForTarget(work.Plan.TargetLanguage))
            : null;
        // Stays null unless a cache key produced non-empty audio; null selects fresh synthesis.
        byte[]? cachedAudio = null;
        try
        {
            // The text is published before any audio decision, so a phrase skipped for audio is
            // still shown.
            await worker.Output.Writer.WriteAsync(
                new ContextualTextEvent(
                    work.Plan.TargetLanguage,
                    work.Id,
                    work.SourceText,
                    text,
                    work.Plan.PreparedText is not null),
                cancellationToken).ConfigureAwait(false);
            // A target already behind its live deadline must not replay late cache audio.
            if (SkipSupersededUnstarted(
                work,
                worker,
                "catchup_skipped_after_translation"))
            {
                return;
            }
            // Cadence records suppressed and non-script phrases; script segments are left out.
            if (suppressAudio || work.ScriptSegmentId is null)
            {
                // Cadence uses the source's final time when timing was supplied and otherwise the
                // enqueue time.
                worker.SpeechCadence.ObserveFinal(
                    work.SourceTiming?.FinalAt ?? work.EnqueuedAt,
                    work.SourceTiming?.FirstTranscriptAt);
            }
            if (!suppressAudio && cacheKeys is not null)
            {
                // A target that has already fallen behind must not spend another cached
                // replay on an obsolete phrase while fresh audio waits behind it.
                if (SkipSupersededUnstarted(
                    work, worker, "catchup_skipped_before_cache"))
                {
                    return;
                }
                // The first candidate key that holds audio wins.
                cachedAudio = cacheKeys
                    .Select(key => audioCache!.TryRead(userId!, key))
                    .FirstOrDefault(pcm => pcm is { Length: > 0 });
            }
            // Once the cache has missed, the phrase gets one more supersession check before
            // synthesis is paid for.
            if (cachedAudio is null && maximumUnstartedAge is not null
                && SkipSupersededUnstarted(
                    work,
                    worker,
                    "catchup_skipped_before_tts"))
            {
                return;
            }
            // Reported for both cached and fresh audio, so latency stages line up across both
            // paths.
            ReportStage(work, worker.Target, "tts_request_start");
            if (cachedAudio is null)
            {
                // ActiveTts counts synthesis streams in flight for the queue snapshot; the finally
                // below undoes it even if streaming throws.
                Interlocked.Increment(ref worker.ActiveTts);
                try
                {
                    var firstAudioFrame = true;
                    await foreach (var pcm in speech.SynthesizeAsync(
                        new TtsSynthesisRequest(
                            text,
                            work.Plan.TargetLanguage,
                            speech.ResolveVoice(work.Script?.VoiceForTarget(work.Plan.TargetLanguage)),
                            work.Id,
                            ReportTelemetry),
                        synthesisToken).ConfigureAwait(false))
                    {
                        // Empty frames are passed on but do not count as first audio.
                        if (firstAudioFrame && pcm.Length > 0)
                        {
                            firstAudioFrame = false;
                            ReportStage(
                                work,
                                worker.Target,
                                "tts_first_audio");
                            ReportStage(
                                work,
                                worker.Target,
                                "tts_first_audio_ready");
                        }
                        // Audio is written under the worker token, not the synthesis token, so a
                        // full output channel holds synthesis back until the consumer reads.
                        await WriteAudioAsync(
                            worker,
                            new ContextualAudioEvent(
                                work.Plan.TargetLanguage,
                                work.Id,
                                pcm.ToArray()),
                            cancellationToken);
                    }
                }
                finally
                {
                    Interlocked.Decrement(ref worker.ActiveTts);
                }
                ReportStage(work, worker.Target, "tts_generation_completed");
            }
            else
            {
                // The cached segment is replayed whole; first audio is reported before it is
                // written to output.
                ReportStage(work, worker.Target, "tts_first_audio");
                ReportStage(
                    work,
                    worker.Target,
                    "tts_first_audio_ready");
                // Cached audio is written only when not suppressed, although the first-audio
                // stages above are still reported.
                if (!suppressAudio)
                    await WriteAudioAsync(
                        worker,
                        new ContextualAudioEvent(work.Plan.TargetLanguage,
                            work.Id, cachedAudio),
                        cancellationToken);
            }
            try
            {
                // Usage counts synthesized characters only for fresh audio and 0 for cached
                // replay; handler exceptions are swallowed.
                UsageRecorded?.Invoke(new ContextualUsageEvent(
                    work.Id,
                    work.Script is not null ? "script" : "domain",
                    work.Plan.TargetLanguage,
                    work.Domain?.Quality ?? DomainTranslationQuality.Default,
                    work.SourceText.Length,
                    text.Length,
                    referenceCount,
                    validationFailureCount,
                    correctionCount,
                    cachedAudio is null ? text.Length : 0,
                    validationCount,
                    SourceLanguage: sourceLanguage));
            }
            catch { }
            // The write and done stages are recorded only for fresh synthesis.
            if (cachedAudio is null)
            {
                ReportStage(work, worker.Target, "write_audio_done");
                ReportStage(work, worker.Target, "translator_done");
            }
        }
        finally
        {
            // The phrase's audio ends here on every path, so routes can mark its last read.
            worker.Output.Writer.TryWrite(
                new ContextualAudioCompleted(work.Plan.TargetLanguage, work.Id));
        }
    }

    private bool HasContinuingSpeech(long origin)
    {
        try { return hasContinuingSourceSpeech?.Invoke(origin) == true; }
        catch { return false; }
    }

    /// <summary>
    /// Decides whether a phrase not yet voiced should be dropped, reporting stage and returning
    /// true when it is. It applies only with an age limit, and only when a different phrase is
    /// already queued behind it or, with a projected-start limit, newer source activity is reported
    /// since its origin.
    /// </summary>
    private bool SkipSupersededUnstarted(
        SegmentWork work,
        TargetWorker worker,
        string stage)
    {
        if (maximumUnstartedAge is not TimeSpan age)
            return false;
        var sourceTiming = work.SourceTiming;
        // The origin is the source's final time when it is positive and not later than the enqueue
        // time; any other value falls back to the enqueue time.
        var origin = sourceTiming is not null &&
            sourceTiming.FinalAt > 0 &&
            sourceTiming.FinalAt <= work.EnqueuedAt
                ? sourceTiming.FinalAt
                : work.EnqueuedAt;
        // Without a queued successor, only newer source activity under a projected
        // start limit can make this phrase obsolete.
        if (!(worker.Input.Reader.TryPeek(out var successor) && successor.Id != work.Id)
            && (maximumProjectedStartDelay is null
                || hasNewerSourceActivity?.Invoke(origin) != true))
        {
            return false;
        }

        // Below the age limit, use elapsed source time plus the estimated playback backlog.
        var elapsed = Stopwatch.GetElapsedTime(origin);
        // At or past the age limit a phrase with a successor or newer activity is always skipped;
        // below it, only the projected-start rule can skip it.
        if (elapsed < age)
        {
            if (maximumProjectedStartDelay is not TimeSpan maximumStart)
                return false;
            var reportedPendingMs = pendingPlaybackDurationMs?.Invoke(worker.Target) ?? 0;
            // A non-finite playback figure from the callback is treated as zero, and a negative
            // one adds nothing below.
            if (!double.IsFinite(reportedPendingMs))
                reportedPendingMs = 0;
            var stagedBytes = Math.Max(0, Interlocked.Read(in worker.StagedAudioBytes));
            // Example: 2 000 ms elapsed, 96 000 staged bytes at 48 kHz with BlockAlign 2 (1 000
            // ms) and 2 500 ms reported give 2 000 + 3 500 + 1 000 = 6 500, so a 6 000 ms limit
            // skips the phrase.
            var pendingMs = 1_000d * stagedBytes / speech.OutputFormat.BlockAlign /
                speech.OutputFormat.SampleRate + Math.Max(0d, reportedPendingMs);
            // A full second of projected overrun is required before the phrase is skipped.
            if (elapsed.TotalMilliseconds + pendingMs + 1_000 < maximumStart.TotalMilliseconds)
                return false;
        }
        ReportStage(work, worker.Target, stage);
        return true;
    }

    /// <summary>
    /// Runs the translation and retries it once on any failure that is not caller cancellation. The
    /// second try uses the reconnect-aware provider method when one is available, so reconnect
    /// progress can extend a progress budget.
    /// </summary>
    private async Task<string> TranslateWithOneRetryAsync(
        ContextualTranslationRequest request,
        SegmentWork work,
        string targetLanguage,
        CancellationToken cancellationToken,
        Action? firstTextProgress = null,
        Action? reconnectProgress = null)
    {
        // Shared by both tries, so first-text progress and its stage are reported at most once per
        // call.
        var notified = 0;
        var retrying = false;
        // Ignores non-positive timestamps and anything after cancellation, so an abandoned request
        // cannot extend a deadline.
        void ReportFeedback(long timestamp)
        {
            if (timestamp <= 0
                || cancellationToken.IsCancellationRequested
                || Interlocked.Exchange(ref notified, 1) != 0)
                return;
            firstTextProgress?.Invoke();
            ReportStage(work, targetLanguage, "translation_first_text", timestamp);
        }
        async Task<string> Operation()
        {
            // The reconnect path is chosen only on the retry; the first try uses first-text
            // reporting when the provider has it, or the plain call.
            var operation = retrying &&
                translator is IContextualReconnectTranslationProvider reconnect
                ? reconnect.TranslateWithReconnectProgressAsync(
                    request,
                    ReportFeedback,
                    timestamp =>
                    {
                        if (timestamp > 0 && !cancellationToken.IsCancellationRequested)
                            reconnectProgress?.Invoke();
                    },
                    cancellationToken)
                : translator is IContextualFirstTextTranslationProvider first
                    ? first.TranslateWithFirstTextAsync(
                        request,
                        ReportFeedback,
                        cancellationToken)
                    : translator.TranslateAsync(request, cancellationToken);
            // WaitAsync lets the caller stop waiting at cancellation even if the provider ignores
            // the token.
            try { return await operation.WaitAsync(cancellationToken).ConfigureAwait(false); }
            finally
            {
                // A cancelled request may still fault after its caller stops listening.
                // Join it only on cancellation; waiting after a success would add live latency.
                if ((maximumUnstartedAge is not null ||
                        overlapTranslationAndSpeech)
                    && cancellationToken.IsCancellationRequested)
                {
                    try { await operation.ConfigureAwait(false); }
                    catch { }
                }
            }
        }
        // The filter keeps caller cancellation and deadline expiry from triggering the retry; a
        // second failure propagates.
        try { return await Operation().ConfigureAwait(false); }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            retrying = true;
            ReportStage(work, targetLanguage, "translation_retry");
            return await Operation().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Stamps a stage with the given timestamp or the current one, classifying the phrase as
    /// script, high-accuracy domain or plain domain; handler exceptions are swallowed.
    /// </summary>
    private void ReportStage(SegmentWork work, string targetLanguage, string stage, long? timestamp = null)
    {
        var quality = work.Domain?.Quality ?? DomainTranslationQuality.Default;
        var domain = work.Script is not null ? "script" : quality == DomainTranslationQuality.HighAccuracy ? "domain-high-accuracy" : "domain";
        try { StageTimestampRecorded?.Invoke(new ContextualStageTimestamp(work.Id, targetLanguage, stage, timestamp ?? Stopwatch.GetTimestamp(), null, new ContextualSegmentMetadata(sourceLanguage, domain, quality))); }
        catch { }
    }

    public ValueTask DisposeAsync()
    {
        // The first call creates the disposal task and later calls return the same one. Under
        // inputGate, its synchronous start sets disposed and completes input before any concurrent
        // enqueue can continue.
        lock (inputGate) return new ValueTask(disposal ??= DisposeCoreAsync());
    }

    /// <summary>
    /// Stops all workers, discards anything still queued, then closes provider sessions. Everything
    /// before the first await runs while DisposeAsync still holds inputGate.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        Volatile.Write(ref disposed, 1);
        inputCompleted = true;
        // Cancelling stop ends every worker loop and makes a pending CompleteInputAsync join
        // throw.
        stop.Cancel();
        foreach (var worker in workers.Values)
            worker.Input.Writer.TryComplete();
        // Only cancellation is swallowed here; a loop that faulted for another reason makes
        // disposal throw before the channels are drained or the sessions closed.
        try { await Task.WhenAll(workers.Values.Select(worker => worker.Loop)); }
        catch (OperationCanceledException) { }
        foreach (var worker in workers.Values)
        {
            while (worker.Input.Reader.TryRead(out _));
            // Discarded audio releases its staged bytes, so snapshots taken after disposal do not
            // show phantom backlog.
            while (worker.Output.Reader.TryRead(out var discarded))
            {
                if (discarded is ContextualAudioEvent staged)
                    Interlocked.Add(ref worker.StagedAudioBytes, -staged.Pcm.Length);
            }
        }
        stop.Dispose();
        try
        {
            // The speech session is closed in the finally, so it is closed even when closing the
            // translator session throws.
            if (translator is IContextualTranslationSessionLifecycle translatorLifecycle)
                await translatorLifecycle.CloseSessionAsync().ConfigureAwait(false);
        }
        finally
        {
            if (speech is ISpeechSessionLifecycle speechLifecycle)
                await speechLifecycle.CloseSessionAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Forwards one validation check result with a timestamp; handler exceptions are swallowed.
    /// </summary>
    private void ObserveValidation(
        Guid segmentId,
        ContextualTranslationRequest request,
        string translation,
        DomainValidationResult validation,
        bool correction)
    {
        try
        {
            ValidationObserved?.Invoke(new ContextualValidationObservation(
                segmentId,
                request,
                translation,
                validation.Passed,
                validation.Feedback,
                correction,
                Stopwatch.GetTimestamp()));
        }
        catch { }
    }

    /// <summary>
    /// Snapshot of one phrase for one target, fixed at enqueue time; EnqueuedAt is a Stopwatch
    /// timestamp used by every age and budget calculation.
    /// </summary>
    private sealed record SegmentWork(
        Guid Id,
        string SourceText,
        TranslationTargetPlan Plan,
        Guid? ScriptSegmentId,
        ScriptTranslationRoute? ScriptRoute,
        DomainTranslationProfile? Domain,
        ScriptTranslationProfile? Script,
        SemanticDomainExampleRetriever? SemanticRetriever,
        long EnqueuedAt,
        ContextualSourceTiming? SourceTiming);

    /// <summary>
    /// A translation ready to voice, carrying the counts that feed the usage event and whether
    /// audio is suppressed.
    /// </summary>
    private sealed record PreparedTranslation(
        SegmentWork Work,
        string Text,
        int ReferenceCount,
        int ValidationCount,
        int ValidationFailureCount,
        int CorrectionPassCount,
        bool SuppressAudio);

    /// <summary>
    /// Per-target state: the two channels, the counters read with Interlocked or Volatile by
    /// snapshots, and the recent translation memory, which only the preparation iterator touches.
    /// </summary>
    private sealed class TargetWorker
    {
        /// <summary>
        /// Input capacity; EnqueueFinalCore admits one more outstanding phrase than this to cover
        /// the phrase already being worked.
        /// </summary>
        public const int Capacity = 32;
        public readonly ContextualSpeechCadence SpeechCadence;
        /// <summary>
        /// Public fields so Interlocked and Volatile can take them by reference; OutstandingWork is
        /// reset to zero when the loop ends.
        /// </summary>
        public int ActiveTts;
        public int OutstandingWork;
        public long StagedAudioBytes;
        public long RejectedSegments;
        /// <summary>
        /// At most three recent source and translation pairs, each stamped with the UTC time it was
        /// remembered.
        /// </summary>
        private readonly Queue<(DateTimeOffset At, string Source, string Translation)> recent = new();
        /// <summary>
        /// Identifies which domain, script and mode the memory belongs to; a change clears the
        /// memory.
        /// </summary>
        private (Guid? DomainId, Guid? ScriptId, bool DomainOnly) recentContextKey;
        /// <summary>
        /// Replaced by the running loop in the runner's constructor; CompletedTask only covers the
        /// moment before that.
        /// </summary>
        public Task Loop;

        public TargetWorker(string target, int cadenceFinals)
        {
            SpeechCadence = new ContextualSpeechCadence(cadenceFinals);
            Target = target;
            // Bounded input in Wait mode, so TryWrite returns false instead of blocking when 32
            // phrases are queued.
            Input = Channel.CreateBounded<SegmentWork>(new BoundedChannelOptions(Capacity)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait
            });
            // Output has several writers, since enqueue-time errors come from caller threads while
            // the loop writes text and audio.
            Output = Channel.CreateBounded<ContextualRouteEvent>(new BoundedChannelOptions(64)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait
            });
            Loop = Task.CompletedTask;
        }
        public string Target { get; }
        public Channel<SegmentWork> Input { get; }
        public Channel<ContextualRouteEvent> Output { get; }

        /// <summary>
        /// Clears memory when the domain id, script id or domain-only flag differs from the
        /// previous phrase's. The initial key is all null and false, which matches a first phrase
        /// with no domain or script.
        /// </summary>
        public void UseRecentContextFor(
            Guid? domainId,
            Guid? scriptId,
            // Domain and Standard Mode answers must not share one target memory.
            bool domainOnly)
        {
            var next = (domainId, scriptId, domainOnly);
            // The tuple comparison covers all three parts, so the same domain with and without a
            // script counts as different.
            if (EqualityComparer<(Guid?, Guid?, bool)>.Default
                    .Equals(recentContextKey, next))
                return;
            // A different profile or script must not inherit the old target memory.
            recent.Clear();
            recentContextKey = next;
        }

        /// <summary>
        /// Prunes entries older than two minutes as a side effect, then joins the rest one per
        /// line, oldest first.
        /// </summary>
        public string RecentContext()
        {
            while (recent.Count > 0 && DateTimeOffset.UtcNow - recent.Peek().At > TimeSpan.FromMinutes(2))
                recent.Dequeue();
            return string.Join("\n", recent.Select(item => $"{item.Source} → {item.Translation}"));
        }
        /// <summary>
        /// Does no pruning of its own; it reflects whatever RecentContext last left in the queue.
        /// </summary>
        public IReadOnlyList<ContextualExample> RecentExamples() =>
            recent.Select(item => new ContextualExample(item.Source, item.Translation)).ToArray();

        /// <summary>
        /// Adds the newest pair, then drops the oldest until there are at most three and the joined
        /// context fits its size limits.
        /// </summary>
        public void Remember(string source, string translation)
        {
            recent.Enqueue((DateTimeOffset.UtcNow, source, translation));
            // Both limits come down to at most 1 200 characters; for example, 1 201 characters
            // gives (1 201 + 3) / 4 = 301, which exceeds 300. A single pair longer than the limit
            // is dropped too, leaving the memory empty.
            while (recent.Count > 3 || RecentContext().Length > 1_200 || (RecentContext().Length + 3) / 4 > 300)
                recent.Dequeue();
        }
    }
}
