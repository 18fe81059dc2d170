/*
 * Wraps one extension WebSocket: it records the authenticated extension version once, holds the
 * stream id and format that binary audio frames are decoded against, and sends JSON control and
 * error messages. Sends are serialized by sendGate because a WebSocket allows only one pending
 * send at a time, and the stream configuration has its own lock so Decode always sees a matching
 * id and format.
 */
using System.Net.WebSockets;
using System.Text.Json;
using LiveTranslate.Core;

namespace LiveTranslate.ChromeBridge;

public sealed class ChromeBridgeConnection
{
    private readonly SemaphoreSlim sendGate = new(1, 1);
    private readonly object configurationGate = new();
    private readonly WebSocket socket;
    private (Guid StreamId, PcmFormat Format)? stream;
    public Guid ConnectionId { get; } = Guid.NewGuid();
    public string ExtensionId { get; }
    public string? ExtensionVersion { get; private set; }
    public int? ProtocolVersion { get; private set; }
    /// <summary>
    /// Can be set only once: a second call, or a version reported incompatible with protocol 1,
    /// throws and leaves the recorded values unchanged.
    /// </summary>
    internal void SetAuthenticatedVersion(string extensionVersion)
    {
        if (ExtensionVersion is not null || !LiveTranslateChromeBridgeProtocol
            .Compatible(1, extensionVersion))
            throw new InvalidOperationException("Invalid authenticated Chrome version metadata.");
        ExtensionVersion = extensionVersion;
        ProtocolVersion = 1;
    }
    internal ChromeBridgeConnection(WebSocket socket, string extensionId)
    {
        this.socket = socket;
        ExtensionId = extensionId;
    }

    public void ConfigureStream(Guid streamId, PcmFormat format)
    {
        // Accepts 8000 to 96000 Hz, 1 or 2 channels and 16-bit integer or 32-bit float
        // little-endian samples; a 44100 Hz stereo float stream passes, a 6-channel one throws.
        if (streamId == Guid.Empty || format.SampleRate is < 8000 or > 96000 ||
            format.Channels is < 1 or > 2 ||
            format.Encoding is not (PcmEncoding.Signed16LittleEndian or PcmEncoding.Float32LittleEndian))
            throw new ArgumentException("Định dạng Chrome stream không hợp lệ.");
        lock (configurationGate) stream = (streamId, format);
    }

    public void ClearStream() { lock (configurationGate) stream = null; }

    internal ChromeBridgeAudioPacket Decode(ReadOnlySpan<byte> bytes)
    {
        lock (configurationGate)
        {
            // Audio that arrives before ConfigureStream or after ClearStream is a protocol error.
            if (stream is not { } current)
                throw new ChromeBridgeProtocolException("STREAM_NOT_CONFIGURED");
            return LiveTranslateChromeBridgeProtocol.DecodeAudio(bytes, current.StreamId, current.Format);
        }
    }

    public async Task SendControlAsync<T>(T message, CancellationToken token)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
        // The size limit is checked before queuing, so an oversized message fails without waiting
        // on the gate.
        if (bytes.Length > LiveTranslateChromeBridgeProtocol.MaximumControlMessageBytes)
            throw new ArgumentException("Chrome control quá lớn.");
        await sendGate.WaitAsync(token).ConfigureAwait(false);
        try { await socket.SendAsync(bytes.AsMemory(), WebSocketMessageType.Text, true, token).ConfigureAwait(false); }
        finally { sendGate.Release(); }
    }

    internal async Task RejectAsync(string code, CancellationToken token)
    {
        await sendGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { type = "ERROR", code }).AsMemory(),
                WebSocketMessageType.Text, true, token).ConfigureAwait(false);
            await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, code, token).ConfigureAwait(false);
        }
        finally { sendGate.Release(); }
        // After the error message and the close of its output side, one more receive of up to 256
        // bytes is awaited outside the gate before returning.
        await socket.ReceiveAsync(new byte[256].AsMemory(), token).ConfigureAwait(false);
    }
}
