using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using LiveTranslate.Core;

namespace LiveTranslate.Security.Windows;

/// <summary>
/// Keeps one secret in one file, encrypted with Windows DPAPI for the current user. The scope is
/// passed as DPAPI entropy, so a file copied to another secret's path does not decrypt there.
/// Every storage or decryption failure surfaces as SecretStoreException.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiSecretStore : ISecretStore
{
    private readonly string path;
    private readonly byte[] entropy;

    public DpapiSecretStore(string path, string scope)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentException.ThrowIfNullOrWhiteSpace(scope);
        this.path = Path.GetFullPath(path);
        entropy = Encoding.UTF8.GetBytes(scope);
    }

    /// <summary>
    /// A missing file means no stored secret and returns null.
    /// </summary>
    public async Task<string?> ReadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            var plain = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
            try { return new UTF8Encoding(false, true).GetString(plain); }
            finally { Array.Clear(plain); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or DecoderFallbackException)
        {
            throw new SecretStoreException("Không đọc được thông tin bảo mật đã lưu trên máy.");
        }
    }

    /// <summary>
    /// The encrypted bytes go to a unique sibling file that then replaces the old one, so a failed
    /// save leaves the previous secret intact.
    /// </summary>
    public async Task SaveAsync(string secret, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(secret);
        var plain = Encoding.UTF8.GetBytes(secret);
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            var protectedBytes = ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await file.WriteAsync(protectedBytes, cancellationToken).ConfigureAwait(false);
                file.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            throw new SecretStoreException("Không lưu được thông tin bảo mật trên máy.");
        }
        finally
        {
            Array.Clear(plain);
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Deleting a secret that was never saved is a no-op.
    /// </summary>
    public Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            if (File.Exists(path)) File.Delete(path);
            return Task.CompletedTask;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new SecretStoreException("Không xóa được thông tin bảo mật trên máy.");
        }
    }
}
