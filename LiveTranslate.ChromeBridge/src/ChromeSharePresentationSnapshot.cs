/*
 * Immutable snapshot of how a shared Chrome tab source should be presented: its display name,
 * extension version, state and whether remote capture closed, plus optional init-only details on
 * recovery, audio freshness, level and capture stream.
 */
using LiveTranslate.Core;

namespace LiveTranslate.ChromeBridge;

public sealed record ChromeSharePresentationSnapshot(
    string DisplayName,
    string ExtensionVersion,
    AudioInputSourceState State,
    bool RemoteCaptureClosed)
{
    public string? SourceId { get; init; }
    public bool RecoveryPending { get; init; }
    public bool HasAudioFrames { get; init; }
    public bool FramesFresh { get; init; }
    public double Level { get; init; }
    public double AudioObservationAgeMs { get; init; }
    public double? LastAudibleAgeMs { get; init; }
    public Guid? CaptureStreamId { get; init; }
    public bool? OriginalAudio { get; init; }
}
