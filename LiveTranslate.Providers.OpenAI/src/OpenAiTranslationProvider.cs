/*
 * Adapts a realtime speech-translation websocket service to the ITranslationProvider contract.
 * ConnectAsync checks the target, resolves a credential, and opens a connection configured by a
 * session.update message. It then returns a TranslationSession. The session converts caller frames
 * and sends them as base64 append messages, and ending the input flushes the converter and sends
 * session.close. One reader turns incoming JSON events into audio frames and transcript events,
 * and stops on session.closed only after the close was requested. Disposal disposes the
 * connection, then waits for any end operation and for both gates to be free.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using LiveTranslate.Core;

namespace LiveTranslate.Providers.OpenAI;

public sealed class OpenAiTranslationProvider : ITranslationProvider
{
    private readonly IAudioFrameConverterFactory converterFactory;
    private readonly IDiagnosticLog? diagnosticLog;
    /// <summary>
    /// When null, each ConnectAsync creates a new OpenAiSocket instead.
    /// </summary>
    private readonly Func<IOpenAiSocket>? createSocket;
    /// <summary>
    /// When set, ConnectAsync awaits this and ignores the credential argument passed by the caller.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>>? refreshCredentialAsync;
    /// <summary>
    /// When null, diagnostics start from a context of ("quick", null, null).
    /// </summary>
    private readonly Func<OpenAiDiagnosticContext>? createDiagnosticContext;

    public OpenAiTranslationProvider(
        IAudioFrameConverterFactory converters,
        IDiagnosticLog? diagnostics = null,
        Func<IOpenAiSocket>? socketFactory = null,
        Func<CancellationToken, Task<string>>? refreshCredential = null,
        Func<OpenAiDiagnosticContext>? diagnosticContext = null,
        int inputSampleRate = 16000)
    {
        (converterFactory, diagnosticLog, createSocket, refreshCredentialAsync, createDiagnosticContext) = (converters, diagnostics, socketFactory, refreshCredential, diagnosticContext);
        // Only 16000 or 24000 Hz input is accepted; for example, 44100 throws before either format
        // is built. Output is fixed at 24000 Hz mono 16-bit.
        if (inputSampleRate is not (16000 or 24000)) throw new ArgumentOutOfRangeException(nameof(inputSampleRate));
        InputFormat = new PcmFormat(inputSampleRate, 1, PcmEncoding.Signed16LittleEndian);
        OutputFormat = new PcmFormat(24000, 1, PcmEncoding.Signed16LittleEndian);
    }

    public string Id => "openai";
    public string Environment => "developer";
    public string Model => AiProviderModelMapping.OpenAI.Quick;
    public PcmFormat InputFormat { get; }
    public PcmFormat OutputFormat { get; }
    public IReadOnlySet<string> SupportedTargets => OpenAiLanguageCapabilities.QuickTargets;
    public bool ReconnectAfterStreamFailure => true;

    /// <summary>
    /// Forwards a null source language, so the diagnostic context keeps its own SourceLanguage.
    /// </summary>
    public Task<ITranslationSession> ConnectAsync(
        string credential,
        string target,
        Guid streamId,
        AudioGeneration generation,
        CancellationToken token) => ConnectAsync(credential, target, streamId, generation, token, null);

    public async Task<ITranslationSession> ConnectAsync(
        string credential,
        string target,
        Guid streamId,
        AudioGeneration generation,
        CancellationToken token,
        string? sourceLanguageCode)
    {
        // The target is checked before any credential refresh or socket creation, so an
        // unsupported target fails without touching the network.
        if (!SupportedTargets.Contains(target)) throw new InvalidOperationException("OpenAI chưa hỗ trợ ngôn ngữ đầu ra Dịch nhanh đã chọn.");
        var resolved = ProviderCredentialBundle.Resolve(refreshCredentialAsync is null ? credential : await refreshCredentialAsync(token), target);
        // Each session gets its own converter from the input format to the output format.
        var converter = converterFactory.Create(InputFormat, OutputFormat, 100);
        var originalDiagnostics = createDiagnosticContext?.Invoke() ?? new OpenAiDiagnosticContext("quick", null, null);
        // The record is copied, and SourceLanguage is replaced only when a code was supplied.
        var diagnostics = originalDiagnostics with
        {
            SourceLanguage = sourceLanguageCode ?? originalDiagnostics.SourceLanguage
        };
        var connection = new OpenAiConnection(
            createSocket?.Invoke() ?? new OpenAiSocket(), diagnosticLog ?? NullDiagnosticLog.Instance, Model, diagnostics, target);
        // The configuration message is sent during OpenAsync and awaited, so the session is only
        // returned once the connection is open.
        await connection.OpenAsync(
            new Uri(ServiceEndpoints.OpenAiRealtime + "/v1/realtime/translations?model=" + Model),
            resolved,
            new
            {
                type = "session.update",
                session = new
                {
                    audio = new
                    {
                        input = new { transcription = new { model = "gpt-realtime-whisper" } },
                        output = new { language = OpenAiLanguageCapabilities.WireCode(target) }
                    }
                }
            },
            token);
        return new TranslationSession(connection, converter, streamId, generation, target, OutputFormat);
    }

    /// <summary>
    /// Owns one open connection. Audio sending and ending share audioGate, reads go through
    /// readGate, and end and dispose each run once, coordinated under endGate.
    /// </summary>
    private sealed class TranslationSession : ITranslationSession, IAsyncDisposable
    {
        private OpenAiConnection connection;
        private IAudioFrameConverter converter;
        private Guid streamId;
        private AudioGeneration generation;
        private string target;
        private PcmFormat outputFormat;
        /// <summary>
        /// sequence and sourceIndex are touched only by the single reader and number the output
        /// frames it produces.
        /// </summary>
        private long sequence;
        private long sourceIndex;
        /// <summary>
        /// appendedPcmBytes and decodedPcmBytes are byte counters that feed only the diagnostic log
        /// in ObserveTerminal.
        /// </summary>
        private long appendedPcmBytes;
        private long decodedPcmBytes;
        private long decodedBytesAtClose;
        private long closeTimestamp;
        /// <summary>
        /// Flags are ints so they can be used with Volatile and Interlocked; 0 means unset.
        /// </summary>
        private int reading;
        private int ending;
        private int disposing;
        private int closeRequested;
        /// <summary>
        /// Serializes frame appends with the end flush, so session.close cannot be sent between
        /// packets of a frame being appended.
        /// </summary>
        private readonly SemaphoreSlim audioGate;
        private readonly SemaphoreSlim readGate;
        private readonly object endGate;
        private Task? endingTask;
        private Task? disposalTask;
        /// <summary>
        /// Completed when EndCoreAsync finishes, whether it succeeds or fails. A pending read races
        /// against it so that an end failure surfaces to the reader.
        /// </summary>
        private readonly TaskCompletionSource endFinished;

        public TranslationSession(
            OpenAiConnection connection,
            IAudioFrameConverter converter,
            Guid streamId,
            AudioGeneration generation,
            string target,
            PcmFormat output)
        {
            this.connection = connection;
            this.converter = converter;
            this.streamId = streamId;
            this.generation = generation;
            this.target = target;
            outputFormat = output;
            audioGate = new SemaphoreSlim(1, 1);
            readGate = new SemaphoreSlim(1, 1);
            endGate = new object();
            // Asynchronous continuations keep waiters from running inline inside EndCoreAsync's
            // finally block.
            endFinished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public bool SupportsFiniteInputCompletion => true;

        public async Task SendAudioAsync(AudioFrame frame, CancellationToken token)
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(in disposing) != 0, this);
            if (Volatile.Read(in ending) != 0) throw new InvalidOperationException("Luồng OpenAI đã kết thúc.");
            // Linking to connection.Lifetime makes a dead connection cancel both the gate wait and
            // the sends.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, connection.Lifetime);
            await audioGate.WaitAsync(linked.Token).ConfigureAwait(false);
            try
            {
                // Checked again after acquiring the gate, because an end or dispose may have
                // started while this call was waiting.
                ObjectDisposedException.ThrowIf(Volatile.Read(in disposing) != 0, this);
                if (Volatile.Read(in ending) != 0) throw new InvalidOperationException("Luồng OpenAI đã kết thúc.");
                foreach (var packet in converter.Process(frame))
                    await AppendAsync(packet, linked.Token).ConfigureAwait(false);
                // Surfaces cancellation even when the converter produced no packets for this
                // frame.
                linked.Token.ThrowIfCancellationRequested();
            }
            finally
            {
                audioGate.Release();
            }
        }

        private async Task AppendAsync(AudioFrame packet, CancellationToken token)
        {
            await connection.SendAsync(
                new
                {
                    type = "session.input_audio_buffer.append",
                    audio = Convert.ToBase64String(packet.CopyPcm())
                },
                token).ConfigureAwait(false);
            // Bytes are counted only after the send returns, so a failed send is not included.
            Interlocked.Add(ref appendedPcmBytes, packet.ByteCount);
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Idempotent: the first call creates the shared task and starts EndCoreAsync, and later
        /// calls return the same task. The token only cancels the caller's wait, not the close
        /// itself.
        /// </summary>
        public Task EndAudioStreamAsync(CancellationToken token)
        {
            TaskCompletionSource? completion = null;
            Task operation;
            lock (endGate)
            {
                ObjectDisposedException.ThrowIf(Volatile.Read(in disposing) != 0, this);
                // Setting ending inside the lock makes SendAudioAsync reject new frames from this
                // point on.
                Volatile.Write(ref ending, 1);
                if (endingTask is null)
                {
                    completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    endingTask = completion.Task;
                }
                operation = endingTask;
            }
            // Fire-and-forget is safe here because EndCoreAsync routes every exception into the
            // completion.
            if (completion is not null) _ = EndCoreAsync(completion);
            return operation.WaitAsync(token);
        }

        private async Task EndCoreAsync(TaskCompletionSource completed)
        {
            try
            {
                // The wait uses connection.Lifetime rather than a caller token, so a cancelled
                // caller cannot abort the close halfway through.
                await audioGate.WaitAsync(connection.Lifetime).ConfigureAwait(false);
                try
                {
                    foreach (var packet in converter.Finish())
                        await AppendAsync(packet, connection.Lifetime).ConfigureAwait(false);
                    // Snapshots the decoded bytes and the time before the close, so later logs can
                    // report output received after the close was requested.
                    Interlocked.Exchange(ref decodedBytesAtClose, Interlocked.Read(in decodedPcmBytes));
                    Interlocked.Exchange(ref closeTimestamp, Stopwatch.GetTimestamp());
                    // closeRequested is set before session.close is sent, so a session.closed that
                    // arrives immediately is accepted by the reader.
                    Volatile.Write(ref closeRequested, 1);
                    ObserveTerminal("provider.quick_close_requested");
                    await connection.SendAsync(new { type = "session.close" }, connection.Lifetime).ConfigureAwait(false);
                    connection.Lifetime.ThrowIfCancellationRequested();
                    ObserveTerminal("provider.quick_close_sent");
                }
                finally
                {
                    audioGate.Release();
                }
                completed.TrySetResult();
            }
            catch (Exception exception)
            {
                completed.TrySetException(exception);
            }
            finally
            {
                // Always signalled, even on failure, so a read blocked in ReadOrEndFailureAsync
                // wakes up.
                endFinished.TrySetResult();
            }
        }

        private Task? EndOperation
        {
            get
            {
                lock (endGate) return endingTask;
            }
        }

        /// <summary>
        /// Races one receive against endFinished. If the end finishes first, awaiting EndOperation
        /// rethrows an end failure. If the end succeeded, the method falls through and still waits
        /// for the receive.
        /// </summary>
        private async Task<JsonDocument> ReadOrEndFailureAsync(CancellationToken token)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, connection.Lifetime);
            await readGate.WaitAsync(linked.Token).ConfigureAwait(false);
            try
            {
                var receiving = connection.ReadAsync(linked.Token);
                try
                {
                    if (await Task.WhenAny(receiving, endFinished.Task).ConfigureAwait(false) == endFinished.Task)
                        await EndOperation!.ConfigureAwait(false);
                    var document = await receiving.ConfigureAwait(false);
                    // A document can arrive just as cancellation fires. It is disposed and
                    // cancellation is thrown, so the caller never gets a document after
                    // cancelling.
                    if (linked.IsCancellationRequested)
                    {
                        document.Dispose();
                        linked.Token.ThrowIfCancellationRequested();
                    }
                    return document;
                }
                catch
                {
                    // On any failure, the pending receive is cancelled, awaited, and any document
                    // it produced is disposed, with its own error ignored. The original exception
                    // is then rethrown.
                    linked.Cancel();
                    try
                    {
                        using (await receiving.ConfigureAwait(false)) { }
                    }
                    catch
                    {
                    }
                    throw;
                }
            }
            finally
            {
                readGate.Release();
            }
        }

        public async IAsyncEnumerable<TranslationEvent> ReadEventsAsync([EnumeratorCancellation] CancellationToken token)
        {
            // The flag is never reset, so a second enumeration throws even after the first one has
            // ended.
            if (Interlocked.Exchange(ref reading, 1) != 0) throw new InvalidOperationException("OpenAI chỉ có một bộ đọc.");
            while (true)
            {
                connection.Lifetime.ThrowIfCancellationRequested();
                token.ThrowIfCancellationRequested();
                var endingAtRead = EndOperation;
                // If the end operation has already completed, awaiting it here rethrows its
                // failure before any further read.
                if (endingAtRead?.IsCompleted == true)
                {
                    await endingAtRead.ConfigureAwait(false);
                }
                using var document = await ReadOrEndFailureAsync(token).ConfigureAwait(false);
                var root = document.RootElement;
                var type = OpenAiConnection.Type(document);
                // A session.closed before closeRequested is treated as an early close and raises
                // an IOException. Otherwise the reader waits for the end operation to finish
                // before logging and completing the stream.
                if (type == "session.closed")
                {
                    if (Volatile.Read(in closeRequested) == 0)
                        throw new IOException("OpenAI đóng phiên trước khi kết thúc đầu vào.");
                    await EndOperation!.WaitAsync(token).ConfigureAwait(false);
                    connection.Lifetime.ThrowIfCancellationRequested();
                    token.ThrowIfCancellationRequested();
                    ObserveTerminal("provider.quick_terminal_consumed");
                    yield break;
                }
                if (type is "session.output_audio.delta")
                {
                    // Optional fields are checked only when present. For example, sample_rate
                    // 16000 is rejected because output is 24000, and format must be the string
                    // "pcm16".
                    if (!MatchesOptionalNumber(root, "sample_rate", outputFormat.SampleRate)
                        || !MatchesOptionalNumber(root, "channels", outputFormat.Channels)
                        || root.TryGetProperty("format", out var format)
                            && (format.ValueKind != JsonValueKind.String || format.GetString() != "pcm16"))
                        throw connection.InvalidPayload("quick_audio_format");
                    if (!root.TryGetProperty("delta", out var delta) || delta.ValueKind != JsonValueKind.String)
                        throw connection.InvalidPayload("quick_audio");
                    byte[] pcm;
                    try { pcm = Convert.FromBase64String(delta.GetString()!); }
                    catch (FormatException) { throw connection.InvalidPayload("quick_audio"); }
                    // With mono 16-bit output, BlockAlign is 2, so a 3-byte payload is rejected,
                    // and so is an empty one.
                    if (pcm.Length == 0 || pcm.Length % outputFormat.BlockAlign != 0)
                        throw connection.InvalidPayload("quick_audio");
                    // sequence increments once per frame. sourceIndex then advances by the frame's
                    // SampleCount, so the next frame's index follows on from this one.
                    var packet = new AudioFrame(streamId, generation, sequence++,
                        AudioMasterClock.Instance.GetTimestamp(), sourceIndex, outputFormat, pcm);
                    sourceIndex += packet.SampleCount;
                    connection.Lifetime.ThrowIfCancellationRequested();
                    token.ThrowIfCancellationRequested();
                    // Counted after the cancellation checks, just before the frame is yielded.
                    Interlocked.Add(ref decodedPcmBytes, pcm.Length);
                    yield return new TranslatedAudio(packet);
                }
                // Event types other than session.closed, audio deltas and transcript deltas are
                // ignored, and the loop reads again.
                if (type is "session.output_transcript.delta" or "session.input_transcript.delta")
                {
                    if (!root.TryGetProperty("delta", out var delta) || delta.ValueKind != JsonValueKind.String)
                        throw connection.InvalidPayload("quick_transcript");
                    connection.Lifetime.ThrowIfCancellationRequested();
                    token.ThrowIfCancellationRequested();
                    // Source transcripts carry no language code; translated transcripts are tagged
                    // with the session target.
                    yield return new TranslationTranscript(
                        IsSource: type == "session.input_transcript.delta",
                        Text: delta.GetString()!,
                        LanguageCode: type == "session.input_transcript.delta" ? null : target);
                }
            }
        }

        /// <summary>
        /// A missing property counts as a match. Present values must be JSON numbers and are
        /// compared as doubles, so 24000.0 matches 24000.
        /// </summary>
        private static bool MatchesOptionalNumber(JsonElement root, string property, int expected)
            => !root.TryGetProperty(property, out var value)
                || (value.ValueKind == JsonValueKind.Number
                    && value.TryGetDouble(out var parsed)
                    && parsed == expected);
        /// <summary>
        /// Logs counters for the close sequence. A closeTimestamp of 0 means no snapshot yet, so
        /// elapsed is reported as 0. Bytes since the snapshot are clamped at 0, and logging errors
        /// are swallowed so the close path is not interrupted.
        /// </summary>
        private void ObserveTerminal(string name)
        {
            var decoded = Interlocked.Read(in decodedPcmBytes);
            var decodedSnapshot = Interlocked.Read(in decodedBytesAtClose);
            var closeSnapshot = Interlocked.Read(in closeTimestamp);
            try
            {
                connection.Log(name, DiagnosticLogLevel.Information, new Dictionary<string, object?>
                {
                    ["inputPcmBytes"] = Interlocked.Read(in appendedPcmBytes),
                    ["decodedOutputPcmBytes"] = decoded,
                    ["decodedOutputPcmBytesAtCloseSnapshot"] = decodedSnapshot,
                    ["decodedOutputPcmBytesSinceCloseSnapshot"] = Math.Max(0L, decoded - decodedSnapshot),
                    ["elapsedSinceCloseSnapshotMs"] = closeSnapshot == 0
                        ? 0d
                        : Stopwatch.GetElapsedTime(closeSnapshot).TotalMilliseconds
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Idempotent like EndAudioStreamAsync. Setting disposing and ending under the lock makes
        /// later sends and ends throw, and every caller shares one disposal task.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            TaskCompletionSource? completion = null;
            Task disposal;
            lock (endGate)
            {
                Volatile.Write(ref disposing, 1);
                Volatile.Write(ref ending, 1);
                if (disposalTask is null)
                {
                    completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    disposalTask = completion.Task;
                }
                disposal = disposalTask;
            }
            if (completion is not null) _ = DisposeCoreAsync(completion);
            return new ValueTask(disposal);
        }

        private async Task DisposeCoreAsync(TaskCompletionSource completed)
        {
            try
            {
                try
                {
                    // The connection is disposed first. The finally block still runs if that
                    // throws, so the end operation and the gates are always waited for.
                    await connection.DisposeAsync().ConfigureAwait(false);
                }
                finally
                {
                    var endOperation = EndOperation;
                    if (endOperation is not null)
                    {
                        // End failures are ignored here because disposal only needs the end
                        // operation to have stopped.
                        try { await endOperation.ConfigureAwait(false); }
                        catch { }
                    }
                    // Taking and releasing each gate waits for any in-flight append or read to
                    // leave before disposal is reported complete.
                    await audioGate.WaitAsync().ConfigureAwait(false);
                    audioGate.Release();
                    await readGate.WaitAsync().ConfigureAwait(false);
                    readGate.Release();
                }
                completed.TrySetResult();
            }
            catch (Exception exception)
            {
                completed.TrySetException(exception);
            }
        }
    }
}
