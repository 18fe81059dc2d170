// Stand-in for the Windows secret store (DpapiSecretStore) on systems without DPAPI: keeps the
// secret UNENCRYPTED in one text file (under the data folder, at the path the start passes in). The
// file's first line says so; the secret is everything after it. On Unix the file is readable by its
// owner only.
using LiveTranslate.Core;

namespace LiveTranslate.Stubs.Desktop;

public sealed class FileSecretStore(string path) : ISecretStore
{
    private const string Notice =
        "# Stand-in secret store: the secret below is stored UNENCRYPTED (no DPAPI on this system).";

    public async Task<string?> ReadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(path)) return null;
        var text = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        var start = text.IndexOf('\n');
        return start < 0 ? null : text[(start + 1)..];
    }

    public async Task SaveAsync(string secret, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(secret);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Written beside the target and moved over it, so a reader never sees half a secret.
        var temporary = path + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        File.Delete(temporary);
        await using (var writer = new StreamWriter(temporary, options))
            await writer.WriteAsync((Notice + "\n" + secret).AsMemory(), cancellationToken).ConfigureAwait(false);
        File.Move(temporary, path, overwrite: true);
    }

    public Task DeleteAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }
}
