/*
 * Keeps the single stored pairing between this app and a browser extension, scoped to one owner
 * string, and checks extension connections against it. InitializeAsync must succeed first: it
 * loads and checks the saved credential, and the pairing and authentication methods refuse to run
 * until it has. A pairing comes either from a six-digit code issued by BeginPairingAsync and
 * redeemed in PairAsync, or from BootstrapNativeAsync for the native extension; both save a fresh
 * token through the secret store. State changes run under one semaphore, and loading, pairing,
 * reset and disposal each bump Revision so holders of older grants or tickets can tell.
 */
using System.Text.Json;
using LiveTranslate.Core;

namespace LiveTranslate.ChromeBridge;

public sealed class ChromeBridgePairing : IAsyncDisposable
{
    private readonly ISecretStore secrets;
    private readonly ChromeBridgeOptions options;
    private readonly TimeProvider clock;
    /// <summary>
    /// Uppercase hex SHA-256 of the owner scope; a saved credential whose OwnerHash differs is
    /// rejected at load, so a credential saved under one scope cannot be used under another.
    /// </summary>
    private readonly string ownerHash;
    /// <summary>
    /// Serializes every method that reads or changes the fields below; only IsPaired,
    /// IsNativePaired and Revision read state without it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private Credential? credential;
    /// <summary>
    /// SHA-256 of the current six-digit code; the code text is returned to the caller and not kept.
    /// Null when no code is pending.
    /// </summary>
    private byte[]? pairingHash;
    /// <summary>
    /// Monotonic TimeProvider timestamp, so code expiry is not affected by wall-clock changes.
    /// </summary>
    private long pairingStarted;
    private long revision;
    /// <summary>
    /// Guesses made against the current code, reset to zero by each BeginPairingAsync.
    /// </summary>
    private int attempts;
    private bool initialized;
    private bool disposed;
    /// <summary>
    /// Sticky failure flag: set when loading or deleting the stored credential fails, and cleared
    /// only by a ResetAsync whose delete succeeds.
    /// </summary>
    private bool readFailed;
    /// <summary>
    /// Its token goes into each authentication ticket; ResetAsync and DisposeAsync cancel it, so
    /// every ticket issued before them is cancelled together.
    /// </summary>
    private CancellationTokenSource authorizationLifetime = new();

    /// <summary>
    /// Volatile reads because these properties run without the gate.
    /// </summary>
    public bool IsPaired => Volatile.Read(ref credential) is not null;
    internal bool IsNativePaired => Volatile.Read(ref credential)?.ExtensionId == ChromeNativeMessaging.ExtensionId;
    public long Revision => Interlocked.Read(ref revision);

