// Stand-in for the Gemini Live socket (BidiGenerateContent?key=... and
// BidiGenerateContentConstrained?access_token=...), as used for live translation (AUDIO responses)
// and transcription (TEXT responses). Translated audio is the received audio resampled to 24 kHz;
// transcripts describe each turn of received audio. Each finished turn gets a resumption handle,
// and a setup carrying a known handle continues that session's turn count.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text.Json.Nodes;

namespace LiveTranslate.StandIn;

internal sealed class RealtimeGemini(RealtimeSocket socket)
{
    /// <summary>The service's audio output rate; the client reads model audio as 24 kHz mono.</summary>
    private const int OutputRate = 24_000;
    /// <summary>The rate assumed when an audio chunk's MIME type names none.</summary>
    private const int DefaultInputRate = 16_000;
    /// <summary>Resumable state by handle; every handle issued by this server stays valid.</summary>
    private static readonly ConcurrentDictionary<string, int> TurnsByHandle = new();
    private readonly RealtimePcmInput input = new();
    private bool transcribes;
    private string target = "unset";
    private string source = "auto";
    private int turns;
    private int inputRate = DefaultInputRate;
    private long pendingInputSamples;
    private long pendingOutputSamples;

    /// <summary>
    /// Reads the setup first. A refused credential or a bad setup is answered with an error
    /// message and a policy-violation close, which the clients report as a refused session.
    /// </summary>
    public async Task RunAsync(bool authorized, TimeSpan connectionLimit, CancellationToken token)
    {
        if (await socket.ReceiveAsync(token) is not { } first) return;
        var setup = first["setup"] as JsonObject;
        if (!authorized)
        {
            await RefuseAsync(401, "UNAUTHENTICATED", "The API key or access token is not valid.");
            return;
        }
        if (setup is null || RealtimeJson.Text(setup["model"]) is null)
        {
            await RefuseAsync(400, "INVALID_ARGUMENT", "The first message must be a setup naming a model.");
            return;
        }
        if (RealtimeJson.Text(setup["sessionResumption"]?["handle"]) is { } handle)
        {
            if (!TurnsByHandle.TryGetValue(handle, out turns))
            {
                await RefuseAsync(400, "INVALID_ARGUMENT", "The session resumption handle is not known.");
                return;
            }
        }
        var config = setup["generationConfig"];
        transcribes = config?["responseModalities"] is JsonArray modalities && modalities.All(item => RealtimeJson.Text(item) != "AUDIO");
        target = RealtimeJson.Text(config?["speechConfig"]?["languageCode"]) ?? target;
        source = RealtimeJson.Text(RealtimeJson.First(setup["inputAudioTranscription"]?["languageCodes"])) ?? source;
        await socket.SendAsync(new { setupComplete = new { } }, token);

        using var session = CancellationTokenSource.CreateLinkedTokenSource(token);
        var limit = GoAwayAsync(connectionLimit, session);
        try
        {
            while (await socket.ReceiveAsync(session.Token) is { } message)
            {
                var realtime = message["realtimeInput"];
                if (realtime?["audio"] is JsonObject audio) await AudioAsync(audio, session.Token);
                else if (realtime?["audioStreamEnd"] is not null) await EndTurnAsync(session.Token);
                else
                {
                    await RefuseAsync(400, "INVALID_ARGUMENT", "Only realtimeInput audio and audioStreamEnd are supported.");
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (session.IsCancellationRequested && !token.IsCancellationRequested) { }
        finally
        {
            session.Cancel();
            try { await limit; } catch (OperationCanceledException) { }
        }
    }

    private async Task AudioAsync(JsonObject audio, CancellationToken token)
    {
        var pcm = input.Take(RealtimeJson.Text(audio["data"]));
        if (pcm is null)
        {
            await RefuseAsync(400, "INVALID_ARGUMENT", "Audio data is not valid base64.");
            return;
        }
        inputRate = RealtimeAudio.RateFromMimeType(RealtimeJson.Text(audio["mimeType"])) ?? DefaultInputRate;
        pendingInputSamples += pcm.Length / 2;
        if (transcribes)
        {
            await SendContentAsync(new { interimInputTranscription = new { text = Describe(source, turns + 1, pendingInputSamples, inputRate, "of speech so far") } }, token);
        }
        else
        {
            var translated = RealtimeAudio.Resample(pcm, inputRate, OutputRate);
            pendingOutputSamples += translated.Length / 2;
            if (translated.Length > 0)
                await SendContentAsync(new { modelTurn = new { parts = new[] { new { inlineData = new { mimeType = $"audio/pcm;rate={OutputRate}", data = Convert.ToBase64String(translated) } } } } }, token);
        }
        if (pendingInputSamples >= inputRate) await EndTurnAsync(token);
    }

    /// <summary>
    /// Ends the current turn: its transcripts, turnComplete and a fresh resumption handle. With no
    /// audio pending (an audioStreamEnd right after a turn ended) only turnComplete is sent.
    /// </summary>
    private async Task EndTurnAsync(CancellationToken token)
    {
        if (pendingInputSamples > 0)
        {
            turns++;
            if (transcribes)
            {
                await SendContentAsync(new { inputTranscription = new { text = Describe(source, turns, pendingInputSamples, inputRate, "of speech") } }, token);
            }
            else
            {
                await SendContentAsync(new { inputTranscription = new { text = Describe(source, turns, pendingInputSamples, inputRate, "of speech"), languageCode = source } }, token);
                await SendContentAsync(new { outputTranscription = new { text = Describe(target, turns, pendingOutputSamples, OutputRate, "of translated speech"), languageCode = target } }, token);
            }
        }
        await SendContentAsync(new { turnComplete = true }, token);
        if (pendingInputSamples == 0) return;
        pendingInputSamples = pendingOutputSamples = 0;
        var handle = RealtimeJson.NewId("handle_");
        TurnsByHandle[handle] = turns;
        await socket.SendAsync(new { sessionResumptionUpdate = new { newHandle = handle, resumable = true } }, token);
    }

    /// <summary>
    /// Warns with goAway before the connection limit (a minute ahead, or half the limit if that
    /// is shorter) and closes the connection when the limit is reached. The receive loop then reads
    /// until the client's close frame; a client that does not answer within five seconds is dropped.
    /// </summary>
    private async Task GoAwayAsync(TimeSpan limit, CancellationTokenSource session)
    {
        var notice = TimeSpan.FromTicks(Math.Min(TimeSpan.FromMinutes(1).Ticks, limit.Ticks / 2));
        await Task.Delay(limit - notice, session.Token);
        await socket.SendAsync(new { goAway = new { timeLeft = notice.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture) + "s" } }, session.Token);
        await Task.Delay(notice, session.Token);
        await socket.CloseAsync(WebSocketCloseStatus.EndpointUnavailable, "connection time limit reached");
        await Task.Delay(TimeSpan.FromSeconds(5), session.Token);
        session.Cancel();
    }

    private static string Describe(string language, int turn, long samples, int rate, string what) =>
        $"[{language}] turn {turn}: {RealtimeAudio.Seconds(samples, rate)} s {what} ({samples} samples)";

    private Task SendContentAsync(object serverContent, CancellationToken token) =>
        socket.SendAsync(new { serverContent }, token);

    private async Task RefuseAsync(int code, string status, string message)
    {
        await socket.SendAsync(new { error = new { code, message, status } });
        await socket.CloseAndDrainAsync(WebSocketCloseStatus.PolicyViolation, message);
    }
}
