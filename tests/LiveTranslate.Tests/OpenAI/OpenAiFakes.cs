/*
 * Fakes for the OpenAI provider tests. FakeSocket records each JSON event the provider sends and
 * queues the replies the test chooses into a channel that ReceiveAsync drains; by default it
 * confirms a session.update by echoing its session. FakeLog keeps entries with their levels.
 * PassThrough stands in for audio conversion and returns frames unchanged. Fake builds event JSON,
 * credential bundles and silent frames.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using LiveTranslate.Core;
using LiveTranslate.Providers.OpenAI;

namespace LiveTranslate.Tests.OpenAI;

/// <summary>
/// Answers each sent event with the replies the test gives; a session.update nobody answers is
/// confirmed by echoing its session.
/// </summary>
sealed class FakeSocket(Func<JsonElement, string[]?>? reply = null) : IOpenAiSocket
{
    /// <summary>
    /// Unbounded, so Push never blocks or fails while the channel is open. Completing the writer
    /// makes ReceiveAsync return null once the queued messages are read.
    /// </summary>
    readonly Channel<byte[]> incoming = Channel.CreateUnbounded<byte[]>();
    /// <summary>
    /// Cloned elements are stored, so they remain readable after their JsonDocument is gone.
    /// </summary>
    public readonly ConcurrentQueue<JsonElement> Sent = new();
    public Uri? Endpoint;
    public string? Secret;

    public Task ConnectAsync(Uri endpoint, string secret, CancellationToken token)
    {
        (Endpoint, Secret) = (endpoint, secret);
        // session.created is queued as soon as the socket connects, before the provider sends
        // anything.
        Push("""{"type":"session.created"}""");
        return Task.CompletedTask;
    }

    public Task SendAsync(ReadOnlyMemory<byte> message, CancellationToken token)
    {
        var sent = JsonDocument.Parse(message).RootElement.Clone();
        Sent.Enqueue(sent);
        // A null reply falls back to the default, which echoes session.update as session.updated
        // and answers nothing else. An empty array from the test suppresses even that echo.
        foreach (var answer in reply?.Invoke(sent) ?? (Fake.Type(sent) == "session.update"
            ? ["""{"type":"session.updated","session":""" + sent.GetProperty("session").GetRawText() + "}"] : []))
            Push(answer);
        return Task.CompletedTask;
    }

    public async Task<ReadOnlyMemory<byte>?> ReceiveAsync(CancellationToken token)
        => await incoming.Reader.WaitToReadAsync(token) && incoming.Reader.TryRead(out var message) ? message : null;

    public void Push(string json) => incoming.Writer.TryWrite(System.Text.Encoding.UTF8.GetBytes(json));
    /// <summary>
    /// TryComplete can be called more than once, so Abort followed by Dispose does not throw.
    /// </summary>
    public void Abort() => incoming.Writer.TryComplete();
    public void Dispose() => Abort();
    /// <summary>
    /// Filters the sent events by their type field, in the order they were sent.
    /// </summary>
    public JsonElement[] OfType(string type) => Sent.Where(item => Fake.Type(item) == type).ToArray();
}

sealed class FakeLog : IDiagnosticLog
{
    public readonly ConcurrentQueue<(DiagnosticLogLevel Level, string Name, IReadOnlyDictionary<string, object?> Properties)> Entries = new();
    public bool IsEnabled(DiagnosticLogLevel level) => true;
    public void Write(DiagnosticLogLevel level, string eventName, IReadOnlyDictionary<string, object?>? properties = null, Exception? exception = null)
        => Entries.Enqueue((level, eventName, properties ?? new Dictionary<string, object?>()));
    public IReadOnlyDictionary<string, object?> Single(string name) => Entries.Single(entry => entry.Name == name).Properties;
}

sealed class PassThrough : IAudioFrameConverterFactory, IAudioFrameConverter
{
    /// <summary>
    /// Ignores both formats and returns itself, so audio reaches the provider exactly as it was
    /// sent.
    /// </summary>
    public IAudioFrameConverter Create(PcmFormat input, PcmFormat output, int chunkMilliseconds) => this;
    public IReadOnlyList<AudioFrame> Process(AudioFrame frame) => [frame];
    /// <summary>
    /// Nothing is buffered, so finishing yields no frames.
    /// </summary>
    public IReadOnlyList<AudioFrame> Finish() => [];
}

static class Fake
{
    public static string Type(JsonElement item) => item.GetProperty("type").GetString()!;
    public static string Json(object value) => JsonSerializer.Serialize(value);
    /// <summary>
    /// A credential bundle holding a single key mapped to a token.
    /// </summary>
    public static string Bundle(string key, string token = "sk-test")
        => ProviderCredentialBundle.Create(new Dictionary<string, string> { [key] = token });
    /// <summary>
    /// A silent 24 kHz mono PCM16 frame; the byte count is twice the sample count.
    /// </summary>
    public static AudioFrame Frame(int bytes) => new(Guid.NewGuid(), new AudioGeneration(1, 1), 0, 0, 0,
        new PcmFormat(24000, 1, PcmEncoding.Signed16LittleEndian), new byte[bytes]);
}
