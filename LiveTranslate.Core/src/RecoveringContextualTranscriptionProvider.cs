/*
 * Wraps a realtime transcription provider so that, once voiced audio has been sent and no
 * transcript text follows in time, the session first asks the server for progress and then swaps
 * in a freshly connected session. ConnectAsync opens the first session and gives a Connection a
 * reopen delegate that fetches a new credential for each replacement. SendAudioAsync forwards
 * frames, tracks speech by loudness and, when the wait runs out, starts RecoverAsync on a
 * background task. ReadUpdatesAsync resets the recovery count whenever new text arrives and
 * reattaches to the new session after a swap. progressGate guards shared timing state, while
 * sendGate serializes sends, recovery and ending.
 */
namespace LiveTranslate.Core;

/// <summary>Bounds waiting after speech grows while the server emits no STT progress, then
/// replaces only a connection that produced no transcript since confirmation.</summary>
public sealed class RecoveringContextualTranscriptionProvider : IRealtimeTranscriptionProvider {
    private readonly IRealtimeTranscriptionProvider inner;
    private readonly Func<Func<CancellationToken, Task<string>>> freshCredentialScope;
    private readonly IDiagnosticLog diagnostics;
    private readonly TimeProvider clock;
    private readonly TimeSpan? progressTimeoutOverride;
    private readonly TimeSpan? startupReplacementTimeoutOverride;

    /// <summary>
    /// Null overrides are resolved only in ConnectAsync, so an invalid timeout surfaces when a
    /// connection is opened, not here.
    /// </summary>
    public RecoveringContextualTranscriptionProvider(IRealtimeTranscriptionProvider inner,
        Func<Func<CancellationToken, Task<string>>> freshCredentialScope,
        IDiagnosticLog? diagnostics = null, TimeProvider? timeProvider = null,
        TimeSpan? progressTimeout = null, TimeSpan? startupReplacementTimeout = null) {
        this.inner = inner;
        this.freshCredentialScope = freshCredentialScope;
        this.diagnostics = diagnostics ?? NullDiagnosticLog.Instance;
        this.clock = timeProvider ?? TimeProvider.System;
        progressTimeoutOverride = progressTimeout;
        startupReplacementTimeoutOverride = startupReplacementTimeout;
    }

    public PcmFormat InputFormat => inner.InputFormat;
    public TranscriptionProviderCapabilities Capabilities => inner.Capabilities;
    public IReadOnlyList<SessionProviderReconnectSnapshot> ReconnectSnapshots => inner.ReconnectSnapshots;

