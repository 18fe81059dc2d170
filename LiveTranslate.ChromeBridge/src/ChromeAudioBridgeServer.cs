/*
 * Runs a loopback-only WebSocket server that lets browser extensions authenticate, either with a
 * stored token or by pairing with a code, and then stream control messages and audio to an
 * IChromeBridgeSessionHandler. StartAsync builds and starts the Kestrel host, and every request
 * then goes through HandleAsync. StopAsync and DisposeAsync cancel the shared lifetime token, stop
 * the host and wait for every request and socket to finish. The three lifecycle methods are
 * serialized by one semaphore. Each socket is tracked in concurrent dictionaries so the stop path
 * can await its cleanup and the public properties can report live state.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using LiveTranslate.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LiveTranslate.ChromeBridge;

public sealed partial class ChromeAudioBridgeServer : IAsyncDisposable
{
    /// <summary>
    /// Only protocol exceptions whose code is in this set are caught by the first catch clause in
    /// HandleAsync and sent back to the peer through RejectAsync.
    /// </summary>
    private static readonly HashSet<string> WireErrors = new(
    [
        "HELLO_INVALID",
        "VERSION_UNSUPPORTED",
        "AUTH_FAILED",
        "AUTH_REVOKED",
        "AUTH_REQUIRED",
        "CONTROL_FIELD_INVALID",
        "CONTROL_SIZE_INVALID",
        "CONTROL_INVALID",
        "CONTROL_DUPLICATE_FIELD",
        "MESSAGE_TYPE_INVALID",
        "MESSAGE_TOO_LARGE",
        "STREAM_NOT_CONFIGURED",
        "AUDIO_SIZE_INVALID",
        "AUDIO_PROTOCOL_INVALID",
        "AUDIO_ENCODING_INVALID",
        "AUDIO_HEADER_INVALID",
        "AUDIO_FORMAT_INVALID",
        "AUDIO_NONFINITE",
        "RATE_LIMIT",
        "SOURCE_BUSY",
        "STREAM_CONFIG_INVALID",
        "STREAM_CLOSE_UNCONFIRMED",
        "STREAM_ID_INVALID",
        "CONTROL_UNSUPPORTED",
    ], StringComparer.Ordinal);
    private readonly ChromeBridgePairing pairing;
    private readonly ChromeBridgeOptions options;
    private readonly IChromeBridgeSessionHandler handler;
    /// <summary>
    /// Serializes StartAsync, StopAsync and DisposeAsync so that only one of them changes app and
    /// lifetime at a time.
    /// </summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    /// <summary>
    /// Holds one entry per accepted socket. The entry is completed only after that socket's
    /// cleanup, and StopCoreAsync awaits all of them.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource> connections = new();
    /// <summary>
    /// Holds only peers that have passed authentication; each entry is removed in the per-socket
    /// finally block.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> authenticatedVersions = new();
    /// <summary>
    /// Holds one entry per HTTP request, including requests refused with 400 or 403, so a stop can
    /// wait for every HandleAsync call to exit.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource> pendingRequests = new();
    private WebApplication? app;
    private CancellationTokenSource? lifetime;
    /// <summary>
    /// Counts the requests in flight and is changed only through Interlocked; a request is admitted
    /// while the count after its increment is at most MaximumConnections.
    /// </summary>
    private int requests;
    private bool disposed;
    /// <summary>
    /// Keeps the first exception thrown by DisconnectedAsync. While it is set, StopCoreAsync throws
    /// before disposing the app.
    /// </summary>
    private Exception? cleanupFailure;

    public ChromeAudioBridgeServer(
        ChromeBridgePairing pairing,
        IChromeBridgeSessionHandler handler,
        ChromeBridgeOptions? options = null)
    {
        this.pairing = pairing;
        this.handler = handler;
        // Validate runs on the supplied options and on the defaults alike.
        this.options = options ?? new(17891, 2, 5, null, null);
        this.options.Validate();
    }

    /// <summary>
    /// With several authenticated peers this returns the version of whichever one the dictionary
    /// yields first.
    /// </summary>
    public string? ConnectedExtensionVersion => authenticatedVersions.Values.FirstOrDefault();
    public int? ListeningPort { get; private set; }
    public int ActiveConnections => connections.Count;

    public async Task StartAsync(CancellationToken token = default)
    {
        await lifecycle.WaitAsync(token).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // The app is still set when a stop threw partway, so a restart is refused until a stop
            // completes.
            if (app is not null)
                throw new InvalidOperationException("Chrome bridge đã mở hoặc chưa đóng xong.");
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
            {
                Args = [],
                ApplicationName = typeof(ChromeAudioBridgeServer).Assembly.FullName,
            });
            // Clearing the configuration sources and logging providers keeps environment
            // variables, settings files and arguments from changing how the host listens or logs.
            builder.Configuration.Sources.Clear();
            builder.Configuration.AddInMemoryCollection();
            // Setting this to false lets the explicit Listen call below decide the endpoint
            // instead of any configured URLs.
            builder.WebHost.PreferHostingUrls(false);
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(server =>
            {
                // An empty configuration gives Kestrel no endpoint section to bind beyond the
                // Listen call.
                server.Configure(new ConfigurationBuilder().Build());
                // Binds to loopback only, so only processes on this machine can connect.
                server.Listen(IPAddress.Loopback, options.Port);
                server.Limits.MaxRequestBodySize = 0;
                server.Limits.MaxRequestHeadersTotalSize = 8 * 1024;
                server.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(3);
                server.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(5);
                // Leaves room for two connections past MaximumConnections, so they can still be
                // upgraded and told SOURCE_BUSY instead of being refused by Kestrel.
                server.Limits.MaxConcurrentConnections = options.MaximumConnections + 2L;
            });
            app = builder.Build();
            // Lifetime is created before the host starts, so HandleAsync can rely on it being
            // non-null.
            lifetime = new();
            app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(15) });
            app.Run(HandleAsync);
            try
            {
                await app.StartAsync(token).ConfigureAwait(false);
                var addresses = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                    .Features.Get<IServerAddressesFeature>()!.Addresses;
                // Single throws unless exactly one address is bound. That failure, like a failed
                // start, lands in the catch below.
                ListeningPort = new Uri(addresses.Single()).Port;
            }
            catch
            {
                // Rolls back to the stopped state so a later StartAsync can try again.
                await app.DisposeAsync().ConfigureAwait(false);
                app = null;
                lifetime.Dispose();
                lifetime = null;
                throw;
            }
        }
        finally
        {
            lifecycle.Release();
        }
    }

    /// <summary>
    /// Serves one extension socket: HELLO, then AUTH with the stored token or PAIR with the pairing
    /// code, all within the handshake timeout; then control messages and audio frames go to the
    /// handler until the peer closes, the grant is revoked or the server stops.
    /// </summary>
    private async Task HandleAsync(HttpContext context)
    {
        var requestId = Guid.NewGuid();
        var request = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered first, so StopCoreAsync also waits for requests that never reach the
        // WebSocket upgrade.
        pendingRequests[requestId] = request;
        // Counted before the upgrade, so clients past the limit are refused as SOURCE_BUSY.
        var admitted = Interlocked.Increment(ref requests) <= options.MaximumConnections;
        try
        {
            var origin = context.Request.Headers.Origin.ToString();
            // A plain HTTP request, or a WebSocket request without the bridge subprotocol, is
            // refused with 400 before any upgrade.
            if (!context.WebSockets.IsWebSocketRequest ||
                !context.WebSockets.WebSocketRequestedProtocols.Contains(LiveTranslateChromeBridgeProtocol.WebSocketSubprotocol))
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            if (LiveTranslateChromeBridgeProtocol.ExtensionId(origin) is not { } extensionId)
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }
            // Ends when the server stops or the client aborts the request.
            using var session = CancellationTokenSource.CreateLinkedTokenSource(lifetime!.Token, context.RequestAborted);
            using var socket = await context.WebSockets.AcceptWebSocketAsync(LiveTranslateChromeBridgeProtocol.WebSocketSubprotocol).ConfigureAwait(false);
            var connection = new ChromeBridgeConnection(socket, extensionId);
            var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            connections[connection.ConnectionId] = closed;
            var connected = false;
            string? code = null;
            CancellationTokenSource? authorized = null;
            try
            {
                // A peer over the limit is still accepted, so the rejection below can send it
                // SOURCE_BUSY as a close reason.
                if (!admitted) throw new ChromeBridgeProtocolException("SOURCE_BUSY");
                int protocolVersion;
                string extensionVersion;
                ChromeAuthenticationTicket ticket;
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(session.Token))
                {
                    // One deadline covers HELLO, the auth message and the pairing store calls, so
                    // a slow peer cannot hold a slot past HandshakeTimeout.
                    deadline.CancelAfter(options.HandshakeTimeout);
                    using (var hello = await ReadControlAsync(socket, deadline.Token).ConfigureAwait(false))
                    {
                        var root = hello.RootElement;
                        // protocolVersion must be a JSON number that fits an Int32. For example,
                        // 1.5 or 3000000000 fails TryGetInt32 and gives HELLO_INVALID, while a
                        // missing or non-string type gives CONTROL_FIELD_INVALID from String.
                        if (String(root, "type") != "HELLO" || !root.TryGetProperty("protocolVersion", out var protocol) ||
                            protocol.ValueKind != System.Text.Json.JsonValueKind.Number || !protocol.TryGetInt32(out protocolVersion))
                            throw new ChromeBridgeProtocolException("HELLO_INVALID");
                        extensionVersion = String(root, "extensionVersion");
                    }
                    if (!LiveTranslateChromeBridgeProtocol.Compatible(protocolVersion, extensionVersion))
                        throw new ChromeBridgeProtocolException("VERSION_UNSUPPORTED");
                    using var auth = await ReadControlAsync(socket, deadline.Token).ConfigureAwait(false);
                    var type = String(auth.RootElement, "type");
                    string? presented = null;
                    if (type == "AUTH") presented = String(auth.RootElement, "token");
                    else if (type == "PAIR")
                    {
                        // A successful pairing sends the new token back as PAIRED, and that token
                        // then goes through the same authentication as an AUTH message.
                        var grant = await pairing.PairAsync(origin, protocolVersion, extensionVersion, String(auth.RootElement, "code"), deadline.Token).ConfigureAwait(false)
                            ?? throw new ChromeBridgeProtocolException("AUTH_FAILED");
                        await connection.SendControlAsync(new { type = "PAIRED", token = grant.Token }, deadline.Token).ConfigureAwait(false);
                        presented = grant.Token;
                    }
                    else throw new ChromeBridgeProtocolException("AUTH_REQUIRED");
                    ticket = await pairing.AuthenticateTicketAsync(origin, protocolVersion, extensionVersion, presented, deadline.Token).ConfigureAwait(false)
                        ?? throw new ChromeBridgeProtocolException("AUTH_FAILED");
                }
                // The handler's token also ends when a reset revokes the grant, so the handler
                // drops the peer at once; the socket learns AUTH_REVOKED at its next message,
                // since cancelling a receive would abort the socket before the error is sent.
                authorized = CancellationTokenSource.CreateLinkedTokenSource(session.Token, ticket.Revoked);
                connection.SetAuthenticatedVersion(extensionVersion);
                authenticatedVersions[connection.ConnectionId] = extensionVersion;
                // ConnectedAsync runs before AUTH_OK is sent. Connected becomes true only after it
                // returns, so DisconnectedAsync is called only for peers the handler accepted.
                await handler.ConnectedAsync(connection, authorized.Token).ConfigureAwait(false);
                connected = true;
                await connection.SendControlAsync(new { type = "AUTH_OK", protocolVersion }, authorized.Token).ConfigureAwait(false);
                while (true)
                {
                    // The limit allows audio-sized binary messages, and ReceiveAsync still caps
                    // text at the control limit.
                    var received = await ReceiveAsync(socket, LiveTranslateChromeBridgeProtocol.MaximumAudioMessageBytes, session.Token).ConfigureAwait(false);
                    // The timestamp is taken right after the frame arrives, before decoding or
                    // handler work adds delay.
                    var receivedTimestamp = AudioMasterClock.Instance.GetTimestamp();
                    if (received.Type == WebSocketMessageType.Close) break;
                    if (ticket.Revoked.IsCancellationRequested) throw new ChromeBridgeProtocolException("AUTH_REVOKED");
                    if (received.Type == WebSocketMessageType.Text)
                    {
                        using var control = LiveTranslateChromeBridgeProtocol.ReadControl(received.Value);
                        await handler.ControlAsync(connection, control.RootElement, authorized.Token).ConfigureAwait(false);
                    }
                    else await handler.AudioAsync(connection, connection.Decode(received.Value), receivedTimestamp, authorized.Token).ConfigureAwait(false);
                }
                // The reply to the peer's close is limited to one second.
                using var closing = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, closing.Token).ConfigureAwait(false);
            }
            catch (ChromeBridgeProtocolException error) when (WireErrors.Contains(error.Code)) { code = error.Code; }
            catch (Exception error) when (error is IOException or WebSocketException or OperationCanceledException or
                                              InvalidOperationException or ArgumentException or SecretStoreException)
            {
                // One failing peer only loses its own socket.
            }
            finally
            {
                // The handler's token is cancelled before it hears of the disconnect, so the
                // handler already sees this peer as gone.
                authorized?.Cancel();
                // A failing DisconnectedAsync is recorded instead of thrown, so the socket cleanup
                // below still runs and a later stop reports it.
                if (connected)
                {
                    try { await handler.DisconnectedAsync(connection).ConfigureAwait(false); }
                    catch (Exception error) { Interlocked.CompareExchange(ref cleanupFailure, error, null); }
                }
                authorized?.Dispose();
                authenticatedVersions.TryRemove(connection.ConnectionId, out _);
            }
            try
            {
                using var rejecting = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                // A code is sent only while the socket is still open, for at most one second.
                if (code is not null && socket.State == WebSocketState.Open) await connection.RejectAsync(code, rejecting.Token).ConfigureAwait(false);
            }
            catch (Exception error) when (error is IOException or WebSocketException or OperationCanceledException) { }
            finally
            {
                // The entry is removed before completion is signalled, so a stop that sees its
                // wait finish finds no stale entry.
                connections.TryRemove(connection.ConnectionId, out _);
                closed.TrySetResult();
            }
        }
        finally
        {
            // Decremented for every request, admitted or not, which frees the slot for the next
            // one.
            Interlocked.Decrement(ref requests);
            pendingRequests.TryRemove(requestId, out _);
            request.TrySetResult();
        }
    }

    /// <summary>
    /// Returns a string property of at most 128 characters. A missing property, a non-string value
    /// or a longer text all give CONTROL_FIELD_INVALID.
    /// </summary>
    private static string String(System.Text.Json.JsonElement value, string name) =>
        value.TryGetProperty(name, out var result) && result.ValueKind == System.Text.Json.JsonValueKind.String &&
        result.GetString() is { Length: <= 128 } text ? text : throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");

    private static async Task<System.Text.Json.JsonDocument> ReadControlAsync(WebSocket socket, CancellationToken token)
    {
        var received = await ReceiveAsync(socket, LiveTranslateChromeBridgeProtocol.MaximumControlMessageBytes, token).ConfigureAwait(false);
        // During the handshake a binary frame or a close both count as not authenticating and give
        // AUTH_REQUIRED.
        if (received.Type != WebSocketMessageType.Text) throw new ChromeBridgeProtocolException("AUTH_REQUIRED");
        return LiveTranslateChromeBridgeProtocol.ReadControl(received.Value);
    }

    private static async Task<(WebSocketMessageType Type, byte[] Value)> ReceiveAsync(WebSocket socket, int maximum, CancellationToken token)
    {
        // The buffer is one byte larger than the limit so an oversized message is caught. With a
        // limit of 4, a 5-byte message fills length to 5 and throws, instead of filling the buffer
        // exactly and then receiving into an empty slice.
        var bytes = new byte[maximum + 1];
        var length = 0;
        WebSocketMessageType? type = null;
        while (true)
        {
            var result = await socket.ReceiveAsync(bytes.AsMemory(length), token).ConfigureAwait(false);
            // A close frame ends the read at once with an empty payload, whatever fragments came
            // before it.
            if (result.MessageType == WebSocketMessageType.Close) return (result.MessageType, []);
            // Every fragment of one message must have the same type as the first.
            if (type is not null && type != result.MessageType)
                throw new ChromeBridgeProtocolException("MESSAGE_TYPE_INVALID");
            type = result.MessageType;
            length += result.Count;
            if (length > maximum || result.MessageType == WebSocketMessageType.Text && length > LiveTranslateChromeBridgeProtocol.MaximumControlMessageBytes)
                throw new ChromeBridgeProtocolException("MESSAGE_TOO_LARGE");
            // Returns a copy trimmed to the bytes actually received.
            if (result.EndOfMessage) return (result.MessageType, bytes[..length]);
        }
    }

    public async Task StopAsync(CancellationToken token = default)
    {
        await lifecycle.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await StopCoreAsync(token).ConfigureAwait(false);
        }
        finally
        {
            lifecycle.Release();
        }
    }

    private async Task StopCoreAsync(CancellationToken token)
    {
        // A server that was never started, or is already stopped, makes this a no-op.
        if (app is null) return;
        // Cancelling lifetime first ends every session token, so open sockets leave their receive
        // loops while the host stops.
        lifetime!.Cancel();
        await app.StopAsync(token).ConfigureAwait(false);
        // Requests are awaited before sockets, and the caller's token bounds both waits.
        await Task.WhenAll(pendingRequests.Values.Select(completion => completion.Task)).WaitAsync(token).ConfigureAwait(false);
        await Task.WhenAll(connections.Values.Select(completion => completion.Task)).WaitAsync(token).ConfigureAwait(false);
        var failure = cleanupFailure;
        // Throwing here leaves app set, so StartAsync refuses to reopen until the uncertain
        // cleanup is resolved.
        if (failure is not null) throw new AudioInputCleanupUncertainException("Chưa xác nhận đóng Chrome consumer; hãy khởi động lại ứng dụng.", failure);
        await app.DisposeAsync().ConfigureAwait(false);
        app = null;
        lifetime!.Dispose();
        lifetime = null;
        ListeningPort = null;
    }

    public async ValueTask DisposeAsync()
    {
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCoreAsync(CancellationToken.None).ConfigureAwait(false);
            // Disposed is set only after a stop completes; if the stop throws, the instance is not
            // marked disposed.
            disposed = true;
        }
        finally
        {
            lifecycle.Release();
        }
    }
}
