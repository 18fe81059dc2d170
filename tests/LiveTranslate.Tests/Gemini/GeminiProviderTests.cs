/*
 * Exercises the Gemini translation, transcription and probe components against FakeGeminiSocket.
 * Each socket factory scripts replies per sent message, and several factories keep every socket
 * they create so later assertions can inspect what each connection sent. The tests cover
 * reconnecting with the last resumption handle after goAway or a remote error, ending a turn after
 * silence, refusals that must close the socket, building the endpoint from the credential kind,
 * and decoding single server messages with GeminiTranslationProtocol.
 */
using System.Text;
using System.Text.Json;
using LiveTranslate.Core;
using LiveTranslate.Providers.Gemini;
using static LiveTranslate.Tests.Gemini.GeminiFake;

namespace LiveTranslate.Tests.Gemini;

public sealed class GeminiProviderTests
{
    /// <summary>
    /// 4800 bytes of PCM16 hold 2400 samples, which is why the second translated frame starts at
    /// source sample 2400.
    /// </summary>
    static readonly string Audio = Content(new { modelTurn = new { parts = new[] { new { inlineData = new { mimeType = "audio/pcm;rate=24000", data = Convert.ToBase64String(new byte[4800]) } } } } });

    [Fact]
    public async Task Translation_streams_audio_and_transcripts_and_resumes_after_go_away()
    {
        var sockets = new List<FakeGeminiSocket>();
        var provider = new GeminiTranslationProvider(socketFactory: () =>
        {
            // Each socket is added to the list before its setup is sent, so a count of 1 marks the
            // first connection; the reconnected socket answers its setup with setupComplete plus
            // another audio reply.
            var socket = new FakeGeminiSocket(sent => sent.TryGetProperty("setup", out _)
                ? sockets.Count == 1 ? [Setup] : [Setup, Audio]
                : [Audio, Content(new { outputTranscription = new { text = "Hello", languageCode = "en" } }),
                    Json(new { sessionResumptionUpdate = new { newHandle = "h1", resumable = true } }),
                    Json(new { sessionResumptionUpdate = new { resumable = false } }),
                    Json(new { goAway = new { timeLeft = "10s" } })]);
            sockets.Add(socket);
            return socket;
        });
        await using var session = await provider.ConnectAsync(Bundle("en"), "en", Guid.NewGuid(), new AudioGeneration(1, 1), default, "vi");
        await session.SendAudioAsync(Frame(0, 1000), default);
        // Take(3) reads the first socket's audio and transcript, then the audio from the
        // reconnected socket.
        var events = await session.ReadEventsAsync(default).Take(3).ToListAsync();

        Assert.Equal(new TranslationTranscript(false, "Hello", "en"), events[1]);
        var audio = events.OfType<TranslatedAudio>().Select(item => item.Frame).ToArray();
        // Sequence numbers continue across the reconnect instead of restarting at 0.
        Assert.Equal([(0L, 0L), (1L, 2400L)], audio.Select(frame => (frame.Sequence, frame.SourceSampleIndex)));
        // The vi passed to ConnectAsync is sent in the setup as vi-VN.
        Assert.Equal("vi-VN", sockets[0].SetupSent.GetProperty("inputAudioTranscription").GetProperty("languageCodes")[0].GetString());
        // The later update without newHandle leaves h1 in place, and the second socket's setup
        // resumes from it.
        Assert.Equal("h1", sockets[1].SetupSent.GetProperty("sessionResumption").GetProperty("handle").GetString());
    }