    public async Task<IRealtimeTranscriptionSession> ConnectAsync(string credential,
        TranscriptionSetup setup, CancellationToken cancellationToken = default) {
        // The progress timeout defaults to 7 seconds; zero or negative throws before any
        // connection is made.
        var timeout = progressTimeoutOverride ?? TimeSpan.FromSeconds(7);
        if (timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException("progressTimeout");
        // The startup budget defaults to twice the timeout, e.g. 14 seconds for the default 7; an
        // override shorter than the timeout is rejected.
        var startupBudget = startupReplacementTimeoutOverride ?? timeout + timeout;
        if (startupBudget < timeout)
            throw new ArgumentOutOfRangeException("startupReplacementTimeout");
        // freshCredentialScope runs once per ConnectAsync, so every replacement of this connection
        // draws on that one credential source, while the first session uses the caller's
        // credential.
        var freshCredential = freshCredentialScope();
        var first = await inner.ConnectAsync(credential, setup, cancellationToken)
            .ConfigureAwait(false);
        // Each reopen fetches a new credential under the recovery deadline token and connects with
        // the same setup as the first session.
        Func<CancellationToken, Task<IRealtimeTranscriptionSession>> reopen = async token => {
            var provider = inner;
            var replacementCredential = await freshCredential(token).ConfigureAwait(false);
            return await provider.ConnectAsync(replacementCredential, setup, token)
                .ConfigureAwait(false);
        };
        return new Connection(first, reopen, diagnostics, clock, timeout, startupBudget,
            InputFormat.SampleRate);
    }

    /// <summary>
    /// current is swapped by RecoverAsync, so readers take it with Volatile.Read and compare
    /// references to notice a swap.
    /// </summary>
    private sealed class Connection(IRealtimeTranscriptionSession initial,
        Func<CancellationToken, Task<IRealtimeTranscriptionSession>> reopen,
        IDiagnosticLog log, TimeProvider clock, TimeSpan timeout, TimeSpan startupBudget,
        int inputSampleRate)
        : IRealtimeTranscriptionSession, ITranscriptionProgressRecoveryStatus {
        private IRealtimeTranscriptionSession current = initial;
        private readonly CancellationTokenSource lifetime = new();
        private readonly SemaphoreSlim sendGate = new(1, 1);
        private readonly SemaphoreSlim readGate = new(1, 1);
        private readonly object progressGate = new();
        /// <summary>
        /// Holds the session being replaced until the new one is installed, so disposal still
        /// closes it if the replacement is interrupted.
        /// </summary>
        private readonly List<IRealtimeTranscriptionSession> retired = [];
        /// <summary>
        /// Timestamps come from clock.GetTimestamp and are compared with GetElapsedTime;
        /// droppedSamples counts samples of frames discarded during recovery.
        /// </summary>
        private long firstSpeech, lastProgress, lastAction, progressVersion, droppedSamples;
        private long progressRequests, freshConnections;
        private double voicedSeconds;
        private string lastText = "";
        /// <summary>
        /// actions counts recovery steps since the last new text; reading, ending, disposing and
        /// replaced are 0/1 flags set through Interlocked or Volatile.
        /// </summary>
        private int actions, reading, ending, disposing, replaced;
        private bool hasSpeech, replacing;
        private Task? recovery;
        private Task? disposal;
        private Exception? recoveryFailure;

        /// <summary>
        /// True once a recovery action has fired for the current speech and either some text was
        /// seen before or the first speech is older than the timeout.
        /// </summary>
        public bool AwaitingProgress { get {
            lock (progressGate) return actions > 0 && hasSpeech
                && (lastText.Length > 0 || clock.GetElapsedTime(firstSpeech) >= timeout); } }
        public bool RecoveryInFlight { get { lock (progressGate) return recovery is { IsCompleted: false }; } }
        public bool Failed { get { lock (progressGate) return recoveryFailure is not null; } }

        /// <summary>
        /// If current changes between the two reads, the value belongs to a retired session, so
        /// null is returned instead.
        /// </summary>
        public bool? TransportConnected {
            get {
                var session = Volatile.Read(ref current);
                var connected = session.TransportConnected;
                return ReferenceEquals(session, Volatile.Read(ref current)) ? connected : null;
            }
        }
        /// <summary>
        /// Reported only while no session was replaced and no audio was dropped, since after either
        /// the inner session has not received all audio sent to this connection.
        /// </summary>
        public bool SupportsFiniteInputCompletion =>
            Volatile.Read(ref replaced) == 0 && Interlocked.Read(ref droppedSamples) == 0
            && Volatile.Read(ref current).SupportsFiniteInputCompletion;

        public async Task SendAudioAsync(AudioFrame frame, CancellationToken cancellationToken) {
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposing) != 0, this);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
            linked.Token.ThrowIfCancellationRequested();
            if (Volatile.Read(ref ending) != 0)
                throw new InvalidOperationException("Input nhận dạng đã kết thúc.");
            // A stored recovery failure makes every later send throw with it as the inner
            // exception; while recovery runs, frames are counted and discarded rather than queued.
            lock (progressGate) {
                if (recoveryFailure is not null)
                    throw new IOException("Nhận dạng lời nói không phục hồi được.", recoveryFailure);
                if (recovery is { IsCompleted: false }) {
                    // Avoid unbounded memory while a recovery is in flight.
                    Interlocked.Add(ref droppedSamples, frame.SampleCount);
                    return;
                }
            }
            // sendGate keeps the frame off a session that RecoverAsync is querying or replacing;
            // ending is checked again because EndAudioStreamAsync may have set it while this call
            // waited.
            await sendGate.WaitAsync(linked.Token).ConfigureAwait(false);
            try {
                if (Volatile.Read(ref ending) != 0)
                    throw new InvalidOperationException("Input nhận dạng đã kết thúc.");
                await Volatile.Read(ref current).SendAudioAsync(frame, linked.Token).ConfigureAwait(false);
                var now = clock.GetTimestamp();
                lock (progressGate) {
                    // Frames with RMS of at least 0.006 count as speech; the first one fixes
                    // firstSpeech until a final transcript clears hasSpeech.
                    if (frame.MeasureRms() >= 0.006) {
                        if (!hasSpeech) { hasSpeech = true; firstSpeech = now; }
                        voicedSeconds += frame.Duration.TotalSeconds;
                    }
                    // The wait is measured from the latest of first speech, last new text and last
                    // recovery action, so each action restarts the clock.
                    var observedProgress = Math.Max(firstSpeech, Math.Max(lastProgress, lastAction));
                    // Before any text or action the wait is the timeout capped at 3 seconds: a 7
                    // second timeout gives 3, a 2 second timeout gives 2.
                    var wait = lastText.Length == 0 && actions == 0
                        ? TimeSpan.FromSeconds(Math.Min(3d, timeout.TotalSeconds)) : timeout;
                    // After the first action with still no text, the wait is what remains of
                    // startupBudget since first speech: with a 14 second budget and the action 5
                    // seconds after first speech, the wait is 9 seconds, so the second action
                    // comes 14 seconds after first speech.
                    if (lastText.Length == 0 && actions == 1) {
                        var remaining = startupBudget - clock.GetElapsedTime(firstSpeech, observedProgress);
                        wait = remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
                    }
                    // Recovery needs speech, at least 1.5 seconds of voiced audio in total and the
                    // full wait elapsed; otherwise the frame is just sent.
                    if (!hasSpeech || voicedSeconds < 1.5 || clock.GetElapsedTime(observedProgress, now) < wait)
                        return;
                    // Four actions without text are allowed; the fifth trigger stores a
                    // TimeoutException that fails this send and every later one.
                    if (actions >= 4) {
                        recoveryFailure = new TimeoutException("Có âm thanh nhưng không nhận được văn bản sau các lần phục hồi.");
                        throw recoveryFailure;
                    }
                    // The captured progressVersion lets RecoverAsync skip its action if text
                    // arrived between scheduling and running it.
                    var action = actions++;
                    var version = progressVersion;
                    lastAction = now;
                    recovery = Task.Run(() => RecoverAsync(action, version));
                }
            } finally { sendGate.Release(); }
        }

