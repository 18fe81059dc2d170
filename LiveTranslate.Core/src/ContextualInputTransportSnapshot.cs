namespace LiveTranslate.Core;

/// <summary>
/// Transport-owned ordinary Send(PCM) observation.
/// </summary>
public sealed record ContextualInputTransportSnapshot(
    PcmFormat Format,
    long CompletedSendCalls,
    long FailedSendCalls,
    long SentSamples,
    double? LastSendCallMs,
    double? SendInFlightAgeMs,
    bool Disconnected,
    ProcessingLatencyWindowMetrics? LocalSendCallWindow = null,
    bool? SocketConnected = null);
