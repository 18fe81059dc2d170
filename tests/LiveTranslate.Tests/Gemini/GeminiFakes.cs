/*
 * Test doubles for the Gemini providers. FakeGeminiSocket replaces the websocket: it records each
 * JSON message a provider sends and queues scripted replies for the provider to read back.
 * GeminiFake builds those replies, credential bundles and input audio frames. Replies are chosen
 * at send time, so a test's reply function can inspect earlier traffic through Sent and Count.
 * Abort completes the reply channel, so reads that run out of queued replies report a close.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using LiveTranslate.Core;
using LiveTranslate.Providers.Gemini;

namespace LiveTranslate.Tests.Gemini;

/// <summary>
/// Answers each sent message with the replies the test gives; a setup nobody answers is confirmed
/// with setupComplete. Replies larger than the reader's buffer arrive in fragments.
/// </summary>
sealed class FakeGeminiSocket(Func<JsonElement, string[]?>? reply = null) : IGeminiSocket
{
    /// <summary>
    /// Whole replies waiting to be read, each held as UTF-8 bytes.
    /// </summary>
    readonly Channel<byte[]> incoming = Channel.CreateUnbounded<byte[]>();
    /// <summary>
    /// pending holds the reply being delivered and offset counts how much of it has already been
    /// copied; both persist across calls, so a reply larger than the caller's buffer spans several
    /// reads.
    /// </summary>
    byte[]? pending;
    int offset;
    public readonly ConcurrentQueue<JsonElement> Sent = new();
    public string? Credential;
    public bool Closed;

    public Task ConnectAsync(string credential, CancellationToken token)
    {
        Credential = credential;
        return Task.CompletedTask;
    }

    public ValueTask SendAsync(ReadOnlyMemory<byte> message, CancellationToken token)
    {
        // Clone detaches the element from the parsed document, so it stays readable after
        // SendAsync returns.
        var sent = JsonDocument.Parse(message).RootElement.Clone();
        Sent.Enqueue(sent);
        // A reply function that returns null falls back to the default: a setup message is
        // confirmed with setupComplete, and any other message gets no answer.
        foreach (var answer in reply?.Invoke(sent) ?? (sent.TryGetProperty("setup", out _) ? [GeminiFake.Setup] : []))
            incoming.Writer.TryWrite(Encoding.UTF8.GetBytes(answer));
        return ValueTask.CompletedTask;
    }

    public async ValueTask<GeminiSocketRead> ReceiveAsync(Memory<byte> buffer, CancellationToken token)
    {
        if (pending is null)
        {
            // WaitToReadAsync returns false once Abort has completed the channel and no replies
            // remain; that is reported as a close with no data.
            if (!await incoming.Reader.WaitToReadAsync(token) || !incoming.Reader.TryRead(out pending))
                return new(0, WebSocketMessageType.Close, true);
            offset = 0;
        }
        // Example: a 5000-byte reply read with a 4096-byte buffer arrives as 4096 bytes not at end
        // of message, then 904 bytes marked as the end.
        var count = Math.Min(buffer.Length, pending.Length - offset);
        pending.AsSpan(offset, count).CopyTo(buffer.Span);
        offset += count;
        var end = offset == pending.Length;
        if (end) pending = null;
        return new(count, WebSocketMessageType.Text, end);
    }

    public void Abort()
    {
        Closed = true;
        incoming.Writer.TryComplete();
    }

    public void Dispose() => Abort();
    /// <summary>
    /// Expects the first message sent to be the setup; GetProperty throws otherwise.
    /// </summary>
    public JsonElement SetupSent => Sent.First().GetProperty("setup");
    /// <summary>
    /// Counts realtimeInput messages that carry the given field, such as audio or audioStreamEnd.
    /// </summary>
    public int Count(string realtimeField) =>
        Sent.Count(item => item.TryGetProperty("realtimeInput", out var input) && input.TryGetProperty(realtimeField, out _));
}

static class GeminiFake
{
    public const string Setup = """{"setupComplete":{}}""";
    public static string Json(object value) => JsonSerializer.Serialize(value);
    public static string Content(object serverContent) => Json(new { serverContent });
    public static string Bundle(string key, string token = "token-1")
        => GeminiClientCredential.CreateEphemeralBundle(new Dictionary<string, string> { [key] = token });

    /// <summary>100 ms of 16 kHz mono PCM16 at a constant sample value.</summary>
    public static AudioFrame Frame(long sequence, short level)
    {
        // 3200 bytes hold 1600 PCM16 samples, 100 ms at 16 kHz; the sample index advances by 1600
        // per sequence number, so consecutive frames are contiguous.
        var pcm = new byte[3200];
        for (var i = 0; i < pcm.Length; i += 2) BitConverter.TryWriteBytes(pcm.AsSpan(i), level);
        return new(Guid.NewGuid(), new AudioGeneration(1, 0), sequence, 0, sequence * 1600, GeminiTranslationProtocol.InputFormat, pcm);
    }
}
