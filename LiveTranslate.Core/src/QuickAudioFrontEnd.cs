using System.Collections.Concurrent;
using System.Diagnostics;

namespace LiveTranslate.Core;

/// <summary>Immutable baseline AEC diagnostics.</summary>
public sealed record QuickAudioProcessingSnapshot(
    bool AecAvailable,
    string FallbackReason,
    long ProcessedFrames,
    long CaptureDiscontinuities,
    long DiscardedCaptureSamples,
    long MissingReferenceSamples,
    long InvalidReferenceBlocks,
    double LastProcessingMilliseconds,
    string SystemAudioProcessingDetected = "Unknown",
    AudioSignalMetrics? InputSignal = null,
    AudioSignalMetrics? ProcessedSignal = null,
    double? NoiseFloorRmsEstimate = null,
    double AppliedGainDb = 0,
    bool SpeechEvidence = false,
    long InvalidCaptureSamples = 0,
    bool NoiseFloorHasQuietAnchor = false,
    // RMS of the processed output while no one is speaking. Unlike
    // NoiseFloorRmsEstimate this keys off the AEC verdict rather than the raw
    // input speech fraction, so it stays meaningful when Apple's pipeline is
    // ducking ordinary microphone speech. Null until a "true silence" window
    // (capture non-speech AND mixer speech-factor zero) has been observed.
    double? ProcessedNoiseFloorRmsEstimate = null,
    IReadOnlyList<RenderReferenceEndpointSnapshot>? RenderEndpoints = null,
    long ExpectedReferenceSamples = 0,
    long CoveredReferenceSamples = 0,
    long ReferenceEpoch = 0,
    ProcessingLatencyWindowMetrics? ProcessingTimingWindow = null,
    NativeApmStatistics? NativeStatistics = null,
    NativeVoiceActivity? NativeVoiceActivity = null,
    bool AecEnabled = true);

/// <summary>
/// Contract for an audio front end that turns raw capture into cleaned frames and exposes
/// echo-cancellation health through an immutable snapshot.
/// </summary>
public interface IQuickAudioFrontEnd : IDisposable
{
    QuickAudioProcessingSnapshot Snapshot { get; }

    /// <summary>
    /// Receives the native capture frame together with the baseline packets for the same audio; the
    /// returned frames are what goes forward.
    /// </summary>
    IReadOnlyList<AudioFrame> Process(
        AudioFrame native,
        IReadOnlyList<AudioFrame> baselinePackets);

    /// <summary>
    /// Called once at the end of a stream; the default flushes nothing extra and hands back the
    /// baseline packets unchanged.
    /// </summary>
    IReadOnlyList<AudioFrame> Finish(IReadOnlyList<AudioFrame> baselinePackets)
        => baselinePackets;
}

public interface IQuickAudioFrontEndFactory
{
    /// <summary>
    /// The generation number and endpoint list are passed through to each front end built here;
    /// playback and provider input format are supplied alongside.
    /// </summary>
    IQuickAudioFrontEnd Create(
        long generation,
        IReadOnlyList<string> endpointIds,
        IAudioPlaybackService playback,
        PcmFormat providerInput);

    /// <summary>
    /// Default members return fresh default health settings on every read, so implementers override
    /// only when they need other thresholds.
    /// </summary>
    AudioHealthConfiguration HealthConfiguration => new();
}
