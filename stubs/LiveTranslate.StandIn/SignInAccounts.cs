// Stand-in for the sign-in service's account store: the accounts read from accounts.json, the
// random id and refresh tokens issued to them, and the paid time that only a test's own
// in-process call (SetPaid) can grant. Every account starts unpaid.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LiveTranslate.StandIn;

public sealed record SignInAccount(string Email, string Password, string DisplayName)
{
    /// <summary>A stable user id derived from the email, so stored recordings survive restarts.</summary>
    public string UserId { get; } = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Email.ToLowerInvariant())))[..28].ToLowerInvariant();

    /// <summary>The part before "@", which the App's sign-in sends as the username.</summary>
    public string Username => Email.Split('@')[0];
}

/// <summary>Paid time granted at GrantedAt; paid sessions started since then consume it.</summary>
public sealed record PaidGrant(TimeSpan Balance, DateTimeOffset GrantedAt);

public sealed class SignInAccounts
{
    public static readonly TimeSpan IdTokenLifetime = TimeSpan.FromHours(1);

    private readonly object gate = new();
    private readonly Dictionary<string, SignInAccount> byEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (SignInAccount Account, DateTimeOffset ExpiresAt)> idTokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SignInAccount> refreshTokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PaidGrant> grants = new(StringComparer.Ordinal);

    private sealed record AccountsFile(SignInAccount[] Accounts);

    public SignInAccounts(IEnumerable<SignInAccount> accounts)
    {
        foreach (var account in accounts) byEmail[account.Email] = account;
    }

    public static SignInAccounts Load(string path)
    {
        var file = JsonSerializer.Deserialize<AccountsFile>(File.ReadAllText(path), JsonSerializerOptions.Web)
            ?? throw new InvalidDataException("accounts.json is empty.");
        return new SignInAccounts(file.Accounts);
    }

    public IReadOnlyList<string> Emails { get { lock (gate) return byEmail.Keys.ToArray(); } }

    /// <summary>
    /// Test-only switch: grants the account this much paid time from now (TimeSpan.Zero makes it
    /// unpaid again). There is deliberately no HTTP route, flag or setting that reaches this.
    /// </summary>
    public void SetPaid(string email, TimeSpan remaining)
    {
        lock (gate)
        {
            if (!byEmail.TryGetValue(email, out var account)) throw new ArgumentException($"No stand-in account {email}.", nameof(email));
            if (remaining <= TimeSpan.Zero) grants.Remove(account.UserId);
            else grants[account.UserId] = new PaidGrant(remaining, DateTimeOffset.UtcNow);
        }
    }

    internal PaidGrant? Grant(string userId) { lock (gate) return grants.GetValueOrDefault(userId); }

    internal SignInAccount? Find(string email) { lock (gate) return byEmail.GetValueOrDefault(email); }

    internal (string IdToken, string RefreshToken) IssueTokens(SignInAccount account)
    {
        var refreshToken = NewToken();
        lock (gate) refreshTokens[refreshToken] = account;
        return (IssueIdToken(account), refreshToken);
    }

    internal string IssueIdToken(SignInAccount account)
    {
        var idToken = NewToken();
        lock (gate) idTokens[idToken] = (account, DateTimeOffset.UtcNow + IdTokenLifetime);
        return idToken;
    }

    internal SignInAccount? FromRefreshToken(string refreshToken) { lock (gate) return refreshTokens.GetValueOrDefault(refreshToken); }

    /// <summary>The account an unexpired id token was issued to, or null.</summary>
    internal SignInAccount? FromIdToken(string idToken)
    {
        lock (gate)
            return idTokens.TryGetValue(idToken, out var issued) && issued.ExpiresAt > DateTimeOffset.UtcNow ? issued.Account : null;
    }

    internal static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
