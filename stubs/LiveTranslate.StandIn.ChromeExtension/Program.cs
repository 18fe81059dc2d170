// Stand-in for Chrome and the product's tab-capture extension. Like the extension it asks the
// native-messaging host (started as Chrome starts it) for the bridge's port and token, signs in to
// the desktop bridge's WebSocket, lists one tab named after a WAV file and, once connected, shares
// that tab as the user does from the extension's popup ("Chia sẻ âm thanh tab này"), so the App can
// choose it. While shared, and whenever the App asks to capture the tab again, it streams the file's
// samples in real time (looping, restarting from the top when the App starts consuming) as the
// tab's audio, until the App stops the stream.
// Usage: dotnet run --project stubs/LiveTranslate.StandIn.ChromeExtension -- <file.wav>
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text.Json;
using LiveTranslate.ChromeBridge;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/LiveTranslate.StandIn.ChromeExtension -- <file.wav>");
    return 2;
}
Wav wav;
try { wav = Wav.Read(args[0]); }
catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
{
    Console.Error.WriteLine($"Cannot use {args[0]}: {error.Message}");
    return 2;
}
var title = new string(Path.GetFileName(args[0]).Take(96).Select(c => char.IsControl(c) ? ' ' : c).ToArray());
// One browser instance with one window holding one tab, fixed for this run.
var tab = new Tab(Guid.NewGuid(), 1, 1, Guid.NewGuid(), title);
Console.Error.WriteLine($"Tab \"{title}\": {wav.SampleRate} Hz, {wav.Channels} ch, {wav.Samples.Length / wav.Channels / (double)wav.SampleRate:0.0} s");

using var quit = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; quit.Cancel(); };
// Like the extension, keep trying until the App answers, and reconnect when it goes away.
while (!quit.IsCancellationRequested)
{
    try
    {
        if (await NativeHost.ConnectAsync(quit.Token) is { } bridge)
            await new ExtensionSession(wav, tab).RunAsync(bridge.Port, bridge.Token, quit.Token);
    }
    catch (Exception error) when (error is IOException or WebSocketException or InvalidDataException or
                                       JsonException or KeyNotFoundException or InvalidOperationException or
                                       FormatException or System.ComponentModel.Win32Exception)
    {
        Console.Error.WriteLine($"Bridge: {error.Message}");
    }
    catch (OperationCanceledException) when (quit.IsCancellationRequested) { break; }
    try { await Task.Delay(TimeSpan.FromSeconds(2), quit.Token); }
    catch (OperationCanceledException) { break; }
}
return 0;

internal sealed record Tab(Guid BrowserInstanceId, int WindowId, int TabId, Guid TabNonce, string Title);

/// <summary>The WAV file as interleaved float samples.</summary>
internal sealed record Wav(int SampleRate, int Channels, float[] Samples)
{
    public static Wav Read(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length < 12 || BinaryPrimitives.ReadUInt32BigEndian(bytes) != 0x52494646 /* RIFF */ ||
            BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(8)) != 0x57415645 /* WAVE */)
            throw new InvalidDataException("not a RIFF/WAVE file");
        int tag = 0, channels = 0, rate = 0, bits = 0;
        for (var at = 12; at + 8 <= bytes.Length;)
        {
            var id = System.Text.Encoding.ASCII.GetString(bytes, at, 4);
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at + 4)), (uint)(bytes.Length - at - 8));
            var body = bytes.AsSpan(at + 8, size);
            if (id == "fmt " && size >= 16)
            {
                tag = BinaryPrimitives.ReadUInt16LittleEndian(body);
                channels = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
                rate = (int)BinaryPrimitives.ReadUInt32LittleEndian(body[4..]);
                bits = BinaryPrimitives.ReadUInt16LittleEndian(body[14..]);
                // WAVE_FORMAT_EXTENSIBLE names the real format in its sub-format's first two bytes.
                if (tag == 0xFFFE && size >= 26) tag = BinaryPrimitives.ReadUInt16LittleEndian(body[24..]);
            }
            else if (id == "data")
            {
                if (channels is < 1 or > 2 || rate is < 8_000 or > 96_000)
                    throw new InvalidDataException("the bridge takes mono or stereo at 8000-96000 Hz");
                var width = bits / 8;
                if (!(tag == 1 && width is 1 or 2 or 3 or 4 || tag == 3 && width is 4 or 8))
                    throw new InvalidDataException($"unsupported sample format (tag {tag}, {bits} bits)");
                var samples = new float[size / (width * channels) * channels];
                if (samples.Length == 0) throw new InvalidDataException("no samples");
                for (var i = 0; i < samples.Length; i++)
                {
                    var s = body.Slice(i * width, width);
                    samples[i] = tag == 3
                        ? width == 4 ? BinaryPrimitives.ReadSingleLittleEndian(s) : (float)BinaryPrimitives.ReadDoubleLittleEndian(s)
                        : width switch
                        {
                            1 => (s[0] - 128) / 128f,
                            2 => BinaryPrimitives.ReadInt16LittleEndian(s) / 32768f,
                            3 => (s[0] << 8 | s[1] << 16 | s[2] << 24) / 2147483648f,
                            _ => BinaryPrimitives.ReadInt32LittleEndian(s) / 2147483648f,
                        };
                    // The bridge refuses non-finite samples.
                    if (!float.IsFinite(samples[i])) samples[i] = 0;
                }
                return new(rate, channels, samples);
            }
            at += 8 + size + (size & 1);
        }
        throw new InvalidDataException("no fmt/data chunks");
    }
}

