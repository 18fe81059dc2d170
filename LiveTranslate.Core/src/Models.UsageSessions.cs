/*
 * Immutable records carry usage-session data: one describes an authorization session's timing,
 * status and optional provider credentials, and two describe a page of past sessions along with a
 * cursor for requesting more.
 */
using System.Text.Json.Serialization;

namespace LiveTranslate.Core;

/// <summary>
/// Parameters with defaults may be omitted when constructing, and the JsonIgnore attribute, applied
/// to the generated property, drops GoogleSpeechMaximumRate from serialized JSON whenever it is
/// null.
/// </summary>
public sealed record TranslationAuthorizationSession(
    string SessionId,
    string Purpose,
    DateTimeOffset ServerNow,
    DateTimeOffset StartsAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? NextTestAllowedAt,
    string Status,
    bool ProviderCredentialIssued = false,
    IReadOnlyDictionary<string, string>? ProviderCredentials = null,
    DateTimeOffset? ProviderCredentialExpiresAt = null,
    long? RemainingSeconds = null,
    string AiProvider = "google",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    double? GoogleSpeechMaximumRate = null);

public sealed record UsageSessionHistoryItem(
    string SessionId,
    string Purpose,
    string Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? EndedAt,
    DateTimeOffset ExpiresAt,
    string? SourceLanguage,
    IReadOnlyList<string> TargetLanguages,
    int TranslationStreamCount,
    int OutputCount,
    string? EndReason);

public sealed record UsageSessionHistoryPage(
    IReadOnlyList<UsageSessionHistoryItem> Sessions,
    string? NextCursor);
