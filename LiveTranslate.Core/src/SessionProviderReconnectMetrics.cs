namespace LiveTranslate.Core;

/// <summary>
/// Immutable point-in-time provider reconnect counters.
/// </summary>
/// <param name="Attempts">Automatic reconnect attempts that have started.</param>
/// <param name="ConnectionsEstablished">Automatic reconnects that completed the initial provider handshake.</param>
/// <param name="ConnectionsFailed">Automatic reconnects that ended before the provider handshake completed.</param>
public sealed record SessionProviderReconnectMetrics(
    long Attempts,
    long ConnectionsEstablished,
    long ConnectionsFailed);
