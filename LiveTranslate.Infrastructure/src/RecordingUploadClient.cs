/*
 * Wraps two HTTP clients for the cloud recording archive: an authenticated backend API and a
 * storage endpoint that receives file bytes. Backend calls send the caller's ID token as a Bearer
 * header. They cover share state, display names, deletion, paged listings, ranged downloads and
 * the upload init/verify handshake. StartAsync returns a ticket whose SessionUri, when the file is
 * not already uploaded, is what UploadAsync takes and fills in ChunkSize pieces. VerifyAsync posts
 * the same archive, path, size and hash to ask the backend whether the upload is recorded. Backend
 * HTTP failures surface as IOException, and missing or malformed replies as InvalidDataException.
 */
using LiveTranslate.Core;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace LiveTranslate.Infrastructure;

/// <summary>Giao dịch backend/Storage cho cloud archive.</summary>
public sealed class RecordingUploadClient
{
    /// <summary>
    /// Case-insensitive matching lets lower-camel JSON property names from the server bind to the
    /// PascalCase response types.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// 8 MiB, or 8,388,608 bytes, shared by three limits: the upload chunk, the largest length
    /// DownloadCloudChunkAsync accepts, and the upload FileStream buffer.
    /// </summary>
    private const int ChunkSize = 8 * 1024 * 1024;

    /// <summary>
    /// Used for every backend API call; only UploadAsync sends through _storage, and this class
    /// sets no Authorization header on those requests.
    /// </summary>
    private readonly HttpClient _backend;
    private readonly HttpClient _storage;
    /// <summary>
    /// Only BackendUrl is read here, as the base for every backend path.
    /// </summary>
    private readonly FirebaseClientOptions _options;

    public RecordingUploadClient(HttpClient backend, HttpClient storage, FirebaseClientOptions options)
    {
        _backend = backend;
        _storage = storage;
        _options = options;
    }

