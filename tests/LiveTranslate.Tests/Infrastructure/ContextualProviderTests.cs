/*
 * Tests the backend contextual providers against a fake HTTP handler that records each request
 * body and answers from a function. The translation tests check the posted JSON, then the two ways
 * a reply is read: plain JSON, or a framed text stream written with the same protocol writer the
 * backend uses. Failures are checked the same way, whether they come as an HTTP status or as an
 * error frame inside the stream. The speech tests cover the factory's legacy WAV path, including
 * its trimming, and the Gemini framed audio stream, including malformed streams. The last test
 * checks how script embeddings retry when authentication fails.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using LiveTranslate.Core;
using LiveTranslate.Infrastructure;
using static LiveTranslate.Tests.Infrastructure.Infra;

namespace LiveTranslate.Tests.Infrastructure;

public sealed class ContextualProviderTests
{
    /// <summary>
    /// Builds a fixed vi-to-en request with empty lists; only the quality differs between tests.
    /// </summary>
    static ContextualTranslationRequest Request(DomainTranslationQuality quality = DomainTranslationQuality.Default) =>
        new("domain", "xin chào", "vi", "en", "medical", "natural", [], [], [], [], Quality: quality);

    /// <summary>
    /// Encodes the frames with the real protocol writer into memory and serves them as a 200
    /// response with the protocol's content type, so the provider parses real framing.
    /// </summary>
    static async Task<HttpResponseMessage> TextStream(params (ContextualTextFrameKind Kind, byte[] Payload)[] frames)
    {
        var body = new MemoryStream();
        foreach (var (kind, payload) in frames) await ContextualTextStreamProtocol.WriteAsync(body, kind, payload, default);
        return Bytes(body.ToArray(), ContextualTextStreamProtocol.ContentType);
    }

    [Fact]
    public async Task Backend_translation_posts_the_request_and_reads_json_or_the_openai_text_stream()
    {
        var log = new ListLog();
        // The Google provider is answered with plain JSON rather than a stream.
        var google = new FakeHttp((_, _) => Json(new { text = "hello" }));
        var translated = await new BackendContextualTranslationProvider(google.Client(), Options, Token("tok"), () => "s1", AiProvider.Google, log)
            .TranslateAsync(Request(DomainTranslationQuality.HighAccuracy), default);
        Assert.Equal("hello", translated);
        // The options' base URL ends in "/base/", so the endpoint path is appended under that
        // prefix instead of replacing it.
        Assert.Equal("/base/api/translation/contextual/translate", google.Requests[0].Request.RequestUri!.AbsolutePath);
        // Quality is serialized as the enum member's name, not its number.
        Assert.Contains("\"quality\":\"HighAccuracy\"", google.Requests[0].Body);
        Assert.Contains("\"sessionId\":\"s1\"", google.Requests[0].Body);
        // Exactly these two events are logged, in this order, for one successful request.
        Assert.Equal(["contextual.translation_requested", "contextual.translation_completed"], log.Entries.Select(entry => entry.Name));

        // A FirstText frame, then a Complete frame whose JSON carries the final text and the
        // backend's first-text delay.
        var stream = await TextStream((ContextualTextFrameKind.FirstText, [1]),
            (ContextualTextFrameKind.Complete, Encoding.UTF8.GetBytes("""{"text":"hi there","backendFirstTextDeltaMs":12}""")));
        var openAi = new FakeHttp((_, _) => stream);
        // Counts the first-text callbacks; the single FirstText frame must produce exactly one.
        var firstText = 0;
        Assert.Equal("hi there", await new BackendContextualTranslationProvider(openAi.Client(), Options, Token(), () => "s1", AiProvider.OpenAI, log)
            .TranslateWithFirstTextAsync(Request(), _ => firstText++, default));
        Assert.Equal(1, firstText);
        // For OpenAI the provider asks for the stream format through the Accept header.
        Assert.Contains(ContextualTextStreamProtocol.ContentType, openAi.Requests[0].Request.Headers.Accept.ToString());
        // The 12 from the Complete payload is logged as the double 12.0.
        Assert.Equal(12.0, log.Entries.Single(entry => entry.Name == "contextual.backend_first_text_timing").Properties["firstTextDeltaMs"]);
    }

    /// <summary>
    /// Each row is either a bare HTTP status (streamStatus null) or a 200 stream carrying an Error
    /// frame with that status code. Both kinds map alike: 503 and 429 are transient, 401 gives
    /// AUTH_EXPIRED, 403 gives TRANSLATION_FORBIDDEN, and 404 and 400 give IOException.
    /// </summary>
    [Theory]
    [InlineData(null, 503, "transient")]
    [InlineData(null, 401, "AUTH_EXPIRED")]
    [InlineData(null, 404, "io")]
    [InlineData(429, 200, "transient")]
    [InlineData(403, 200, "TRANSLATION_FORBIDDEN")]
    [InlineData(400, 200, "io")]
    public async Task Translation_failures_before_or_inside_the_stream_map_alike(int? streamStatus, int httpStatus, string expected)
    {
        // When streamStatus is set, httpStatus is ignored, because TextStream always answers 200.
        HttpResponseMessage response = streamStatus is { } code
            ? await TextStream((ContextualTextFrameKind.Error, JsonSerializer.SerializeToUtf8Bytes(new { statusCode = code })))
            : new HttpResponseMessage((HttpStatusCode)httpStatus);
        var provider = new BackendContextualTranslationProvider(new FakeHttp((_, _) => response).Client(), Options, Token(), () => "s1", AiProvider.OpenAI);
        var failure = await Record.ExceptionAsync(() => provider.TranslateAsync(Request(), default));
        // Turns the exception into a comparable string; an unexpected exception, or none at all,
        // falls through to its ToString, so it appears in the assertion message.
        Assert.Equal(expected, failure switch
        {
            TransientTranslationException => "transient",
            AuthenticationException authentication => authentication.Code,
            IOException => "io",
            _ => failure?.ToString()
        });
    }

    /// <summary>
    /// A requested maximum of 1.5 is kept, while 3.0 and no value both yield 1.25.
    /// </summary>
    [Theory]
    [InlineData(1.5, 1.5)]
    [InlineData(3.0, 1.25)]
    [InlineData(null, 1.25)]
    public async Task Factory_builds_wave_speech_for_the_legacy_voice_with_a_bounded_pace_and_trims_trailing_silence(double? maximum, double expected)
    {
        // At the default 24 kHz this is 200 ms of tone (4,800 samples) followed by 500 ms of
        // silence (12,000 samples).
        var wave = await Wave([.. Pcm(4_800, 1_000), .. Pcm(12_000, 0)]);
        var http = new FakeHttp((_, _) => Bytes(wave, "audio/wav"));
        var factory = new BackendContextualProviderFactory(http.Client(), Options, new GoogleTtsOptions(GoogleTtsProviderVersion.Legacy));
        var (translation, speech) = factory.Create(Token(), () => "s1", "domain", googleSpeechMaximumRate: maximum);

        Assert.IsType<BackendContextualTranslationProvider>(translation);
        Assert.Equal(expected, Assert.IsType<BackendContextualSpeechProvider>(speech).MaximumSpeakingRate);
        // 4,800 spoken samples plus the 150 ms guard (3,600 samples) survive the trim.
        Assert.Equal((4_800 + 3_600) * 2, (await Collect(speech.SynthesizeAsync("hello", "en", "default", default))).Length);
        // This is a substring check, so any rate whose text begins with 1 would pass.
        Assert.Contains("\"speakingRate\":1", http.Requests[0].Body);
        Assert.EndsWith("/contextual/speech", http.Requests[0].Request.RequestUri!.AbsolutePath);
    }

    /// <summary>
    /// The speech counterpart of TextStream: it frames the payloads with the TTS stream protocol.
    /// </summary>
    static async Task<HttpResponseMessage> SpeechStream(params (TtsStreamFrameKind Kind, byte[] Payload)[] frames)
    {
        var body = new MemoryStream();
        foreach (var (kind, payload) in frames) await TtsStreamProtocol.WriteAsync(body, kind, payload, default);
        return Bytes(body.ToArray(), TtsStreamProtocol.ContentType);
    }

    /// <summary>
    /// Shared payloads for both Gemini tests; the 1 passed to the statistics is the value later
    /// expected as RetryCount.
    /// </summary>
    static readonly byte[] Start = JsonSerializer.SerializeToUtf8Bytes(new TtsStreamStart(1, GoogleTtsOptions.LiteModel, "Kore"));
    static readonly byte[] Statistics = JsonSerializer.SerializeToUtf8Bytes(new TtsStreamStatistics(1));

    [Fact]
    public async Task Gemini_speech_streams_the_framed_audio_and_reports_statistics()
    {
        var pcm = Pcm(2_400, 500);
        // A well-formed stream: Start, one Audio frame at index 0, Statistics, then Complete
        // declaring 1 and the byte length of that single chunk.
        var response = await SpeechStream((TtsStreamFrameKind.Start, Start), (TtsStreamFrameKind.Audio, TtsStreamProtocol.Audio(0, pcm)),
            (TtsStreamFrameKind.Statistics, Statistics), (TtsStreamFrameKind.Complete, TtsStreamProtocol.Complete(1, pcm.Length)));
        var http = new FakeHttp((_, _) => response);
        var speech = Assert.IsType<BackendGeminiSpeechProvider>(
            new BackendContextualProviderFactory(http.Client(), Options, new GoogleTtsOptions()).CreateSpeechProvider(Token(), () => "s1", "script"));
        TtsSynthesisTelemetry? telemetry = null;

        // The telemetry callback keeps the last report so it can be checked after the audio is
        // drained.
        Assert.Equal(pcm, await Collect(speech.SynthesizeAsync(new TtsSynthesisRequest("hello", "en", "default", Telemetry: report => telemetry = report), default)));
        Assert.Equal(1, telemetry!.RetryCount);
        Assert.Equal("google-cloud-tts-v1", speech.RetainedPreparedCacheProvider);
        Assert.Contains("\"voiceId\":\"Kore\"", http.Requests[0].Body);
    }

    /// <summary>
    /// Each case is a name plus the frame kinds to send. "out-of-order" has the same kinds as
    /// "no-complete" and differs only in its audio index (see below). "http-401" sends no frames
    /// and is answered with a bare 401.
    /// </summary>
    public static TheoryData<string, object> BrokenStreams => new()
    {
        { "no-complete", new[] { TtsStreamFrameKind.Start, TtsStreamFrameKind.Audio } },
        { "quota", new[] { TtsStreamFrameKind.Start, TtsStreamFrameKind.Error } },
        { "out-of-order", new[] { TtsStreamFrameKind.Start, TtsStreamFrameKind.Audio } },
        { "audio-after-statistics", new[] { TtsStreamFrameKind.Start, TtsStreamFrameKind.Statistics, TtsStreamFrameKind.Audio } },
        { "http-401", Array.Empty<TtsStreamFrameKind>() },
    };

    [Theory]
    [MemberData(nameof(BrokenStreams))]
    public async Task Gemini_speech_rejects_broken_streams(string name, object kinds)
    {
        // The Error frame, and any other kind not listed, carries the TTS_QUOTA text as its
        // payload.
        var frames = ((TtsStreamFrameKind[])kinds).Select(kind => (kind, kind switch
        {
            TtsStreamFrameKind.Start => Start,
            TtsStreamFrameKind.Audio => TtsStreamProtocol.Audio(name == "out-of-order" ? 1 : 0, Pcm(10, 1)),
            TtsStreamFrameKind.Statistics => Statistics,
            _ => Encoding.UTF8.GetBytes("TTS_QUOTA")
        })).ToArray();
        var response = name == "http-401" ? new HttpResponseMessage(HttpStatusCode.Unauthorized) : await SpeechStream(frames);
        var speech = new BackendGeminiSpeechProvider(new FakeHttp((_, _) => response).Client(), Options, Token(), () => "s1", "domain", new GoogleTtsOptions());
        var failure = await Record.ExceptionAsync(() => Collect(speech.SynthesizeAsync("hello", "en", null, default)));
        // A stream without Complete ends with EndOfStreamException. A quota error frame and an
        // HTTP 401 both become TtsSynthesisException. A wrong audio index, or audio after
        // statistics, is InvalidDataException.
        Assert.Equal(name switch
        {
            "no-complete" => typeof(EndOfStreamException),
            "quota" or "http-401" => typeof(TtsSynthesisException),
            _ => typeof(InvalidDataException)
        }, failure?.GetType());
        // Only the synthesis failures carry a kind: quota maps to RateLimit and the 401 to Auth.
        if (failure is TtsSynthesisException synthesis)
            Assert.Equal(name == "quota" ? TtsFailureKind.RateLimit : TtsFailureKind.Auth, synthesis.Kind);
    }

    [Fact]
    public async Task Script_embeddings_retry_once_with_a_fresh_token_after_401_but_not_after_403()
    {
        // One status per request, in order: a 401, then the successful retry, then a 403 for the
        // second call.
        var statuses = new Queue<HttpStatusCode>([HttpStatusCode.Unauthorized, HttpStatusCode.OK, HttpStatusCode.Forbidden]);
        var http = new FakeHttp((_, _) => statuses.Dequeue() is var status && status == HttpStatusCode.OK
            ? Json(new { vectors = new[] { new[] { 0.6f, 0.8f } } }) : new HttpResponseMessage(status));
        var tokens = 0;
        // Every call to the token function yields a new value, so the test can tell which request
        // used which token.
        var embeddings = new BackendContextualProviderFactory(http.Client(), Options, new GoogleTtsOptions())
            .CreateDomainEmbeddings(_ => Task.FromResult($"tok-{++tokens}"), () => "s1", "en");

        Assert.Equal(new[] { 0.6f, 0.8f }, (await embeddings.EmbedAsync(["heart rate"], default)).Single());
        // The first embedding takes exactly two requests: the rejected one, and a retry that uses
        // a freshly fetched token.
        Assert.Equal(["Bearer tok-1", "Bearer tok-2"], http.Requests.Select(item => item.Request.Headers.Authorization!.ToString()));
        // The retried body still asks for domain mode.
        Assert.Contains("\"mode\":\"domain\"", http.Requests[1].Body);
        var forbidden = await Assert.ThrowsAsync<AuthenticationException>(() => embeddings.EmbedAsync(["x"], default));
        // A 403 is not retried; the call makes a single third request and fails with
        // SEMANTIC_FORBIDDEN.
        Assert.Equal(("SEMANTIC_FORBIDDEN", 3), (forbidden.Code, http.Requests.Count));
    }
}
