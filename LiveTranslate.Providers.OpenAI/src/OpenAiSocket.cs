/*
 * Provides message-level access to one realtime WebSocket and a connection wrapper that drives a
 * session over it. `OpenAiSocket` sends each message as one text frame and rebuilds incoming
 * frames into whole messages, with a size cap. `OpenAiConnection` adds a lifetime token,
 * serialized sends and per-call timeouts. Its `OpenAsync` handshake must run first: wait for
 * "session.created", send the setup, then wait for "session.updated". Every log entry is enriched
 * with connection metadata, and disposal cancels and aborts before releasing the socket.
 */
namespace LiveTranslate.Providers.OpenAI;

using System.Diagnostics;
using System.Net.WebSockets;
using System.Net;
using System.Text;
using System.Text.Json;
using LiveTranslate.Core;

/// <summary>Message-level boundary over one realtime socket connection.</summary>
public interface IOpenAiSocket : IDisposable
{
    Task ConnectAsync(Uri endpoint, string secret, CancellationToken token);

    Task SendAsync(ReadOnlyMemory<byte> message, CancellationToken token);

    /// <summary>
    /// Returns null when a close frame arrives.
    /// </summary>
    Task<ReadOnlyMemory<byte>?> ReceiveAsync(CancellationToken token);

    void Abort();

    /// <summary>
    /// The default implementation returns null, meaning the connection state is unknown.
    /// </summary>
    bool? TransportConnected => null;
}

/// <summary>Owns exactly one WebSocket connection and one managed read-state lifetime.</summary>
public sealed class OpenAiSocket : IOpenAiSocket
{
    private readonly ClientWebSocket socket = new();

    public bool? TransportConnected => socket.State == WebSocketState.Open;

    public async Task ConnectAsync(Uri endpoint, string secret, CancellationToken token)
    {
        // Headers must be set before `ConnectAsync`; the secret is sent as a bearer token.
        socket.Options.SetRequestHeader("Authorization", "Bearer " + secret);
        // This lets `HttpStatusCode` report the handshake's HTTP status, which is wrapped into the
        // exception thrown below.
        socket.Options.CollectHttpResponseDetails = true;
        // Only `WebSocketException` is wrapped, so cancellation exceptions reach the caller
        // unchanged.
        try { await socket.ConnectAsync(endpoint, token).ConfigureAwait(false); }
        catch (WebSocketException) { throw new OpenAiProviderException("Không thể kết nối OpenAI. Hãy kiểm tra quyền model, quota và mạng.", (int)socket.HttpStatusCode); }
    }

    /// <summary>
    /// Each call sends exactly one complete text frame.
    /// </summary>
    public Task SendAsync(ReadOnlyMemory<byte> message, CancellationToken token)
        => socket.SendAsync(message, WebSocketMessageType.Text, WebSocketMessageFlags.EndOfMessage, token).AsTask();

    public async Task<ReadOnlyMemory<byte>?> ReceiveAsync(CancellationToken token)
    {
        // Frames arrive in chunks of up to 8192 bytes and are appended to `message` until
        // `EndOfMessage`.
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        ValueWebSocketReceiveResult received;
        do
        {
            received = await socket.ReceiveAsync(buffer.AsMemory(), token).ConfigureAwait(false);
            if (received.MessageType == WebSocketMessageType.Close) return null;
            // The cap is 2 MiB, 2,097,152 bytes: after 256 full 8 KiB chunks, any further data is
            // rejected. Binary frames are rejected as well, and a close frame mid-message drops
            // the partial data.
            if (received.MessageType != WebSocketMessageType.Text || message.Length + received.Count > 2 * 1024 * 1024)
                throw new InvalidDataException("OpenAI trả gói dữ liệu không hợp lệ.");
            message.Write(buffer, 0, received.Count);
        } while (!received.EndOfMessage);
        return message.ToArray();
    }

    public void Abort() => socket.Abort();

    public void Dispose() => socket.Dispose();
}

