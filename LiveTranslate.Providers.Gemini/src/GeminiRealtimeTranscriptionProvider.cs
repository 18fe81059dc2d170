/*
 * Streams PCM audio to a Gemini speech-recognition service over a replaceable socket and yields
 * transcript updates back to the caller. The provider builds a connection, opens it with the
 * credential and setup, and disposes it if opening fails. Audio sends, progress requests and the
 * end-of-stream send are serialized by one gate, socket replacement by a second and reads by a
 * third. Disposal takes all three gates in that order so no socket is disposed while in use. The
 * single reader reconnects with the latest resumption handle after a failed read, a GoAway or a
 * remote error, while a local turn detector decides when to ask the service to finalize a turn.
 */
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Net.WebSockets;
using LiveTranslate.Core;
using System.Text.Json;

namespace LiveTranslate.Providers.Gemini;

/// <summary>
/// Holds optional settings only; each ConnectAsync call builds an independent connection that
/// shares no state with the others.
/// </summary>
public sealed class GeminiRealtimeTranscriptionProvider : IRealtimeTranscriptionProvider
{
    private readonly Func<IGeminiSocket>? _socketFactory;
    private readonly IDiagnosticLog? _diagnostics;
    private readonly bool _preferClausePauses;
    private readonly bool _preferEnglishClausePauses;

    public GeminiRealtimeTranscriptionProvider(
        Func<IGeminiSocket>? socketFactory = null,
        IDiagnosticLog? diagnostics = null,
        bool preferClausePauses = false,
        bool preferEnglishClausePauses = false)
    {
        _socketFactory = socketFactory;
        _diagnostics = diagnostics;
        _preferClausePauses = preferClausePauses;
        _preferEnglishClausePauses = preferEnglishClausePauses;
        Capabilities = new TranscriptionProviderCapabilities(
            SupportsCustomVocabulary: true,
            MaxCustomVocabularyItems: GeminiTranscriptionProtocol.MaximumCustomVocabularyItems,
            MaxCustomVocabularyItemLength: GeminiTranscriptionProtocol.MaximumCustomVocabularyItemLength);
    }

    public PcmFormat InputFormat => GeminiTranscriptionProtocol.InputFormat;
    public TranscriptionProviderCapabilities Capabilities { get; }

