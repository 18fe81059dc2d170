using System.Net.WebSockets;
using LiveTranslate.Core;

namespace LiveTranslate.Providers.Gemini;

/// <summary>
/// Wraps one socket session. ConnectAsync finishes the setup handshake, then callers send audio
/// under sendGate while a single consumer drains ReadEventsAsync. A failure on either side calls
/// Abort, which cancels lifetime so that pending work on the other side stops as well.
/// </summary>
public sealed class GeminiLiveConnection : IAsyncDisposable
{
    readonly IGeminiSocket socket;
    readonly GeminiTranslationProtocol protocol;
    readonly AudioGeneration generation;
    /// <summary>
    /// Cancelled once, by Abort. Sends and ReadEventsAsync link their caller token with it, so
    /// aborting the connection wakes them.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// sendGate keeps audio frames and the stream-end message from interleaving and keeps
    /// lastInputSequence updates in order. readGate exists because every receive writes into the
    /// shared receiveBuffer. Disposal waits on both gates to let in-flight operations leave.
    /// </summary>
    readonly SemaphoreSlim sendGate = new(1, 1), readGate = new(1, 1);
    readonly object disposalGate = new();
    /// <summary>
    /// A single 16 KiB receive chunk. Larger messages are assembled from several receives in
    /// ReadMessageCoreAsync.
    /// </summary>
    readonly byte[] receiveBuffer = new byte[16 * 1024];
    Task? disposalTask;
    /// <summary>
    /// -1 means no frame has been sent yet. It is handed to ValidateAudioFrame with each frame and
    /// only advances after a send succeeds.
    /// </summary>
    long lastInputSequence = -1;
    /// <summary>
    /// These are 0/1 flags flipped with Interlocked.Exchange, so each transition takes effect once.
    /// They mark the single reader, the start of disposal, and the one-time Abort.
    /// </summary>
    int readerClaimed, disposed, abortIssued;
    GeminiLiveConnection(
        IGeminiSocket socket,
        GeminiTranslationProtocol protocol,
        AudioGeneration generation)
    {
        this.socket = socket;
        this.protocol = protocol;
        this.generation = generation;
    }
    public static async Task<GeminiLiveConnection> ConnectAsync(
        string apiKey,
        string target,
        Guid streamId,
        AudioGeneration generation,
        CancellationToken cancellationToken = default,
        Func<IGeminiSocket>? socketFactory = null,
        TimeSpan? setupTimeout = null,
        bool echoTargetLanguage = false,
        string? resumeHandle = null,
        GeminiTranslationProtocol? sharedProtocol = null,
        string? sourceLanguageCode = null)
    {
        // Arguments are checked before any socket is created. The setup message is also built
        // before that, so a failure in either step leaves nothing to dispose.
        ArgumentException.ThrowIfNullOrWhiteSpace(apiKey);
        if (streamId == Guid.Empty || generation.Session < 0 || generation.Stream < 0)
            throw new ArgumentException("Invalid stream identity.");
        var setup = GeminiTranslationProtocol.CreateSetup(
            target,
            echoTargetLanguage,
            resumeHandle,
            sourceLanguageCode);
        // The default is 15 seconds. A zero or negative timeout is rejected rather than cancelling
        // immediately.
        var timeout = setupTimeout ?? TimeSpan.FromSeconds(15);
        if (timeout <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(setupTimeout));
        // A supplied sharedProtocol is used as-is. Otherwise a new protocol is created from
        // streamId and generation.
        var instance = new GeminiLiveConnection(
            socketFactory?.Invoke() ?? new GeminiClientSocket(target),
            sharedProtocol ?? new GeminiTranslationProtocol(streamId, generation),
            generation);
        // One timeout covers the connect, the setup send and every read until the acknowledgment
        // arrives.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            linked.CancelAfter(timeout);
            await instance.socket.ConnectAsync(apiKey, linked.Token).ConfigureAwait(false);
            await instance.SafeSendAsync(setup, linked.Token).ConfigureAwait(false);
            // Called only after the setup send succeeded.
            instance.protocol.ObserveSetup(setup);
            // Reads that parse to no events are skipped. A remote error in a batch is checked
            // before setup-complete, so it takes precedence. Any other event before the
            // acknowledgment is treated as a protocol violation.
            while (true)
            {
                var events = await instance.ReadMessageAsync(linked.Token)
                    .ConfigureAwait(false);
                if (events.OfType<GeminiRemoteError>().Any())
                    throw new IOException("Gemini từ chối cấu hình hoặc xác thực.");
                if (events.OfType<GeminiSetupComplete>().Any())
                    return instance;
                if (events.Count > 0)
                    throw new GeminiProtocolException(
                        "Gemini gửi nội dung trước khi xác nhận setup.");
            }
        }
        catch (OperationCanceledException exception)
        {
            // Every failure path disposes the instance before rethrowing. If the caller's token
            // fired, the caller sees plain cancellation; otherwise the linked timeout fired and is
            // reported as TimeoutException.
            await instance.DisposeAsync().ConfigureAwait(false);
            if (cancellationToken.IsCancellationRequested)
                throw new OperationCanceledException(cancellationToken);
            throw new TimeoutException(
                "Gemini không xác nhận kết nối trong thời hạn cho phép.",
                exception);
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException passes through unchanged. Anything else reaching the last
            // catch, including the remote-error IOException, is wrapped in a generic IOException.
            await instance.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        catch (Exception exception)
        {
            await instance.DisposeAsync().ConfigureAwait(false);
            throw new IOException(
                "Không khởi tạo được phiên Gemini. Kiểm tra key, model, quota và mạng.",
                exception);
        }
    }
    public async Task SendAudioAsync(
        AudioFrame frame,
        CancellationToken cancellationToken = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            lifetime.Token);
        await sendGate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            // Checked again after acquiring the gate, because an abort or dispose may have
            // happened while waiting.
            linked.Token.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            var audio = protocol.ValidateAudioFrame(frame, lastInputSequence);
            var message = GeminiTranslationProtocol.CreateAudioInput(audio);
            await SafeSendAsync(message, linked.Token).ConfigureAwait(false);
            lastInputSequence = frame.Sequence;
        }
        catch
        {
            // Any failure here aborts the whole connection, including caller cancellation or a
            // frame rejected by validation. Through lifetime, this also stops the reader.
            Abort();
            throw;
        }
        finally
        {
            sendGate.Release();
        }
    }
    public async Task EndAudioStreamAsync(CancellationToken cancellationToken = default)
    {
        // The first check fails fast before a linked source is created. It is repeated after the
        // gate wait.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            lifetime.Token);
        await sendGate.WaitAsync(linked.Token).ConfigureAwait(false);
        try
        {
            linked.Token.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
            await SafeSendAsync(
                GeminiTranslationProtocol.CreateAudioStreamEnd(),
                linked.Token).ConfigureAwait(false);
        }
        catch
        {
            Abort();
            throw;
        }
        finally
        {
            sendGate.Release();
        }
    }

    public async IAsyncEnumerable<GeminiEvent> ReadEventsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        // The claim is never reset, so a second call throws even after the first enumeration has
        // ended.
        if (Interlocked.Exchange(ref readerClaimed, 1) != 0)
            throw new InvalidOperationException("Chỉ được có một vòng nhận Gemini.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            lifetime.Token);
        var finalRemoteError = false;
        try
        {
            while (true)
            {
                var events = await ReadMessageAsync(linked.Token).ConfigureAwait(false);
                foreach (var item in events)
                {
                    linked.Token.ThrowIfCancellationRequested();
                    // Abort runs before the error is yielded, so sends fail while the consumer
                    // handles it. The error is then the last event produced.
                    if (item is GeminiRemoteError)
                        Abort();
                    yield return item;
                    if (item is GeminiRemoteError)
                    {
                        finalRemoteError = true;
                        break;
                    }
                }
                if (finalRemoteError)
                    break;
            }
        }
        finally
        {
            // However enumeration ends, the connection is aborted: remote error, exception,
            // cancellation, or the consumer disposing the enumerator early.
            Abort();
        }
    }
    /// <summary>
    /// Normalises failures. Cancellation is rethrown bound to the given token, and any other
    /// exception becomes an IOException without the inner exception.
    /// </summary>
    async Task SafeSendAsync(
        ReadOnlyMemory<byte> message,
        CancellationToken cancellationToken)
    {
        try
        {
            await socket.SendAsync(message, cancellationToken).ConfigureAwait(false);
            // Checked after the send so that a cancellation arriving during an otherwise completed
            // send is still reported.
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            throw new OperationCanceledException(cancellationToken);
        }
        catch
        {
            throw new IOException("Không gửi được dữ liệu đến Gemini.");
        }
    }
    async Task<IReadOnlyList<GeminiEvent>> ReadMessageAsync(CancellationToken cancellationToken)
    {
        // ConnectAsync and ReadEventsAsync both read through here. The gate keeps them from
        // sharing receiveBuffer concurrently.
        await readGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadMessageCoreAsync(cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            readGate.Release();
        }
    }
    async Task<IReadOnlyList<GeminiEvent>> ReadMessageCoreAsync(
        CancellationToken cancellationToken)
    {
        using var message = new MemoryStream();
        WebSocketMessageType? firstType = null;
        GeminiSocketRead result;
        do
        {
            try
            {
                result = await socket.ReceiveAsync(
                    receiveBuffer.AsMemory(),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            catch
            {
                throw new IOException("Kết nối Gemini bị gián đoạn.");
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (result.Type == WebSocketMessageType.Close)
                throw new IOException("Gemini đã đóng kết nối.");
            // Only text and binary frames are accepted. Every fragment must match the first
            // fragment's type.
            if ((result.Type != WebSocketMessageType.Text &&
                    result.Type != WebSocketMessageType.Binary) ||
                (firstType != null && result.Type != firstType.Value))
                throw new GeminiProtocolException("Kiểu thông điệp WebSocket không hợp lệ.");
            firstType ??= result.Type;
            // The total is capped at 2 MiB. For example, 128 full 16 KiB chunks give exactly
            // 2,097,152 bytes, which is accepted; one more byte throws. Counts outside the buffer
            // are rejected before writing.
            if (result.Count < 0 ||
                result.Count > receiveBuffer.Length ||
                message.Length + result.Count > 2 * 1024 * 1024)
                throw new GeminiProtocolException("Thông điệp WebSocket vượt giới hạn kích thước.");
            message.Write(receiveBuffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        var received = message.ToArray();
        // The timestamp is taken after the whole message is assembled and is passed with the bytes
        // to Parse.
        return protocol.Parse(received, System.Diagnostics.Stopwatch.GetTimestamp());
    }

    void Abort()
    {
        // Runs at most once. Cancelling lifetime first wakes linked waits and operations, then the
        // socket is aborted. Socket errors are swallowed so that Abort itself does not throw.
        if (Interlocked.Exchange(ref abortIssued, 1) != 0)
            return;
        lifetime.Cancel();
        try { socket.Abort(); } catch { }
    }

    public ValueTask DisposeAsync()
    {
        TaskCompletionSource? completion = null;
        lock (disposalGate)
        {
            // Repeat callers share the first disposal task.
            if (disposalTask != null)
                return new ValueTask(disposalTask);
            // Set under the lock before the task exists, so operations starting afterwards see it.
            Interlocked.Exchange(ref disposed, 1);
            completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            disposalTask = completion.Task;
        }
        // Runs outside the lock. Its outcome reaches callers only through the completion task.
        _ = CompleteDisposalAsync(completion!);
        return new ValueTask(completion!.Task);
    }

    async Task CompleteDisposalAsync(TaskCompletionSource completion)
    {
        var failed = false;
        try
        {
            try
            {
                Abort();
            }
            catch
            {
                failed = true;
            }
            try
            {
                socket.Dispose();
            }
            catch
            {
                failed = true;
            }
            // Acquiring and immediately releasing each gate waits for any send or read already
            // inside it to finish. The gates stay usable afterwards.
            await sendGate.WaitAsync().ConfigureAwait(false);
            sendGate.Release();
            await readGate.WaitAsync().ConfigureAwait(false);
            readGate.Release();
            // A swallowed Abort or Dispose failure is surfaced here. The outer catch reports every
            // failure as the same IOException.
            if (failed)
                throw new IOException("Chưa xác nhận được việc đóng kết nối Gemini.");
            completion.TrySetResult();
        }
        catch
        {
            completion.TrySetException(
                new IOException("Chưa xác nhận được việc đóng kết nối Gemini."));
        }
    }
}
