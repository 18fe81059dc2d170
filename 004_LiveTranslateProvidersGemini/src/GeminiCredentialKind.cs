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