        /// <summary>
        /// Holds sendGate for the whole action so no frame reaches a session being queried or
        /// replaced; its outer finally restamps lastAction on completion, so the next wait starts
        /// after the action ends rather than when it was scheduled.
        /// </summary>
        private async Task RecoverAsync(int action, long version) {
            try {
                await sendGate.WaitAsync(lifetime.Token).ConfigureAwait(false);
                try {
                    lock (progressGate)
                        if (progressVersion != version || Volatile.Read(ref ending) != 0) return;
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    // Each action, the reopen included, gets 15 seconds before the deadline token
                    // cancels it.
                    deadline.CancelAfter(TimeSpan.FromSeconds(15));
                    // Actions 0 and 2 request progress and actions 1 and 3 replace the session; a
                    // session without progress control yields false and only the observation is
                    // logged.
                    if (action % 2 == 0) {
                        var ok = current is ITranscriptionProgressControl control
                            && await control.RequestProgressAsync(deadline.Token).ConfigureAwait(false);
                        if (ok) Interlocked.Increment(ref progressRequests);
                        Observe("contextual.stt_progress_requested", ok);
                        return;
                    }
                    // The version is checked again before committing; setting replacing makes
                    // IsRetiring true so the reader leaves the old session.
                    lock (progressGate) {
                        if (progressVersion != version) return;
                        replacing = true;
                        retired.Add(current);
                    }
                    // The old session is disposed before reopening, so two inner sessions are not
                    // open at once; if reopen throws, current still refers to the disposed session
                    // and the failure is stored below.
                    await current.DisposeAsync().ConfigureAwait(false);
                    var next = await reopen(deadline.Token).ConfigureAwait(false);
                    // If the connection was disposed during reopen, the new session is closed and
                    // cancellation is thrown, which the catch filter lets pass without storing a
                    // failure.
                    if (lifetime.IsCancellationRequested) {
                        await next.DisposeAsync().ConfigureAwait(false);
                        lifetime.Token.ThrowIfCancellationRequested();
                    }
                    // Installing next, clearing retired and resetting replacing under one lock
                    // gives the reader a consistent view of the swap.
                    lock (progressGate) {
                        Volatile.Write(ref current, next);
                        retired.Clear();
                        replacing = false;
                        Volatile.Write(ref replaced, 1);
                        Interlocked.Increment(ref freshConnections);
                    }
                    Observe("contextual.stt_fresh_connection", true);
                } finally { sendGate.Release(); }
            } catch (Exception ex) when (!lifetime.IsCancellationRequested) {
                lock (progressGate) recoveryFailure = ex;
                Observe("contextual.stt_recovery_failed", false);
                throw;
            } finally { lock (progressGate) lastAction = clock.GetTimestamp(); }
        }

