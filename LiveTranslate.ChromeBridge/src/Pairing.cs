/*
 * Holds pairing values: a code with its expiry, a token grant with its revision, and an
 * authentication ticket carrying a revocation token. The ToString overrides keep the code and
 * token text out of formatted output.
 */
using LiveTranslate.Core;

namespace LiveTranslate.ChromeBridge;

public sealed class ChromePairingCode(string code, DateTimeOffset expiresAt)
{
    public string Code { get; } = code;
    public DateTimeOffset ExpiresAt { get; } = expiresAt;
    public override string ToString() => "Chrome pairing code (omitted)";
}

public sealed class ChromePairingGrant(string token, long revision)
{
    public string Token { get; } = token;
    public long Revision { get; } = revision;
    public override string ToString() => "Chrome pairing grant (token omitted)";
}

public sealed record ChromeAuthenticationTicket(long Revision, CancellationToken Revoked);
