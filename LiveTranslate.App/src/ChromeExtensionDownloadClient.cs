using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using LiveTranslate.App.ViewModels;
using LiveTranslate.Core;

namespace LiveTranslate.App;

/// <summary>
/// Reads the published Chrome extension from the update storage with the signed-in user's id token:
/// a manifest naming version, ZIP file and SHA-256, then the ZIP, checked and kept in the folder.
/// </summary>
internal sealed class ChromeExtensionDownloadClient(
    HttpClient http, string folder, Func<CancellationToken, Task<string?>> idToken) : IChromeExtensionDownloadClient
{
    private static string Root => ServiceEndpoints.Storage + "/galrerel-live-trans.firebasestorage.app/updates/chrome-extension/";
    private Manifest? latest;

    public async Task<ChromeExtensionRelease?> LatestAsync(CancellationToken cancellationToken)
    {
        using var response = await GetAsync("latest.json", cancellationToken);
        latest = await response.Content.ReadFromJsonAsync<Manifest>(cancellationToken);
        if (latest is null || string.IsNullOrWhiteSpace(latest.Version) || latest.Sha256 is null
            || string.IsNullOrEmpty(latest.FileName) || Path.GetFileName(latest.FileName) != latest.FileName)
            throw new InvalidDataException("Thông tin gói tiện ích không hợp lệ.");
        return new ChromeExtensionRelease(latest.Version);
    }

    public async Task<string> DownloadAsync(ChromeExtensionRelease release, CancellationToken cancellationToken)
    {
        var manifest = latest?.Version == release.Version ? latest! : throw new InvalidDataException("Thông tin gói tiện ích không hợp lệ.");
        using var response = await GetAsync(Uri.EscapeDataString(manifest.FileName), cancellationToken);
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Gói tiện ích không khớp mã kiểm tra SHA-256.");
        if (bytes is not [(byte)'P', (byte)'K', 3, 4, ..])
            throw new InvalidDataException("Gói tiện ích không phải file ZIP.");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, manifest.FileName);
        await File.WriteAllBytesAsync(path, bytes, cancellationToken);
        return path;
    }

    private async Task<HttpResponseMessage> GetAsync(string file, CancellationToken cancellationToken)
    {
        var token = await idToken(cancellationToken);
        if (string.IsNullOrWhiteSpace(token))
            throw new UnauthorizedAccessException("Hãy đăng nhập để tải tiện ích.");
        using var request = new HttpRequestMessage(HttpMethod.Get, Root + file);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var response = await http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return response;
    }

    private sealed record Manifest(string Version, string FileName, string Sha256);
}