    public async Task<IRealtimeTranscriptionSession> ConnectAsync(
        string credential,
        TranscriptionSetup setup,
        CancellationToken cancellationToken = default)
    {
        // Without a factory, the initial socket and every reconnect socket are new
        // GeminiClientSocket instances; without a log, diagnostics go to the null log.
        var factory = _socketFactory ?? (() => new GeminiClientSocket("stt"));
        var diagnostics = _diagnostics ?? NullDiagnosticLog.Instance;
        var connection = new GeminiTranscriptionConnection(factory, diagnostics, _preferClausePauses, _preferEnglishClausePauses);
        // If opening fails for any reason, including cancellation, the half-built connection is
        // disposed before rethrowing, so the caller never holds a failed session. If that disposal
        // itself faults, its exception is what propagates.
        try
        {
            await connection.OpenAsync(credential, setup, cancellationToken);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// One live transcription session: it owns the current socket, swaps it on reconnect, and
    /// tracks the end and disposal state shared by the send, read and dispose paths.
    /// </summary>
    private sealed class GeminiTranscriptionConnection : IRealtimeTranscriptionSession, IAsyncDisposable, ITranscriptionProgressControl
    {
        private readonly Func<IGeminiSocket> _socketFactory;
        private readonly IDiagnosticLog _diagnostics;
        private readonly bool _preferClausePauses;
        private readonly bool _preferEnglishClausePauses;
        /// <summary>
        /// Cancelled first during disposal and linked into every connect, send and read, so pending
        /// work unblocks when the session is torn down.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new();
        private readonly SemaphoreSlim _sendGate = new(1, 1);
        private readonly SemaphoreSlim _reconnectGate = new(1, 1);
        private readonly SemaphoreSlim _readGate = new(1, 1);
        /// <summary>
        /// Lock that makes starting an end request and starting disposal atomic, so an end cannot
        /// begin after disposal has set its flags.
        /// </summary>
        private readonly object _endGate = new();
        private Task? _endingTask;
        private Task? _disposalTask;
        /// <summary>
        /// The first cleanup failure is kept here. Once set, sends, progress requests, ends and
        /// reconnects all throw, and disposal faults with it.
        /// </summary>
        private Exception? _socketCleanupFailure;
        /// <summary>
        /// A socket whose abort or dispose failed. Disposal tries to dispose it again.
        /// </summary>
        private IGeminiSocket? _failedRetiredSocket;
        private IGeminiSocket? _socket;
        private string? _credential;
        private TranscriptionSetup? _setup;
        /// <summary>
        /// Latest resumption handle from the service, passed to the setup of the next reconnect.
        /// </summary>
        private string? _resumeHandle;
        /// <summary>
        /// -1 means no frame has been sent yet, so the first unsequenced frame becomes 0.
        /// </summary>
        private long _previousInputSequence = -1;
        /// <summary>
        /// These ints act as flags set through Interlocked; they are never reset to 0.
        /// </summary>
        private int _readerClaimed;
        private int _ending;
        private int _disposed;
        /// <summary>
        /// Placeholder with every option off, used only until OpenAsync replaces it with one built
        /// from the setup.
        /// </summary>
        private GeminiTranscriptionTurnDetector _turnDetector = new(preferShortRecognizedTurns: false, preferClausePauses: false,
            protectedVocabulary: null, englishClauseGuards: false);

        public GeminiTranscriptionConnection(
            Func<IGeminiSocket> socketFactory,
            IDiagnosticLog diagnostics,
            bool preferClausePauses,
            bool preferEnglishClausePauses)
        {
            _socketFactory = socketFactory;
            _diagnostics = diagnostics;
            _preferClausePauses = preferClausePauses;
            _preferEnglishClausePauses = preferEnglishClausePauses;
        }

        /// <summary>
        /// Returns null when the socket was swapped between the two reads, so the caller never gets
        /// a status that belongs to a socket that was just replaced.
        /// </summary>
        public bool? TransportConnected
        {
            get
            {
                if (Volatile.Read(in _disposed) != 0 || _lifetime.IsCancellationRequested)
                {
                    return false;
                }
                var observed = Volatile.Read(in _socket);
                var connected = observed?.TransportConnected;
                return ReferenceEquals(observed, Volatile.Read(in _socket)) ? connected : null;
            }
        }

        /// <summary>
        /// Must run before any send or read: it stores the credential and setup that every later
        /// reconnect reuses, and it assigns the first socket.
        /// </summary>
        public async Task OpenAsync(string credential, TranscriptionSetup setup, CancellationToken cancellationToken)
        {
            _credential = credential;
            _setup = setup;
            // Only the primary subtag is compared, so "en-US" or "EN" enables English clause
            // handling, while "eng" does not.
            bool englishClauses = _preferEnglishClausePauses && setup.SourceLanguage.Split('-')[0]
                .Equals("en", StringComparison.OrdinalIgnoreCase);
            // English clause handling forces both short recognized turns and clause pauses,
            // whatever the setup requested.
            bool shortTurns = setup.PreferShortRecognizedTurns || englishClauses;
            _turnDetector = new GeminiTranscriptionTurnDetector(
                shortTurns, _preferClausePauses || englishClauses, setup.CustomVocabulary, englishClauses);
            _socket = await OpenSocketAsync(resumptionHandle: null, cancellationToken);
            // clausePauseEnabled is logged as true only when short turns are also on. For example,
            // a non-English setup with clause pauses preferred but without short turns logs false.
            SafeLog(DiagnosticLogLevel.Information, "stt.turn_policy", new Dictionary<string, object?>
            {
                ["state"] = shortTurns ? "short-recognized" : "default",
                ["clausePauseEnabled"] = (_preferClausePauses || englishClauses) && shortTurns
            });
        }

        /// <summary>
        /// A throwing log is treated as disabled, so turn observation never breaks the send path.
        /// </summary>
        private bool ObserveTurns()
        {
            try { return _diagnostics.IsEnabled(DiagnosticLogLevel.Debug); }
            catch { return false; }
        }

        /// <summary>
        /// Logging failures are swallowed so diagnostics can never fail a send, read or open.
        /// </summary>
        private void SafeLog(DiagnosticLogLevel level, string name, IReadOnlyDictionary<string, object?>? properties)
        {
            try
            {
                if (_diagnostics.IsEnabled(level)) _diagnostics.Write(level, name, properties);
            }
            catch { }
        }

        /// <summary>
        /// Connects a new socket, sends the setup (with a resumption handle on reconnect), then
        /// waits for setup confirmation. Empty messages are skipped, a remote error fails the open,
        /// and any other event before confirmation is a protocol violation.
        /// </summary>
        private async Task<IGeminiSocket> OpenSocketAsync(string? resumptionHandle, CancellationToken cancellationToken)
        {
            var next = _socketFactory();
            var message = GeminiTranscriptionProtocol.CreateSetup(_setup!, resumptionHandle);
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            // One 15-second budget covers connecting, sending the setup and waiting for
            // confirmation together.
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            try
            {
                await next.ConnectAsync(_credential!, deadline.Token);
                await next.SendAsync(message, deadline.Token);
                while (true)
                {
                    var incoming = await ReceiveMessageAsync(next, deadline.Token);
                    // Errors are checked before confirmation, so a batch carrying both a remote
                    // error and setup-complete still fails the open.
                    if (incoming.OfType<GeminiTranscriptionRemoteError>().Any())
                    {
                        throw new IOException("Provider từ chối phiên nhận dạng lời nói.");
                    }
                    if (incoming.OfType<GeminiTranscriptionSetupComplete>().Any())
                    {
                        // If the deadline fired just as confirmation arrived, this turns it into
                        // the timeout path rather than returning the socket.
                        deadline.Token.ThrowIfCancellationRequested();
                        return next;
                    }
                    if (incoming.Count > 0)
                    {
                        throw new GeminiProtocolException("Provider gửi nội dung trước khi xác nhận setup.");
                    }
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && !_lifetime.IsCancellationRequested)
            {
                // Reached only when the 15-second deadline fired, not when the caller or disposal
                // cancelled. A timeout is reported instead of a cancellation.
                CloseSocket(next);
                throw new TimeoutException("Provider không xác nhận phiên nhận dạng trong thời hạn cho phép.");
            }
            catch
            {
                // CloseSocket can itself throw a cleanup failure, which then replaces the original
                // error.
                CloseSocket(next);
                throw;
            }
        }

        public async Task SendAudioAsync(AudioFrame frame, CancellationToken cancellationToken)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            // The gate keeps one send at a time, so the detector and socket see frames in order
            // and RequestProgressAsync never touches the detector concurrently.
            await _sendGate.WaitAsync(linked.Token);
            try
            {
                ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
                // After a socket failed to close, no more audio is accepted on this session.
                ThrowIfCleanupFailed();
                var socket = Current();
                // Only sequence numbers from 1 up count as timed; zero gives null.
                long? sequence = frame.Sequence > 0 ? frame.Sequence : null;
                // Frames with a sequence number set the counter directly. Frames without one
                // advance it by one, starting at 0.
                _previousInputSequence = sequence.HasValue
                    ? sequence.Value
                    : _previousInputSequence < 0 ? 0 : _previousInputSequence + 1;
                byte[] message = GeminiTranscriptionProtocol.CreateAudioInput(frame);
                // The detector sees the frame before it is sent. A turn observation is only
                // produced when debug logging is on.
                var boundary = _turnDetector.ObserveAudio(frame, out var turn, ObserveTurns());
                await socket.SendAsync(message, linked.Token);
                if (ObserveTurns() && turn is { } turnObservation) LogPause(turnObservation, _previousInputSequence);
                // Once the detector closes a turn locally, the stream is asked to end so the
                // service finalizes it. The detector resets at the boundary, so this happens once
                // per turn.
                if (boundary)
                {
                    // Current() is read again instead of reusing the earlier socket variable, so
                    // the end request goes to whatever socket is live after the send above.
                    await Current().SendAsync(GeminiTranscriptionProtocol.CreateAudioStreamEnd(), linked.Token);
                }
                // A send that completed after cancellation was requested still reports
                // cancellation to the caller.
                linked.Token.ThrowIfCancellationRequested();
            }
            finally { _sendGate.Release(); }
        }

        private void LogPause(GeminiTurnObservation pause, long sequence)
        {
            SafeLog(DiagnosticLogLevel.Debug, "stt.pause_observed", new Dictionary<string, object?>
            {
                ["speechMs"] = pause.SpeechMs,
                ["quietMs"] = pause.QuietMs,
                ["hasHypothesis"] = pause.HasHypothesis,
                ["sentenceComplete"] = pause.SentenceComplete,
                ["turnRequested"] = pause.Requested,
                ["sequence"] = sequence,
                ["monotonicTimestamp"] = Stopwatch.GetTimestamp()
            });
        }

        /// <summary>
        /// Asks the detector to close any pending turn early. It returns false once the stream is
        /// ending; otherwise the detector decides, using the input sample rate.
        /// </summary>
        public async Task<bool> RequestProgressAsync(CancellationToken cancellationToken)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            await _sendGate.WaitAsync(linked.Token).ConfigureAwait(false);
            try
            {
                ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
                ThrowIfCleanupFailed();
                return Volatile.Read(in _ending) == 0 && _turnDetector
                    .RequestPendingTurn(InputRate);
            }
            finally { _sendGate.Release(); }
        }

        private static int InputRate => GeminiTranscriptionProtocol.InputFormat.SampleRate;

        /// <summary>
        /// Idempotent: the first call starts the single end operation, and every call awaits that
        /// same task.
        /// </summary>
        public Task EndAudioStreamAsync(CancellationToken cancellationToken)
        {
            Task completion;
            TaskCompletionSource? owner = null;
            lock (_endGate)
            {
                ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
                if (_endingTask is null)
                {
                    ThrowIfCleanupFailed();
                    // Set before the end is sent so the reader stops reconnecting and progress
                    // requests return false.
                    Interlocked.Exchange(ref _ending, 1);
                    owner = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    _endingTask = owner.Task;
                }
                completion = _endingTask;
            }
            // Fire and forget is safe here because CompleteEndAsync catches every exception into
            // the shared task.
            if (owner is not null) _ = CompleteEndAsync(owner);
            // A caller's cancellation only abandons its own wait; the end request itself keeps
            // running until disposal.
            return completion.WaitAsync(cancellationToken);
        }

        /// <summary>
        /// Runs only on the lifetime token, so it is cancelled by disposal and not by any caller.
        /// </summary>
        private async Task CompleteEndAsync(TaskCompletionSource completion)
        {
            try
            {
                await _sendGate.WaitAsync(_lifetime.Token).ConfigureAwait(false);
                try
                {
                    // Gates are taken in the same send-then-reconnect order as disposal, and
                    // holding the reconnect gate means the end request cannot land on a socket
                    // that is being swapped.
                    await _reconnectGate.WaitAsync(_lifetime.Token).ConfigureAwait(false);
                    try
                    {
                        ThrowIfCleanupFailed();
                        await Current().SendAsync(
                            GeminiTranscriptionProtocol.CreateAudioStreamEnd(), _lifetime.Token).ConfigureAwait(false);
                        _lifetime.Token.ThrowIfCancellationRequested();
                    }
                    finally { _reconnectGate.Release(); }
                }
                finally { _sendGate.Release(); }
                completion.TrySetResult();
            }
            catch (Exception error) { completion.TrySetException(error); }
        }

        /// <summary>
        /// Single consumer. Each loop reads one message from the current socket, yields its
        /// transcripts and reconnects when the link fails. It ends quietly on cancellation,
        /// disposal, ending or a socket already swapped by someone else.
        /// </summary>
        public async IAsyncEnumerable<TranscriptionUpdate> ReadUpdatesAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The claim is never released, so a second call throws even after the first
            // enumeration has finished.
            if (Interlocked.Exchange(ref _readerClaimed, 1) != 0)
            {
                throw new InvalidOperationException(
                    "Một phiên Gemini chỉ cho phép một luồng đọc thuộc sở hữu đồng bộ.");
            }
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _lifetime.Token);
            var token = linked.Token;
            while (true)
            {
                IGeminiSocket observed;
                try { observed = Current(); }
                catch (ObjectDisposedException) { yield break; }
                IReadOnlyList<GeminiTranscriptionEvent> incoming;
                try
                {
                    incoming = await ReadOwnedMessageAsync(observed, token);
                }
                catch (ObjectDisposedException) when (Volatile.Read(in _disposed) != 0) { yield break; }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { yield break; }
                catch (Exception) when (!ReferenceEquals(Volatile.Read(in _socket), observed) || _ending != 0)
                {
                    // Either another reconnect already replaced this socket or the stream is
                    // ending, so a read failure here ends the enumeration instead of reconnecting.
                    yield break;
                }
                catch
                {
                    try
                    {
                        // Only a reconnect failure that is not a cancellation or a disposal
                        // propagates to the consumer.
                        await ReconnectAsync(observed, token);
                        continue;
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { yield break; }
                    catch (ObjectDisposedException) when (Volatile.Read(in _disposed) != 0) { yield break; }
                    throw;
                }
                // A message without transcription events (turnComplete, usage) leaves the link as
                // it is; only a failed read, a remote error or a GoAway replaces it.
                if (incoming.Count == 0) continue;
                // Events are handled in arrival order, so transcripts and handles that precede a
                // GoAway in the same batch are processed first.
                foreach (var message in incoming)
                {
                    if (message is GeminiTranscriptionText text)
                    {
                        // A final also closes the detector's turn, or settles a turn it already
                        // closed locally.
                        _turnDetector.ObserveTranscript(text.Text, text.IsFinal);
                        yield return new TranscriptionUpdate(text.Text, text.IsFinal);
                    }
                    else if (message is GeminiTranscriptionResumeHandle resumption)
                    {
                        // Only the latest handle is kept; disposal clears it.
                        _resumeHandle = resumption.Handle;
                    }
                    else if (message is GeminiTranscriptionGoAway)
                    {
                        try
                        {
                            await ReconnectAsync(observed, token);
                        }
                        catch (OperationCanceledException) when (token.IsCancellationRequested) { yield break; }
                        catch (ObjectDisposedException) when (Volatile.Read(in _disposed) != 0) { yield break; }
                        // Leaving the batch discards any events after the GoAway, and the next
                        // loop reads from the replacement socket.
                        break;
                    }
                    else if (message is GeminiTranscriptionRemoteError)
                    {
                        try
                        {
                            await ReconnectAsync(observed, token);
                        }
                        catch (OperationCanceledException) when (token.IsCancellationRequested) { yield break; }
                        catch (ObjectDisposedException) when (Volatile.Read(in _disposed) != 0) { yield break; }
                        // A remote error mid-session is handled like a GoAway: reconnect with the
                        // latest handle and drop the rest of the batch.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Throws ObjectDisposedException when no socket is assigned.
        /// </summary>
        private IGeminiSocket Current() =>
            Volatile.Read(in _socket) ?? throw new ObjectDisposedException(nameof(GeminiTranscriptionConnection));

        private void ThrowIfCleanupFailed()
        {
            if (Volatile.Read(in _socketCleanupFailure) is not null)
            {
                throw new IOException("Chưa xác nhận được việc đóng kết nối nhận dạng cũ.");
            }
        }

        /// <summary>
        /// The reconnect gate plus the identity check make concurrent triggers for one failed
        /// socket reconnect once. Later callers see a different socket and return without closing
        /// anything.
        /// </summary>
        private async Task ReconnectAsync(IGeminiSocket observed, CancellationToken cancellationToken)
        {
            await _reconnectGate.WaitAsync(cancellationToken);
            try
            {
                ThrowIfCleanupFailed();
                // Even on the early return, cancellation and disposal are reported so the reader
                // stops instead of retrying.
                if (!ReferenceEquals(_socket, observed) || _ending != 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ObjectDisposedException.ThrowIf(Volatile.Read(in _disposed) != 0, this);
                    return;
                }
                // The old socket is closed before the new one opens. If opening fails, the field
                // still holds the closed socket.
                CloseSocket(observed);
                var replacement = await OpenSocketAsync(_resumeHandle, cancellationToken);
                _socket = replacement;
            }
            finally { _reconnectGate.Release(); }
        }

        /// <summary>
        /// Reassembles one WebSocket message from fragments into a single buffer, then parses it
        /// into events.
        /// </summary>
        private static async Task<IReadOnlyList<GeminiTranscriptionEvent>> ReceiveMessageAsync(
            IGeminiSocket socket, CancellationToken cancellationToken)
        {
            // Fragments are read 16 KiB at a time into a reused buffer.
            var receiveBuffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            WebSocketMessageType? type = null;
            while (true)
            {
                GeminiSocketRead result;
                try { result = await socket.ReceiveAsync(receiveBuffer, cancellationToken); }
                catch (OperationCanceledException) { throw; }
                catch { throw new IOException("Kết nối nhận dạng lời nói bị gián đoạn."); }
                if (result.Type == WebSocketMessageType.Close) throw new IOException("Provider đã đóng kết nối nhận dạng.");
                // The total is capped at 2 MiB (2,097,152 bytes). For example, 128 full 16 KiB
                // fragments reach exactly the cap and pass, but any further nonzero fragment is
                // rejected. The frame type must also stay the same across fragments.
                if (result.Type is not (WebSocketMessageType.Text or WebSocketMessageType.Binary)
                    || (type is not null && result.Type != type) || result.Count < 0 || result.Count > receiveBuffer.Length
                    || message.Length + result.Count > 2 * 1024 * 1024)
                    throw new GeminiProtocolException("Thông điệp nhận dạng không hợp lệ.");
                type ??= result.Type;
                message.Write(receiveBuffer, 0, result.Count);
                if (result.EndOfMessage) break;
            }
            return GeminiTranscriptionProtocol.Parse(message.ToArray());
        }

        /// <summary>
        /// The read gate lets disposal wait for an in-flight receive before disposing the socket.
        /// </summary>
        private async Task<IReadOnlyList<GeminiTranscriptionEvent>> ReadOwnedMessageAsync(
            IGeminiSocket observed, CancellationToken token)
        {
            await _readGate.WaitAsync(token).ConfigureAwait(false);
            try
            {
                var incoming = await ReceiveMessageAsync(observed, token).ConfigureAwait(false);
                // Events received after cancellation are discarded rather than returned.
                token.ThrowIfCancellationRequested();
                return incoming;
            }
            finally { _readGate.Release(); }
        }

        /// <summary>
        /// Abort and dispose are both attempted even if the first fails, and the first error is the
        /// one kept.
        /// </summary>
        private void CloseSocket(IGeminiSocket target)
        {
            Exception? cleanupFailure = null;
            try { target.Abort(); }
            catch (Exception error) { cleanupFailure = error; }
            try { target.Dispose(); }
            catch (Exception error) { cleanupFailure ??= error; }
            if (cleanupFailure is null) return;
            _failedRetiredSocket = target;
            // Only the first failure in the session is recorded, but every failing close still
            // throws its own error.
            Interlocked.CompareExchange(ref _socketCleanupFailure, cleanupFailure, null);
            throw cleanupFailure;
        }

        /// <summary>
        /// Idempotent: a repeat call returns the same disposal task.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            TaskCompletionSource owner;
            Task completion;
            lock (_endGate)
            {
                if (_disposalTask is not null) return new ValueTask(_disposalTask);
                // Both flags are set under the end lock, so a concurrent EndAudioStreamAsync
                // either starts before disposal or throws ObjectDisposedException.
                Interlocked.Exchange(ref _disposed, 1);
                Interlocked.Exchange(ref _ending, 1);
                owner = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                completion = _disposalTask = owner.Task;
            }
            _ = CompleteDisposalAsync(owner);
            return new ValueTask(completion);
        }

        private async Task CompleteDisposalAsync(TaskCompletionSource completion)
        {
            try
            {
                // Cancelling and aborting first unblocks any pending send, receive or reconnect so
                // their gates can be released.
                _lifetime.Cancel();
                try { _socket?.Abort(); }
                catch (Exception error) { Interlocked.CompareExchange(ref _socketCleanupFailure, error, null); }
                var ending = _endingTask;
                if (ending is not null)
                {
                    try { await ending.ConfigureAwait(false); }
                    catch { }
                }
                // The gates are waited without a token, in send, reconnect, read order, so cleanup
                // runs only once no operation is using a socket.
                await _sendGate.WaitAsync().ConfigureAwait(false);
                try
                {
                    await _reconnectGate.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        await _readGate.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            // A failed retired socket that is also the current one is skipped here
                            // because it is disposed just below.
                            if (_failedRetiredSocket is not null && !ReferenceEquals(_failedRetiredSocket, _socket))
                            {
                                try { _failedRetiredSocket.Dispose(); }
                                catch (Exception error) { Interlocked.CompareExchange(ref _socketCleanupFailure, error, null); }
                            }
                            try { _socket?.Dispose(); }
                            catch (Exception error) { Interlocked.CompareExchange(ref _socketCleanupFailure, error, null); }
                            // The credential, setup and resumption handle are dropped so they do
                            // not outlive the session.
                            _credential = null; _setup = null; _resumeHandle = null;
                        }
                        finally { _readGate.Release(); }
                    }
                    finally { _reconnectGate.Release(); }
                }
                finally { _sendGate.Release(); }
                _lifetime.Dispose();
                // A cleanup failure recorded at any point, including an earlier failed close,
                // faults the disposal task.
                if (_socketCleanupFailure is { } cleanupFailure) throw cleanupFailure;
                completion.TrySetResult();
            }
            catch (Exception error) { completion.TrySetException(error); }
        }
    }
}
