// Stand-in for the published Chrome extension in the update storage, behind sign-in:
// /<bucket>/updates/chrome-extension/latest.json (version, ZIP file name, SHA-256) and the ZIP.
// The ZIP is built at start from the files held under <data folder>/chrome-extension/files (a
// placeholder manifest.json is written there when the folder is empty); the manifest is computed
// from the built ZIP.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace LiveTranslate.StandIn;

internal static class BackendChromeExtension
{
    private sealed record Release(string Version, string FileName, string Sha256);

    public static void Map(WebApplication app, string root)
    {
        var files = Directory.CreateDirectory(Path.Combine(root, "files")).FullName;
        var manifestFile = Path.Combine(files, "manifest.json");
        if (!Directory.EnumerateFileSystemEntries(files).Any())
            File.WriteAllText(manifestFile, """{ "manifest_version": 3, "name": "ZenleLor", "version": "1.0.28" }""");
        using var manifest = JsonDocument.Parse(File.ReadAllText(manifestFile));
        var version = manifest.RootElement.GetProperty("version").GetString()!;
        var zip = Path.Combine(root, $"ZenleLor-chrome-extension-{version}.zip");
        File.Delete(zip);
        ZipFile.CreateFromDirectory(files, zip);
        var release = new Release(version, Path.GetFileName(zip), Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip))).ToLowerInvariant());

        app.MapGet("/{bucket}/updates/chrome-extension/{file}", (HttpRequest request, string file) =>
            BackendStandIn.Caller(request) is null ? BackendStandIn.Unauthorized()
                : file == "latest.json" ? Results.Json(release)
                : file == release.FileName ? Results.File(zip, "application/zip") : Results.NotFound());
    }
}
