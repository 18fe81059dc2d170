namespace LiveTranslate.Core;

/// <summary>A weakly-coupled diagnostic snapshot of the native Silero VAD.</summary>
public sealed record NativeVoiceActivity(
    bool Available,
    string? UnavailableReason,
    long Epoch,
    long? Timestamp,
    long Frames,
    bool WarmingUp,
    bool? SpeechDetected,
    int Mode = 2)
{
    // The native runtime exposes no admitted confidence estimate for this
    // application mode.
    public bool ConfidenceQualified => false;
}