    [Fact]
    public async Task Transcription_yields_partial_then_final_text_and_ends_the_turn_after_a_pause()
    {
        FakeGeminiSocket socket = null!;
        // The reply function reads the captured socket variable, which the factory assigns before
        // any message is sent; returning null for setup defers to the default confirmation.
        var provider = new GeminiRealtimeTranscriptionProvider(() => socket = new(sent =>
            sent.TryGetProperty("setup", out _) ? null
            : sent.GetProperty("realtimeInput").TryGetProperty("audioStreamEnd", out _) ? [Content(new { inputTranscription = new { text = "xin chào bạn" } })]
            : socket.Count("audio") == 1 ? [Content(new { interimInputTranscription = new { text = "xin chào" } })] : []));
        await using var session = await provider.ConnectAsync(Bundle("stt"), new TranscriptionSetup("vi", ["AB"]));
        await using var updates = session.ReadUpdatesAsync(default).GetAsyncEnumerator();
        // Frames at level 8000 carry sound; the level 0 frames that follow are quiet.
        for (var i = 1; i <= 3; i++) await session.SendAudioAsync(Frame(i, 8000), default);
        Assert.True(await updates.MoveNextAsync());
        Assert.Equal(new TranscriptionUpdate("xin chào", false), updates.Current);
        // 0.5 s of quiet keeps the turn open; the sixth quiet frame reaches the 0.6 s pause.
        for (var i = 4; i <= 8; i++) await session.SendAudioAsync(Frame(i, 0), default);
        Assert.Equal(0, socket.Count("audioStreamEnd"));
        await session.SendAudioAsync(Frame(9, 0), default);
        Assert.True(await updates.MoveNextAsync());

        Assert.Equal(new TranscriptionUpdate("xin chào bạn", true), updates.Current);
        Assert.Equal(1, socket.Count("audioStreamEnd"));
        Assert.Equal("vi-VN", socket.SetupSent.GetProperty("inputAudioTranscription").GetProperty("languageCodes")[0].GetString());
    }

    [Fact]
    public async Task Transcription_reconnects_with_the_last_resume_handle_after_a_remote_error()
    {
        var sockets = new List<FakeGeminiSocket>();
        var provider = new GeminiRealtimeTranscriptionProvider(() =>
        {
            // The first socket answers audio with handle h7 and then a remote error with code 500;
            // the second socket confirms its setup and sends an interim transcript.
            var socket = new FakeGeminiSocket(sent => sent.TryGetProperty("setup", out _)
                ? sockets.Count == 1 ? [Setup] : [Setup, Content(new { interimInputTranscription = new { text = "tiếp" } })]
                : [Json(new { sessionResumptionUpdate = new { newHandle = "h7" } }), Json(new { error = new { code = 500 } })]);
            sockets.Add(socket);
            return socket;
        });
        await using var session = await provider.ConnectAsync("api-key", new TranscriptionSetup("en", []));
        await session.SendAudioAsync(Frame(1, 0), default);

        // The remote error does not appear as an update: the first update comes from the
        // reconnected socket, after the first socket has been closed.
        Assert.Equal(new TranscriptionUpdate("tiếp", false), await session.ReadUpdatesAsync(default).FirstAsync());
        Assert.True(sockets[0].Closed);
        Assert.Equal("h7", sockets[1].SetupSent.GetProperty("sessionResumption").GetProperty("handle").GetString());
    }

    [Fact]
    public async Task Translation_refuses_a_rejected_setup_and_an_out_of_order_frame_by_closing_the_socket()
    {
        FakeGeminiSocket refused = null!, socket = null!;
        // Every message, including the setup, is answered with an error, so ConnectAsync must fail
        // and close the socket.
        var rejecting = new GeminiTranslationProvider(socketFactory: () => refused = new(_ => [Json(new { error = new { code = 401 } })]));
        await Assert.ThrowsAsync<IOException>(() => rejecting.ConnectAsync("api-key", "en", Guid.NewGuid(), new AudioGeneration(1, 1), default));
        Assert.True(refused.Closed);

        var provider = new GeminiTranslationProvider(socketFactory: () => socket = new());
        await using var session = await provider.ConnectAsync("api-key", "en", Guid.NewGuid(), new AudioGeneration(1, 1), default);
        await session.SendAudioAsync(Frame(5, 0), default);
        // Sending sequence 5 a second time is refused, and the session's socket is closed.
        await Assert.ThrowsAsync<ArgumentException>(() => session.SendAudioAsync(Frame(5, 0), default));
        Assert.True(socket.Closed);
    }

