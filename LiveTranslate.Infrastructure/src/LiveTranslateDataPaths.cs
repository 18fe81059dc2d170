/*
 * Computes absolute locations for per-user app data: a root folder and fixed files and subfolders
 * beneath it. These properties only build paths and never create anything on disk.
 */
namespace LiveTranslate.Infrastructure;

public sealed class LiveTranslateDataPaths
{
    public LiveTranslateDataPaths(string root)
    {
        // A blank root is rejected, and a relative root resolves against the current directory.
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Root = Path.GetFullPath(root);
    }

    public string Root { get; }
    public string SettingsFile => Path.Combine(Root, "settings.json");
    public string DeviceIdentityFile => Path.Combine(Root, "device.id");
    public string Secrets => Path.Combine(Root, "secrets");
    public string Updates => Path.Combine(Root, "Updates");
    public string Logs => Path.Combine(Root, "logs");
    public string Diagnostics => Path.Combine(Root, "diagnostics");

    /// <summary>
    /// SpecialFolderOption.Create asks the OS to create the local application data folder if it is
    /// missing.
    /// </summary>
    public static LiveTranslateDataPaths ForCurrentUser() =>
        new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "LiveTranslate"));
}
