/*
 * Tests the OpenAI realtime providers over FakeSocket, with each test scripting replies to the
 * events the provider sends and then checking both the yielded results and the outgoing JSON. It
 * covers speech translation, transcription with term hints, speech synthesis and its retry when a
 * response stays silent, and contextual text translation, including reconnection and how container
 * wording is resolved. Diagnostics are checked for the fields they log and for never holding the
 * secret. The last test points the real socket at a loopback TCP server that refuses the WebSocket
 * upgrade, and checks how each HTTP status is classified.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LiveTranslate.Core;
using LiveTranslate.Providers.OpenAI;
using static LiveTranslate.Tests.OpenAI.Fake;

namespace LiveTranslate.Tests.OpenAI;

public sealed class OpenAiProviderTests
{
    [Fact]
    public async Task Translation_streams_audio_and_transcripts_until_the_session_closes()
    {
        // Captured from the factory so the test can inspect what the provider sent.
        FakeSocket socket = null!;
        // Each audio append is answered with 4,800 bytes of output audio and both transcripts; a
        // close is answered with session.closed, which ends the event stream.
        var provider = new OpenAiTranslationProvider(new PassThrough(), inputSampleRate: 24000, socketFactory: () => socket = new(sent => Type(sent) switch
        {
            "session.input_audio_buffer.append" => [Json(new { type = "session.output_audio.delta", delta = Convert.ToBase64String(new byte[4800]) }),
                Json(new { type = "session.input_transcript.delta", delta = "Xin chào" }), Json(new { type = "session.output_transcript.delta", delta = "Hello" })],
            "session.close" => [Json(new { type = "session.closed" })],
            _ => null,
        }));
        await using var session = await provider.ConnectAsync(Bundle("en"), "en", Guid.NewGuid(), new AudioGeneration(1, 1), default);
        await session.SendAudioAsync(Frame(4800), default);
        await session.EndAudioStreamAsync(default);
        var events = await session.ReadEventsAsync(default).ToListAsync();

        Assert.Equal("wss://api.openai.com/v1/realtime/translations?model=gpt-realtime-translate", socket.Endpoint!.ToString());
        Assert.Equal("en", socket.OfType("session.update")[0].GetProperty("session").GetProperty("audio").GetProperty("output").GetProperty("language").GetString());
        // 4,800 bytes of PCM16 are 2,400 samples.
        Assert.Equal(2400, Assert.IsType<TranslatedAudio>(events[0]).Frame.SampleCount);
        // The input transcript is marked true and carries no language; the translated output
        // carries "en".
        Assert.Equal([new TranslationTranscript(true, "Xin chào", null!), new TranslationTranscript(false, "Hello", "en")], events.Skip(1));
    }

    [Fact]
    public async Task Transcription_commits_the_turn_and_yields_partial_then_final_text()
    {
        FakeSocket socket = null!;
        var log = new FakeLog();
        // A commit is answered with committed, then a partial delta, then the completed transcript
        // with duration usage of 0.2 seconds.
        var provider = new OpenAiTranscriptionProvider(new PassThrough(), log, () => socket = new(sent => Type(sent) == "input_audio_buffer.commit"
            ? [Json(new { type = "input_audio_buffer.committed", item_id = "i1" }),
                Json(new { type = "conversation.item.input_audio_transcription.delta", item_id = "i1", delta = "mã ab" }),
                Json(new { type = "conversation.item.input_audio_transcription.completed", item_id = "i1", transcript = "mã ab 12", usage = new { type = "duration", seconds = 0.2 } })]
            : null), inputSampleRate: 24000);
        // Vietnamese, with "AB-12" given as a term hint.
        await using var session = await provider.ConnectAsync(Bundle("stt"), new TranscriptionSetup("vi", ["AB-12"]));
        await session.SendAudioAsync(Frame(9600), default);
        await session.EndAudioStreamAsync(default);

        // The partial text passes through unchanged, while the final "mã ab 12" is yielded as "mã
        // AB-12" to match the hint.
        Assert.Equal([new("mã ab", false, "i1"), new TranscriptionUpdate("mã AB-12", true, "i1")], await session.ReadUpdatesAsync(default).ToListAsync());
        var transcription = socket.OfType("session.update")[0].GetProperty("session").GetProperty("audio").GetProperty("input").GetProperty("transcription");
        Assert.Equal("vi", transcription.GetProperty("languages")[0].GetString());
        // The usage seconds from the completed event are logged as the reported audio input
        // seconds.
        Assert.Equal(0.2, log.Single("provider.usage")["audioInputSecondsReported"]);
    }

    [Fact]
    public async Task Speech_configures_the_session_and_yields_the_response_audio()
    {
        FakeSocket socket = null!;
        // Every response.create is answered with one audio delta and then a completed
        // response.done.
        var provider = new OpenAiSpeechProvider(() => Bundle("speech:en"), socketFactory: () => socket = new(sent => Type(sent) == "response.create"
            ? [Json(new { type = "response.output_audio.delta", delta = Convert.ToBase64String([1, 2, 3, 4]) }),
                Json(new { type = "response.done", response = new { status = "completed" } })]
            : null));
        var audio = await provider.SynthesizeAsync("Xin chào", "en", null, default).ToListAsync();

        Assert.Equal([1, 2, 3, 4], Assert.Single(audio).ToArray());
        var session = socket.OfType("session.update")[0].GetProperty("session");
        // Turn detection is turned off, and output is the marin voice as 24 kHz PCM.
        Assert.Equal("""{"input":{"turn_detection":null},"output":{"voice":"marin","format":{"type":"audio/pcm","rate":24000}}}""", session.GetProperty("audio").GetRawText());
        var response = socket.OfType("response.create")[0].GetProperty("response");
        Assert.Equal("none", response.GetProperty("conversation").GetString());
        // In this configuration the request carries no metadata; the retry test below reads
        // metadata from its request.
        Assert.False(response.TryGetProperty("metadata", out _));
        Assert.Equal("Xin chào", response.GetProperty("input")[0].GetProperty("content")[0].GetProperty("text").GetString());
    }

    [Fact]
    public async Task Speech_cancels_a_silent_response_and_retries_on_the_same_channel()
    {
        var sockets = new List<FakeSocket>();
        var created = 0;
        // Responses get the ids r1, r2 and so on. The first is only acknowledged and never
        // produces audio, while later ones return one delta and finish. A cancel is answered with
        // a cancelled response.done for the same id.
        string[]? Reply(JsonElement sent)
        {
            if (Type(sent) == "response.cancel")
                return [Json(new { type = "response.done", response = new { id = sent.GetProperty("response_id").GetString(), status = "cancelled" } })];
            if (Type(sent) != "response.create") return null;
            var id = "r" + ++created;
            string[] answer = [Json(new { type = "response.created", response = new { id, metadata = new { speech_request = sent.GetProperty("response").GetProperty("metadata").GetProperty("speech_request").GetString() } } })];
            return created == 1 ? answer : [.. answer, Json(new { type = "response.output_audio.delta", response_id = id, delta = "AAA=" }),
                Json(new { type = "response.done", response = new { id, status = "completed" } })];
        }
        // Retries on the same socket after a 50 ms delay instead of opening a new one.
        var provider = new OpenAiSpeechProvider(() => Bundle("speech:en"), socketFactory: () => { sockets.Add(new(Reply)); return sockets[^1]; },
            sameChannelPreAudioRetry: true, preAudioRetryDelay: TimeSpan.FromMilliseconds(50));

        // One chunk arrives, a single socket was used, and only the silent r1 was cancelled before
        // a second create was sent on that socket.
        Assert.Single(await provider.SynthesizeAsync("Xin chào", "en", null, default).ToListAsync());
        Assert.Equal("r1", Assert.Single(Assert.Single(sockets).OfType("response.cancel")).GetProperty("response_id").GetString());
        Assert.Equal(2, sockets[0].OfType("response.create").Length);
    }

    /// <summary>
    /// Echoes the request's translation_request nonce into both the response id and its metadata,
    /// then sends the text as one delta and a response.done with the given status and the full text
    /// in its output.
    /// </summary>
    static string[]? TextReply(JsonElement sent, string text, string status = "completed")
    {
        if (Type(sent) != "response.create") return null;
        var nonce = sent.GetProperty("response").GetProperty("metadata").GetProperty("translation_request").GetString();
        var id = "r-" + nonce;
        return [Json(new { type = "response.created", response = new { id, metadata = new { translation_request = nonce } } }),
            Json(new { type = "response.output_text.delta", response_id = id, delta = text }),
            Json(new { type = "response.done", response = new { id, status, output = new[] { new { type = "message", content = new[] { new { type = "output_text", text } } } } } })];
    }

    /// <summary>
    /// A vi-to-en logistics request; context is the recent conversation the resolver may draw on.
    /// </summary>
    static ContextualTranslationRequest Request(string source, string context = "")
        => new("domain", source, "vi", "en", "Logistics", "natural", [], [], [], [], RecentConversationContext: context);

    [Fact]
    public async Task Contextual_text_translates_over_an_out_of_band_text_response()
    {
        FakeSocket socket = null!;
        var provider = new OpenAiContextualTextProvider(() => Bundle("text:en"), socketFactory: () => socket = new(sent => TextReply(sent, "Hello world")));
        Assert.Equal("Hello world", await provider.TranslateAsync(Request("Xin chào thế giới"), default));

        // Contextual text uses the general realtime endpoint rather than the translation one.
        Assert.Equal("wss://api.openai.com/v1/realtime?model=gpt-realtime-2.1", socket.Endpoint!.ToString());
        var response = Assert.Single(socket.OfType("response.create")).GetProperty("response");
        Assert.Equal("none", response.GetProperty("conversation").GetString());
        // The user message is a JSON document whose SourceText holds the text to translate.
        Assert.Contains("\"SourceText\":\"Xin chào thế giới\"", response.GetProperty("input")[0].GetProperty("content")[0].GetProperty("text").GetString());
        await provider.DisposeAsync();
    }

    [Fact]
    public async Task Contextual_text_drops_a_failed_channel_and_reconnects_with_the_reconnect_credential()
    {
        var log = new FakeLog();
        var sockets = new List<FakeSocket>();
        var ready = 0;
        // The first socket answers with a failed status and later sockets complete. The first
        // connection uses the "first" token; reconnects fetch "second".
        var provider = new OpenAiContextualTextProvider(() => Bundle("text:en", "first"), log,
            () => { sockets.Add(new(sent => TextReply(sent, "Hello", sockets.Count == 1 ? "failed" : "completed"))); return sockets[^1]; },
            reconnectCredential: _ => Task.FromResult(Bundle("text:en", "second")));

        // A response that ends as failed is rejected as invalid data.
        await Assert.ThrowsAsync<InvalidDataException>(() => provider.TranslateAsync(Request("Xin chào"), default));
        // The next call reconnects, and the progress callback fires once when the new channel is
        // ready.
        Assert.Equal("Hello", await provider.TranslateWithReconnectProgressAsync(Request("Xin chào"), null, _ => ready++, default));

        // Two sockets were opened in total: the failed one and its replacement, which used the
        // reconnect credential.
        Assert.Equal(["first", "second"], sockets.Select(socket => socket.Secret));
        Assert.Equal(1, ready);
        Assert.Equal("text_completion", log.Single("provider.invalid_payload")["scope"]);
        Assert.Equal("final", log.Single("provider.invalid_payload")["textChannelPurpose"]);
    }

    /// <summary>
    /// Rows: a context mentioning "container" rewrites "công" in the source and adds the count
    /// hint. No context leaves both unchanged. "cont." in the context adds only the capacity hint,
    /// and "xe" adds neither.
    /// </summary>
    [Theory]
    [InlineData("Hai công 40 đã về cảng.", "Lô này đi container lạnh.", "Hai container 40 đã về cảng.", true, false)]
    [InlineData("Hai công 40 đã về cảng.", "", "Hai công 40 đã về cảng.", false, false)]
    [InlineData("Mỗi cái chứa được 20 tấn.", "Chúng tôi cần 3 cont.", "Mỗi cái chứa được 20 tấn.", false, true)]
    [InlineData("Mỗi cái chứa được 20 tấn.", "Chúng tôi cần 3 xe.", "Mỗi cái chứa được 20 tấn.", false, false)]
    public async Task Contextual_text_resolves_and_explains_container_counts_and_capacities(
        string source, string context, string resolved, bool countHint, bool capacityHint)
    {
        FakeSocket socket = null!;
        await using var provider = new OpenAiContextualTextProvider(() => Bundle("text:en"), socketFactory: () => socket = new(sent => TextReply(sent, "Done")));
        await provider.TranslateAsync(Request(source, context), default);

        var response = socket.OfType("response.create")[0].GetProperty("response");
        // The input text is parsed as JSON to read the resolved SourceText.
        using var input = JsonDocument.Parse(response.GetProperty("input")[0].GetProperty("content")[0].GetProperty("text").GetString()!);
        Assert.Equal(resolved, input.RootElement.GetProperty("SourceText").GetString());
        Assert.Equal(countHint, response.GetProperty("instructions").GetString()!.Contains("counts the containers"));
        Assert.Equal(capacityHint, response.GetProperty("instructions").GetString()!.Contains("per-container capacity"));
    }

    [Fact]
    public async Task Diagnostics_carry_the_session_context_and_endpoint_without_query_or_secret()
    {
        var log = new FakeLog();
        // The context supplies the mode and session id that are logged with each connection event.
        var provider = new OpenAiTranslationProvider(new PassThrough(), log, () => new FakeSocket(),
            diagnosticContext: () => new OpenAiDiagnosticContext("quick", "s1"));
        // Connects with "vi" as the source language, then disposes at once to produce the close
        // event.
        await (await provider.ConnectAsync(Bundle("en", "sk-secret"), "en", Guid.NewGuid(), new AudioGeneration(1, 1), default, "vi")).DisposeAsync();

        var ready = log.Single("provider.connection_ready");
        // The endpoint is logged without its model query string.
        Assert.Equal(("openai", "gpt-realtime-translate", "wss://api.openai.com/v1/realtime/translations"), (ready["provider"], ready["model"], ready["endpoint"]));
        Assert.Equal(("quick", "s1", "vi", "en"), (ready["mode"], ready["sessionId"], ready["sourceLanguage"], ready["targetLanguage"]));
        // Exactly these three events are logged, in order, for one connect and dispose.
        Assert.Equal(["provider.connection_started", "provider.connection_ready", "provider.connection_closed"], log.Entries.Select(entry => entry.Name));
        // No logged property value contains the secret passed in the bundle.
        Assert.DoesNotContain(log.Entries.SelectMany(entry => entry.Properties.Values), value => $"{value}".Contains("sk-secret"));
    }

    /// <summary>Sends the real socket's upgrade to a loopback server that refuses it.</summary>
    sealed class LoopbackSocket(Uri target) : IOpenAiSocket
    {
        /// <summary>
        /// The real socket, redirected to the loopback target whatever endpoint the provider asks
        /// for.
        /// </summary>
        readonly OpenAiSocket inner = new();
        public Task ConnectAsync(Uri endpoint, string secret, CancellationToken token) => inner.ConnectAsync(target, secret, token);
        public Task SendAsync(ReadOnlyMemory<byte> message, CancellationToken token) => inner.SendAsync(message, token);
        public Task<ReadOnlyMemory<byte>?> ReceiveAsync(CancellationToken token) => inner.ReceiveAsync(token);
        public void Abort() => inner.Abort();
        public void Dispose() => inner.Dispose();
    }

    [Theory]
    [InlineData(401, "authentication")]
    [InlineData(403, "permission")]
    [InlineData(404, "request")]
    [InlineData(429, "quota")]
    [InlineData(503, "server")]
    public async Task Diagnostics_classify_a_refused_upgrade_by_its_http_status(int status, string kind)
    {
        // Port 0 lets the system pick a free port, which is read back to build the target URI.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Accepts one connection, reads until the blank line that ends the upgrade request, then
        // replies with the row's status and closes.
        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[8192];
            for (var read = ""; !read.Contains("\r\n\r\n");) read += System.Text.Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer));
            await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes($"HTTP/1.1 {status} Refused\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
        });
        var log = new FakeLog();
        var provider = new OpenAiTranscriptionProvider(new PassThrough(), log,
            () => new LoopbackSocket(new Uri($"ws://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/")));

        // ThrowsAnyAsync also accepts subclasses of IOException.
        await Assert.ThrowsAnyAsync<IOException>(() => provider.ConnectAsync(Bundle("stt"), new TranscriptionSetup("vi", [])));
        // Awaited so that any error on the server side also fails the test.
        await server;
        var failed = Assert.Single(log.Entries, entry => entry.Name == "provider.connection_failed");
        // The failure is logged at Error level with the raw status code and its failure kind.
        Assert.Equal((DiagnosticLogLevel.Error, (object?)status, (object?)kind), (failed.Level, failed.Properties["httpStatus"], failed.Properties["failureKind"]));
    }
}
