/*
 * Immutable record carrying a session's identity, server clock, concurrency limit and device
 * identifiers.
 */
namespace LiveTranslate.Core;

public sealed record AccountSession(
    string SessionId,
    DateTimeOffset ServerNow,
    int MaxConcurrentSessions,
    string DeviceId,
    string DeviceCode);
