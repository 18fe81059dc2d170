/*
 * Builds the native messaging host manifest that points Chrome at the host executable and
 * registers it for the current user. Register checks the paths and writes the manifest to
 * native-host.json through a temporary file. Only then does it pass the manifest path to a
 * callback. RegisterForCurrentUser supplies a callback that stores that path as the default value
 * of the host's key under HKCU, in both the 32-bit and 64-bit registry views.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace LiveTranslate.ChromeBridge;

public static class ChromeNativeHostRegistration
{
    internal const string RegistryPath =
        "Software\\Google\\Chrome\\NativeMessagingHosts\\" + ChromeNativeMessaging.HostName;

    public static string CreateManifest(string executable)
    {
        // Only a fully qualified path whose file name is the host executable, compared
        // case-insensitively, is accepted, so a relative path or another program never ends up in
        // the manifest.
        if (!Path.IsPathFullyQualified(executable) ||
            !string.Equals(Path.GetFileName(executable), "LiveTranslate.ChromeNativeHost.exe",
                StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Invalid native host executable.", nameof(executable));
        // allowed_origins holds the extension origin with a trailing slash, the same form
        // IsAllowedCaller matches.
        return JsonSerializer.Serialize(new
        {
            name = ChromeNativeMessaging.HostName,
            description = "ZenleLor local connection",
            path = Path.GetFullPath(executable),
            type = "stdio",
            allowed_origins = new[] { ChromeNativeMessaging.ExtensionOrigin + "/" }
        });
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static void RegisterForCurrentUser(string executable, string manifestDirectory)
    {
        Register(executable, manifestDirectory, manifest =>
        {
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                using var root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, view);
                using var key = root.CreateSubKey(RegistryPath, true)!;
                key.SetValue("", manifest, RegistryValueKind.String);
            }
        });
    }

    internal static void Register(string executable, string manifestDirectory, Action<string> register)
    {
        // The manifest is built first, so an invalid executable path fails before anything touches
        // the disk.
        var manifestText = CreateManifest(executable);
        if (!File.Exists(executable)) throw new FileNotFoundException("Native host is missing.");
        if (!Path.IsPathFullyQualified(manifestDirectory))
            throw new ArgumentException("Invalid native manifest directory.");
        Directory.CreateDirectory(manifestDirectory);
        var manifest = Path.Combine(manifestDirectory, "native-host.json");
        var temporary = Path.Combine(manifestDirectory, "native-host-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temporary, manifestText, new UTF8Encoding(false));
            // Moving with overwrite replaces native-host.json with a fully written file, and the
            // callback runs only once that file is in place.
            File.Move(temporary, manifest, true);
            register(manifest);
        }
        finally
        {
            // After a successful move nothing remains at the temporary path, so this deletes only
            // a file left behind by a failed write or move.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
