/*
 * Names the model used for each role (quick, transcription, text and speech), gives a fixed OpenAI
 * mapping, and picks a reasoning-effort level.
 */
namespace LiveTranslate.Core;

public sealed record AiProviderModelMapping(
    string Quick,
    string Transcription,
    string Text,
    string Speech)
{
    public static AiProviderModelMapping OpenAI { get; } = new(
        Quick: "gpt-realtime-translate",
        Transcription: "gpt-live-transcribe",
        Text: "gpt-6-sol",
        Speech: "gpt-realtime-2.1-mini");

    public const string OpenAiContextualRealtimeText = "gpt-realtime-2.1";

    /// <summary>
    /// Returns "medium" for a prepared script or for HighAccuracy quality; any other quality
    /// without a script returns "none".
    /// </summary>
    public static string ReasoningEffort(DomainTranslationQuality quality, bool preparedScript = false) =>
        preparedScript || quality == DomainTranslationQuality.HighAccuracy ? "medium" : "none";
}
