/*
 * Immutable, value-compared snapshot of send-side state: connection flag, packet counts and
 * timings, in-flight audio, per-stage latency values and windows, and an optional PCM format.
 */
namespace LiveTranslate.Core;

/// <summary>
/// Every parameter from LastProcessedToSendStartMs onward has a default, so callers may leave them
/// out. When left out, the nullable ones stay null and TransportErrors stays zero.
/// </summary>
public sealed record TranslationSendMetrics(
    bool Connected,
    long SentPackets,
    TimeSpan? PacketDuration,
    double? PacketIntervalMs,
    double? PacketJitterMs,
    long LastSendTimestamp,
    TimeSpan InFlightAudioDuration,
    long InFlightTimestamp,
    double? LastSendMilliseconds,
    double? LastProcessedToSendStartMs = null,
    double? LastProcessedToSendCompletedMs = null,
    ProcessingLatencyWindowMetrics? ProcessedToSendStartWindow = null,
    ProcessingLatencyWindowMetrics? ProcessedToSendCompletedWindow = null,
    ProcessingLatencyWindowMetrics? SendCallWindow = null,
    ProcessingLatencyWindowMetrics? PacketIntervalWindow = null,
    double? CaptureToGeminiSendMs = null,
    ProcessingLatencyWindowMetrics? CaptureToGeminiSendWindow = null,
    double? CaptureToProcessingMs = null,
    double? ProcessingToPacketizerMs = null,
    double? PacketAssemblyWaitMs = null,
    double? PacketToSendMs = null,
    long TransportErrors = 0,
    PcmFormat? Format = null);
