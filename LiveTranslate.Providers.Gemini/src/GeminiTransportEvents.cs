/*
 * Defines the transport's protocol failure type and the closed set of event records that messages
 * are decoded into.
 */
using LiveTranslate.Core;

namespace LiveTranslate.Providers.Gemini;

/// <summary>
/// Derives from IOException, so handlers written for I/O failures also catch it.
/// </summary>
public sealed class GeminiProtocolException : IOException
{
    public GeminiProtocolException(string message) : base(message) { }
}

/// <summary>Gemini's JSON-over-WebSocket messages decoded into provider events.</summary>
public abstract record GeminiEvent;
public sealed record GeminiSetupComplete : GeminiEvent;
public sealed record GeminiAudio(AudioFrame Frame) : GeminiEvent;
public sealed record GeminiTranscript(bool IsSource, string Text, string LanguageCode) : GeminiEvent;
public sealed record GeminiInterrupted : GeminiEvent;
public sealed record GeminiRemoteError(int? Code) : GeminiEvent;
public sealed record GeminiGoAway(TimeSpan? TimeLeft) : GeminiEvent;