/// <summary>What the extension does through chrome.runtime.sendNativeMessage.</summary>
internal static class NativeHost
{
    public const string ExtensionVersion = "1.0.28";

    public static async Task<(int Port, string Token)?> ConnectAsync(CancellationToken token)
    {
        // Chrome starts the host from its manifest and passes the calling extension's origin.
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LiveTranslate.ChromeNativeHost.dll"));
        start.ArgumentList.Add(ChromeNativeMessaging.ExtensionOrigin + "/");
        using var host = Process.Start(start) ?? throw new IOException("native host did not start");
        await ChromeNativeMessaging.WriteMessageAsync(host.StandardInput.BaseStream, JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = "CONNECT",
            protocolVersion = LiveTranslateChromeBridgeProtocol.Version,
            extensionVersion = ExtensionVersion,
        }), token);
        var reply = await ChromeNativeMessaging.ReadMessageAsync(host.StandardOutput.BaseStream, token);
        await host.WaitForExitAsync(token);
        using var answer = reply is null ? null : JsonDocument.Parse(reply);
        if (answer?.RootElement.GetProperty("type").GetString() != "CONNECTED")
        {
            Console.Error.WriteLine("Native host: App unavailable (is the Chrome bridge running with automatic connection?)");
            return null;
        }
        Console.Error.WriteLine("Native host: CONNECTED");
        return (answer.RootElement.GetProperty("port").GetInt32(), answer.RootElement.GetProperty("token").GetString()!);
    }
}

/// <summary>One WebSocket session with the desktop bridge, as the extension's service worker and
/// offscreen capture document hold it.</summary>
internal sealed class ExtensionSession(Wav wav, Tab tab)
{
    private readonly ClientWebSocket socket = new();
    private readonly SemaphoreSlim sendGate = new(1, 1);
    // Message handling and shutdown take turns, so stream state changes one step at a time.
    private readonly SemaphoreSlim turn = new(1, 1);
    private Guid? requestId;          // the App's CAPTURE_TAB being answered; null for the popup's share
    private bool awaitingAllowance;   // START_STREAM sent, no STREAM_ALLOWED/REJECTED yet
    private bool cancelRequested;     // CANCEL_CAPTURE_TAB came while awaiting the allowance
    private Guid? streamId;           // the allowed stream, until it is stopped
    private CancellationTokenSource? streaming;
    private Task? streamTask;
    private int rewind;
    private long framesSent;
    private bool originalAudio = true;

