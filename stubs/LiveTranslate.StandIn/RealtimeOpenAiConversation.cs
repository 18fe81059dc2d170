// Stand-in for the OpenAI realtime socket (/v1/realtime and /v1/realtime?model=...), as used for
// transcription (input_audio_buffer.append/commit), speech (response.create with audio output)
// and contextual text (response.create with text output, conversation "none"). Transcripts
// describe the committed audio; speech is one tone per received word; text is the received
// source words tagged with the requested target language.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LiveTranslate.StandIn;

/// <summary>
/// Serves one realtime connection. A receive loop handles each client event in turn: appended audio
/// collects in a buffer until a commit turns it into a transcribed item, and each response.create
/// starts a streaming task that runs alongside the loop. Running responses are tracked by id under
/// responsesGate, so response.cancel can stop one of them or all of them. Each response works on a
/// copy of the session taken when it starts. Unknown events and bad audio get error events rather
/// than a close. When the socket closes, the loop cancels every response still streaming and waits
/// for them all before returning.
/// </summary>
internal sealed class RealtimeOpenAiConversation(RealtimeSocket socket, string? model)
{
    private const int DefaultRate = 24_000;
    /// <summary>Per-connection token budget reported in rate_limits.updated.</summary>
    private const long TokenLimit = 1_000_000;
    private readonly JsonObject session = new() { ["id"] = RealtimeJson.NewId("sess_"), ["model"] = model };
    private readonly RealtimePcmInput input = new();
    private readonly MemoryStream buffer = new();
    private readonly object responsesGate = new();
    private readonly Dictionary<string, CancellationTokenSource> active = [];
    private readonly List<Task> running = [];
    private string? lastItemId;
    private long tokensUsed;

