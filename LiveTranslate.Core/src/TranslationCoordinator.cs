/*
 * Defines the records used to start a translation session and to report its state, per-route state
 * and input level. Each update record carries a Generation value alongside its data.
 */
namespace LiveTranslate.Core;

public sealed record SessionStartRequest(
    string SourceEndpointId,
    IReadOnlyList<OutputRoute> Routes,
    bool AudioConsent,
    string? SourceLanguageCode = null,
    NoiseGateSettings? NoiseGate = null,
    AudioInputSelectionSnapshot? InputSource = null,
    [property: System.Text.Json.Serialization.JsonIgnore]
    AudioInputRouter.Reservation? InputReservation = null);
public sealed record SessionUpdate(
    long Generation,
    SessionState State,
    string Message,
    TimeSpan Elapsed = default)
{
    /// <summary>
    /// Init-only properties outside the positional parameters, set with an object initializer.
    /// </summary>
    public SessionFailureOrigin FailureOrigin { get; init; }
    public bool RecoveryInProgress { get; init; }
}
public sealed record SessionRouteUpdate(long Generation, Guid RouteId, RouteState State);
public sealed record SessionInputLevel(long Generation, double Peak, TimeSpan Elapsed = default, long MonotonicTimestamp = 0);
