/*
 * Signs users in against Firebase's password and token-refresh REST endpoints by turning a
 * normalized username into an email on a configured domain. It keeps the resulting session in
 * memory and, when asked, keeps the refresh token in a secret store. A generation counter guarded
 * by identityGate versions each identity change: sign-in, restore and logout bump it and cancel
 * the registered in-flight request, so any later step whose captured version no longer matches
 * drops its result. The requests semaphore serializes sign-in, restore and session reads, while
 * credentialWrites serializes store saves and deletes.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using LiveTranslate.Core;

namespace LiveTranslate.Infrastructure;

/// <summary>
/// Translates friendly admin-created usernames into Firebase's reserved internal Email/Password identities.
/// This keeps accounts centrally revocable without requiring real email ownership or SMS delivery.
/// </summary>
public sealed partial class FirebaseAuthenticationService : IAuthenticationService
{
    private HttpClient _http; private FirebaseClientOptions _options;
    private ISecretStore _credentialStore;
    /// <summary>
    /// Both semaphores allow one holder; credentialWrites is also taken by LogoutAsync, which does
    /// not wait on requests.
    /// </summary>
    private readonly SemaphoreSlim requests = new(1, 1), credentialWrites = new(1, 1);
    private readonly object identityGate = new();
    /// <summary>
    /// Incremented by every identity change; methods capture it at the start and compare before
    /// publishing anything.
    /// </summary>
    private long generation;
    private AuthenticationState? current;
    /// <summary>
    /// Linked token source of the request registered for the current generation;
    /// BeginIdentityChange cancels it so a superseded call stops early.
    /// </summary>
    private CancellationTokenSource? activeRequest;

    /// <summary>
    /// Remember decides whether CommitAsync saves the refresh token or leaves the store alone or
    /// clears it.
    /// </summary>
    private sealed record AuthenticationState(AuthenticationSession Session, string RefreshToken, bool Remember);
    private sealed record StoredCredential(string Username, string RefreshToken);
    private sealed record SignInResponse(string LocalId, string IdToken, string RefreshToken, string ExpiresIn);
    /// <summary>
    /// The refresh endpoint answers in snake_case, so these names are mapped explicitly;
    /// SignInResponse binds through the default web JSON naming of ReadFromJsonAsync.
    /// </summary>
    private sealed record RefreshResponse([property: JsonPropertyName("user_id")] string UserId,
        [property: JsonPropertyName("id_token")] string IdToken,
        [property: JsonPropertyName("refresh_token")] string RefreshToken,
        [property: JsonPropertyName("expires_in")] string ExpiresIn);

    public FirebaseAuthenticationService(HttpClient http, FirebaseClientOptions options, ISecretStore credentialStore)
    { _http = http; _options = options; _credentialStore = credentialStore; }

    /// <summary>
    /// Bumps the version and reads activeRequest under the lock, then cancels outside it;
    /// ObjectDisposedException is ignored because RequestAsync may already have disposed that
    /// source.
    /// </summary>
    private long BeginIdentityChange(bool clearSession = false)
    {
        CancellationTokenSource? request; long version;
        lock (identityGate) { version = ++generation; if (clearSession) current = null; request = activeRequest; }
        try { request?.Cancel(); } catch (ObjectDisposedException) { }
        return version;
    }

    private bool IsCurrent(long version) { lock (identityGate) return generation == version; }

    /// <summary>
    /// Registers the linked source only while the version is still current; a stale version cancels
    /// it at once, so ThrowIfCancellationRequested throws before send runs. The finally clears the
    /// slot only if it still holds this source, leaving a newer request's registration intact.
    /// </summary>
    private async Task<T> RequestAsync<T>(long version, Func<CancellationToken, Task<T>> send, CancellationToken cancellationToken)
    {
        using var network = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (identityGate) { if (generation == version) activeRequest = network; else network.Cancel(); }
        try { network.Token.ThrowIfCancellationRequested(); return await send(network.Token).ConfigureAwait(false); }
        finally { lock (identityGate) if (activeRequest == network) activeRequest = null; }
    }

    /// <summary>
    /// Accepts either 3 to 30 of lowercase letters, digits, underscore and hyphen, or 1 to 64
    /// characters starting and ending with a letter or digit with dots allowed inside: "_ab" and
    /// "a.b" match, ".ab" does not.
    /// </summary>
    [GeneratedRegex("^(?:[a-z0-9_-]{3,30}|[a-z0-9](?:[a-z0-9._-]{0,62}[a-z0-9])?)$")]
    private static partial Regex UsernamePattern();

    /// <summary>
    /// Normalization and the password check throw before any state changes. The version is bumped
    /// before waiting on requests, so an older holder's request is cancelled and it releases
    /// sooner.
    /// </summary>
    public async Task<AuthenticationSession> SignInAsync(string username, string password, bool remember, CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeUsername(username);
        if (string.IsNullOrWhiteSpace(password)) throw new AuthenticationException("AUTH_INVALID", "Vui lòng nhập mật khẩu.");
        var version = BeginIdentityChange(); await requests.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var payload = await RequestAsync(version, async token =>
            {
                // The username becomes the email local part, so "alice" signs in as "alice@"
                // followed by InternalAuthDomain.
                using var response = await _http.PostAsJsonAsync($"{ServiceEndpoints.SignIn}/v1/accounts:signInWithPassword?key={Uri.EscapeDataString(_options.ApiKey)}", new { email = normalized + "@" + _options.InternalAuthDomain, password, returnSecureToken = true }, token);
                return await ReadAuthResponse(response, token).ConfigureAwait(false);
            }, cancellationToken).ConfigureAwait(false);
            var state = new AuthenticationState(ToSession(normalized, payload), payload.RefreshToken, remember);
            // replaceCredential is true so a sign-in without remember deletes a credential saved
            // by an earlier remembered login.
            if (!await CommitAsync(state, version, true, cancellationToken).ConfigureAwait(false))
                throw new AuthenticationException("AUTH_SESSION_CHANGED", "Phiên đăng nhập đã thay đổi. Vui lòng đăng nhập lại.");
            return state.Session;
        }
        catch (OperationCanceledException) when (!IsCurrent(version)) { throw new AuthenticationException("AUTH_SESSION_CHANGED", "Phiên đăng nhập đã thay đổi. Vui lòng đăng nhập lại."); }
        finally { requests.Release(); }
    }

    /// <summary>
    /// A blank store yields null; unreadable JSON and a refresh rejected with
    /// AuthenticationException both delete the stored credential, while a record without a refresh
    /// token is left in place. Other exceptions propagate.
    /// </summary>
    public async Task<AuthenticationSession?> TryRestoreAsync(CancellationToken cancellationToken = default)
    {
        var version = BeginIdentityChange(); await requests.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var json = await _credentialStore.ReadAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(json)) return null;
            StoredCredential? stored;
            try { stored = System.Text.Json.JsonSerializer.Deserialize<StoredCredential>(json); }
            // Tampered or incompatible cache content is local data, not an interrupted login.
            catch (System.Text.Json.JsonException) { await ClearStoredCredentialAsync(version, cancellationToken).ConfigureAwait(false); return null; }
            if (stored is null || string.IsNullOrWhiteSpace(stored.RefreshToken)) return null;
            // remember is true so the rotated refresh token returned by the server is saved back.
            try { return await RefreshAsync(stored.Username, stored.RefreshToken, remember: true, version, cancellationToken).ConfigureAwait(false); }
            catch (AuthenticationException) { await ClearStoredCredentialAsync(version, cancellationToken).ConfigureAwait(false); return null; }
        }
        finally { requests.Release(); }
    }

    /// <summary>
    /// Does not bump the generation; it snapshots state and version together so a concurrent
    /// identity change makes the refresh commit fail and return null.
    /// </summary>
    public async Task<AuthenticationSession?> GetValidSessionAsync(CancellationToken cancellationToken = default)
    {
        await requests.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            AuthenticationState? state; long version;
            lock (identityGate) { state = current; version = generation; }
            if (state is null) return null;
            // Cached sessions are returned while more than two minutes remain: expiring at 10:05,
            // a call at 10:02 returns it, one at 10:03:30 refreshes.
            if (state.Session.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(2)) return state.Session;
            return await RefreshAsync(state.Session.Username, state.RefreshToken, state.Remember, version, cancellationToken).ConfigureAwait(false);
        }
        finally { requests.Release(); }
    }

    /// <summary>
    /// Deletion uses CancellationToken.None so a cancelled caller cannot leave the credential
    /// behind.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    { var version = BeginIdentityChange(true); await ClearStoredCredentialAsync(version, CancellationToken.None, true).ConfigureAwait(false); }

    private async Task ClearStoredCredentialAsync(long version, CancellationToken cancellationToken, bool clearPendingLogin = false)
    {
        await credentialWrites.WaitAsync(cancellationToken).ConfigureAwait(false);
        // A stale version skips the delete unless this is a logout and no session is set: if a
        // sign-in started after logout but has not committed, the delete still runs; once it
        // commits, its credential survives.
        try { lock (identityGate) { if (generation != version && !(clearPendingLogin && current is null)) return; } await _credentialStore.DeleteAsync(cancellationToken).ConfigureAwait(false); }
        finally { credentialWrites.Release(); }
    }

    /// <summary>
    /// The version is checked before and after the store write, because that write awaits and
    /// another identity change can happen in between; current is only set if none did.
    /// </summary>
    private async Task<bool> CommitAsync(AuthenticationState next, long version, bool replaceCredential, CancellationToken cancellationToken)
    {
        await credentialWrites.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            lock (identityGate) if (generation != version) return false;
            if (next.Remember) await _credentialStore.SaveAsync(System.Text.Json.JsonSerializer.Serialize(new StoredCredential(next.Session.Username, next.RefreshToken)), cancellationToken).ConfigureAwait(false);
            else if (replaceCredential) await _credentialStore.DeleteAsync(cancellationToken).ConfigureAwait(false);
            lock (identityGate) { if (generation != version) return false; current = next; return true; }
        }
        finally { credentialWrites.Release(); }
    }

    public static string NormalizeUsername(string username)
    {
        // Input is trimmed and lowercased before matching, so " Alice " becomes "alice".
        var normalized = username.Trim().ToLowerInvariant();
        if (!UsernamePattern().IsMatch(normalized)) throw new AuthenticationException("USERNAME_INVALID", "Tên đăng nhập chỉ được dùng chữ thường, số, dấu chấm, gạch ngang và gạch dưới.");
        return normalized;
    }
    private static AuthenticationSession ToSession(string username, SignInResponse payload)
    {
        // ExpiresIn arrives as a string of seconds; an unparsable value falls back to 3600,
        // counted from the local clock at response time.
        var seconds = int.TryParse(payload.ExpiresIn, out var parsed) ? parsed : 3600;
        return new(payload.LocalId, payload.IdToken, DateTimeOffset.UtcNow.AddSeconds(seconds), username);
    }
    /// <summary>
    /// Posts a form-encoded refresh_token grant. Any non-success status becomes AUTH_EXPIRED and an
    /// empty body AUTH_INVALID, while cancellation caused by a newer identity change returns null
    /// instead of throwing.
    /// </summary>
    private async Task<AuthenticationSession?> RefreshAsync(string username, string refreshToken, bool remember, long version, CancellationToken cancellationToken)
    {
        RefreshResponse payload;
        try {
            payload = await RequestAsync(version, async token =>
            {
                using var body = new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = refreshToken });
                using var response = await _http.PostAsync($"{ServiceEndpoints.TokenRefresh}/v1/token?key={Uri.EscapeDataString(_options.ApiKey)}", body, token);
                if (!response.IsSuccessStatusCode) throw new AuthenticationException("AUTH_EXPIRED", "Phiên đăng nhập đã hết hạn. Vui lòng đăng nhập lại.");
                return await response.Content.ReadFromJsonAsync<RefreshResponse>(token) ?? throw new AuthenticationException("AUTH_INVALID", "Firebase không trả về phiên đăng nhập.");
            }, cancellationToken).ConfigureAwait(false);
        } catch (OperationCanceledException) when (!IsCurrent(version)) { return null; }
        var seconds = int.TryParse(payload.ExpiresIn, out var parsed) ? parsed : 3600;
        var session = new AuthenticationSession(payload.UserId, payload.IdToken, DateTimeOffset.UtcNow.AddSeconds(seconds), username);
        // replaceCredential is false, so a non-remembered refresh leaves the store unchanged; a
        // superseded commit yields null.
        return await CommitAsync(new AuthenticationState(session, payload.RefreshToken, remember), version, false, cancellationToken).ConfigureAwait(false) ? session : null;
    }
    private static async Task<SignInResponse> ReadAuthResponse(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode) return await response.Content.ReadFromJsonAsync<SignInResponse>(cancellationToken) ?? throw new AuthenticationException("AUTH_INVALID", "Firebase không trả về phiên đăng nhập.");
        var error = await response.Content.ReadAsStringAsync(cancellationToken);
        // Error body substrings are checked in this order, and anything unrecognised, including
        // other server errors, is reported as AUTH_NETWORK.
        var code = error.Contains("INVALID_LOGIN_CREDENTIALS", StringComparison.Ordinal) ? "AUTH_INVALID" : error.Contains("USER_DISABLED", StringComparison.Ordinal) ? "ACCOUNT_DISABLED" : error.Contains("TOO_MANY_ATTEMPTS_TRY_LATER", StringComparison.Ordinal) ? "AUTH_RATE_LIMITED" : "AUTH_NETWORK";
        throw new AuthenticationException(code, code switch { "AUTH_INVALID" => "Tên đăng nhập hoặc mật khẩu không đúng.", "ACCOUNT_DISABLED" => "Tài khoản đã bị vô hiệu hóa.", "AUTH_RATE_LIMITED" => "Có quá nhiều lần thử. Vui lòng chờ rồi đăng nhập lại.", _ => "Không thể đăng nhập Firebase. Vui lòng kiểm tra kết nối." });
    }
}
