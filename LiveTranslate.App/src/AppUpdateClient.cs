/*
 * Finds and downloads application installers from two release feeds: a public prod manifest in
 * cloud storage and a dev manifest served by the backend to signed-in users. ReadOptionsAsync
 * reads both manifests at the same time. TryManifestAsync turns expected network, access and
 * validation failures into values, and LatestAsync and AvailableAsync rank or filter the result
 * against the installed channel, version and build. DownloadAsync checks the chosen release again
 * and resolves a storage URL or a signed dev URL. It streams the file into a temporary file under
 * size limits and checks its SHA-256 before moving it into Updates/<channel>, and it reuses an
 * already verified file when one is present.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using LiveTranslate.Core;

namespace LiveTranslate.App;

public sealed class AppUpdateClient(
    HttpClient http,
    string applicationFolder,
    string? backendUrl = null,
    Func<CancellationToken, Task<string?>>? idToken = null,
    string? releaseChannel = null,
    Version? currentVersion = null,
    long? currentBuildNumber = null)
{
    /// <summary>
    /// Every storage URL is built on this base: the prod manifests, the stable per-version folders
    /// and the dev file paths.
    /// </summary>
    private static string StorageRoot => ServiceEndpoints.Storage + "/galrerel-live-trans.firebasestorage.app/updates/";
    /// <summary>
    /// The installed identity defaults to build constants and the assembly version, and constructor
    /// arguments override it so comparisons can run against other values.
    /// </summary>
    private readonly string channel = releaseChannel ?? AppBuildIdentity.Channel;
    private readonly Version installedVersion = currentVersion ?? typeof(AppUpdateClient).Assembly.GetName().Version!;
    private readonly long installedBuild = currentBuildNumber ?? AppBuildIdentity.BuildNumber;
    private readonly HttpClient http = http;
    private readonly string applicationFolder = applicationFolder;
    private readonly string? backendUrl = backendUrl;
    private readonly Func<CancellationToken, Task<string?>>? idToken = idToken;

    /// <summary>
    /// A null release is rejected before any field is read, so callers may pass the result of a
    /// JSON read directly.
    /// </summary>
    public static bool IsValid(AppRelease release) =>
        release is not null && AppReleasePolicy.IsValid(release.SchemaVersion, release.Channel, release.Version,
            release.FileName, release.SizeBytes, release.Sha256, release.BuildNumber);

    private async Task<HttpRequestMessage> DevRequestAsync(string path, CancellationToken token)
    {
        var access = idToken is null ? null : await idToken(token);
        if (string.IsNullOrWhiteSpace(access) || string.IsNullOrWhiteSpace(backendUrl))
            throw new UnauthorizedAccessException("Hãy đăng nhập để kiểm tra hoặc tải bản thử nghiệm.");

        var request = new HttpRequestMessage(HttpMethod.Get, backendUrl!.TrimEnd('/') + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        request.Headers.Add("X-Installer-Brand", "GalrerelInterAI");
        return request;
    }

    /// <summary>
    /// Turns 401 and 403 into UnauthorizedAccessException with an account message, so callers can
    /// tell a permission problem from other HTTP failures, which still throw HttpRequestException.
    /// </summary>
    private static void EnsureAccess(HttpResponseMessage response)
    {
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException("Tài khoản chưa được phép tải bản thử nghiệm. Hãy liên hệ quản trị viên.");
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The first entry is the newest release that is newer than the install, or the installed
    /// channel's current release when nothing is newer.
    /// </summary>
    public async Task<AppRelease?> LatestAsync(CancellationToken token = default) =>
        (await ReadOptionsAsync(token)).FirstOrDefault();

    /// <summary>
    /// Drops the fallback entry that ReadOptionsAsync returns when nothing is newer, which leaves
    /// only upgrades.
    /// </summary>
    public async Task<IReadOnlyList<AppRelease>> AvailableAsync(CancellationToken token = default) =>
        (await ReadOptionsAsync(token)).Where(IsNewer).ToArray();

    /// <summary>
    /// Both feeds are read in parallel and their failures come back as values, so one failing feed
    /// does not hide the other. Decisions run in this order: newer releases first, newest first;
    /// then a dev error, rethrown only on the dev channel; then the current channel's own release;
    /// then a prod error; else empty. Example: on dev, with prod newer and dev unreachable, the
    /// result is [prod]; with nothing newer and dev failed, the dev error is rethrown.
    /// </summary>
    private async Task<IReadOnlyList<AppRelease>> ReadOptionsAsync(CancellationToken token)
    {
        var devTask = TryManifestAsync("dev", token);
        var prodTask = TryManifestAsync("prod", token);
        await Task.WhenAll(devTask, prodTask);
        var (dev, devError) = await devTask;
        var (stable, stableError) = await prodTask;

        var devNewer = dev is not null && IsNewer(dev);
        var stableNewer = stable is not null && IsNewer(stable);
        if (stableNewer && devNewer)
            return CompareReleases(stable!, dev!) < 0 ? [dev!, stable!] : [stable!, dev!];
        if (stableNewer)
            return [stable!];
        if (devNewer)
            return [dev!];
        // On the prod channel a dev failure, such as not being signed in, is ignored.
        if (devError is not null && channel == "dev")
            throw devError;
        if (channel == "dev" && dev is not null)
            return [dev];
        if (channel == "prod" && stable is not null)
            return [stable];
        if (stableError is not null)
            throw stableError;
        return [];
    }

    /// <summary>
    /// Compares only the numeric version form and ignores build numbers. Equal versions give 0, so
    /// stable stays first.
    /// </summary>
    private static int CompareReleases(AppRelease first, AppRelease second) =>
        AppReleasePolicy.NumericVersion(first.Version).CompareTo(AppReleasePolicy.NumericVersion(second.Version));

    private bool IsNewer(AppRelease release) =>
        AppReleasePolicy.IsNewer(release.Channel, release.Version, release.BuildNumber, channel, installedVersion,
            installedBuild);

    /// <summary>
    /// Catches only the listed network, cancellation, access and validation failures; any other
    /// exception still propagates through Task.WhenAll.
    /// </summary>
    private async Task<(AppRelease? Release, Exception? Error)> TryManifestAsync(
        string sourceChannel, CancellationToken token)
    {
        try
        {
            return (await ReadManifestAsync(sourceChannel, token), null);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
            or UnauthorizedAccessException or InvalidDataException)
        {
            return (null, exception);
        }
    }

    private async Task<AppRelease?> ReadManifestAsync(
        string sourceChannel, CancellationToken token)
    {
        // For prod the branded manifest is tried first, and the plain prod request is sent only if
        // that returns 404. Dev always goes through the backend.
        using var request = sourceChannel == "dev"
            ? await DevRequestAsync("/api/updates/dev/latest", token)
            : new HttpRequestMessage(HttpMethod.Get, StorageRoot + "prod/latest.json");
        using var brandedRequest = sourceChannel == "prod"
            ? new HttpRequestMessage(HttpMethod.Get, StorageRoot + "prod/latest-anvyinterai.json")
            : null;
        using var brandedResponse = brandedRequest is null
            ? null : await http.SendAsync(brandedRequest, token);
        // A branded reply that is not 404 is used as it is, even if it is an error. For dev
        // brandedResponse is null, so the ?? sends the dev request.
        using var response = brandedResponse?.StatusCode != System.Net.HttpStatusCode.NotFound
            ? brandedResponse ?? await http.SendAsync(request, token)
            : await http.SendAsync(request, token);
        // A 204 reply counts as no release published for this feed.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
            return null;
        // When both prod manifests are missing, the client falls back to the stable feed, whose
        // manifest must say channel stable.
        if (sourceChannel == "prod" && response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            using var legacy = await http.GetAsync(StorageRoot + "stable/latest.json", token);
            legacy.EnsureSuccessStatusCode();
            var retainedStable = await legacy.Content.ReadFromJsonAsync<AppRelease>(token);
            if (!IsValid(retainedStable!) || retainedStable!.Channel != "stable")
                throw new InvalidDataException("Thông tin bản cập nhật không hợp lệ.");
            return retainedStable;
        }
        // The access and status checks run after the 204 and 404 cases so that those cases do not
        // become exceptions.
        EnsureAccess(response);
        var release = await response.Content.ReadFromJsonAsync<AppRelease>(token);
        // A stable manifest counts as prod when matched against the feed, so the prod feed may
        // carry channel stable or prod, while the dev feed must say dev.
        if (!IsValid(release!) || (release!.Channel == "stable"
            ? "prod" : release.Channel) != sourceChannel)
            throw new InvalidDataException("Thông tin bản cập nhật không hợp lệ.");
        return release;
    }

    public async Task<string> DownloadAsync(
        AppRelease release, IProgress<double>? progress = null, CancellationToken token = default)
    {
        // Validated again because callers may pass any release object, not only one this client
        // returned.
        if (!IsValid(release))
            throw new InvalidDataException("Thông tin bản cập nhật không hợp lệ.");
        var destinationChannel = release.Channel == "stable" ? "prod" : release.Channel;
        // A release from another channel is accepted only if it is newer than the install; a
        // same-channel release may be downloaded again even at the current version.
        if (destinationChannel != channel && !IsNewer(release))
            throw new InvalidDataException("Bản cập nhật không phù hợp với kênh hoặc phiên bản đang dùng.");

        // Stable files live in per-version folders and other channels in one flat folder. The
        // version and file name are escaped so each stays a single path segment.
        var downloadUrl = StorageRoot
            + (release.Channel == "stable"
                ? $"stable/{Uri.EscapeDataString(release.Version)}/"
                : $"{release.Channel}/")
            + Uri.EscapeDataString(release.FileName);
        // Dev files come through a signed link from the backend instead of the storage path built
        // above.
        if (release.Channel == "dev")
        {
            using var linkRequest = await DevRequestAsync(
                "/api/updates/dev/link/" + Uri.EscapeDataString(release.Version), token);
            using var linkResponse = await http.SendAsync(linkRequest, token);
            EnsureAccess(linkResponse);
            var link = await linkResponse.Content.ReadFromJsonAsync<DownloadLink>(token);
            // The signed dev link must be on the storage root (HTTPS storage.googleapis.com unless
            // the settings point elsewhere) and end in the
            // manifest's file name, so a bad backend reply cannot point the download at another
            // file.
            if (!Uri.TryCreate(link?.Url, UriKind.Absolute, out var uri) || uri.Scheme != new Uri(ServiceEndpoints.Storage).Scheme
                || uri.Authority != new Uri(ServiceEndpoints.Storage).Authority
                || !uri.AbsolutePath.EndsWith("/updates/dev/" + release.FileName, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Đường dẫn tải bản thử nghiệm không hợp lệ.");
            }
            downloadUrl = link!.Url;
        }
        // Installers are kept per destination channel, under Updates/prod or Updates/dev inside
        // the application folder.
        var updates = Path.Combine(applicationFolder, "Updates", destinationChannel);
        Directory.CreateDirectory(updates);
        var installer = Path.Combine(updates, release.FileName);
        // An existing file with the published size and hash is reused without downloading; a
        // mismatched one is later overwritten by the move.
        if (File.Exists(installer) && await VerifyHashAsync(installer, release, token))
        {
            progress?.Report(100);
            return installer;
        }

        // Writing to a side file keeps a partial download from ever sitting at the installer path,
        // and the finally block removes that file on any failure.
        var temporary = installer + ".download";
        try
        {
            using var linkRequest = new HttpRequestMessage(HttpMethod.Get, downloadUrl);
            // ResponseHeadersRead lets the declared length be checked before the body is streamed.
            using var linkResponse = await http.SendAsync(
                linkRequest, HttpCompletionOption.ResponseHeadersRead, token);
            linkResponse.EnsureSuccessStatusCode();
            // A missing Content-Length is allowed, and the loop below enforces the size instead.
            if (linkResponse.Content.Headers.ContentLength is { } contentLength
                && contentLength != release.SizeBytes)
            {
                throw new InvalidDataException("Bộ cài không đúng kích thước công bố.");
            }
            await using var input = await linkResponse.Content.ReadAsStreamAsync(token);
            await using (var output = new FileStream(
                temporary, FileMode.Create, FileAccess.Write, FileShare.None, 131072, FileOptions.Asynchronous))
            {
                var buffer = new byte[131072];
                long received = 0;
                int count;
                while ((count = await input.ReadAsync(buffer, token)) > 0)
                {
                    received += count;
                    // Stops as soon as more bytes than published arrive, so nothing is written
                    // past SizeBytes.
                    if (received > release.SizeBytes)
                        throw new InvalidDataException("Bộ cài lớn hơn kích thước công bố.");
                    await output.WriteAsync(buffer.AsMemory(0, count), token);
                    // Reports a percentage: 65,536 bytes received of 131,072 reports 50.
                    progress?.Report(received * 100d / release.SizeBytes);
                }
                // The output stream is disposed when this block ends, before hashing reopens the
                // file for reading.
                if (received != release.SizeBytes)
                    throw new InvalidDataException("Bộ cài tải về chưa đầy đủ.");
            }
            if (!await VerifyHashAsync(temporary, release, token))
                throw new InvalidDataException("Bộ cài không khớp mã kiểm tra SHA-256.");
            // Overwrite replaces a stale installer that failed the earlier hash check.
            File.Move(temporary, installer, true);
            return installer;
        }
        finally
        {
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    /// <summary>
    /// The size is compared first, so a file of the wrong length is rejected without hashing. The
    /// hex digest is compared case-insensitively, so both upper-case and lower-case published
    /// hashes match.
    /// </summary>
    public static async Task<bool> VerifyHashAsync(string path, AppRelease release, CancellationToken token = default)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != release.SizeBytes)
            return false;
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, token);
        return string.Equals(Convert.ToHexString(hash), release.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private sealed record DownloadLink(string Url);
}
