/*
 * Event carrying whether the session can be resumed and the newest resume handle.
 */
using System.Text.Json;

namespace LiveTranslate.Providers.Gemini;

public sealed record GeminiSessionResumptionUpdate(bool Resumable, string? Handle) : GeminiEvent;
