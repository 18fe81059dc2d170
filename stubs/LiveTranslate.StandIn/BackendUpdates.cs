// Stand-in for the update feed: the dev manifest and signed download link behind sign-in
// (/api/updates/dev/...), and the public prod manifest and installers under /updates/<channel>/.
// Manifests describe installer files the stand-in really holds under <data folder>/updates; one
// small placeholder installer per channel is created at start when the folder has none.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LiveTranslate.StandIn;

internal static partial class BackendUpdates
{
    private const string PlaceholderVersion = "1.0.1";
    private static readonly string[] Channels = ["dev", "prod"];

    /// <summary>Download tokens handed out by the dev link route, each opening one dev installer.</summary>
    private static readonly ConcurrentDictionary<string, string> DevDownloads = new(StringComparer.Ordinal);

    private sealed record Release(int SchemaVersion, string Channel, string Version, string FileName, long SizeBytes,
        string Sha256, string Notes, DateTimeOffset ReleasedAt, long BuildNumber);

    private sealed record DownloadLink(string Url);

    [GeneratedRegex(@"^LiveTranslate-Setup-(\d+\.\d+\.\d+)(-dev)?-win-x64\.exe$")]
    private static partial Regex InstallerName();

    public static void Map(WebApplication app, string root)
    {
        foreach (var channel in Channels)
        {
            var folder = Path.Combine(root, channel);
            Directory.CreateDirectory(folder);
            if (Latest(root, channel) is null)
            {
                var version = channel == "dev" ? PlaceholderVersion + "-dev" : PlaceholderVersion;
                var text = Encoding.UTF8.GetBytes($"Stand-in installer {version} ({channel}) for the update feed; not a real installer.\n");
                File.WriteAllBytes(Path.Combine(folder, FileName(version)), Enumerable.Repeat(text, 32).SelectMany(line => line).ToArray());
            }
        }

        app.MapGet("/api/updates/dev/latest", (HttpRequest request) =>
            BackendStandIn.Caller(request) is null ? BackendStandIn.Unauthorized()
                : Latest(root, "dev") is { } release ? Results.Json(release) : Results.NoContent());

        app.MapGet("/api/updates/dev/link/{version}", (HttpRequest request, string version) =>
        {
            if (BackendStandIn.Caller(request) is null) return BackendStandIn.Unauthorized();
            var fileName = FileName(version);
            if (!InstallerName().IsMatch(fileName) || !File.Exists(Path.Combine(root, "dev", fileName)))
                return BackendStandIn.Error(404, "UPDATE_NOT_FOUND", "Không tìm thấy bản thử nghiệm.");
            var token = SignInAccounts.NewToken();
            DevDownloads[token] = fileName;
            return Results.Json(new DownloadLink($"{BackendStandIn.BaseUrl(request)}/updates/dev/{Uri.EscapeDataString(fileName)}?token={token}"));
        });

        // The public side: "prod/latest.json" is the prod manifest; any other name is a held
        // installer (dev installers only with a token from the link route). Other manifests
        // the App may ask for first answer 404, which it treats as "not published".
        // The App reads the public feed under its storage bucket's folder; both paths serve it.
        Func<string, string, string?, IResult> serve = (channel, file, token) =>
        {
            if (channel == "prod" && file == "latest.json")
                return Latest(root, "prod") is { } release ? Results.Json(release) : Results.NotFound();
            if (!Channels.Contains(channel) || !InstallerName().IsMatch(file)) return Results.NotFound();
            if (channel == "dev" && (token is null || !DevDownloads.TryGetValue(token, out var allowed) || allowed != file))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            var path = Path.Combine(root, channel, file);
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        };
        app.MapGet("/updates/{channel}/{file}", serve);
        app.MapGet("/{bucket}/updates/{channel}/{file}", (string channel, string file, string? token) => serve(channel, file, token));
    }

    private static string FileName(string version) => $"LiveTranslate-Setup-{version}-win-x64.exe";

    /// <summary>The manifest of the highest-versioned installer held for the channel, hash computed.</summary>
    private static Release? Latest(string root, string channel)
    {
        var newest = new DirectoryInfo(Path.Combine(root, channel)).EnumerateFiles()
            .Select(file => (File: file, Match: InstallerName().Match(file.Name)))
            .Where(item => item.Match.Success && item.Match.Groups[2].Success == (channel == "dev") && item.File.Length > 0)
            .OrderByDescending(item => Version.Parse(item.Match.Groups[1].Value)).FirstOrDefault();
        if (newest.File is null) return null;
        var numeric = Version.Parse(newest.Match.Groups[1].Value);
        var version = numeric.ToString(3) + (channel == "dev" ? "-dev" : "");
        using var stream = newest.File.OpenRead();
        var sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        return new Release(2, channel, version, newest.File.Name, newest.File.Length, sha256,
            $"Stand-in {channel} build {version}.", new DateTimeOffset(newest.File.LastWriteTimeUtc),
            Math.Max(1, numeric.Major * 10_000L + numeric.Minor * 100L + numeric.Build));
    }
}
