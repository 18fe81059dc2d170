namespace LiveTranslate.Core;

/// <summary>
/// Application projection of the native AEC3 statistics sidecar.  This is a
/// weakly coupled diagnostic: a compatible runtime without versioned statistics
/// is <see cref="Available"/> = false rather than a protocol failure.
/// </summary>
public sealed record NativeApmStatistics(
    bool Available,
    string? UnavailableReason,
    long Epoch,
    long? Timestamp,
    long CaptureFrames,
    bool WarmingUp,
    double? EchoReturnLoss = null,
    double? EchoReturnLossEnhancement = null,
    double? DivergentFilterFraction = null,
    double? ResidualEchoLikelihood = null,
    double? ResidualEchoLikelihoodRecentMax = null,
    int? DelayMedianMs = null,
    int? DelayStandardDeviationMs = null,
    int? DelayMs = null,
    bool? VoiceDetected = null)
{
    // WebRTC exposes no admitted, application-owned confidence threshold.  Keep
    // the metrics visible for diagnostics without inventing one.
    public bool ConfidenceQualified => false;
}