    /// <summary>
    /// A JSON body of null throws rather than returning null, so callers always get a share state.
    /// </summary>
    public async Task<RecordingShareResponse> GetShareAsync(string idToken, Guid archiveId, CancellationToken token)
    {
        using var request = AuthorizedGet($"/api/recordings/{archiveId:D}/share", idToken);
        using var response = await _backend.SendAsync(request, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<RecordingShareResponse>(JsonOptions, token).ConfigureAwait(false)
               ?? throw new InvalidDataException("Máy chủ không trả về trạng thái chia sẻ.");
    }

    /// <summary>
    /// The PUT carries no body; its reply is deserialized as the same share response type as
    /// GetShareAsync.
    /// </summary>
    public async Task<RecordingShareResponse> EnableShareAsync(string idToken, Guid archiveId, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, _options.BackendUrl.TrimEnd('/') + $"/api/recordings/{archiveId:D}/share");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        using var response = await _backend.SendAsync(request, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<RecordingShareResponse>(JsonOptions, token).ConfigureAwait(false)
               ?? throw new InvalidDataException("Máy chủ không trả về liên kết chia sẻ.");
    }

    /// <summary>
    /// Only the status is checked; any response body is ignored.
    /// </summary>
    public async Task DisableShareAsync(string idToken, Guid archiveId, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, _options.BackendUrl.TrimEnd('/') + $"/api/recordings/{archiveId:D}/share");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        using var response = await _backend.SendAsync(request, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
    }

    /// <summary>
    /// An empty JSON array is returned as an empty list; only a literal null body throws.
    /// </summary>
    public async Task<IReadOnlyList<RecordingDisplayNameResponse>> ListDisplayNamesAsync(
        string idToken,
        CancellationToken token)
    {
        using var request = AuthorizedGet("/api/recordings/display-names", idToken);
        using var response = await _backend.SendAsync(request, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        return await response.Content
                   .ReadFromJsonAsync<RecordingDisplayNameResponse[]>(JsonOptions, token)
                   .ConfigureAwait(false)
               ?? throw new InvalidDataException("Máy chủ không trả về danh sách tên phiên.");
    }

    /// <summary>
    /// The name is sent as the only property of an anonymous JSON object, and the server's echoed
    /// record is returned.
    /// </summary>
    public async Task<RecordingDisplayNameResponse> SetDisplayNameAsync(
        string idToken,
        Guid archiveId,
        string name,
        CancellationToken token)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Put,
            _options.BackendUrl.TrimEnd('/') + $"/api/recordings/{archiveId:D}/display-name")
        {
            Content = JsonContent.Create(new { Name = name })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        using var response = await _backend.SendAsync(request, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        return await response.Content
                   .ReadFromJsonAsync<RecordingDisplayNameResponse>(JsonOptions, token)
                   .ConfigureAwait(false)
               ?? throw new InvalidDataException("Máy chủ không xác nhận tên phiên.");
    }

    /// <summary>
    /// This targets the /cloud/ route, which is separate from the /share route used by
    /// DisableShareAsync.
    /// </summary>
    public async Task DeleteCloudArchiveAsync(
        string idToken,
        Guid archiveId,
        CancellationToken token)
    {
        using var request = new HttpRequestMessage(
            HttpMethod.Delete,
            _options.BackendUrl.TrimEnd('/') + $"/api/recordings/cloud/{archiveId:D}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        using var response = await _backend.SendAsync(request, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
    }

    public async Task<RecordingUploadTicket> StartAsync(
        string idToken,
        Guid archiveId,
        string relativePath,
        long size,
        string sha256,
        CancellationToken token)
    {
        using var message = AuthorizedPost(
            "/api/recordings/upload/init",
            idToken,
            new UploadRequest(archiveId, relativePath, size, sha256));
        using var response = await _backend.SendAsync(message, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        var ticket = await response.Content.ReadFromJsonAsync<RecordingUploadTicket>(JsonOptions, token).ConfigureAwait(false)
                     ?? throw new InvalidDataException("Máy chủ không trả về phiên tải lên.");
        // The session URI is checked only when an upload is still needed. When AlreadyUploaded is
        // true, SessionUri is returned unchecked and may be null. Otherwise it must be absolute,
        // share the scheme and authority of ServiceEndpoints.Storage, and sit under
        // /upload/storage/v1/b/, the same rule UploadAsync applies again.
        if (!ticket.AlreadyUploaded &&
            (ticket.SessionUri is null ||
             !Uri.TryCreate(ticket.SessionUri, UriKind.Absolute, out var serverUri) ||
             serverUri.Scheme != new Uri(ServiceEndpoints.Storage).Scheme ||
             serverUri.Authority != new Uri(ServiceEndpoints.Storage).Authority ||
             !serverUri.AbsolutePath.StartsWith("/upload/storage/v1/b/", StringComparison.Ordinal)))
            throw new InvalidDataException("Máy chủ trả về URL tải lên không hợp lệ.");
        return ticket;
    }

    /// <summary>
    /// Unlike the other calls, a null body gives false instead of throwing, so a missing answer
    /// reads as not uploaded.
    /// </summary>
    public async Task<bool> VerifyAsync(
        string idToken,
        Guid archiveId,
        string relativePath,
        long size,
        string sha256,
        CancellationToken token)
    {
        using var message = AuthorizedPost(
            "/api/recordings/upload/verify",
            idToken,
            new UploadRequest(archiveId, relativePath, size, sha256));
        using var response = await _backend.SendAsync(message, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        var check = await response.Content.ReadFromJsonAsync<RecordingUploadCheck>(JsonOptions, token).ConfigureAwait(false);
        return check?.Uploaded ?? false;
    }

    public async Task<CloudArchivePage> ListCloudArchivesAsync(string idToken, string? pageToken, CancellationToken token)
    {
        // A null or whitespace page token fetches the first page with no query string.
        using var request = AuthorizedGet("/api/recordings/cloud/archives" + PageQuery(pageToken), idToken);
        using var response = await _backend.SendAsync(request, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<CloudArchivePage>(JsonOptions, token).ConfigureAwait(false)
               ?? throw new InvalidDataException("Máy chủ không trả về danh sách bản ghi.");
    }

    public async Task<CloudFilePage> ListCloudFilesAsync(
        string idToken,
        Guid archiveId,
        string? pageToken,
        CancellationToken token)
    {
        using var request = AuthorizedGet(
            $"/api/recordings/cloud/{archiveId:D}/files" + PageQuery(pageToken),
            idToken);
        using var response = await _backend.SendAsync(request, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<CloudFilePage>(JsonOptions, token).ConfigureAwait(false)
               ?? throw new InvalidDataException("Máy chủ không trả về danh sách tệp bản ghi.");
    }

    /// <summary>
    /// Returns exactly length bytes starting at offset. The bounds check reports nameof(length)
    /// even when offset is the bad value. For example, length 8,388,608 passes and 8,388,609
    /// throws.
    /// </summary>
    public async Task<byte[]> DownloadCloudChunkAsync(string idToken, Guid archiveId, string relativePath, long offset, int length, CancellationToken token)
    {
        if (length <= 0 || length > ChunkSize || offset < 0)
            throw new ArgumentOutOfRangeException(nameof(length));
        var path = $"/api/recordings/cloud/{archiveId:D}/file?path={Uri.EscapeDataString(relativePath)}&offset={offset}&length={length}";
        using var request = AuthorizedGet(path, idToken);
        // ResponseHeadersRead returns once headers arrive, so Content-Length can be checked before
        // the body is read.
        using var response = await _backend.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        // A declared size that differs fails early. With no Content-Length, the exact read and the
        // extra-byte probe below do the checking.
        if (response.Content.Headers.ContentLength is { } declared &&
            declared != length)
            throw new InvalidDataException("Bản ghi tải về có kích thước không đúng.");
        var bytes = new byte[length];
        await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        // If length is 1,000 and the server sends 999 bytes, ReadExactlyAsync hits end of stream,
        // which becomes InvalidDataException.
        try { await stream.ReadExactlyAsync(bytes, token).ConfigureAwait(false); }
        catch (EndOfStreamException) { throw new InvalidDataException("Bản ghi tải về thiếu dữ liệu."); }
        // A one-byte probe catches overlong bodies. If the server sends 1,001 bytes for length
        // 1,000, the probe reads 1 and the call throws.
        if (await stream.ReadAsync(new byte[1], token).ConfigureAwait(false) != 0)
            throw new InvalidDataException("Bản ghi tải về thừa dữ liệu.");
        return bytes;
    }

    public async Task UploadAsync(
        string sessionUri,
        string filePath,
        long expectedBytes,
        IProgress<long>? progress,
        CancellationToken token)
    {
        // Refuses any session URI that is not on the storage root (HTTPS storage.googleapis.com
        // unless the settings point elsewhere) under
        // /upload/storage/v1/b/, the same rule StartAsync applies, so the file bytes only go to
        // that upload endpoint even when the caller passes a stored or reused URI.
        if (!Uri.TryCreate(sessionUri, UriKind.Absolute, out var target) ||
            target.Scheme != new Uri(ServiceEndpoints.Storage).Scheme ||
            target.Authority != new Uri(ServiceEndpoints.Storage).Authority ||
            !target.AbsolutePath.StartsWith("/upload/storage/v1/b/", StringComparison.Ordinal))
        {
            throw new InvalidDataException("URL tải lên không hợp lệ.");
        }

        await using var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            ChunkSize, FileOptions.Asynchronous | FileOptions.SequentialScan);
        // expectedBytes of zero or less also throws, so an empty file cannot be sent through this
        // method.
        if (file.Length != expectedBytes || expectedBytes <= 0)
            throw new IOException("Tệp bản ghi đã thay đổi kích thước.");
        // The same buffer is reused for every chunk; each PUT is awaited before the next read
        // overwrites it.
        var buffer = new byte[ChunkSize];
        long offset = 0;
        while (offset < expectedBytes)
        {
            token.ThrowIfCancellationRequested();
            // Full chunks until the tail. For 20,000,000 bytes the sizes are 8,388,608, 8,388,608,
            // then 3,222,784.
            var read = (int)Math.Min(buffer.Length, expectedBytes - offset);
            await file.ReadExactlyAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            using var message = new HttpRequestMessage(HttpMethod.Put, target);
            message.Content = new ByteArrayContent(buffer, 0, read);
            // Content-Range is inclusive. The second chunk of the 20,000,000-byte example is sent
            // as bytes 8388608-16777215/20000000.
            message.Content.Headers.ContentRange = new ContentRangeHeaderValue(offset, offset + read - 1, expectedBytes);
            using var response = await _storage.SendAsync(message, token).ConfigureAwait(false);
            var last = offset + read == expectedBytes;
            // A non-final chunk must get 308 Permanent Redirect; the final chunk must get 200 or
            // 201. Any other status aborts with the numeric code in the message.
            if (last
                ? response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.Created)
                : response.StatusCode is not HttpStatusCode.PermanentRedirect)
                throw new IOException($"Storage từ chối đoạn tải lên (HTTP {(int)response.StatusCode}).");
            // When storage returns a Range header after a non-final chunk, it must confirm every
            // byte through the current chunk, for example bytes=0-8388607 after the first chunk. A
            // missing header is accepted.
            if (!last && response.Headers.TryGetValues("Range", out var ranges) &&
                ranges.FirstOrDefault() != $"bytes=0-{offset + read - 1}")
                throw new IOException("Storage xác nhận kích thước đoạn tải lên không khớp.");
            offset += read;
            // Progress reports the running total of bytes acknowledged, not the size of each
            // chunk.
            progress?.Report(offset);
        }

        // The length is compared again after the last chunk, so a size change during the upload
        // fails the call even though storage has accepted every piece.
        if (file.Length != expectedBytes) throw new IOException("Tệp bản ghi đã thay đổi trong lúc tải lên.");
    }

    private HttpRequestMessage AuthorizedPost<T>(string path, string idToken, T body) => new(HttpMethod.Post, _options.BackendUrl.TrimEnd('/') + path)
    {
        Content = JsonContent.Create(body),
        Headers = { Authorization = new AuthenticationHeaderValue("Bearer", idToken) }
    };

    private HttpRequestMessage AuthorizedGet(string path, string idToken) => new(HttpMethod.Get, _options.BackendUrl.TrimEnd('/') + path)
    {
        Headers = { Authorization = new AuthenticationHeaderValue("Bearer", idToken) }
    };

    private static string PageQuery(string? token)
    {
        // The token is escaped so that characters such as '&' or '=' cannot split the query.
        return string.IsNullOrWhiteSpace(token) ? "" : "?pageToken=" + Uri.EscapeDataString(token);
    }

    /// <summary>
    /// The backend's error text is never surfaced. 401 and 409 get specific messages, and every
    /// other failure, including 404 and 5xx, gets the generic connection message. The body is read
    /// and discarded before the IOException is thrown.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken token)
    {
        if (response.IsSuccessStatusCode) return;
        var message = response.StatusCode switch
        {
            HttpStatusCode.Unauthorized => "Phiên đăng nhập đã hết hạn. Hãy đăng nhập lại.",
            HttpStatusCode.Conflict => "Bản ghi trên cloud khác với tệp trên máy.",
            _ => "Không kết nối được máy chủ lưu bản ghi."
        };
        await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        throw new IOException(message);
    }

    /// <summary>
    /// This is the shared JSON body for upload/init and upload/verify, so both endpoints see the
    /// same archive, path, size and hash for a file.
    /// </summary>
    private sealed record UploadRequest(Guid ArchiveId, string RelativePath, long SizeBytes, string Sha256);
}
