using System.Text.Json.Serialization;

namespace LiveTranslate.Providers.OpenAI;

/// <summary>
/// Client events of the realtime speech channel. Member names are the wire names, so the default
/// serializer writes them unchanged.
/// </summary>
internal static class OpenAiRealtime
{
    /// <summary>
    /// A null turn_detection is written as null, which switches server voice detection off.
    /// </summary>
    internal sealed record SessionUpdate(string type, Session session);
    internal sealed record Session(string type, string[] output_modalities, string instructions, object[] tools, Audio audio);
    internal sealed record Audio(AudioInput input, AudioOutput output);
    internal sealed record AudioInput(object? turn_detection);
    internal sealed record AudioOutput(string voice, AudioFormat format);
    internal sealed record AudioFormat(string type, int rate);

    /// <summary>Changes only session.audio.output.speed.</summary>
    internal sealed record SpeedSessionUpdate(string type, SpeedSession session);
    internal sealed record SpeedSession(string type, SpeedAudio audio);
    internal sealed record SpeedAudio(SpeedOutput output);
    internal sealed record SpeedOutput(double speed);

    /// <summary>
    /// The request id, when given, travels as response.metadata.speech_request, which the server
    /// echoes on response.created.
    /// </summary>
    internal sealed record SpeechCreate(string type, SpeechResponse response)
    {
        public SpeechCreate(string type, SpeechResponse response, string request)
            : this(type, response with { metadata = new(request) }) { }
    }
    internal sealed record SpeechResponse(string conversation, string[] output_modalities, string instructions, SpeechInput[] input)
    {
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public SpeechMetadata? metadata { get; init; }
    }
    internal sealed record SpeechMetadata(string speech_request);
    internal sealed record SpeechInput(string type, string role, SpeechContent[] content);
    internal sealed record SpeechContent(string type, string text);

    internal sealed record ResponseCancel(string type, string event_id, string response_id);
}