        /// <summary>
        /// A session counts as retiring while a replacement is under way or once another session is
        /// current.
        /// </summary>
        private bool IsRetiring(IRealtimeTranscriptionSession observed) {
            lock (progressGate) return replacing || !ReferenceEquals(observed, current);
        }

        public async IAsyncEnumerable<TranscriptionUpdate> ReadUpdatesAsync(
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken) {
            // A second reader throws instead of sharing the enumeration.
            if (Interlocked.Exchange(ref reading, 1) != 0)
                throw new InvalidOperationException("Chỉ được đọc một luồng nhận dạng.");
            using var merged = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
            while (true) {
                var session = Volatile.Read(ref current);
                // Each outer pass reads from the session current at its start; after a swap the
                // loop reattaches to the new one.
                var enumerator = session.ReadUpdatesAsync(merged.Token).GetAsyncEnumerator(merged.Token);
                try {
                    while (true) {
                        // readGate is held only around MoveNextAsync, so DisposeCoreAsync can wait
                        // out a read step in progress.
                        await readGate.WaitAsync(merged.Token).ConfigureAwait(false);
                        bool hasNext;
                        try {
                            try { hasNext = await enumerator.MoveNextAsync().ConfigureAwait(false); }
                            catch (Exception) when (!merged.IsCancellationRequested && IsRetiring(session)) {
                                // A read that fails after this session was retired is expected.
                                break;
                            }
                        } finally { readGate.Release(); }
                        // End of stream from the live session ends reading; end from a retired one
                        // falls through to wait for its replacement.
                        if (!hasNext && !IsRetiring(session)) yield break;
                        merged.Token.ThrowIfCancellationRequested();
                        if (IsRetiring(session)) break;
                        var update = enumerator.Current;
                        // Only non-blank text from the live session that is final or differs from
                        // the last text counts as progress: it bumps progressVersion, cancelling
                        // pending actions, and resets actions; a final also resets speech tracking
                        // so the next utterance starts a new cycle.
                        lock (progressGate) {
                            if (!replacing && ReferenceEquals(session, current)
                                && !string.IsNullOrWhiteSpace(update.Text)
                                && (update.IsFinal || update.Text != lastText)) {
                                lastText = update.Text;
                                lastProgress = clock.GetTimestamp();
                                progressVersion++;
                                actions = 0;
                                if (update.IsFinal) {
                                    hasSpeech = false; voicedSeconds = 0;
                                }
                            }
                        }
                        yield return update;
                    }
                } finally {
                    if (enumerator is not null) await enumerator.DisposeAsync().ConfigureAwait(false);
                }
                // After leaving a retired session the reader awaits recovery, which rethrows a
                // recovery failure; if recovery finished but current is still the same session, no
                // replacement happened and reading fails.
                Task? task;
                lock (progressGate) task = recovery;
                if (task is null) throw new IOException("Không có tác vụ phục hồi nhận dạng.");
                await task.WaitAsync(merged.Token).ConfigureAwait(false);
                if (ReferenceEquals(session, Volatile.Read(ref current)))
                    throw new IOException("Không thay được kết nối nhận dạng.");
            }
        }

