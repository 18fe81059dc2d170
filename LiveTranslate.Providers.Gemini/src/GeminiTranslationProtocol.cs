/*
 * Builds the JSON messages sent to the Gemini Live bidirectional content service and turns its
 * replies into GeminiEvent records. The static Create methods produce UTF-8 setup, audio and
 * end-of-input messages; the setup carries the target language, an optional source hint and an
 * optional resume handle. An instance is tied to one stream id and generation: Parse decodes each
 * server message and passes decoded audio to CreateOutputFrame, whose sequence and sample counters
 * are shared state guarded by a lock. The Observe methods only write debug metadata about
 * transcript and turn-boundary fields and swallow their own failures.
 */
using System.Buffers.Text;
using System.Collections.Frozen;
using System.Globalization;
using System.Text.Json;
using LiveTranslate.Core;

namespace LiveTranslate.Providers.Gemini;

/// <summary>
/// streamId and generation are copied into every output frame; a null diagnosticLog turns off all
/// Observe output.
/// </summary>
public sealed class GeminiTranslationProtocol(Guid streamId, AudioGeneration generation, IDiagnosticLog? diagnosticLog = null)
{
    /// <summary>
    /// Guards sequence and sampleIndex so concurrent Parse calls get distinct, consecutive frame
    /// numbers.
    /// </summary>
    private readonly object sequenceGate = new();
    /// <summary>
    /// Sequence number for the next output frame, starting at zero and raised by one per frame.
    /// </summary>
    private long sequence;
    /// <summary>
    /// Running count of emitted samples, used as the start sample index of the next output frame.
    /// </summary>
    private long sampleIndex;
    public const string Model = "gemini-3.5-live-translate-preview";
    public static string Endpoint => ServiceEndpoints.GeminiLive + "/ws/google.ai.generativelanguage.v1beta.GenerativeService.BidiGenerateContent";
    public static string ConstrainedEndpoint => ServiceEndpoints.GeminiLive + "/ws/google.ai.generativelanguage.v1beta.GenerativeService.BidiGenerateContentConstrained";
    /// <summary>
    /// Parse rejects any server message larger than 2 MiB (2,097,152 bytes) before reading any
    /// JSON.
    /// </summary>
    public const int MaximumMessageBytes = 2 * 1024 * 1024;
    /// <summary>
    /// The only format CreateAudioInput accepts: 16 kHz mono signed 16-bit little-endian.
    /// </summary>
    public static PcmFormat InputFormat { get; } = new(16_000, 1, PcmEncoding.Signed16LittleEndian);
    /// <summary>
    /// Format given to every output frame; CreateOutputFrame requires payloads to be whole
    /// multiples of its BlockAlign.
    /// </summary>
    public static PcmFormat OutputFormat { get; } = new(24_000, 1, PcmEncoding.Signed16LittleEndian);
    /// <summary>
    /// Catalog codes matched case-insensitively, so a code differing only in letter case passes
    /// CreateSetup's checks.
    /// </summary>
    public static IReadOnlySet<string> SupportedTargets { get; } = SupportedLanguageCatalog.All
        .Select(static language => language.Code)
        .ToFrozenSet(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Logs at debug level whether transcription options appear directly under setup or inside
    /// generationConfig; a message lacking setup or generationConfig throws inside the delegate,
    /// and ObserveSafely drops it.
    /// </summary>
    internal void ObserveSetup(ReadOnlyMemory<byte> message) => ObserveSafely("provider.gemini_transcript_setup", () =>
    {
        using var document = JsonDocument.Parse(message);
        var setup = document.RootElement.GetProperty("setup");
        var config = setup.GetProperty("generationConfig");
        var hasSetupInput = setup.TryGetProperty("inputAudioTranscription", out _);
        var hasSetupOutput = setup.TryGetProperty("outputAudioTranscription", out _);
        return new Dictionary<string, object?>
        {
            ["setupInputTranscription"] = hasSetupInput,
            ["setupOutputTranscription"] = hasSetupOutput,
            ["configInputTranscription"] = config.TryGetProperty("inputAudioTranscription", out _),
            ["configOutputTranscription"] = config.TryGetProperty("outputAudioTranscription", out _)
        };
    });
    /// <summary>
    /// Records which transcription fields a serverContent element carries and the character count
    /// of each text, never the text itself; a non-object content reports every field absent.
    /// </summary>
    private void ObserveTranscriptFields(JsonElement content) =>
        ObserveSafely("provider.gemini_transcript_fields", () =>
        {
            var serverContentObject = content.ValueKind == JsonValueKind.Object;
            var metadata = new Dictionary<string, object?> { ["serverContentObject"] = serverContentObject };
            var directions = new[] { ("inputTranscription", "input"), ("outputTranscription", "output") };
            foreach (var direction in directions)
            {
                // The object check comes first because TryGetProperty throws on elements that are
                // not objects.
                var fieldPresent = content.ValueKind == JsonValueKind.Object &&
                    content.TryGetProperty(direction.Item1, out _);
                metadata[direction.Item2 + "FieldPresent"] = fieldPresent;
                var transcription = fieldPresent
                    ? content.GetProperty(direction.Item1)
                    : default;
                // Only a string text counts; a null or numeric text logs TextPresent false and no
                // length.
                var textPresent = fieldPresent &&
                    transcription.ValueKind == JsonValueKind.Object &&
                    transcription.TryGetProperty("text", out var text) &&
                    text.ValueKind == JsonValueKind.String;
                metadata[direction.Item2 + "TextPresent"] = textPresent;
                if (textPresent)
                    metadata[direction.Item2 + "TextCharacters"] = transcription.GetProperty("text").GetString()!.Length;
            }
            return metadata;
        });

    private void ObserveOutputBoundary(JsonElement content)
    {
        // Returns before building any delegate when content is not an object or none of the four
        // boundary fields is present.
        if (content.ValueKind != JsonValueKind.Object || (
            !content.TryGetProperty("turnComplete", out _) &&
            !content.TryGetProperty("generationComplete", out _) &&
            !content.TryGetProperty("waitingForInput", out _) &&
            !content.TryGetProperty("interactionStatus", out _)))
        {
            return;
        }

        ObserveSafely("provider.gemini_output_boundary", () =>
        {
            var metadata = new Dictionary<string, object?>();
            foreach (var name in new[] { "turnComplete", "generationComplete", "waitingForInput" })
            {
                var present = content.TryGetProperty(name, out var value);
                metadata[name + "FieldPresent"] = present;
                // Only true or false literals are copied; a field of another kind logs its
                // presence alone.
                if (present && value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    metadata[name] = value.GetBoolean();
            }

            var hasInteractionStatus = content.TryGetProperty("interactionStatus", out var interactionStatus);
            var status = hasInteractionStatus && interactionStatus.ValueKind == JsonValueKind.String
                ? interactionStatus.GetString()
                : null;
            metadata["interactionStatusFieldPresent"] = hasInteractionStatus;
            // A non-string status, or any string outside these four, logs Recognized false with
            // Idle and InProgress both false.
            metadata["interactionStatusRecognized"] = status is "IDLE" or "IN_PROGRESS" or "REQUIRES_ACTION" or "INTERACTION_STATUS_UNSPECIFIED";
            metadata["interactionIdle"] = status == "IDLE";
            metadata["interactionInProgress"] = status == "IN_PROGRESS";
            return metadata;
        });
    }

    /// <summary>
    /// Shared sink for every Observe method: name becomes the log event name, and the delegate's
    /// JSON reads may throw freely because failures end here.
    /// </summary>
    private void ObserveSafely(string name, Func<IReadOnlyDictionary<string, object?>> metadata)
    {
        try
        {
            // The metadata delegate runs only when debug logging is on, so dictionaries are not
            // built when diagnostics are off.
            if (diagnosticLog?.IsEnabled(DiagnosticLogLevel.Debug) != true) return;
            diagnosticLog.Write(DiagnosticLogLevel.Debug, name, metadata());
        }
        catch { /* Diagnostics must never affect realtime processing. */ }
    }

    /// <summary>
    /// Validates every argument before building anything, then serializes an anonymous object whose
    /// property names become the JSON field names as written, echoTargetLanguage included.
    /// </summary>
    public static byte[] CreateSetup(string target, bool echoTargetLanguage = false, string? resumeHandle = null, string? sourceLanguageCode = null)
    {
        if (!SupportedTargets.Contains(target))
            throw new ArgumentException("Ngôn ngữ đích chưa được xác minh cho model này.", nameof(target));
        if (sourceLanguageCode is not null && !SupportedTargets.Contains(sourceLanguageCode))
            throw new ArgumentException("Ngôn ngữ nguồn chưa được xác minh cho model này.", nameof(sourceLanguageCode));
        // 4096 characters is the same limit Parse enforces on incoming handles, so any handle
        // Parse accepted can be sent back.
        if (resumeHandle is not null && resumeHandle.Length > 4096) throw new ArgumentException("Session resume handle quá dài.", nameof(resumeHandle));
        var model = "models/" + Model;
        // The hint is the catalog's TranscriptionCode for the source; if the source is omitted or
        // has no such code, input transcription is requested with an empty object.
        var transcriptionLanguage = sourceLanguageCode is null ? null : TranscriptionLanguageHint(sourceLanguageCode);
        // The object cast lets both branches of the conditional share one type despite their
        // different anonymous shapes.
        var transcriptionConfig = transcriptionLanguage is null
            ? (object)new { }
            : new
            {
                languageCodes = new[] { transcriptionLanguage }
            };
        var message = new
        {
            setup = new
            {
                model,
                sessionResumption = resumeHandle is null ? (object)new { } : new { handle = resumeHandle },
                inputAudioTranscription = transcriptionConfig,
                outputAudioTranscription = new { },
                generationConfig = new
                {
                    responseModalities = new[] { "AUDIO" },
                    speechConfig = new
                    {
                        languageCode = target,
                        echoTargetLanguage
                    }
                }
            }
        };
        return JsonSerializer.SerializeToUtf8Bytes(message);
    }

    public static byte[] CreateAudioInput(AudioFrame frame)
    {
        // 1600 samples at 16,000 Hz is 100 ms, or 3200 bytes of 16-bit mono PCM; longer frames
        // must be split before this call.
        if (frame.Format != InputFormat || frame.SampleCount > 1600)
            throw new ArgumentException("Gemini yêu cầu PCM16 mono 16 kHz, mỗi chunk tối đa 100 ms.", nameof(frame));
        var message = new
        {
            realtimeInput = new
            {
                audio = new
                {
                    data = Convert.ToBase64String(frame.CopyPcm()),
                    mimeType = "audio/pcm;rate=16000"
                }
            }
        };
        return JsonSerializer.SerializeToUtf8Bytes(message);
    }

    private static string? TranscriptionLanguageHint(string sourceLanguageCode)
        => SupportedLanguageCatalog.ByCode(sourceLanguageCode)?.TranscriptionCode;

    /// <summary>
    /// Carries no audio, only the audioStreamEnd flag inside realtimeInput.
    /// </summary>
    public static byte[] CreateAudioStreamEnd() =>
        JsonSerializer.SerializeToUtf8Bytes(new { realtimeInput = new { audioStreamEnd = true } });

    /// <summary>
    /// An input frame must carry a sequence above the last one sent, so a replayed or reordered
    /// frame never reaches the service. The format is checked by CreateAudioInput.
    /// </summary>
    public AudioFrame ValidateAudioFrame(AudioFrame frame, long lastSequence)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // Equal sequences fail too, so duplicates are rejected: with lastSequence 7, frame 8
        // passes while frames 7 and 5 throw.
        if (frame.Sequence <= lastSequence)
            throw new ArgumentException("Frame gửi Gemini không đúng thứ tự.", nameof(frame));
        return frame;
    }

    /// <summary>
    /// Decodes one server message into events. Output audio is stamped with this stream's identity,
    /// and its sequence and sample counters continue across every connection sharing this instance.
    /// </summary>
    public IReadOnlyList<GeminiEvent> Parse(ReadOnlyMemory<byte> message, long monotonicTimestamp)
    {
        // The size check works on raw bytes, before any parsing.
        if (message.Length > MaximumMessageBytes) throw new GeminiProtocolException("Thông điệp Gemini vượt giới hạn kích thước.");
        try
        {
            // MaxDepth 32 caps nesting; deeper input throws JsonException, which becomes a
            // GeminiProtocolException below.
            using var document = JsonDocument.Parse(message, new JsonDocumentOptions { MaxDepth = 32 });
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw new GeminiProtocolException("Thông điệp Gemini không hợp lệ.");
            // An error reply yields only the error event; a missing or non-integer code gives null.
            if (root.TryGetProperty("error", out var error))
                return [new GeminiRemoteError(error.TryGetProperty("code", out var code) && code.TryGetInt32(out var value) ? value : null)];
            var events = new List<GeminiEvent>();
            // Events follow the order of these checks, not of the JSON: setupComplete,
            // interruption, audio parts, input transcript, output transcript, resumption update,
            // goAway.
            if (root.TryGetProperty("setupComplete", out _)) events.Add(new GeminiSetupComplete());
            if (root.TryGetProperty("serverContent", out var content))
            {
                ObserveTranscriptFields(content);
                // A present interrupted that is not a boolean makes GetBoolean throw, failing the
                // whole message.
                ObserveOutputBoundary(content);
                // The interruption comes first: audio in the same message already belongs to the
                // new turn.
                if (content.TryGetProperty("interrupted", out var interrupted) && interrupted.GetBoolean())
                    events.Add(new GeminiInterrupted());
                // Parts that are not audio/pcm inline data are skipped silently; a parts value
                // that is not an array makes EnumerateArray throw.
                if (content.TryGetProperty("modelTurn", out var turn) && turn.TryGetProperty("parts", out var parts))
                {
                    foreach (var part in parts.EnumerateArray())
                    {
                        if (!part.TryGetProperty("inlineData", out var inline) ||
                            !inline.TryGetProperty("mimeType", out var mime) || mime.GetString()?.StartsWith("audio/pcm", StringComparison.OrdinalIgnoreCase) != true ||
                            !inline.TryGetProperty("data", out var data)) continue;
                        // Invalid base64 throws FormatException, caught below; an empty payload
                        // adds no event and advances no counter.
                        var pcm = data.GetBytesFromBase64();
                        if (pcm.Length > 0) events.Add(new GeminiAudio(CreateOutputFrame(pcm, monotonicTimestamp)));
                    }
                }
                ReadTranscript(content, "inputTranscription", true, events);
                ReadTranscript(content, "outputTranscription", false, events);
            }
            // An absent resumable counts as true, as in the transcription protocol.
            if (root.TryGetProperty("sessionResumptionUpdate", out var update))
            {
                // A newHandle that is present but JSON null gives a null handle.
                var handle = update.TryGetProperty("newHandle", out var next) ? next.GetString() : null;
                if (handle?.Length > 4096) throw new GeminiProtocolException("Session resume handle vượt giới hạn.");
                // A resumable that is present but not a boolean throws and fails the message.
                events.Add(new GeminiSessionResumptionUpdate(!update.TryGetProperty("resumable", out var resumable) || resumable.GetBoolean(), handle));
            }
            // A timeLeft that is absent or not a valid duration gives null.
            if (root.TryGetProperty("goAway", out var goAway))
                events.Add(new GeminiGoAway(goAway.TryGetProperty("timeLeft", out var left) && left.GetString() is { } text && TryParseDuration(text, out var duration) ? duration : null));
            return events;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            // Malformed JSON, wrong element kinds and bad base64 all surface as this one exception
            // type, without the inner detail.
            throw new GeminiProtocolException("Không đọc được thông điệp Gemini.");
        }
    }

    private AudioFrame CreateOutputFrame(byte[] pcm, long monotonicTimestamp)
    {
        // A trailing partial sample is rejected rather than cut; the check runs before the lock,
        // so a bad payload never uses up a sequence number.
        if (pcm.Length % OutputFormat.BlockAlign != 0) throw new GeminiProtocolException("Âm thanh Gemini không trọn mẫu.");
        lock (sequenceGate)
        {
            // The frame takes the counters as they stand before this payload: at sequence 3 and
            // index 7200, a payload of 2400 samples leaves them at 4 and 9600.
            var frame = new AudioFrame(streamId, generation, sequence, monotonicTimestamp, sampleIndex, OutputFormat, pcm);
            sequence++;
            sampleIndex += frame.SampleCount;
            return frame;
        }
    }

    private static bool TryParseDuration(string value, out TimeSpan duration)
    {
        duration = default;
        // Accepts a decimal seconds count with an s suffix, so "12.5s" gives 12.5 seconds; a
        // missing suffix, a negative value or more than 86,400 (one day) fails.
        if (!value.EndsWith('s') || !double.TryParse(value[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) || seconds < 0 || seconds > 86_400)
            return false;
        duration = TimeSpan.FromSeconds(seconds);
        return true;
    }

    /// <summary>
    /// source is true for input-side transcription and false for output-side transcription.
    /// </summary>
    private static void ReadTranscript(JsonElement content, string name, bool source, List<GeminiEvent> events)
    {
        if (!content.TryGetProperty(name, out var transcription)) return;
        var text = transcription.TryGetProperty("text", out var value) ? value.GetString() : null;
        // A missing or JSON-null text adds nothing, so a transcript carrying only languageCode is
        // dropped.
        if (text is null) return;
        // Text over 16,384 characters fails the whole message rather than being cut.
        if (text.Length > 16_384) throw new GeminiProtocolException("Transcript Gemini vượt giới hạn kích thước.");
        // languageCode is optional and passed on as reported, null when absent.
        var language = transcription.TryGetProperty("languageCode", out var detected) ? detected.GetString() : null;
        events.Add(new GeminiTranscript(source, text, language));
    }
}
