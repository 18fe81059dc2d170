/*
 * Immutable records carrying session telemetry: output peak levels per target language, and audio
 * health updates that bundle capture, processing and per-stream transport metrics under a
 * generation number.
 */
namespace LiveTranslate.Core;

/// <summary>
/// MonotonicTimestamp is 0 when the caller omits it.
/// </summary>
public sealed record SessionOutputLevel(
    long Generation,
    string TargetLanguage,
    double Peak,
    long MonotonicTimestamp = 0);

/// <summary>
/// Only the first five values are required; the capture, source-processing, contextual-transport
/// and browser-source snapshots are null when omitted.
/// </summary>
public sealed record SessionAudioHealthUpdate(
    long Generation,
    AudioHealthSnapshot Health,
    QuickAudioProcessingSnapshot Processing,
    PcmFormat CaptureFormat,
    IReadOnlyList<SessionTransportHealthMetrics> Streams,
    SessionCaptureHealthMetrics? Capture = null, AudioSourceProcessingSnapshot?
    SourceProcessing = null, ContextualInputTransportSnapshot?
    ContextualTransport = null, ChromeAudioSourceHealthSnapshot? ChromeSource =
    null);

/// <summary>
/// CaptureTimestamp and CaptureToProcessedMs are nullable, unlike ProcessedTimestamp.
/// </summary>
public sealed record SessionCaptureHealthMetrics(
    AudioQueueSnapshot Queue,
    long? CaptureTimestamp,
    long ProcessedTimestamp,
    double? CaptureToProcessedMs,
    AudioCaptureObservation Timing,
    AudioCaptureProcessingInfo? Processing = null,
    ProcessingLatencyWindowMetrics? CaptureToProcessedWindow = null,
    CaptureContinuitySnapshot? Continuity = null);

/// <summary>
/// Element type of SessionAudioHealthUpdate.Streams; reconnect, provider and model details are
/// optional.
/// </summary>
public sealed record SessionTransportHealthMetrics(
    Guid GroupId,
    string TargetLanguage,
    TranslationTransportMetrics Metrics,
    long DroppedPackets,
    SessionProviderReconnectMetrics? ProviderReconnects = null,
    string? Provider = null,
    string? Model = null);
