/*
 * Test doubles for the infrastructure tests. They include an HTTP handler that records each
 * request body and answers from a delegate, an in-memory secret store, a logger that keeps its
 * entries, and a temporary folder removed on dispose. Infra adds shared client options, helpers
 * for 200 responses and fixed tokens, builders for PCM16 samples and WAV files, and a collector
 * that flattens streamed audio into a single byte array.
 */
using System.Net;
using System.Net.Http.Json;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;

namespace LiveTranslate.Tests.Infrastructure;

/// <summary>Answers every request from the test's function and keeps what was sent.</summary>
sealed class FakeHttp(Func<HttpRequestMessage, string, HttpResponseMessage> respond) : HttpMessageHandler
{
    /// <summary>
    /// Appends happen under a lock because the handler may serve concurrent requests; the tests
    /// read this list only after their calls finish.
    /// </summary>
    public readonly List<(HttpRequestMessage Request, string Body)> Requests = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
    {
        // The body is read into a string before respond runs, so both the delegate and later
        // assertions can inspect it; a request without content records an empty string.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(token);
        lock (Requests) Requests.Add((request, body));
        return respond(request, body);
    }

    /// <summary>
    /// Each call wraps the same handler, so every client made here shares one Requests list.
    /// </summary>
    public HttpClient Client() => new(this);
    public string[] Paths() { lock (Requests) return Requests.Select(item => item.Request.RequestUri!.AbsolutePath).ToArray(); }
}

sealed class MemorySecretStore : ISecretStore
{
    /// <summary>
    /// Public so tests can seed or inspect it; DeleteAsync sets it back to null.
    /// </summary>
    public string? Value;
    public Task<string?> ReadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Value);
    public Task SaveAsync(string secret, CancellationToken cancellationToken = default) { Value = secret; return Task.CompletedTask; }
    public Task DeleteAsync(CancellationToken cancellationToken = default) { Value = null; return Task.CompletedTask; }
}

sealed class ListLog : IDiagnosticLog
{
    public readonly List<(string Name, IReadOnlyDictionary<string, object?> Properties)> Entries = [];
    /// <summary>
    /// Enabled for every level, so no entry is filtered out.
    /// </summary>
    public bool IsEnabled(DiagnosticLogLevel level) => true;
    /// <summary>
    /// Null properties are stored as an empty dictionary, so tests can look up keys without null
    /// checks.
    /// </summary>
    public void Write(DiagnosticLogLevel level, string eventName, IReadOnlyDictionary<string, object?>? properties = null, Exception? exception = null)
    { lock (Entries) Entries.Add((eventName, properties ?? new Dictionary<string, object?>())); }
}

/// <summary>A temporary folder removed when the test ends.</summary>
sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Each instance gets its own uniquely named subfolder under the system temp path.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("lt-infra-").FullName;
    /// <summary>
    /// An IOException during cleanup is ignored so the test's result stands; other exceptions
    /// propagate.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}

static class Infra
{
    /// <summary>
    /// Points at a loopback port with a "/base/" path; requests made through FakeHttp never leave
    /// the process.
    /// </summary>
    public static readonly FirebaseClientOptions Options = new("project", "api-key", "users.internal", "http://127.0.0.1:9/base/");

    public static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = JsonContent.Create(value) };

    public static HttpResponseMessage Bytes(byte[] value, string mediaType) =>
        new(HttpStatusCode.OK) { Content = new ByteArrayContent(value) { Headers = { ContentType = new(mediaType) } } };

    /// <summary>
    /// The returned function ignores cancellation and always yields the same token.
    /// </summary>
    public static Func<CancellationToken, Task<string>> Token(string value = "id-token") => _ => Task.FromResult(value);

    /// <summary>Mono 24 kHz PCM16 samples of the given value.</summary>
    public static byte[] Pcm(int samples, short value)
    {
        // Two little-endian bytes per sample; for example, 4,800 samples make 9,600 bytes.
        var pcm = new byte[samples * 2];
        for (var index = 0; index < samples; index++) System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(index * 2), value);
        return pcm;
    }

    /// <summary>
    /// Writes the PCM as one mono frame through the real WAV writer. CompleteAsync runs before the
    /// bytes are taken, so the header already holds the final sizes, and leaveOpen keeps the stream
    /// readable afterwards.
    /// </summary>
    public static async Task<byte[]> Wave(byte[] pcm, int sampleRate = 24_000)
    {
        var format = new PcmFormat(sampleRate, 1, PcmEncoding.Signed16LittleEndian);
        using var stream = new MemoryStream();
        await using var writer = await Pcm16WaveWriter.CreateAsync(stream, format, leaveOpen: true);
        await writer.TryWriteAsync(new AudioFrame(Guid.NewGuid(), new AudioGeneration(0, 0), 0, 0, 0, format, pcm));
        await writer.CompleteAsync();
        return stream.ToArray();
    }

    public static async Task<byte[]> Collect(IAsyncEnumerable<ReadOnlyMemory<byte>> audio)
    {
        var all = new List<byte>();
        // Chunks are appended in the order they arrive, so the result is the whole stream.
        await foreach (var chunk in audio) all.AddRange(chunk.ToArray());
        return all.ToArray();
    }
}
