// Stand-in for the OpenAI realtime translations socket (/v1/realtime/translations?model=...).
// Received audio comes straight back as the "translated" audio, resampled to the output rate, and
// every second of input is described by an input and an output transcript delta.
using System.Net.WebSockets;
using System.Text.Json.Nodes;

namespace LiveTranslate.StandIn;

internal sealed class RealtimeOpenAiTranslation(RealtimeSocket socket, string? model)
{
    /// <summary>The service's rate when the session names none; the client converts to it.</summary>
    private const int DefaultRate = 24_000;
    private readonly JsonObject session = new() { ["id"] = RealtimeJson.NewId("sess_"), ["model"] = model };
    private readonly RealtimePcmInput input = new();
    private long pendingInputSamples;
    private long pendingOutputSamples;

    private string Target => RealtimeJson.Text(session["audio"]?["output"]?["language"]) ?? "unset";
    private int InputRate => Rate("input");
    private int OutputRate => Rate("output");

    public async Task RunAsync(CancellationToken token)
    {
        await socket.SendAsync(new { type = "session.created", event_id = RealtimeJson.NewId("event_"), session }, token);
        while (await socket.ReceiveAsync(token) is { } message)
        {
            var type = RealtimeJson.Text(message["type"]);
            switch (type)
            {
                case "session.update":
                    if (message["session"] is JsonObject update) RealtimeJson.Merge(session, update);
                    await socket.SendAsync(new { type = "session.updated", event_id = RealtimeJson.NewId("event_"), session }, token);
                    break;
                case "session.input_audio_buffer.append":
                    await AppendAsync(RealtimeJson.Text(message["audio"]), token);
                    break;
                case "session.close":
                    await SendTranscriptsAsync(token);
                    await socket.SendAsync(new { type = "session.closed", event_id = RealtimeJson.NewId("event_") }, token);
                    await socket.CloseAndDrainAsync(WebSocketCloseStatus.NormalClosure, "session closed");
                    return;
                default:
                    await RealtimeOpenAiConversation.SendErrorAsync(socket, "unknown_event", $"Unsupported event type '{type}'.", message, token);
                    break;
            }
        }
    }

    private async Task AppendAsync(string? audio, CancellationToken token)
    {
        var pcm = input.Take(audio);
        if (pcm is null)
        {
            await RealtimeOpenAiConversation.SendErrorAsync(socket, "invalid_audio", "Audio is not valid base64.", null, token);
            return;
        }
        var translated = RealtimeAudio.Resample(pcm, InputRate, OutputRate);
        if (translated.Length > 0)
            await socket.SendAsync(new { type = "session.output_audio.delta", event_id = RealtimeJson.NewId("event_"), delta = Convert.ToBase64String(translated) }, token);
        pendingInputSamples += pcm.Length / 2;
        pendingOutputSamples += translated.Length / 2;
        if (pendingInputSamples >= InputRate) await SendTranscriptsAsync(token);
    }

    /// <summary>Describes the audio received since the last transcripts, if any.</summary>
    private async Task SendTranscriptsAsync(CancellationToken token)
    {
        if (pendingInputSamples == 0) return;
        var heard = $"{RealtimeAudio.Seconds(pendingInputSamples, InputRate)} s of speech ({pendingInputSamples} samples). ";
        var spoken = $"[{Target}] {RealtimeAudio.Seconds(pendingOutputSamples, OutputRate)} s of translated speech ({pendingOutputSamples} samples). ";
        await socket.SendAsync(new { type = "session.input_transcript.delta", event_id = RealtimeJson.NewId("event_"), delta = heard }, token);
        await socket.SendAsync(new { type = "session.output_transcript.delta", event_id = RealtimeJson.NewId("event_"), delta = spoken }, token);
        pendingInputSamples = pendingOutputSamples = 0;
    }

    private int Rate(string direction) =>
        RealtimeJson.Number(session["audio"]?[direction]?["format"]?["rate"]) is { } rate && rate >= 1
            ? (int)rate
            : DefaultRate;
}
