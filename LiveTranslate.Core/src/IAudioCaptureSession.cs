using System.Threading;

namespace LiveTranslate.Core;

public sealed record AudioCaptureProcessingInfo(
    bool RawRequested,
    bool RawActive,
    string Mode,
    int? CapabilityError = null,
    string SystemAudioProcessingDetected = "Unknown",
    AudioStreamEffectsSnapshot? StreamEffectsAtInitialization = null,
    AudioStreamEffectsMonitoringSnapshot? StreamEffectsMonitoring = null,
    AudioThreadSchedulingSnapshot? Scheduling = null);

public sealed record AudioThreadSchedulingSnapshot(
    string Task,
    bool Active,
    bool PriorityConfigured,
    int? RegistrationError = null,
    int? PriorityError = null,
    int? RevertError = null,
    bool? Reverted = null,
    string? CapabilityFailure = null);

public sealed record AudioStreamEffect(
    Guid Id,
    string Name,
    bool? Enabled);

public sealed record AudioStreamEffectsSnapshot(
    long Timestamp,
    IReadOnlyList<AudioStreamEffect> Effects);

public sealed record AudioStreamEffectsMonitoringSnapshot(
    bool Active,
    AudioStreamEffectsSnapshot? Current)
{
    /// <summary>
    /// Effects are matched by this identifier only; the Name is never compared.
    /// </summary>
    private static readonly Guid AcousticEchoCancellation =
        new("6f64adbe-8211-11e2-8c70-2c27d7f001fa");
    private const double MaxTimestampAgeSeconds = 3.0;

    /// <summary>
    /// Returns null when the answer is unknown: monitoring inactive, no snapshot, a nonpositive
    /// frequency, or a timestamp earlier than the snapshot or more than three seconds after it.
    /// With frequency 10,000,000, a gap of 40,000,000 ticks is 4 seconds, so null.
    /// </summary>
    public bool? ReportedAecActive(long timestamp, long frequency)
    {
        if (!Active ||
            Current is null ||
            frequency <= 0 ||
            timestamp < Current.Timestamp ||
            (timestamp - Current.Timestamp) / (double)frequency > MaxTimestampAgeSeconds)
            return null;

        bool hasUnknown = false;
        // Any enabled echo cancellation entry wins at once; otherwise an entry with unknown state
        // makes the result null rather than false.
        foreach (var effect in Current.Effects)
        {
            if (effect.Id != AcousticEchoCancellation) continue;
            if (effect.Enabled == true) return true;
            hasUnknown |= effect.Enabled is null;
        }
        return hasUnknown ? null : false;
    }
}

/// <summary>
/// A started audio capture stream. Await <see cref="Completion"/> to learn the
/// producer's reason for ending early; success means this session was stopped
/// intentionally by its owner.
/// </summary>
public interface IAudioCaptureSession : IAsyncDisposable
{
    Guid StreamId { get; }
    PcmFormat Format { get; }
    AudioRouteQueue Frames { get; }
    Task Completion { get; }
    /// <summary>
    /// Default members return null so implementations without this data need not override them.
    /// </summary>
    AudioCaptureProcessingInfo? CaptureProcessing => null;

    ChromeAudioSourceHealthSnapshot? ChromeHealth => null;
    /// <summary>
    /// Native resources that may still synchronize uncancellably after
    /// <see cref="Completion"/>. A live NDI receive buffer is a normal example.
    /// This is separate from the Frames drain channel.
    /// </summary>
    Task? NativeCleanupCompletion => null;

    /// <summary>
    /// A stop requested here makes Completion succeed rather than report an early end.
    /// </summary>
    Task StopAsync(CancellationToken cancellationToken = default);
}