    [Fact]
    public async Task Connection_probe_accepts_a_confirmed_setup_without_audio_and_refuses_a_rejected_key()
    {
        FakeGeminiSocket accepted = null!, refused = null!;
        // The default fake confirms the setup, so validation succeeds without any audio being
        // sent, and the socket is closed afterwards.
        await new GeminiConnectionProbe(() => accepted = new()).ValidateAsync("api-key", "en", default);
        Assert.True(accepted.Closed);
        Assert.Equal(0, accepted.Count("audio"));
        await Assert.ThrowsAsync<IOException>(() => new GeminiConnectionProbe(() => refused = new(_ => [Json(new { error = new { code = 401 } })]))
            .ValidateAsync("bad-key", "en", default));
    }

    [Theory]
    [InlineData(null, "BidiGenerateContent?key=k%2B1")]
    [InlineData("en", "BidiGenerateContentConstrained?access_token=t%2F1")]
    public void Endpoint_follows_the_credential_kind(string? bundledFor, string expected)
    {
        // A plain key goes into the key query parameter, with + escaped as %2B. A bundle for the
        // target language selects the constrained endpoint with access_token, with / escaped as
        // %2F. A bundle holding only fr has no credential for en and is refused.
        var endpoint = GeminiClientSocket.BuildEndpoint(bundledFor is null ? "k+1" : Bundle(bundledFor, "t/1"), "en");
        Assert.Equal("wss://generativelanguage.googleapis.com/ws/google.ai.generativelanguage.v1beta.GenerativeService." + expected, endpoint.AbsoluteUri);
        Assert.Throws<InvalidOperationException>(() => GeminiClientSocket.BuildEndpoint(Bundle("fr"), "en"));
    }

    /// <summary>
    /// A message with both error and setupComplete decodes to the error alone. A negative goAway
    /// timeLeft decodes to no time, and interrupted together with turnComplete yields one
    /// interrupted event.
    /// </summary>
    [Theory]
    [InlineData("""{"error":{"code":403},"setupComplete":{}}""", "GeminiRemoteError { Code = 403 }")]
    [InlineData("""{"goAway":{"timeLeft":"12.5s"}}""", "GeminiGoAway { TimeLeft = 00:00:12.5000000 }")]
    [InlineData("""{"goAway":{"timeLeft":"-1s"}}""", "GeminiGoAway { TimeLeft =  }")]
    [InlineData("""{"serverContent":{"interrupted":true,"turnComplete":true}}""", "GeminiInterrupted { }")]
    [InlineData("""{"serverContent":{"inputTranscription":{"text":"chào","languageCode":"vi"}}}""", "GeminiTranscript { IsSource = True, Text = chào, LanguageCode = vi }")]
    public void Translation_protocol_decodes_server_messages(string json, string expected)
        => Assert.Equal(expected, Assert.Single(Parse(json)).ToString());

    /// <summary>
    /// Input that is not JSON, a root that is not an object, and audio whose mime type lacks a rate
    /// are all protocol errors.
    /// </summary>
    [Theory]
    [InlineData("{")]
    [InlineData("[]")]
    [InlineData("""{"serverContent":{"modelTurn":{"parts":[{"inlineData":{"mimeType":"audio/pcm","data":"AA=="}}]}}}""")]
    public void Translation_protocol_rejects_malformed_messages(string json)
        => Assert.Throws<GeminiProtocolException>(() => Parse(json));

    static IReadOnlyList<GeminiEvent> Parse(string json)
        => new GeminiTranslationProtocol(Guid.NewGuid(), new AudioGeneration(1, 1)).Parse(Encoding.UTF8.GetBytes(json), 0);
}
