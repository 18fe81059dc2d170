using System.Buffers.Text;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using LiveTranslate.Core;
using System.Collections.Immutable;

namespace LiveTranslate.Providers.Gemini;

/// <summary>
/// This enum lists the two kinds of credential the protocol code can be given.
/// </summary>
public enum GeminiCredentialKind
{
    DeveloperApiKey,
    EphemeralToken
}

/// <summary>
/// A credential is either a developer API key, used as given, or a bundle of ephemeral tokens
/// keyed by target language ("stt" for transcription), as issued by the backend.
/// </summary>
public static class GeminiClientCredential
{
    private const string BundlePrefix = "gemini-ephemeral-v1:";

    /// <summary>
    /// The bundle is the prefix followed by Base64 of the JSON object mapping keys to tokens.
    /// </summary>
    public static string CreateEphemeralBundle(IReadOnlyDictionary<string, string> tokens)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        if (!Valid(tokens))
            throw new ArgumentException("Backend không cấp đủ quyền truy cập Gemini.", nameof(tokens));
        return BundlePrefix + Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(tokens));
    }

    /// <summary>
    /// A malformed bundle, or one without a token for this key, throws InvalidOperationException.
    /// </summary>
    public static (GeminiCredentialKind Kind, string Value) Resolve(string credential, string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(credential);
        if (!credential.StartsWith(BundlePrefix, StringComparison.Ordinal))
            return (GeminiCredentialKind.DeveloperApiKey, credential);
        Dictionary<string, string>? tokens;
        try
        {
            tokens = JsonSerializer.Deserialize<Dictionary<string, string>>(Convert.FromBase64String(credential[BundlePrefix.Length..]));
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            throw new InvalidOperationException("Thông tin xác thực Gemini không hợp lệ.");
        }
        if (tokens is null || !Valid(tokens) || !tokens.TryGetValue(key, out var token))
            throw new InvalidOperationException("Backend không cấp quyền Gemini cho chức năng này.");
        return (GeminiCredentialKind.EphemeralToken, token);
    }

    private static bool Valid(IReadOnlyDictionary<string, string> tokens) =>
        tokens.Count > 0 && tokens.All(pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value));
}