    public async Task RunAsync(CancellationToken token)
    {
        using var closing = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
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
                    case "input_audio_buffer.append":
                        if (input.Take(RealtimeJson.Text(message["audio"])) is { } pcm) buffer.Write(pcm);
                        else await SendErrorAsync(socket, "invalid_audio", "Audio is not valid base64.", message, token);
                        break;
                    case "input_audio_buffer.commit":
                        await CommitAsync(message, token);
                        break;
                    case "response.create":
                        Start(message, closing.Token);
                        break;
                    case "response.cancel":
                        await CancelAsync(message, token);
                        break;
                    default:
                        await SendErrorAsync(socket, "unknown_event", $"Unsupported event type '{type}'.", message, token);
                        break;
                }
            }
        }
        finally
        {
            closing.Cancel();
            Task[] pending;
            lock (responsesGate) pending = [.. running];
            await Task.WhenAll(pending);
        }
    }

    /// <summary>
    /// The committed audio becomes one conversation item whose transcript names its length and the
    /// session's transcription language. A buffer holding half a sample cannot be transcribed.
    /// </summary>
    private async Task CommitAsync(JsonObject message, CancellationToken token)
    {
        var bytes = buffer.Length + (input.HoldsHalfSample ? 1 : 0);
        buffer.SetLength(0);
        if (bytes == 0)
        {
            await SendErrorAsync(socket, "input_audio_buffer_commit_empty", "The input audio buffer is empty.", message, token);
            return;
        }
        var itemId = RealtimeJson.NewId("item_");
        await socket.SendAsync(new { type = "input_audio_buffer.committed", event_id = RealtimeJson.NewId("event_"), previous_item_id = lastItemId, item_id = itemId }, token);
        lastItemId = itemId;
        if (input.HoldsHalfSample)
        {
            input.Clear();
            await socket.SendAsync(new
            {
                type = "conversation.item.input_audio_transcription.failed", event_id = RealtimeJson.NewId("event_"), item_id = itemId, content_index = 0,
                error = new { type = "transcription_error", code = "audio_unreadable", message = $"The committed audio ({bytes} bytes) does not end on a whole 16-bit sample." }
            }, token);
            return;
        }
        var audio = session["audio"]?["input"];
        var rate = RealtimeJson.Number(audio?["format"]?["rate"]) is { } declared && declared >= 1 ? (int)declared : DefaultRate;
        var language = RealtimeJson.Text(RealtimeJson.First(audio?["transcription"]?["languages"])) ?? "auto";
        var samples = bytes / 2;
        var seconds = RealtimeAudio.Seconds(samples, rate);
        var transcript = $"[{language}] {seconds} s of speech ({samples} samples, {bytes} bytes)";
        foreach (var delta in Deltas(transcript))
            await socket.SendAsync(new { type = "conversation.item.input_audio_transcription.delta", event_id = RealtimeJson.NewId("event_"), item_id = itemId, content_index = 0, delta }, token);
        await socket.SendAsync(new
        {
            type = "conversation.item.input_audio_transcription.completed", event_id = RealtimeJson.NewId("event_"), item_id = itemId, content_index = 0, transcript,
            usage = new { type = "duration", seconds = samples / (double)rate }
        }, token);
    }

    private void Start(JsonObject message, CancellationToken closing)
    {
        var id = RealtimeJson.NewId("resp_");
        var cancel = CancellationTokenSource.CreateLinkedTokenSource(closing);
        lock (responsesGate)
        {
            active[id] = cancel;
            running.RemoveAll(task => task.IsCompleted);
            // The session is copied here, so a later session.update cannot change a running response.
            running.Add(RespondAsync(id, message["response"] as JsonObject ?? [], session.DeepClone().AsObject(), cancel));
        }
    }

    /// <summary>
    /// Streams one response. Audio output speaks the received words; text output repeats the
    /// received source words after the target language. A cancel that arrives before the end makes
    /// the response finish as "cancelled" with whatever was sent so far.
    /// </summary>
    private async Task RespondAsync(string id, JsonObject response, JsonObject settings, CancellationTokenSource cancel)
    {
        await Task.Yield();
        var metadata = response["metadata"]?.DeepClone();
        var modalities = response["output_modalities"] ?? response["modalities"] ?? settings["output_modalities"];
        var speaks = modalities is not JsonArray list || list.Any(item => RealtimeJson.Text(item) == "audio");
        var received = string.Join(" ", (response["input"] as JsonArray ?? [])
            .SelectMany(item => item?["content"] as JsonArray ?? [])
            .Where(part => RealtimeJson.Text(part?["type"]) is "input_text" or "text")
            .Select(part => RealtimeJson.Text(part?["text"]) ?? ""));
        var itemId = RealtimeJson.NewId("item_");
        await socket.SendAsync(new
        {
            type = "response.created", event_id = RealtimeJson.NewId("event_"),
            response = new { @object = "realtime.response", id, status = "in_progress", metadata, output = Array.Empty<object>() }
        });
        var sent = new System.Text.StringBuilder();
        var words = Words(received);
        var output = speaks ? string.Join(" ", words) : Translate(received);
        try
        {
            if (speaks)
            {
                await socket.SendAsync(new { type = "response.output_audio_transcript.delta", event_id = RealtimeJson.NewId("event_"), response_id = id, item_id = itemId, output_index = 0, content_index = 0, delta = output });
                sent.Append(output);
                var rate = RealtimeJson.Number(settings["audio"]?["output"]?["format"]?["rate"]) is { } declared && declared >= 1 ? (int)declared : DefaultRate;
                var speed = RealtimeJson.Number(settings["audio"]?["output"]?["speed"]) ?? 1;
                foreach (var chunk in RealtimeAudio.Chunks(RealtimeAudio.Speak(words, rate, speed), rate, 100))
                {
                    await Task.Delay(10, cancel.Token);
                    await socket.SendAsync(new { type = "response.output_audio.delta", event_id = RealtimeJson.NewId("event_"), response_id = id, item_id = itemId, output_index = 0, content_index = 0, delta = Convert.ToBase64String(chunk) });
                }
            }
            else
            {
                foreach (var delta in Deltas(output))
                {
                    await Task.Delay(10, cancel.Token);
                    await socket.SendAsync(new { type = "response.output_text.delta", event_id = RealtimeJson.NewId("event_"), response_id = id, item_id = itemId, output_index = 0, content_index = 0, delta });
                    sent.Append(delta);
                }
            }
        }
        catch (OperationCanceledException) { }
        string status;
        lock (responsesGate)
        {
            active.Remove(id);
            status = cancel.IsCancellationRequested ? "cancelled" : "completed";
        }
        cancel.Dispose();
        // Usage counts whitespace-separated words as tokens, while the OpenAI service counts model
        // tokens. The output count covers only what was sent before a cancel.
        var tokensIn = words.Count;
        var tokensOut = Words(sent.ToString()).Count;
        var usedSoFar = Interlocked.Add(ref tokensUsed, tokensIn + tokensOut);
        object content = speaks
            ? new { type = "output_audio", transcript = sent.ToString() }
            : new { type = "output_text", text = sent.ToString() };
        await socket.SendAsync(new
        {
            type = "response.done", event_id = RealtimeJson.NewId("event_"),
            response = new
            {
                @object = "realtime.response", id, status, metadata,
                output = new[] { new { type = "message", id = itemId, role = "assistant", content = new[] { content } } },
                usage = new { input_tokens = tokensIn, output_tokens = tokensOut, total_tokens = tokensIn + tokensOut }
            }
        });
        await socket.SendAsync(new
        {
            type = "rate_limits.updated", event_id = RealtimeJson.NewId("event_"),
            rate_limits = new[] { new { name = "tokens", limit = TokenLimit, remaining = Math.Max(0, TokenLimit - usedSoFar), reset_seconds = 60 } }
        });
    }

    /// <summary>
    /// Cancels the named response, or every running one when no id is given. Nothing to cancel is
    /// answered with the response_cancel_not_active error carrying the cancel's event_id.
    /// </summary>
    private async Task CancelAsync(JsonObject message, CancellationToken token)
    {
        var id = RealtimeJson.Text(message["response_id"]);
        bool cancelled;
        lock (responsesGate)
        {
            CancellationTokenSource[] targets = id is null ? [.. active.Values] : active.TryGetValue(id, out var one) ? [one] : [];
            foreach (var target in targets) target.Cancel();
            cancelled = targets.Length > 0;
        }
        if (!cancelled)
            await SendErrorAsync(socket, "response_cancel_not_active", "There is no active response to cancel.", message, token);
    }

    /// <summary>
    /// The text channel sends the serialized translation request; its SourceText words are
    /// returned after its TargetLanguage. Any other input is returned word for word.
    /// </summary>
    private static string Translate(string received)
    {
        try
        {
            if (JsonNode.Parse(received) is JsonObject request && RealtimeJson.Text(request["SourceText"]) is { } source)
                return $"[{RealtimeJson.Text(request["TargetLanguage"]) ?? "unset"}] {string.Join(" ", Words(source))}";
        }
        catch (JsonException) { }
        return Words(received) is { Count: > 0 } words ? string.Join(" ", words) : "[empty input]";
    }

    private static List<string> Words(string text) =>
        [.. text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)];

    /// <summary>Word-sized deltas whose concatenation is exactly the text.</summary>
    private static IEnumerable<string> Deltas(string text)
    {
        var start = 0;
        for (var index = 1; index <= text.Length; index++)
            if (index == text.Length || text[index - 1] == ' ' && text[index] != ' ')
            {
                yield return text[start..index];
                start = index;
            }
    }

    public static Task SendErrorAsync(RealtimeSocket socket, string code, string text, JsonObject? cause, CancellationToken token) =>
        socket.SendAsync(new
        {
            type = "error", event_id = RealtimeJson.NewId("event_"),
            error = new { type = "invalid_request_error", code, message = text, param = (string?)null, event_id = RealtimeJson.Text(cause?["event_id"]) }
        }, token);
}