/// <summary>Internal connection to reduce setup and receive boilerplate without leaking sessions.</summary>
internal sealed class OpenAiConnection(IOpenAiSocket socket, IDiagnosticLog log, string model, OpenAiDiagnosticContext? context = null, string? targetLanguage = null,
    bool classifyTextAuthorizationErrors = false, string? textChannelPurpose = null) : IAsyncDisposable
{
    /// <summary>
    /// Cancelled on disposal and linked into every deadline, so disposing interrupts pending
    /// connects, sends and reads.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Allows one socket send at a time, since a `ClientWebSocket` supports only one outstanding
    /// send.
    /// </summary>
    private readonly SemaphoreSlim sends = new(1, 1);
    private readonly Guid connectionId = Guid.NewGuid();
    /// <summary>
    /// Set to 1 once by `DisposeAsync` through `Interlocked`.
    /// </summary>
    private int disposed;
    /// <summary>
    /// Empty until `OpenAsync` runs, so earlier log entries carry an empty endpoint.
    /// </summary>
    private string endpointPath = "";

    public CancellationToken Lifetime => lifetime.Token;
    /// <summary>
    /// Reports false once disposed or cancelled; otherwise it defers to the socket, which may
    /// return null.
    /// </summary>
    public bool? TransportConnected => Volatile.Read(ref disposed) == 0 && !lifetime.IsCancellationRequested
        ? socket.TransportConnected
        : false;

    public async Task OpenAsync(Uri endpoint, string secret, object setup, CancellationToken token)
    {
        // The whole handshake shares one 15-second budget, which also limits the longer timeouts
        // inside `SendAsync` and `ReadAsync`.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(15));
        // Keeps the scheme, host and path but drops the query string before it reaches the logs.
        endpointPath = endpoint.GetLeftPart(UriPartial.Path);
        var started = Stopwatch.GetTimestamp();
        Log("provider.connection_started");
        try
        {
            await socket.ConnectAsync(endpoint, secret, deadline.Token).ConfigureAwait(false);
            using var created = await ReadAsync(deadline.Token).ConfigureAwait(false);
            // The first message must be "session.created"; the setup is sent only after that.
            if (Type(created) != "session.created") throw new IOException("OpenAI không xác nhận tạo phiên.");
            await SendAsync(setup, deadline.Token).ConfigureAwait(false);
            using var updated = await ReadAsync(deadline.Token).ConfigureAwait(false);
            if (Type(updated) != "session.updated") throw new IOException("OpenAI không xác nhận cấu hình phiên.");
            Log("provider.connection_ready", properties: new Dictionary<string, object?> { ["setupMs"] = Stopwatch.GetElapsedTime(started).TotalMilliseconds });
        }
        catch (Exception error)
        {
            // Provider exceptions are classified by HTTP status. A cancellation counts as
            // "cancelled" if the caller or the lifetime caused it, and otherwise as "timeout" from
            // the 15-second deadline. Anything else is "connection".
            Log("provider.connection_failed", DiagnosticLogLevel.Error, error is OpenAiProviderException provider
                ? OpenAiFailureMetadata.Http(provider.HttpStatus)
                : new Dictionary<string, object?> { ["failureKind"] = error is OperationCanceledException ? token.IsCancellationRequested || lifetime.IsCancellationRequested ? "cancelled" : "timeout" : "connection" });
            // The connection is disposed before rethrowing, so a failed open never leaves the
            // caller holding a half-open socket.
            await DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// The 5-second deadline covers both waiting for the send lock and the send itself.
    /// </summary>
    public async Task SendAsync(object value, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        await sends.WaitAsync(deadline.Token).ConfigureAwait(false);
        try { await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(value), deadline.Token).ConfigureAwait(false); }
        finally { sends.Release(); }
    }

    /// <summary>
    /// The caller owns the returned `JsonDocument` and must dispose it. A close frame becomes
    /// `EndOfStreamException`, and malformed JSON becomes `InvalidDataException`.
    /// </summary>
    public async Task<JsonDocument> ReadAsync(CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        var message = await socket.ReceiveAsync(deadline.Token).ConfigureAwait(false)
            ?? throw new EndOfStreamException("Kết nối OpenAI đã đóng.");
        try { return JsonDocument.Parse(message); }
        catch (JsonException error) { throw new InvalidDataException("OpenAI trả gói dữ liệu không hợp lệ.", error); }
    }

    /// <summary>
    /// Returns null when `type` is absent; `GetString` throws if `type` is neither a string nor
    /// null.
    /// </summary>
    public static string? Type(JsonDocument value)
        => value.RootElement.TryGetProperty("type", out var type) ? type.GetString() : null;

    /// <summary>
    /// Only logs and builds the exception; the caller must throw it.
    /// </summary>
    public InvalidDataException InvalidPayload(string scope)
    {
        Log("provider.invalid_payload", DiagnosticLogLevel.Error, new Dictionary<string, object?> { ["scope"] = scope });
        return new InvalidDataException("OpenAI trả gói dữ liệu không hợp lệ.");
    }

    public void Log(
        string name,
        DiagnosticLogLevel level = DiagnosticLogLevel.Information,
        IReadOnlyDictionary<string, object?>? properties = null)
    {
        var metadata = new Dictionary<string, object?>
        {
            ["provider"] = "openai",
            ["model"] = model,
            ["endpoint"] = endpointPath,
            ["connectionId"] = connectionId,
            ["mode"] = context?.Mode,
            ["sessionId"] = context?.SessionId,
            ["sourceLanguage"] = context?.SourceLanguage,
            ["targetLanguage"] = targetLanguage,
        };
        // The purpose is logged only for the values "final" and "preview".
        if (textChannelPurpose is "final" or "preview") metadata["textChannelPurpose"] = textChannelPurpose;
        // Caller properties override base keys with the same name, for example "mode".
        if (properties is not null)
            foreach (var property in properties)
                metadata[property.Key] = property.Value;
        log.Write(level, name, metadata);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later and concurrent calls return at once.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lifetime.Cancel();
        // Aborting makes any in-flight send fail quickly, so the wait below can take the lock. The
        // socket is then disposed while no send is using it.
        socket.Abort();
        await sends.WaitAsync().ConfigureAwait(false);
        try
        {
            if (socket is IAsyncDisposable asyncDisposable)
                await asyncDisposable.DisposeAsync().ConfigureAwait(false);
            else
                socket.Dispose();
        }
        finally { sends.Release(); }
        Log("provider.connection_closed");
    }
}
