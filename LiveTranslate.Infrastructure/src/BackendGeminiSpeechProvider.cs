/*
 * Streams synthesized speech from a backend endpoint as raw PCM chunks and checks a framed
 * protocol as it goes. Both public synthesis methods route to one private async iterator. It posts
 * the text with a freshly fetched identity token and session id, then applies a connection
 * deadline and an overall deadline. Each frame is checked against state built from earlier frames:
 * a start header comes first, then audio frames numbered from zero, an optional statistics frame,
 * and finally a complete frame. When the caller supplies telemetry, statistics from the stream are
 * captured in local variables and merged into each report.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using LiveTranslate.Core;

namespace LiveTranslate.Infrastructure;

public sealed class BackendGeminiSpeechProvider(HttpClient http, FirebaseClientOptions backend, Func<CancellationToken, Task<string>> idToken, Func<string> sessionId, string mode, GoogleTtsOptions options, TtsTimeoutPolicy? timeoutPolicy = null) : ITextToSpeechProvider
{
    /// <summary>
    /// The policy is validated once here. ForPreparedAudio passes it on, so derived providers share
    /// the same deadlines.
    /// </summary>
    private readonly TtsTimeoutPolicy timeouts = (timeoutPolicy ?? TtsTimeoutPolicy.Default).Validate();
    public PcmFormat OutputFormat => GoogleTtsOptions.PcmFormat;
    public string CacheIdentity => options.CacheIdentity;
    public string TtsModel => options.Model;
    public string SpeechStyle => options.Style.ToString();
    public int TtsCacheVersion => 1;
    public bool SignalsSegmentCompletion => true;
    public TimeSpan? SynthesisTimeout => timeouts.Overall;
    public TtsProviderCapabilities Capabilities => options.Capabilities;
    /// <summary>
    /// A retained prepared-cache name is exposed only for the default realtime quality with the
    /// default professional style.
    /// </summary>
    public string? RetainedPreparedCacheProvider => options.Quality == GoogleTtsQuality.Realtime && options.Style == TtsSpeechStyle.Professional ? "google-cloud-tts-v1" : null;
    public string ResolveVoice(string? voiceId)
        => options.ResolveVoice(voiceId);

    /// <summary>
    /// Builds a sibling provider that reuses the same HttpClient, backend options, token and
    /// session delegates. The record copy changes only quality and style.
    /// </summary>
    public ITextToSpeechProvider ForPreparedAudio(GoogleTtsQuality quality, TtsSpeechStyle style)
    {
        return new BackendGeminiSpeechProvider(http, backend, idToken, sessionId, mode,
            options with { Quality = quality, Style = style }, timeouts);
    }

    public IAsyncEnumerable<ReadOnlyMemory<byte>> SynthesizeAsync(string text, string targetLanguage, string? voiceId, CancellationToken token)
        => StreamAsync(text, targetLanguage, voiceId, token);

    public IAsyncEnumerable<ReadOnlyMemory<byte>> SynthesizeAsync(TtsSynthesisRequest request, CancellationToken token)
    {
        // Without telemetry, no statistics callback is wired. Statistics frames are still
        // validated but then dropped.
        if (request.Telemetry is null)
            return StreamAsync(request.Text, request.TargetLanguage, request.VoiceId, token);
        // These three locals are shared by both lambdas. The stream callback writes them, and the
        // telemetry wrapper reads whatever they hold when a report is issued, so a report made
        // before statistics arrive carries nulls.
        int? retries = null;
        TtsProviderUsage? usage = null;
        TtsBackendTiming? timing = null;
        var statisticsRequest = request with
        {
            Telemetry = report => request.Telemetry?.Invoke(report with { RetryCount = retries, ProviderUsage = usage, BackendTiming = timing })
        };
        return TtsSynthesisTelemetry.Observe(this, statisticsRequest, StreamAsync(request.Text, request.TargetLanguage, request.VoiceId, token,
            statistics =>
            {
                retries = statistics.RetryCount;
                usage = statistics.Usage;
                timing = statistics.BackendTiming;
            }), token);
    }

    private async IAsyncEnumerable<ReadOnlyMemory<byte>> StreamAsync(string text, string targetLanguage, string? voiceId, [EnumeratorCancellation] CancellationToken token,
        Action<TtsStreamStatistics>? reportStatistics = null)
    {
        // Language and voice are checked before any token is fetched or request sent, so invalid
        // input costs no network call.
        options.ValidateLanguage(targetLanguage);
        var selectedVoice = ResolveVoice(voiceId);
        // The token delegate is awaited on every call, and sessionId is invoked per request below,
        // so each segment carries current values.
        using var request = BackendContextualRequest.Create(backend, "/api/translation/contextual/speech/stream",
            await idToken(token).ConfigureAwait(false));
        request.Content = JsonContent.Create(new { sessionId = sessionId(), mode, targetLanguage, text, voiceId = selectedVoice, quality = options.Quality, style = options.Style, rollingContext = true });
        // Two nested deadlines are used. The linked source caps the whole synthesis at Overall,
        // and the protocol source further caps sending and receiving headers at Connection.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        linked.CancelAfter(timeouts.Overall);
        using var protocol = CancellationTokenSource.CreateLinkedTokenSource(linked.Token);
        protocol.CancelAfter(timeouts.Connection);
        // ResponseHeadersRead returns as soon as headers arrive, so the body is read as a live
        // stream rather than buffered.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, protocol.Token).ConfigureAwait(false);
        // Disarms the connection deadline once headers are in. Otherwise a Connection limit of,
        // say, 5 s would fire mid-body. The body reads below use linked.Token and remain bound by
        // Overall.
        protocol.CancelAfter(System.Threading.Timeout.InfiniteTimeSpan);
        if (!response.IsSuccessStatusCode)
        {
            // Maps HTTP status to a failure kind. Any code not listed, such as 500, becomes
            // Provider.
            var type = response.StatusCode switch
            {
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => TtsFailureKind.Auth,
                HttpStatusCode.TooManyRequests => TtsFailureKind.RateLimit,
                HttpStatusCode.RequestTimeout or HttpStatusCode.GatewayTimeout => TtsFailureKind.Timeout,
                HttpStatusCode.ServiceUnavailable => TtsFailureKind.Unavailable,
                _ => TtsFailureKind.Provider
            };
            throw new TtsSynthesisException(type, "Server không tạo được giọng nói. Hãy kiểm tra quyền phiên và cấu hình giọng đọc.");
        }
        // The media type is rejected before the body is opened, so a non-protocol response is
        // never parsed as frames.
        if (response.Content.Headers.ContentType?.MediaType != "application/vnd.livetranslate.tts-stream")
            throw new InvalidDataException("Server không hỗ trợ giao thức âm thanh đã chọn.");
        await using var stream = await response.Content.ReadAsStreamAsync(linked.Token).ConfigureAwait(false);
        bool started = false, completed = false, statisticsReceived = false;
        int expectedSequence = 0;
        long audioBytes = 0;
        // The frame reader receives the overall token together with the overall and next-audio
        // limits.
        await foreach (var frame in TtsStreamProtocol.ReadAsync(stream, linked.Token, timeouts.Overall, timeouts.NextAudio))
        {
            // Nothing may follow Complete; any further frame means the server and client disagree about
            // where the segment stopped.
            if (completed) throw new InvalidDataException("Server trả thêm dữ liệu sau khi kết thúc audio.");
            // Once statistics have arrived, only Complete or an error code may follow, so the
            // statistics can never describe a partial stream that is still growing.
            if (statisticsReceived && frame.Kind is not (TtsStreamFrameKind.Complete or TtsStreamFrameKind.Error))
                throw new InvalidDataException("Server trả thêm audio sau thống kê kết thúc.");
            switch (frame.Kind)
            {
                case TtsStreamFrameKind.Start:
                    var header = JsonSerializer.Deserialize<TtsStreamStart>(frame.Payload);
                    // A second Start frame is rejected. The header must echo the configured model
                    // and the resolved voice and describe 24 kHz mono PCM16LE, which matches what
                    // OutputFormat advertises.
                    if (started || header is null || header.Version != 1 ||
                        header.Model != options.Model || header.VoiceId != selectedVoice ||
                        header.SampleRate != 24_000 || header.Channels != 1 || header.Encoding != "PCM16LE")
                        throw new InvalidDataException("Server trả cấu hình audio không phù hợp.");
                    started = true; break;
                case TtsStreamFrameKind.Audio:
                    // Audio payload is a little-endian int32 sequence number followed by 16-bit
                    // samples. A length of at least 6 means at least one sample, and the even
                    // remainder keeps whole samples. The sequence counter advances on each check,
                    // so frames must arrive as 0, 1, 2 and so on.
                    if (!started || frame.Payload.Length < 6 || (frame.Payload.Length - 4) % 2 != 0 ||
                        BinaryPrimitives.ReadInt32LittleEndian(frame.Payload) != expectedSequence++)
                        throw new InvalidDataException("Audio bị thiếu, lặp hoặc sai thứ tự.");
                    // For example, a 4,804-byte payload adds 4,800 bytes, which is 2,400 samples
                    // or 100 ms at 24 kHz mono.
                    audioBytes += frame.Payload.Length - 4;
                    // The 8 MiB cap (8,388,608 bytes) is about 175 seconds of audio at 48,000
                    // bytes per second.
                    if (audioBytes > 8 * 1024 * 1024) throw new InvalidDataException("Audio vượt giới hạn của một đoạn.");
                    // Yields a slice past the sequence prefix, so consumers receive only sample
                    // bytes.
                    yield return frame.Payload.AsMemory(4); break;
                case TtsStreamFrameKind.Complete:
                    // Complete payload is 12 bytes: the int32 count of audio frames sent, then the
                    // int64 total of sample bytes. Both must match what was received, e.g. 3
                    // frames of 4,804 bytes give sequence 3 and 14,400 bytes.
                    if (!started || audioBytes == 0 || frame.Payload.Length != 12 ||
                        BinaryPrimitives.ReadInt32LittleEndian(frame.Payload) != expectedSequence ||
                        BinaryPrimitives.ReadInt64LittleEndian(frame.Payload.AsSpan(4)) != audioBytes)
                        throw new InvalidDataException("Audio hoàn tất không hợp lệ.");
                    completed = true; break;
                case TtsStreamFrameKind.Statistics:
                    // Null Usage or BackendTiming is accepted; only present values must be valid.
                    // A second Statistics frame is already rejected by the check above the switch.
                    var statistics = JsonSerializer.Deserialize<TtsStreamStatistics>(frame.Payload);
                    if (!started || statistics is null ||
                        statistics.RetryCount is < 0 or > 5 ||
                        statistics.Usage?.IsValid == false ||
                        statistics.BackendTiming?.IsValid == false)
                        throw new InvalidDataException("Server trả thống kê tạo audio không hợp lệ.");
                    statisticsReceived = true;
                    reportStatistics?.Invoke(statistics);
                    break;
                case TtsStreamFrameKind.Error:
                    // The error payload is a UTF-8 code. Unrecognised codes fall back to Provider.
                    var type = Encoding.UTF8.GetString(frame.Payload) switch
                    {
                        "TTS_AUTH" => TtsFailureKind.Auth,
                        "TTS_QUOTA" => TtsFailureKind.RateLimit,
                        "TTS_FORMAT" => TtsFailureKind.Format,
                        "TTS_TIMEOUT" => TtsFailureKind.Timeout,
                        "TTS_NETWORK" or "TTS_STREAM_INTERRUPTED" => TtsFailureKind.Network,
                        "TTS_REJECTED" => TtsFailureKind.Rejected,
                        "TTS_UNAVAILABLE" => TtsFailureKind.Unavailable,
                        _ => TtsFailureKind.Provider
                    };
                    // Throwing ends the iteration. Audio already yielded for this segment stays
                    // with the consumer.
                    throw new TtsSynthesisException(type, "Server đã ngắt tạo giọng nói cho đoạn này; câu tiếp theo vẫn được xử lý.");
            }
        }
        // A stream that closes without a Complete frame counts as truncated, even if audio was already
        // yielded.
        if (!completed) throw new EndOfStreamException("Audio bị ngắt trước khi hoàn tất.");
    }
}
