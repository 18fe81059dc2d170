/*
 * Immutable positional records carry account, entitlement and device data, with AccountBootstrap
 * nesting an EntitlementSnapshot. Records compare by value.
 */
namespace LiveTranslate.Core;

/// <summary>
/// Parameters from OutputLanguageCount on have defaults, so callers may pass only the first
/// thirteen; RemainingSeconds defaults to null, keeping an absent value apart from zero.
/// </summary>
public sealed record EntitlementSnapshot(
    string PlanName,
    string Status,
    string Mode,
    long DurationSeconds,
    DateTimeOffset? ValidFrom,
    DateTimeOffset? ValidUntil,
    DateTimeOffset? ActivatedAt,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset ServerNow,
    DateTimeOffset? NextTestAllowedAt,
    bool TestEnabled,
    int TestDurationSeconds,
    int TestCooldownSeconds,
    int OutputLanguageCount = 2,
    int MaxConcurrentLoginSessions = 1,
    int MaxConcurrentTranslationSessions = 1,
    long? RemainingSeconds = null,
    bool PaidSessionActive = false,
    string ProviderModel = "gemini-3.5-live-translate-preview",
    string ActiveSessionId = "",
    string ActiveSessionDeviceId = "",
    bool RecordingEnabled = false,
    string TranslationMode = "quick",
    bool CanChangeTranslationMode = false);

public sealed record AccountBootstrap(
    string Username,
    string DisplayName,
    string Status,
    EntitlementSnapshot Entitlement);

/// <summary>
/// All six strings are required but unvalidated, so empty values pass through.
/// </summary>
public sealed record AccountSessionRequest(
    string DeviceId,
    string ClientInstanceId,
    string AppVersion,
    string DeviceName,
    string OperatingSystem,
    string Architecture);
