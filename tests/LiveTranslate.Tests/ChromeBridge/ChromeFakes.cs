/*
 * Test doubles for the Chrome bridge: an in-memory secret store, a fake extension that talks to
 * the desktop bridge over a real WebSocket, and a helper that runs the built native host as a
 * child process. FakeExtension is used in protocol order: ConnectAsync with the bridge subprotocol
 * and an Origin header, HandshakeAsync (HELLO then PAIR or AUTH), ShareTabAsync (START_STREAM then
 * STREAM_CONFIG), binary audio through SendAudioAsync, and ConfirmStopAsync when the desktop ends
 * a stream. Every socket and process wait uses its own ten-second token from Timeout, so a stalled
 * peer fails a test instead of hanging it.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;

namespace LiveTranslate.Tests.ChromeBridge;

/// <summary>
/// Keeps the secret in a public field so tests can seed or inspect it; SaveAsync overwrites it,
/// DeleteAsync sets it back to null and ReadAsync returns whatever is there, all completing
/// synchronously.
/// </summary>
internal sealed class MemorySecretStore : ISecretStore
{
    public string? Value;
    public Task<string?> ReadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Value);
    public Task SaveAsync(string secret, CancellationToken cancellationToken = default) { Value = secret; return Task.CompletedTask; }
    public Task DeleteAsync(CancellationToken cancellationToken = default) { Value = null; return Task.CompletedTask; }
}

/// <summary>The extension's side of the bridge socket.</summary>
internal sealed class FakeExtension(ClientWebSocket socket) : IAsyncDisposable
{
    public const string Origin = "chrome-extension://ponmlkjihgfedcbaponmlkjihgfedcba";

    /// <summary>
    /// The Origin header is set explicitly so a test can pass a different origin and see how the
    /// bridge answers it; the port is wherever the bridge under test listens on loopback.
    /// </summary>
    public static async Task<FakeExtension> ConnectAsync(int port, string origin = Origin)
    {
        var socket = new ClientWebSocket();
        socket.Options.AddSubProtocol(LiveTranslateChromeBridgeProtocol.WebSocketSubprotocol);
        socket.Options.SetRequestHeader("Origin", origin);
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), Timeout());
        return new(socket);
    }

    /// <summary>
    /// Each call creates a fresh source, so every operation gets its own ten seconds rather than
    /// sharing one deadline.
    /// </summary>
    public static CancellationToken Timeout() => new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token;

    public Task SendAsync(object message) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, Timeout());

    public Task SendAudioAsync(Guid streamId, byte encoding, long sequence, ReadOnlySpan<byte> pcm, int count) =>
        socket.SendAsync(AudioMessage(streamId, encoding, sequence, pcm, count), WebSocketMessageType.Binary, true, Timeout());

    /// <summary>One binary audio message as the extension sends it: mono 48 kHz, count samples.</summary>
    public static byte[] AudioMessage(Guid streamId, byte encoding, long sequence, ReadOnlySpan<byte> pcm, int count)
    {
        // Header fields written below: magic at offset 0, byte 4 set to 1, encoding at 5, channel
        // count 1 at 6, sample rate 48000 at 8, sample count at 12, sequence at 16, first sample
        // index at 24, a double at 32 and the stream id at 40, all little-endian except the
        // big-endian Guid. The PCM payload follows unchanged, and count is written as given rather
        // than derived from pcm.Length.
        var message = new byte[LiveTranslateChromeBridgeProtocol.AudioHeaderBytes + pcm.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(message, LiveTranslateChromeBridgeProtocol.AudioMagic);
        message[4] = 1;
        message[5] = encoding;
        BinaryPrimitives.WriteUInt16LittleEndian(message.AsSpan(6), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(8), 48_000);
        BinaryPrimitives.WriteUInt32LittleEndian(message.AsSpan(12), (uint)count);
        BinaryPrimitives.WriteInt64LittleEndian(message.AsSpan(16), sequence);
        // The first sample index assumes every earlier message had the same count: sequence 3 with
        // 960 samples gives 2880.
        BinaryPrimitives.WriteInt64LittleEndian(message.AsSpan(24), sequence * count);
        // Grows by 0.02 per sequence from 1.5, so sequence 3 writes 1.56.
        BinaryPrimitives.WriteDoubleLittleEndian(message.AsSpan(32), 1.5 + sequence * 0.02);
        streamId.TryWriteBytes(message.AsSpan(40), bigEndian: true, out _);
        pcm.CopyTo(message.AsSpan(LiveTranslateChromeBridgeProtocol.AudioHeaderBytes));
        return message;
    }

    public async Task<JsonElement> ReceiveAsync()
    {
        // Takes a single receive of up to 8192 bytes and parses only result.Count of them, so each
        // reply is expected to arrive whole within that size.
        var buffer = new byte[8192];
        var result = await socket.ReceiveAsync(buffer, Timeout());
        return JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement;
    }

    /// <summary>HELLO then PAIR with the code or AUTH with the token; returns the first reply.</summary>
    public async Task<JsonElement> HandshakeAsync(string? code, string? token = null, string version = "1.0.30")
    {
        await SendAsync(new { type = "HELLO", protocolVersion = 1, extensionVersion = version });
        // A null code switches to token authentication, so the same helper covers first pairing
        // and later reconnects.
        await SendAsync(code is null ? new { type = "AUTH", token } : new { type = "PAIR", code });
        return await ReceiveAsync();
    }

    /// <summary>Offers a tab and configures its stream; returns the allowed stream id.</summary>
    public async Task<Guid> ShareTabAsync(int encoding)
    {
        // Fresh random browser, tab nonce and capture ids make each call look like a new tab; the
        // desktop's reply carries the stream id that STREAM_CONFIG must echo.
        await SendAsync(new
        {
            type = "START_STREAM", browserInstanceId = Guid.NewGuid(), windowId = 1, tabId = 7,
            tabNonce = Guid.NewGuid(), title = "Lecture", captureSessionId = Guid.NewGuid(),
        });
        var streamId = (await ReceiveAsync()).GetProperty("streamId").GetGuid();
        await SendAsync(new
        {
            type = "STREAM_CONFIG", streamId, trackLive = true, audioContextState = "running",
            format = new { encoding, sampleRate = 48_000, channels = 1 },
        });
        // STREAM_READY has to arrive before the caller sends audio for this stream id.
        Assert.Equal("STREAM_READY", (await ReceiveAsync()).GetProperty("type").GetString());
        return streamId;
    }

    /// <summary>Answers the desktop's STOP_STREAM as Chrome does once tracks and context are closed.</summary>
    public async Task<Guid> ConfirmStopAsync(bool confirm = true)
    {
        var stop = await ReceiveAsync();
        Assert.Equal("STOP_STREAM", stop.GetProperty("type").GetString());
        var streamId = stop.GetProperty("streamId").GetGuid();
        // Passing confirm as false leaves the stop unanswered, letting a test observe how the
        // desktop handles a missing STREAM_STOPPED.
        if (confirm) await SendAsync(new { type = "STREAM_STOPPED", streamId, tracksClosed = true, audioContextClosed = true, reason = "desktop_stop" });
        return streamId;
    }

    public ValueTask DisposeAsync() { socket.Dispose(); return ValueTask.CompletedTask; }
}

internal static class NativeHost
{
    /// <summary>Runs the built native host with one framed stdin message; returns exit code and reply.</summary>
    public static async Task<(int ExitCode, string? Reply)> RunAsync(string origin, object request)
    {
        // Derives the host path by swapping the test project's segment of the test output
        // directory for the native host project name, so both build outputs must share the same
        // layout below those folders.
        var host = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "LiveTranslate.Tests"), "LiveTranslate.ChromeNativeHost"),
            "LiveTranslate.ChromeNativeHost.dll");
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(host);
        start.ArgumentList.Add(origin);
        using var process = Process.Start(start)!;
        // The request goes out as one native-messaging frame on the host's stdin.
        try { await ChromeNativeMessaging.WriteMessageAsync(process.StandardInput.BaseStream, JsonSerializer.SerializeToUtf8Bytes(request)); }
        catch (IOException) { } // A refused caller may exit before reading.
        // A null reply means the host closed stdout without writing a frame; the returned tuple
        // then carries null.
        var reply = await ChromeNativeMessaging.ReadMessageAsync(process.StandardOutput.BaseStream, FakeExtension.Timeout());
        await process.WaitForExitAsync(FakeExtension.Timeout());
        return (process.ExitCode, reply is null ? null : Encoding.UTF8.GetString(reply));
    }
}
