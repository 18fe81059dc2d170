/*
 * Builds a dictionary of usage figures from the response's usage object, keyed by camelCase names.
 * It returns an empty dictionary when the response is not an object or has no usage object. A
 * field is copied only when it is a non-negative number of the expected kind.
 */
using System.Text.Json;

namespace LiveTranslate.Providers.OpenAI;

public static class OpenAiUsageMetadata
{
    public static IReadOnlyDictionary<string, object> Read(JsonElement response)
    {
        var keys = new Dictionary<string, object>();
        if (response.ValueKind != JsonValueKind.Object ||
            !response.TryGetProperty("usage", out var usage) ||
            usage.ValueKind != JsonValueKind.Object)
        {
            return keys;
        }

        // Each snake_case token field maps to a camelCase key. A value that is negative,
        // fractional or outside Int64 range is skipped rather than raising an error.
        foreach (var mapping in new[] { ("input_tokens", "inputTokens"), ("output_tokens", "outputTokens"), ("total_tokens", "totalTokens") })
        {
            if (usage.TryGetProperty(mapping.Item1, out var value) &&
                value.ValueKind == JsonValueKind.Number &&
                value.TryGetInt64(out var tokens) &&
                tokens >= 0)
            {
                keys[mapping.Item2] = tokens;
            }
        }

        // prompt_tokens fills inputTokens only when input_tokens gave no valid value, so
        // input_tokens wins when both are present.
        if (!keys.ContainsKey("inputTokens") &&
            usage.TryGetProperty("prompt_tokens", out var promptTokens) &&
            promptTokens.ValueKind == JsonValueKind.Number &&
            promptTokens.TryGetInt64(out var promptTokenCount) &&
            promptTokenCount >= 0)
        {
            keys["inputTokens"] = promptTokenCount;
        }

        // Seconds are kept only for a usage of type duration, and only when they are finite and
        // non-negative.
        if (usage.TryGetProperty("type", out var type) &&
            type.ValueKind == JsonValueKind.String &&
            type.GetString() == "duration" &&
            usage.TryGetProperty("seconds", out var seconds) &&
            seconds.ValueKind == JsonValueKind.Number &&
            seconds.TryGetDouble(out var audioSeconds) &&
            double.IsFinite(audioSeconds) &&
            audioSeconds >= 0)
        {
            keys["audioInputSecondsReported"] = audioSeconds;
        }

        return keys;
    }
}