        /// <summary>
        /// ending is set first so new sends fail and a recovery not yet past its check returns
        /// early; a faulted recovery rethrows here before input is ended on the current session.
        /// </summary>
        public async Task EndAudioStreamAsync(CancellationToken cancellationToken) {
            Interlocked.Exchange(ref ending, 1);
            Task? task;
            lock (progressGate) task = recovery;
            if (task is not null) await task.WaitAsync(cancellationToken).ConfigureAwait(false);
            await sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try { await current.EndAudioStreamAsync(cancellationToken).ConfigureAwait(false); }
            finally { sendGate.Release(); }
        }

        /// <summary>
        /// Logging failures are swallowed so diagnostics never interrupt recovery or disposal.
        /// </summary>
        private void Observe(string name, bool success) {
            try {
                log.Write(DiagnosticLogLevel.Information, name, new Dictionary<string, object?> {
                    ["success"] = success,
                    ["actions"] = actions,
                    ["droppedSamples"] = Interlocked.Read(ref droppedSamples),
                    ["inputSampleRate"] = inputSampleRate,
                    ["progressRequests"] = Interlocked.Read(ref progressRequests),
                    ["freshConnections"] = Interlocked.Read(ref freshConnections),
                    ["startupReplacementBudgetMs"] = startupBudget.TotalMilliseconds,
                    ["scope"] = "contextual_transcription_progress_not_translation_or_audio_acceptance"
                });
            } catch { }
        }

        /// <summary>
        /// The disposal task is created once under the lock, so repeated calls share it.
        /// </summary>
        public ValueTask DisposeAsync() {
            lock (progressGate) {
                Interlocked.Exchange(ref disposing, 1);
                return new ValueTask(disposal ??= Task.Run(DisposeCoreAsync));
            }
        }

        private async Task DisposeCoreAsync() {
            // Cancelling lifetime first aborts pending sends, reads and the recovery deadline;
            // recovery is then awaited with its exceptions ignored.
            await lifetime.CancelAsync().ConfigureAwait(false);
            Task? task;
            lock (progressGate) task = recovery;
            if (task is not null) {
                try { await task.ConfigureAwait(false); } catch { }
            }
            await sendGate.WaitAsync().ConfigureAwait(false);
            try {
                Exception? failure = null;
                // Distinct prevents disposing a session twice when an interrupted replacement left
                // current in retired; every session is attempted and the first failure is wrapped
                // afterwards.
                foreach (var session in retired.Append(current).Distinct()) {
                    try { await session.DisposeAsync().ConfigureAwait(false); }
                    catch (Exception ex) { failure ??= ex; }
                }
                // Taking and releasing readGate waits for a MoveNextAsync still running on a
                // session just disposed.
                await readGate.WaitAsync().ConfigureAwait(false);
                readGate.Release();
                if (failure is not null)
                    throw new IOException("Chưa xác nhận đóng kết nối nhận dạng.", failure);
            } finally {
                sendGate.Release();
                // lifetime is disposed only after every user of its token has finished; the final
                // observation reports whether any recovery failed.
                lifetime.Dispose();
                Observe("contextual.stt_recovery_final", recoveryFailure is null);
            }
        }
    }
}
