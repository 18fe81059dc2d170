/*
 * Turns provider failures into small, fixed sets of diagnostic values, so logged metadata carries
 * categories and not raw remote text. `Http` classifies an optional HTTP status;
 * `OpenAiProviderException` carries that status. `Remote` reads the `error` object of a realtime
 * error event. It maps the event's code, type, parameter and message text each onto a bounded
 * category, and anything unrecognised falls back to "other" or "unknown".
 */
namespace LiveTranslate.Providers.OpenAI;

using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using LiveTranslate.Core;

/// <summary>Identifies one logical session or task without a nested diagnostic payload.</summary>
public sealed record OpenAiDiagnosticContext(string Mode, string? SessionId = null, string? SourceLanguage = null);

internal sealed partial class OpenAiProviderException : IOException
{
    /// <summary>
    /// Null means no HTTP status is known, which `Http` reports as a "transport" failure.
    /// </summary>
    public int? HttpStatus { get; }
}

internal static class OpenAiFailureMetadata
{
    /// <summary>
    /// The switch arms are checked in order, so 500–599 is taken before the `&lt; 400` arm. Worked
    /// cases: null or 200 gives "transport", 503 gives "server", 401 gives "authentication", 404
    /// gives "request", and 600 also gives "request".
    /// </summary>
    public static IReadOnlyDictionary<string, object?> Http(int? status)
    {
        var failureKind = status is null ? "transport" : status switch
        {
            >= 500 and <= 599 => "server",
            < 400 => "transport",
            401 => "authentication",
            403 => "permission",
            429 => "quota",
            _ => "request",
        };
        // Both keys are always present, and `httpStatus` stays null when no status was known.
        return new Dictionary<string, object?> { ["httpStatus"] = status, ["failureKind"] = failureKind };
    }

    /// <summary>
    /// The result always has the same six keys. Each falls back to "unknown" or "other" when
    /// `error` is missing, is not an object, or lacks the matching string property. Non-string
    /// values are ignored rather than converted.
    /// </summary>
    public static IReadOnlyDictionary<string, object?> Remote(JsonElement root)
    {
        var failureKind = "unknown";
        var code = "other";
        if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
        {
            if (error.TryGetProperty("code", out var remoteCode) && remoteCode.ValueKind == JsonValueKind.String)
            {
                // Several remote spellings fold into one category, for example
                // "ephemeral_key_expired" becomes "client_secret_expired". Any code not listed
                // becomes "other".
                code = remoteCode.GetString() switch
                {
                    "input_audio_buffer_commit_empty" => "input_commit_empty",
                    "session_expired" => "session_expired",
                    "client_secret_expired" or "ephemeral_key_expired" => "client_secret_expired",
                    "invalid_client_secret" => "invalid_client_secret",
                    "invalid_session" or "session_not_found" => "invalid_session",
                    "invalid_value" => "invalid_value",
                    "unknown_parameter" => "unknown_parameter",
                    "missing_required_parameter" => "missing_parameter",
                    "unsupported_value" => "unsupported_value",
                    "invalid_request" or "invalid_request_error" => "invalid_request",
                    _ => "other",
                };
                // The same code string is classified a second time, independently. For example,
                // "rate_limit_exceeded" gives category "other" but `failureKind` "quota", and the
                // numeric string "429" also gives "quota".
                failureKind = remoteCode.GetString() switch
                {
                    "401" => "authentication",
                    "403" => "permission",
                    "429" => "quota",
                    "503" or "500" or "502" or "504" => "server",
                    "rate_limit_exceeded" or "insufficient_quota" or "slow_down" => "quota",
                    "invalid_api_key" => "authentication",
                    "permission_denied" => "permission",
                    "server_error" or "server_is_overloaded" => "server",
                    _ => "unknown",
                };
            }
        }
        var remoteType = "other";
        var remoteParameter = "other";
        var remoteMessage = "other";
        // `error` is looked up again here, so these three categories follow the same presence
        // rules as the code above.
        if (root.TryGetProperty("error", out var errorObject) && errorObject.ValueKind == JsonValueKind.Object)
        {
            if (errorObject.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
            {
                var text = message.GetString() ?? "";
                // Only the first matching phrase counts, checked top to bottom and ignoring case.
                // For example, "model token expired" yields "mentions_expiry" even though "model"
                // and "token" also appear. The message text itself is never stored.
                remoteMessage = text.Contains("expired", StringComparison.OrdinalIgnoreCase) ? "mentions_expiry"
                    : text.Contains("already used", StringComparison.OrdinalIgnoreCase) || text.Contains("single-use", StringComparison.OrdinalIgnoreCase) ? "mentions_reuse"
                    : text.Contains("active response", StringComparison.OrdinalIgnoreCase) ? "mentions_active_response"
                    : text.Contains("voice", StringComparison.OrdinalIgnoreCase) ? "mentions_voice"
                    : text.Contains("speed", StringComparison.OrdinalIgnoreCase) ? "mentions_speed"
                    : text.Contains("model", StringComparison.OrdinalIgnoreCase) ? "mentions_model"
                    : text.Contains("token", StringComparison.OrdinalIgnoreCase) || text.Contains("client secret", StringComparison.OrdinalIgnoreCase) ? "mentions_credential"
                    : "other";
            }
            if (errorObject.TryGetProperty("type", out var remoteType2) && remoteType2.ValueKind == JsonValueKind.String)
            {
                // The error type gets its own category and never changes `failureKind`.
                remoteType = remoteType2.GetString() switch
                {
                    "server_error" => "server",
                    "invalid_request_error" => "request",
                    "authentication_error" => "authentication",
                    "rate_limit_error" => "quota",
                    _ => "other",
                };
            }
            if (errorObject.TryGetProperty("param", out var parameter) && parameter.ValueKind == JsonValueKind.String)
            {
                // Parameter paths with and without the "session." prefix map to the same category,
                // for example "audio.output.speed" and "session.audio.output.speed" both give
                // "speech_rate".
                remoteParameter = parameter.GetString() switch
                {
                    "session.audio.output.speed" or "audio.output.speed" => "speech_rate",
                    "session.audio.output.voice" or "audio.output.voice" => "speech_voice",
                    "session.model" or "model" => "model",
                    "response.output_modalities" or "session.output_modalities" => "output_modality",
                    "audio.input.turn_detection" or "session.audio.input.turn_detection" => "turn_detection",
                    "session.audio.output.format" or "audio.output.format" => "speech_format",
                    "session.type" => "session_type",
                    "session.tools" => "tools",
                    _ => "other",
                };
            }
        }
        return new Dictionary<string, object?>
        {
            ["failureKind"] = failureKind,
            ["failureScope"] = "realtime_error_code",
            ["remoteErrorCodeCategory"] = code,
            ["remoteErrorTypeCategory"] = remoteType,
            ["remoteErrorParameterCategory"] = remoteParameter,
            ["remoteErrorMessageHint"] = remoteMessage,
        };
    }
}
