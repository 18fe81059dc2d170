using System.Text.Json.Serialization;

namespace LiveTranslate.Core;

/// <summary>
/// Provider reconnect counters tagged with the owner that is safe for a consumer to apply.
/// Scoped snapshots carry an explicit lifecycle identity so stale route owners can be rejected.
/// </summary>
/// <param name="Provider">Translation provider identifier.</param>
/// <param name="Model">Translation model/provider identity.</param>
/// <param name="Component">Source or target translation component.</param>
/// <param name="TargetLanguage">Language whose downstream work is paused during reconnect.</param>
/// <param name="Metrics">Immutable reconnect counters.</param>
/// <param name="Scope">Optional lifecycle identity for scoped route counters.</param>
/// <param name="SourceLanguage">Optional source-language component of a bidirectional route identity.</param>
public sealed record SessionProviderReconnectSnapshot(
    string Provider,
    string Model,
    string Component,
    string TargetLanguage,
    SessionProviderReconnectMetrics Metrics,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    string? Scope,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    string? SourceLanguage = null);
