// Stand-in for the OpenAI realtime and Gemini Live WebSocket services: the accepted socket both
// stand-ins share. It reads whole JSON text messages and lets one send through at a time.
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LiveTranslate.StandIn;

internal sealed class RealtimeSocket(WebSocket socket)
{
    private const int MaximumMessageBytes = 4 * 1024 * 1024;
    private readonly SemaphoreSlim sends = new(1, 1);

    /// <summary>
    /// Returns null once the peer closes, after answering its close frame. A message that is not a JSON object comes back as an
    /// empty object, which the handlers answer as an unsupported event.
    /// </summary>
    public async Task<JsonObject?> ReceiveAsync(CancellationToken token)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        ValueWebSocketReceiveResult received;
        do
        {
            received = await socket.ReceiveAsync(buffer.AsMemory(), token);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                await CloseAsync(socket.CloseStatus ?? WebSocketCloseStatus.NormalClosure, "closed by client");
                return null;
            }
            if (message.Length + received.Count > MaximumMessageBytes)
            {
                await CloseAsync(WebSocketCloseStatus.MessageTooBig, "message too large");
                return null;
            }
            message.Write(buffer, 0, received.Count);
        } while (!received.EndOfMessage);
        try { return JsonNode.Parse(message.ToArray()) as JsonObject ?? new JsonObject(); }
        catch (JsonException) { return new JsonObject(); }
    }

    /// <summary>
    /// Sends one JSON text message. A peer that has already gone is not an error here: the
    /// receive loop notices it and ends the session.
    /// </summary>
    public async Task SendAsync(object message, CancellationToken token = default)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        await sends.WaitAsync(token);
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(bytes, WebSocketMessageType.Text, true, token);
        }
        catch (WebSocketException) { }
        catch (ObjectDisposedException) { }
        finally { sends.Release(); }
    }

    /// <summary>
    /// Sends the close frame, then drops whatever the peer still sends until its own close frame,
    /// waiting at most five seconds, so the connection is not reset under unread data.
    /// </summary>
    public async Task CloseAndDrainAsync(WebSocketCloseStatus status, string reason)
    {
        await CloseAsync(status, reason);
        using var wait = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { while (await ReceiveAsync(wait.Token) is not null) { } }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { }
    }

    /// <summary>Sends the close frame without waiting for the peer's reply.</summary>
    public async Task CloseAsync(WebSocketCloseStatus status, string reason)
    {
        await sends.WaitAsync();
        try
        {
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(status, reason, CancellationToken.None);
        }
        catch (WebSocketException) { }
        catch (ObjectDisposedException) { }
        finally { sends.Release(); }
    }
}