    public ChromeBridgePairing(ISecretStore secrets, string ownerScope, ChromeBridgeOptions? options = null, TimeProvider? clock = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerScope);
        if (ownerScope.Length > 1024) throw new ArgumentException("Account scope quá dài.");
        this.secrets = secrets;
        this.options = options ?? new();
        this.options.Validate();
        this.clock = clock ?? TimeProvider.System;
        ownerHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(ownerScope)));
    }

    public async Task InitializeAsync(CancellationToken token = default)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Repeat calls after a successful load return at once.
            if (initialized) return;
            if (readFailed) throw new SecretStoreException("Hãy ngắt kết nối lại trước khi tải thông tin tiện ích.");
            try
            {
                var value = await secrets.ReadAsync(token).ConfigureAwait(false);
                if (value is not null)
                {
                    // The length is capped before parsing, so an oversized stored value is
                    // rejected without deserializing it.
                    if (value.Length > 512) throw new SecretStoreException("Kết nối tiện ích đã lưu không hợp lệ.");
                    var credential = JsonSerializer.Deserialize<Credential>(value);
                    // The stored extension id is checked by rebuilding an origin and reusing the
                    // origin parser, which needs 32 letters a–p; the token must have the
                    // 43-character shape the pairing methods produce.
                    if (credential is null || credential.ProtocolVersion != 1 || credential.OwnerHash != ownerHash ||
                        LiveTranslateChromeBridgeProtocol.ExtensionId("chrome-extension://" + credential.ExtensionId) is null || !ValidToken(credential.Token))
                        throw new SecretStoreException("Kết nối tiện ích đã lưu không hợp lệ cho tài khoản hiện tại.");
                    this.credential = credential;
                    Interlocked.Increment(ref revision);
                }
                // Also reached when the store holds nothing, leaving the instance initialized but
                // unpaired.
                initialized = true;
            }
            catch (JsonException)
            {
                // A corrupt or mismatched credential blocks all later use until ResetAsync deletes
                // it; retrying InitializeAsync only throws again.
                readFailed = true;
                throw new SecretStoreException("Kết nối tiện ích đã lưu không hợp lệ.");
            }
            catch (SecretStoreException)
            {
                readFailed = true;
                throw;
            }
        }
        finally { gate.Release(); }
    }

    public async Task<ChromePairingCode> BeginPairingAsync(CancellationToken token = default)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            EnsureReady();
            // Only one pairing can exist; a new code is refused while a credential is held.
            if (credential is not null) throw new InvalidOperationException("Ngắt kết nối tiện ích hiện tại trước khi kết nối lại.");
            ClearCode();
            // Uniform over 0..999999 and zero-padded, e.g. 42 becomes 000042, so every code has
            // exactly six digits, which PairAsync requires.
            var code = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
            pairingHash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(code));
            pairingStarted = clock.GetTimestamp();
            attempts = 0;
            // The expiry shown uses wall-clock time, while PairAsync enforces the timeout from the
            // monotonic start timestamp.
            return new(code, clock.GetUtcNow() + options.PairingTimeout);
        }
        finally { gate.Release(); }
    }

    public async Task<ChromePairingGrant?> PairAsync(string origin, int protocolVersion, string extensionVersion, string code, CancellationToken token = default)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            EnsureReady();
            var extensionId = LiveTranslateChromeBridgeProtocol.ExtensionId(origin);
            // A bad origin, an incompatible version, an existing pairing or no pending code all
            // fail without using up an attempt.
            if (extensionId is null || !LiveTranslateChromeBridgeProtocol.Compatible(protocolVersion, extensionVersion)
                || credential is not null || pairingHash is null) return null;
            // The attempt is counted before the code is checked. With MaximumPairingAttempts 5,
            // calls one to five are compared and a fifth wrong guess already clears the code
            // below, so this branch mostly fires on timeout.
            if (clock.GetElapsedTime(pairingStarted) >= options.PairingTimeout || ++attempts > options.MaximumPairingAttempts)
            {
                ClearCode();
                return null;
            }
            var valid = code is { Length: 6 } && code.All(character => character is >= '0' and <= '9');
            // A malformed code is replaced by a fixed string so a hash is still computed, and
            // valid keeps it from matching.
            var suppliedHash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(valid ? code! : "invalid"));
            bool accepted;
            // FixedTimeEquals compares all bytes regardless of where they first differ.
            try { accepted = valid && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(suppliedHash, pairingHash); }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(suppliedHash); }
            if (!accepted)
            {
                if (attempts >= options.MaximumPairingAttempts) ClearCode();
                return null;
            }
            // A correct code is single-use.
            ClearCode();
            // 32 random bytes encode to 44 Base64 characters with one '='; trimming it and
            // swapping '+' and '/' gives the 43-character URL-safe token that ValidToken accepts.
            var newCredential = new Credential
            {
                ProtocolVersion = 1,
                OwnerHash = ownerHash,
                ExtensionId = extensionId,
                Token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_')
            };
            // Saved before being adopted, so if the store throws the instance stays unpaired,
            // though the code is already cleared and pairing must begin again.
            await secrets.SaveAsync(JsonSerializer.Serialize(newCredential), token).ConfigureAwait(false);
            credential = newCredential;
            return new(newCredential.Token, Interlocked.Increment(ref revision));
        }
        finally { gate.Release(); }
    }


    internal async Task<ChromePairingGrant?> BootstrapNativeAsync(int protocolVersion, string extensionVersion, CancellationToken token = default)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            EnsureReady();
            if (!LiveTranslateChromeBridgeProtocol.Compatible(protocolVersion, extensionVersion)) return null;
            // Repeatable for the native extension: an existing native credential returns its token
            // again, while a credential paired through a code blocks bootstrap.
            if (credential is not null)
                return credential.ExtensionId == ChromeNativeMessaging.ExtensionId
                    ? new(credential.Token, revision) : null;
            var created = new Credential
            {
                ProtocolVersion = 1,
                OwnerHash = ownerHash,
                ExtensionId = ChromeNativeMessaging.ExtensionId,
                Token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_')
            };
            // As in PairAsync, the credential is saved before it is adopted, and any pending
            // pairing code is dropped only once the save succeeds.
            await secrets.SaveAsync(JsonSerializer.Serialize(created), token).ConfigureAwait(false);
            ClearCode();
            credential = created;
            return new(created.Token, Interlocked.Increment(ref revision));
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Same check as AuthenticateTicketAsync, reduced to a yes/no.
    /// </summary>
    public async Task<bool> AuthenticateAsync(string origin, int protocolVersion, string extensionVersion, string? presentedToken, CancellationToken token = default)
        => await AuthenticateTicketAsync(origin, protocolVersion, extensionVersion, presentedToken, token).ConfigureAwait(false) is not null;

    public async Task<ChromeAuthenticationTicket?> AuthenticateTicketAsync(string origin, int protocolVersion, string extensionVersion, string? presentedToken, CancellationToken token = default)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            EnsureReady();
            // An unpaired instance, another extension's origin, an incompatible version or a
            // malformed token all return null before any comparison.
            if (credential is null || credential.ExtensionId != LiveTranslateChromeBridgeProtocol.ExtensionId(origin) ||
                !LiveTranslateChromeBridgeProtocol.Compatible(protocolVersion, extensionVersion) || !ValidToken(presentedToken)) return null;
            // Both tokens are 43 ASCII characters by now, so the arrays have equal length for
            // FixedTimeEquals, and both are wiped afterwards.
            var stored = System.Text.Encoding.ASCII.GetBytes(credential.Token);
            var supplied = System.Text.Encoding.ASCII.GetBytes(presentedToken!);
            try
            {
                // The ticket pairs the current revision with the lifetime token, which is
                // cancelled when the pairing is reset or disposed.
                return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(stored, supplied)
                    ? new(revision, authorizationLifetime.Token) : null;
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(stored);
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(supplied);
            }
        }
        finally { gate.Release(); }
    }

    public async Task ResetAsync(CancellationToken token = default)
    {
        CancellationTokenSource? revoked = null;
        Task? revocation = null;
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            ClearCode();
            credential = null;
            Interlocked.Increment(ref revision);
            revoked = authorizationLifetime;
            authorizationLifetime = new();
            // Cancellation starts inside the gate but is awaited only after the gate is released,
            // so ticket callbacks that call back into this class do not wait on this call's hold
            // of the gate.
            revocation = revoked.CancelAsync();
            // Until the stored credential is deleted the instance is marked failed, so if
            // DeleteAsync throws the other methods refuse to run until a later ResetAsync
            // succeeds; the in-memory credential and old tickets are revoked either way.
            initialized = false;
            readFailed = true;
            await secrets.DeleteAsync(token).ConfigureAwait(false);
            // A successful delete leaves a usable, unpaired instance without another
            // InitializeAsync.
            initialized = true;
            readFailed = false;
        }
        finally
        {
            gate.Release();
            if (revoked is not null)
            {
                try { await revocation!.ConfigureAwait(false); }
                finally { revoked.Dispose(); }
            }
        }
    }

    /// <summary>
    /// 43 characters of letters, digits, '-' and '_', the shape of the tokens made by PairAsync and
    /// BootstrapNativeAsync.
    /// </summary>
    private static bool ValidToken(string? token) => token is { Length: 43 } && token.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_');
    private void EnsureReady()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!initialized || readFailed) throw new InvalidOperationException("Chưa mở được kết nối tiện ích đã lưu. Hãy tải hoặc ngắt kết nối lại.");
    }

    private void ClearCode()
    {
        // The buffer is zeroed before it is dropped.
        if (pairingHash is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(pairingHash);
        pairingHash = null;
    }

    /// <summary>
    /// Only the first call does work; later calls return once the gate is free. Unlike ResetAsync
    /// it leaves the stored credential in place, and it cancels outstanding tickets synchronously
    /// after releasing the gate.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        CancellationTokenSource? revoked = null;
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (disposed) return;
            disposed = true;
            ClearCode();
            credential = null;
            Interlocked.Increment(ref revision);
            revoked = authorizationLifetime;
        }
        finally
        {
            gate.Release();
            if (revoked is not null)
            {
                revoked.Cancel();
                revoked.Dispose();
            }
        }
    }

    /// <summary>
    /// JSON shape of the stored credential, written by the pairing methods and read back in
    /// InitializeAsync; ProtocolVersion must be 1 for it to load.
    /// </summary>
    private sealed class Credential
    {
        public int ProtocolVersion { get; set; }
        public string OwnerHash { get; set; } = "";
        public string ExtensionId { get; set; } = "";
        public string Token { get; set; } = "";
    }
}
