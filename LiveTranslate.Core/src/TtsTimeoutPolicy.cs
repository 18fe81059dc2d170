/*
 * Holds four speech synthesis timeouts, a default set, and a check that every limit is positive
 * and none exceeds Overall.
 */
namespace LiveTranslate.Core;

public sealed record TtsTimeoutPolicy(TimeSpan Connection, TimeSpan FirstAudio, TimeSpan NextAudio, TimeSpan Overall)
{
    public static TtsTimeoutPolicy Default { get; } = new(
        TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(4));
    public TtsTimeoutPolicy Validate()
    {
        // The default passes because 20, 30 and 15 seconds are each under four minutes, while a
        // FirstAudio of five minutes would throw.
        if (Connection <= TimeSpan.Zero || FirstAudio <= TimeSpan.Zero || NextAudio <= TimeSpan.Zero || Overall <= TimeSpan.Zero ||
            Connection > Overall || FirstAudio > Overall || NextAudio > Overall) throw new ArgumentException("Invalid TTS timeout policy.");
        // Returning the same instance lets a caller validate inline.
        return this;
    }
}