    public async Task RunAsync(int port, string token, CancellationToken quit)
    {
        using var owned = socket;
        socket.Options.AddSubProtocol(LiveTranslateChromeBridgeProtocol.WebSocketSubprotocol);
        // Browsers send an origin without the trailing slash the native host is given.
        socket.Options.SetRequestHeader("Origin", ChromeNativeMessaging.ExtensionOrigin);
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}"), quit);
        await SendAsync(new { type = "HELLO", protocolVersion = LiveTranslateChromeBridgeProtocol.Version, extensionVersion = NativeHost.ExtensionVersion });
        await SendAsync(new { type = "AUTH", token });
        using (var auth = await ReceiveAsync() ?? throw new IOException("closed during the handshake"))
            if (Text(auth.RootElement, "type") != "AUTH_OK")
                throw new IOException($"bridge refused: {auth.RootElement.GetRawText()}");
        Console.Error.WriteLine("Bridge: AUTH_OK");
        using var session = new CancellationTokenSource();
        await PublishTabsAsync(null);
        // The user shares the tab from the popup; the App accepts it only while it may change source.
        await OfferStreamAsync(null);
        var ticker = TickAsync(session.Token);
        // Ctrl+C closes the tab: the stream ends as tab_closed and the socket closes normally.
        await using var closing = quit.Register(() => _ = CloseAsync());
        try
        {
            while (await ReceiveAsync() is { } message)
                using (message)
                {
                    await turn.WaitAsync();
                    try { await HandleAsync(message.RootElement); }
                    finally { turn.Release(); }
                }
        }
        finally
        {
            session.Cancel();
            await ticker;
            await turn.WaitAsync();
            try { await StopStreamingAsync(); }
            finally { turn.Release(); }
        }
        Console.Error.WriteLine("Bridge: closed");
    }

    private async Task HandleAsync(JsonElement message)
    {
        var type = Text(message, "type");
        Console.Error.WriteLine($"<- {type}");
        switch (type)
        {
            case "CAPTURE_TAB":
                var captureRequest = Guid.Parse(Text(message, "requestId"));
                if (streamId is not null || awaitingAllowance ||
                    Guid.Parse(Text(message, "browserInstanceId")) != tab.BrowserInstanceId ||
                    message.GetProperty("tabId").GetInt32() != tab.TabId ||
                    Guid.Parse(Text(message, "tabNonce")) != tab.TabNonce)
                {
                    await SendAsync(new { type = "TAB_CAPTURE_RESULT", requestId = captureRequest, status = "FAILED" });
                    break;
                }
                originalAudio = message.GetProperty("originalAudio").GetBoolean();
                await OfferStreamAsync(captureRequest);
                break;
            case "STREAM_REJECTED":
                if (!awaitingAllowance) break;
                awaitingAllowance = false;
                if (requestId is null) Console.Error.WriteLine($"Share refused: {Text(message, "reason")}");
                else await SendAsync(new { type = "TAB_CAPTURE_RESULT", requestId, status = cancelRequested ? "CANCELLED" : "FAILED" });
                break;
            case "STREAM_ALLOWED":
                if (!awaitingAllowance) break;
                awaitingAllowance = false;
                streamId = Guid.Parse(Text(message, "streamId"));
                if (cancelRequested)
                {
                    await EndStreamAsync("desktop_stop");
                    await SendAsync(new { type = "TAB_CAPTURE_RESULT", requestId, status = "CANCELLED" });
                    break;
                }
                await SendAsync(new
                {
                    type = "STREAM_CONFIG",
                    streamId,
                    // The offscreen document's AudioWorklet delivers Float32 (encoding 1).
                    format = new { encoding = 1, sampleRate = wav.SampleRate, channels = wav.Channels },
                    trackLive = true,
                    audioContextState = "running",
                });
                break;
            case "STREAM_READY":
                if (streamId is not { } ready || Guid.Parse(Text(message, "streamId")) != ready || streaming is not null) break;
                if (requestId is not null) await SendAsync(new { type = "TAB_CAPTURE_RESULT", requestId, status = "READY" });
                await SendAsync(Health(ready));
                streaming = new();
                streamTask = StreamAsync(ready, streaming.Token);
                Console.Error.WriteLine($"Streaming \"{tab.Title}\" as stream {ready}");
                break;
            case "CONSUMER_STARTED":
                if (Guid.Parse(Text(message, "streamId")) == streamId) Interlocked.Exchange(ref rewind, 1);
                break;
            case "STOP_STREAM":
                if (Guid.Parse(Text(message, "streamId")) == streamId) await EndStreamAsync("desktop_stop");
                break;
            case "CANCEL_CAPTURE_TAB":
                if (Guid.Parse(Text(message, "requestId")) != requestId) break;
                // The App wants no capture of this request: prove any stream closed, then confirm.
                if (awaitingAllowance) { cancelRequested = true; break; }
                if (streamId is not null) await EndStreamAsync("desktop_stop");
                await SendAsync(new { type = "TAB_CAPTURE_RESULT", requestId, status = "CANCELLED" });
                break;
            case "SET_ORIGINAL_AUDIO":
                if (Guid.Parse(Text(message, "streamId")) != streamId) break;
                originalAudio = message.GetProperty("enabled").GetBoolean();
                await SendAsync(new
                {
                    type = "ORIGINAL_AUDIO_RESULT",
                    requestId = Text(message, "requestId"),
                    streamId,
                    applied = true,
                    enabled = originalAudio,
                });
                break;
            case "REFRESH_TAB_LIST":
                await PublishTabsAsync(Guid.Parse(Text(message, "requestId")));
                break;
            case "ERROR":
                Console.Error.WriteLine($"Bridge error: {Text(message, "code")}");
                break;
        }
    }

    /// <summary>Offers the tab's stream: for the App's CAPTURE_TAB, or (request null) as the
    /// popup's user-initiated share.</summary>
    private Task OfferStreamAsync(Guid? request)
    {
        requestId = request;
        (awaitingAllowance, cancelRequested) = (true, false);
        var captureSessionId = Guid.NewGuid();
        return request is null
            ? SendAsync(new
            {
                type = "START_STREAM",
                userInitiated = true,
                browserInstanceId = tab.BrowserInstanceId,
                windowId = tab.WindowId,
                tabId = tab.TabId,
                tabNonce = tab.TabNonce,
                title = tab.Title,
                captureSessionId,
            })
            : SendAsync(new
            {
                type = "START_STREAM",
                requestId = request,
                browserInstanceId = tab.BrowserInstanceId,
                windowId = tab.WindowId,
                tabId = tab.TabId,
                tabNonce = tab.TabNonce,
                title = tab.Title,
                captureSessionId,
            });
    }

    /// <summary>Stops the samples, then proves the capture closed, as the offscreen document does
    /// once its tracks and AudioContext are closed.</summary>
    private async Task EndStreamAsync(string reason)
    {
        if (streamId is not { } ended) return;
        await StopStreamingAsync();
        streamId = null;
        await SendAsync(new { type = "STREAM_STOPPED", streamId = ended, reason, tracksClosed = true, audioContextClosed = true });
        Console.Error.WriteLine($"Stopped stream {ended} after {Interlocked.Read(ref framesSent)} frames");
    }

    private async Task StopStreamingAsync()
    {
        if (streaming is null) return;
        streaming.Cancel();
        await streamTask!;
        streaming.Dispose();
        (streaming, streamTask) = (null, null);
    }

    private async Task CloseAsync()
    {
        await turn.WaitAsync();
        try
        {
            await EndStreamAsync("tab_closed");
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await sendGate.WaitAsync(deadline.Token);
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, deadline.Token); }
            finally { sendGate.Release(); }
        }
        catch (Exception error) when (error is IOException or WebSocketException or OperationCanceledException or
                                           ObjectDisposedException)
        {
            socket.Abort();
        }
        finally { turn.Release(); }
    }

    /// <summary>Sends 20 ms packets on the wall clock: the 56-byte header of
    /// LiveTranslateChromeBridgeProtocol, then Float32 samples.</summary>
    private async Task StreamAsync(Guid id, CancellationToken token)
    {
        var count = wav.SampleRate / 50;
        var packet = new byte[LiveTranslateChromeBridgeProtocol.AudioHeaderBytes + count * wav.Channels * sizeof(float)];
        var header = packet.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(header, LiveTranslateChromeBridgeProtocol.AudioMagic);
        header[4] = LiveTranslateChromeBridgeProtocol.Version;
        header[5] = 1; // Float32
        BinaryPrimitives.WriteUInt16LittleEndian(header[6..], (ushort)wav.Channels);
        BinaryPrimitives.WriteUInt32LittleEndian(header[8..], (uint)wav.SampleRate);
        BinaryPrimitives.WriteUInt32LittleEndian(header[12..], (uint)count);
        id.TryWriteBytes(header.Slice(40, 16), bigEndian: true, out _);
        var clock = Stopwatch.StartNew();
        var position = 0;
        Interlocked.Exchange(ref framesSent, 0);
        for (long sequence = 0; ; sequence++)
        {
            var sampleIndex = sequence * count;
            var wait = TimeSpan.FromSeconds((double)sampleIndex / wav.SampleRate) - clock.Elapsed;
            try { if (wait > TimeSpan.Zero) await Task.Delay(wait, token); }
            catch (OperationCanceledException) { return; }
            if (token.IsCancellationRequested) return;
            if (Interlocked.Exchange(ref rewind, 0) == 1) position = 0;
            BinaryPrimitives.WriteInt64LittleEndian(packet.AsSpan(16), sequence);
            BinaryPrimitives.WriteInt64LittleEndian(packet.AsSpan(24), sampleIndex);
            // Like AudioContext.currentTime: seconds of audio since the capture began.
            BinaryPrimitives.WriteDoubleLittleEndian(packet.AsSpan(32), (double)sampleIndex / wav.SampleRate);
            for (var at = LiveTranslateChromeBridgeProtocol.AudioHeaderBytes; at < packet.Length; at += sizeof(float))
            {
                BinaryPrimitives.WriteSingleLittleEndian(packet.AsSpan(at), wav.Samples[position]);
                position = (position + 1) % wav.Samples.Length;
            }
            // Never cancelled mid-send: a cancelled WebSocket send aborts the socket.
            try { await SendBinaryAsync(packet); }
            catch (Exception error) when (error is WebSocketException or ObjectDisposedException) { return; }
            Interlocked.Increment(ref framesSent);
        }
    }

    /// <summary>Health once a second while streaming; the tab list every 10 s, since the App
    /// forgets a browser's list 20 s after it was published.</summary>
    private async Task TickAsync(CancellationToken token)
    {
        for (var tick = 1; ; tick++)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(1), token); }
            catch (OperationCanceledException) { return; }
            await turn.WaitAsync();
            try
            {
                if (streamId is { } live && streaming is not null) await SendAsync(Health(live));
                if (tick % 10 == 0) await PublishTabsAsync(null);
            }
            catch (Exception error) when (error is WebSocketException or ObjectDisposedException) { return; }
            finally { turn.Release(); }
        }
    }

    private object Health(Guid id) => new
    {
        type = "HEALTH",
        streamId = id,
        bufferedBytes = 0,
        droppedFrames = 0,
        framesCaptured = Interlocked.Read(ref framesSent),
        framesSent = Interlocked.Read(ref framesSent),
        audioContextState = "running",
        trackLive = true,
        originalAudio,
    };

    private Task PublishTabsAsync(Guid? refreshRequestId)
    {
        var snapshotId = Guid.NewGuid();
        object begin = refreshRequestId is { } request
            ? new { type = "TAB_LIST_BEGIN", snapshotId, browserInstanceId = tab.BrowserInstanceId, count = 1, requestId = request }
            : new { type = "TAB_LIST_BEGIN", snapshotId, browserInstanceId = tab.BrowserInstanceId, count = 1 };
        var tabs = new[] { new { tabId = tab.TabId, windowId = tab.WindowId, tabNonce = tab.TabNonce, title = tab.Title, audioState = "playing" } };
        // The three go out back to back, so no other list can start in between.
        return SendAsync(begin, new { type = "TAB_LIST_PAGE", snapshotId, page = 0, tabs }, new { type = "TAB_LIST_END", snapshotId });
    }

    private async Task SendAsync(params object[] messages)
    {
        await sendGate.WaitAsync();
        try
        {
            foreach (var message in messages)
                await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally { sendGate.Release(); }
    }

    private async Task SendBinaryAsync(byte[] packet)
    {
        await sendGate.WaitAsync();
        try { await socket.SendAsync(packet, WebSocketMessageType.Binary, true, CancellationToken.None); }
        finally { sendGate.Release(); }
    }

    /// <summary>The next control message, or null once the bridge closed the socket.</summary>
    private async Task<JsonDocument?> ReceiveAsync()
    {
        var buffer = new byte[LiveTranslateChromeBridgeProtocol.MaximumControlMessageBytes];
        var length = 0;
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer.AsMemory(length), CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return null;
            }
            length += result.Count;
            if (result.EndOfMessage) return JsonDocument.Parse(buffer.AsMemory(0, length));
            if (length == buffer.Length) throw new InvalidDataException("control message too large");
        }
    }

    private static string Text(JsonElement element, string name) =>
        element.GetProperty(name).GetString() ?? throw new InvalidDataException($"{name} missing");
}
