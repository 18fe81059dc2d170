// Stand-in for the backend's recording archive and its file storage: resumable uploads (served on
// this server under the storage upload path), verification, cloud listing, download, delete,
// display names and share links. Files really live under <data folder>/recordings/<user>/<archive>.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace LiveTranslate.StandIn;

internal static class BackendRecordings
{
    private const string Bucket = "standin-recordings";
    private const int ArchivePageSize = 100;
    private const int FilePageSize = 500;
    private static readonly object MetaGate = new();
    private static readonly ConcurrentDictionary<string, Upload> Uploads = new(StringComparer.Ordinal);

    private sealed class Upload
    {
        public required string UserId, RelativePath, PartPath;
        public required Guid ArchiveId;
        public required long SizeBytes;
        public long Received;
    }

    private sealed record UploadRequest(Guid ArchiveId, string? RelativePath, long SizeBytes, string? Sha256);
    private sealed record UploadTicket(bool AlreadyUploaded, string? SessionUri, string ObjectPath);
    private sealed record UploadCheck(bool Uploaded, string ObjectPath);
    private sealed record StoredObject(string Name, string Bucket, long Size);
    private sealed record CloudArchive(Guid ArchiveId, DateTimeOffset? UploadedAtUtc);
    private sealed record CloudArchivePage(CloudArchive[] Archives, string? NextPageToken);
    private sealed record CloudFile(string RelativePath, long SizeBytes, string Sha256);
    private sealed record CloudFilePage(CloudFile[] Files, string? NextPageToken);
    private sealed record DisplayName(Guid ArchiveId, string Name);
    private sealed record DisplayNameRequest(string? Name);
    private sealed record Share(Guid ArchiveId, bool Enabled, string? Url);
    private sealed record ArchiveMeta(string? DisplayName, string? ShareToken);

    public static void Map(WebApplication app, string root)
    {
        Directory.CreateDirectory(root);
        var parts = Path.Combine(root, ".uploads");
        Directory.CreateDirectory(parts);

        app.MapPost("/api/recordings/upload/init", (HttpRequest request, UploadRequest body) =>
        {
            if (BackendStandIn.Caller(request) is not { } account) return BackendStandIn.Unauthorized();
            if (Relative(body.RelativePath) is not { } relative || body.SizeBytes <= 0 || string.IsNullOrWhiteSpace(body.Sha256))
                return BackendStandIn.Error(400, "INVALID_REQUEST", "Yêu cầu tải lên không hợp lệ.");
            var objectPath = ObjectPath(account, body.ArchiveId, relative);
            if (Matches(FilePath(root, account, body.ArchiveId, relative), body.SizeBytes, body.Sha256))
                return Results.Json(new UploadTicket(true, null, objectPath));
            var id = SignInAccounts.NewToken();
            Uploads[id] = new Upload
            {
                UserId = account.UserId, ArchiveId = body.ArchiveId, RelativePath = relative, SizeBytes = body.SizeBytes,
                PartPath = Path.Combine(parts, id + ".part")
            };
            File.WriteAllBytes(Uploads[id].PartPath, []);
            var sessionUri = $"{BackendStandIn.BaseUrl(request)}/upload/storage/v1/b/{Bucket}/o?uploadType=resumable&upload_id={id}";
            return Results.Json(new UploadTicket(false, sessionUri, objectPath));
        });

        // The storage side of a resumable upload: the session URI is the only credential, as with
        // the real storage service; each PUT carries "Content-Range: bytes a-b/total".
        app.MapPut("/upload/storage/v1/b/{bucket}/o", async (HttpRequest request, string bucket, [FromQuery(Name = "upload_id")] string? uploadId) =>
        {
            if (bucket != Bucket || uploadId is null || !Uploads.TryGetValue(uploadId, out var upload)) return Results.NotFound();
            if (!ContentRangeHeaderValue.TryParse(request.Headers.ContentRange.ToString(), out var range) ||
                range.From is not { } from || range.To is not { } to || range.Length != upload.SizeBytes)
                return Results.BadRequest();
            using var content = new MemoryStream();
            await request.Body.CopyToAsync(content);
            lock (upload)
            {
                if (from != upload.Received || to - from + 1 != content.Length || to >= upload.SizeBytes)
                    return Results.StatusCode(StatusCodes.Status400BadRequest);
                using (var part = new FileStream(upload.PartPath, FileMode.Append, FileAccess.Write))
                    content.WriteTo(part);
                upload.Received = to + 1;
                if (upload.Received < upload.SizeBytes)
                {
                    request.HttpContext.Response.Headers["Range"] = $"bytes=0-{to}";
                    return Results.StatusCode(StatusCodes.Status308PermanentRedirect);
                }
                var target = FilePath(root, upload.UserId, upload.ArchiveId, upload.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(upload.PartPath, target, true);
                Uploads.TryRemove(uploadId, out _);
                // Cloud Storage answers the final chunk with the full object resource, where size
                // is a decimal string. This stub returns only name, bucket and size, with size as
                // a JSON number.
                return Results.Json(new StoredObject($"recordings/{upload.UserId}/{upload.ArchiveId:N}/{upload.RelativePath}", Bucket, upload.SizeBytes));
            }
        });

        app.MapPost("/api/recordings/upload/verify", (HttpRequest request, UploadRequest body) =>
        {
            if (BackendStandIn.Caller(request) is not { } account) return BackendStandIn.Unauthorized();
            if (Relative(body.RelativePath) is not { } relative || string.IsNullOrWhiteSpace(body.Sha256))
                return BackendStandIn.Error(400, "INVALID_REQUEST", "Yêu cầu kiểm tra không hợp lệ.");
            return Results.Json(new UploadCheck(Matches(FilePath(root, account, body.ArchiveId, relative), body.SizeBytes, body.Sha256),
                ObjectPath(account, body.ArchiveId, relative)));
        });

        app.MapGet("/api/recordings/cloud/archives", (HttpRequest request, string? pageToken) =>
        {
            if (BackendStandIn.Caller(request) is not { } account) return BackendStandIn.Unauthorized();
            if (Offset(pageToken) is not { } offset) return BackendStandIn.Error(400, "INVALID_PAGE", "Trang không hợp lệ.");
            var archives = Archives(root, account.UserId)
                .Select(id => new CloudArchive(id, Files(root, account.UserId, id).Max(file => (DateTimeOffset?)new DateTimeOffset(file.LastWriteTimeUtc))))
                .OrderByDescending(archive => archive.UploadedAtUtc).ToArray();
            var page = archives.Skip(offset).Take(ArchivePageSize).ToArray();
            return Results.Json(new CloudArchivePage(page, offset + page.Length < archives.Length ? (offset + page.Length).ToString() : null));
        });

        app.MapGet("/api/recordings/cloud/{archiveId:guid}/files", (HttpRequest request, Guid archiveId, string? pageToken) =>
        {
            if (BackendStandIn.Caller(request) is not { } account) return BackendStandIn.Unauthorized();
            if (Offset(pageToken) is not { } offset) return BackendStandIn.Error(400, "INVALID_PAGE", "Trang không hợp lệ.");
            var files = Files(root, account.UserId, archiveId);
            if (files.Length == 0) return BackendStandIn.Error(404, "RECORDING_NOT_FOUND", "Không tìm thấy bản ghi.");
            var filesFolder = FilesFolder(root, account.UserId, archiveId);
            var page = files.Skip(offset).Take(FilePageSize)
                .Select(file => new CloudFile(Path.GetRelativePath(filesFolder, file.FullName).Replace(Path.DirectorySeparatorChar, '/'), file.Length, Sha256(file.FullName)))
                .ToArray();
            return Results.Json(new CloudFilePage(page, offset + page.Length < files.Length ? (offset + page.Length).ToString() : null));
        });

        app.MapGet("/api/recordings/cloud/{archiveId:guid}/file", async (HttpRequest request, Guid archiveId, string? path, long offset, int length) =>
        {
            if (BackendStandIn.Caller(request) is not { } account) return BackendStandIn.Unauthorized();
            if (Relative(path) is not { } relative || offset < 0 || length <= 0 || length > 8 * 1024 * 1024)
                return BackendStandIn.Error(400, "INVALID_REQUEST", "Yêu cầu tải về không hợp lệ.");
            var file = new FileInfo(FilePath(root, account, archiveId, relative));
            if (!file.Exists) return BackendStandIn.Error(404, "RECORDING_NOT_FOUND", "Không tìm thấy tệp bản ghi.");
            if (offset + length > file.Length) return BackendStandIn.Error(416, "RANGE_NOT_SATISFIABLE", "Đoạn yêu cầu vượt quá tệp.");
            var bytes = new byte[length];
            await using (var stream = file.OpenRead())
            {
                stream.Position = offset;
                await stream.ReadExactlyAsync(bytes);
            }
            return Results.Bytes(bytes, "application/octet-stream");
        });

        app.MapDelete("/api/recordings/cloud/{archiveId:guid}", (HttpRequest request, Guid archiveId) =>
        {
            if (BackendStandIn.Caller(request) is not { } account) return BackendStandIn.Unauthorized();
            var folder = ArchiveFolder(root, account.UserId, archiveId);
            if (!Directory.Exists(folder)) return BackendStandIn.Error(404, "RECORDING_NOT_FOUND", "Không tìm thấy bản ghi.");
            lock (MetaGate) Directory.Delete(folder, true);
            return Results.NoContent();
        });

        app.MapGet("/api/recordings/display-names", (HttpRequest request) =>
        {
            if (BackendStandIn.Caller(request) is not { } account) return BackendStandIn.Unauthorized();
            var userFolder = Path.Combine(root, account.UserId);
            var names = !Directory.Exists(userFolder) ? [] : Directory.EnumerateDirectories(userFolder)
                .Select(folder => Guid.TryParseExact(Path.GetFileName(folder), "N", out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty)
                .Select(id => (Id: id, Meta: ReadMeta(root, account.UserId, id)))
                .Where(item => item.Meta.DisplayName is not null)
                .Select(item => new DisplayName(item.Id, item.Meta.DisplayName!)).ToArray();
            return Results.Json(names);
        });

        app.MapPut("/api/recordings/{archiveId:guid}/display-name", (HttpRequest request, Guid archiveId, DisplayNameRequest body) =>
        {
            if (BackendStandIn.Caller(request) is not { } account) return BackendStandIn.Unauthorized();
            var name = body.Name?.Trim();
            if (string.IsNullOrEmpty(name) || name.Length > 200) return BackendStandIn.Error(400, "INVALID_NAME", "Tên phiên không hợp lệ.");
            lock (MetaGate) WriteMeta(root, account.UserId, archiveId, ReadMeta(root, account.UserId, archiveId) with { DisplayName = name });
            return Results.Json(new DisplayName(archiveId, name));
        });

        app.MapGet("/api/recordings/{archiveId:guid}/share", (HttpRequest request, Guid archiveId) =>
        {
            if (BackendStandIn.Caller(request) is not { } account) return BackendStandIn.Unauthorized();
            if (Files(root, account.UserId, archiveId).Length == 0) return BackendStandIn.Error(404, "RECORDING_NOT_FOUND", "Không tìm thấy bản ghi.");
            var token = ReadMeta(root, account.UserId, archiveId).ShareToken;
            return Results.Json(new Share(archiveId, token is not null, token is null ? null : ShareUrl(request, token)));
        });

        app.MapPut("/api/recordings/{archiveId:guid}/share", (HttpRequest request, Guid archiveId) =>
        {
            if (BackendStandIn.Caller(request) is not { } account) return BackendStandIn.Unauthorized();
            if (Files(root, account.UserId, archiveId).Length == 0) return BackendStandIn.Error(404, "RECORDING_NOT_FOUND", "Không tìm thấy bản ghi.");
            string token;
            lock (MetaGate)
            {
                var meta = ReadMeta(root, account.UserId, archiveId);
                token = meta.ShareToken ?? SignInAccounts.NewToken();
                WriteMeta(root, account.UserId, archiveId, meta with { ShareToken = token });
            }
            return Results.Json(new Share(archiveId, true, ShareUrl(request, token)));
        });

        app.MapDelete("/api/recordings/{archiveId:guid}/share", (HttpRequest request, Guid archiveId) =>
        {
            if (BackendStandIn.Caller(request) is not { } account) return BackendStandIn.Unauthorized();
            if (Files(root, account.UserId, archiveId).Length == 0) return BackendStandIn.Error(404, "RECORDING_NOT_FOUND", "Không tìm thấy bản ghi.");
            lock (MetaGate) WriteMeta(root, account.UserId, archiveId, ReadMeta(root, account.UserId, archiveId) with { ShareToken = null });
            return Results.NoContent();
        });

        // The share link itself: a plain page listing the archive's files, each served back.
        app.MapGet("/shared/{token}", (HttpRequest request, string token) =>
        {
            if (Shared(root, token) is not { } shared) return Results.NotFound();
            var folder = FilesFolder(root, shared.UserId, shared.ArchiveId);
            var page = new StringBuilder($"<!doctype html><title>{WebUtility.HtmlEncode(shared.Name)}</title><h1>{WebUtility.HtmlEncode(shared.Name)}</h1><ul>");
            foreach (var file in Files(root, shared.UserId, shared.ArchiveId))
            {
                var relative = Path.GetRelativePath(folder, file.FullName).Replace(Path.DirectorySeparatorChar, '/');
                page.Append($"<li><a href=\"/shared/{token}/{string.Join('/', relative.Split('/').Select(Uri.EscapeDataString))}\">{WebUtility.HtmlEncode(relative)}</a> ({file.Length} B)</li>");
            }
            return Results.Content(page.Append("</ul>").ToString(), "text/html; charset=utf-8");
        });

        app.MapGet("/shared/{token}/{**path}", (string token, string path) =>
        {
            if (Shared(root, token) is not { } shared || Relative(path) is not { } relative) return Results.NotFound();
            var file = FilePath(root, shared.UserId, shared.ArchiveId, relative);
            if (!File.Exists(file)) return Results.NotFound();
            var type = Path.GetExtension(file).ToLowerInvariant() switch
            {
                ".wav" => "audio/wav", ".json" => "application/json", ".txt" => "text/plain; charset=utf-8", _ => "application/octet-stream"
            };
            return Results.File(file, type);
        });
    }

    /// <summary>A relative path of plain "/"-separated segments, or null when it could escape the archive.</summary>
    private static string? Relative(string? path) =>
        !string.IsNullOrWhiteSpace(path) && path.Length <= 400 && !path.Contains('\\') && !path.StartsWith('/') &&
        path.Split('/').All(segment => segment.Length > 0 && segment is not ("." or "..") && segment.IndexOfAny([':', '\0']) < 0)
            ? path : null;

    private static int? Offset(string? pageToken) =>
        string.IsNullOrEmpty(pageToken) ? 0 : int.TryParse(pageToken, out var offset) && offset >= 0 ? offset : null;

    private static string ObjectPath(SignInAccount account, Guid archiveId, string relative) =>
        $"recordings/{account.UserId}/{archiveId:N}/{relative}";

    private static string ArchiveFolder(string root, string userId, Guid archiveId) => Path.Combine(root, userId, archiveId.ToString("N"));
    private static string FilesFolder(string root, string userId, Guid archiveId) => Path.Combine(ArchiveFolder(root, userId, archiveId), "files");
    private static string FilePath(string root, SignInAccount account, Guid archiveId, string relative) => FilePath(root, account.UserId, archiveId, relative);
    private static string FilePath(string root, string userId, Guid archiveId, string relative) =>
        Path.Combine(FilesFolder(root, userId, archiveId), relative.Replace('/', Path.DirectorySeparatorChar));

    private static IEnumerable<Guid> Archives(string root, string userId)
    {
        var userFolder = Path.Combine(root, userId);
        if (!Directory.Exists(userFolder)) return [];
        return Directory.EnumerateDirectories(userFolder)
            .Select(folder => Guid.TryParseExact(Path.GetFileName(folder), "N", out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty && Files(root, userId, id).Length > 0).ToArray();
    }

    private static FileInfo[] Files(string root, string userId, Guid archiveId)
    {
        var folder = new DirectoryInfo(FilesFolder(root, userId, archiveId));
        return folder.Exists ? folder.GetFiles("*", SearchOption.AllDirectories).OrderBy(file => file.FullName, StringComparer.Ordinal).ToArray() : [];
    }

    private static bool Matches(string path, long size, string? sha256)
    {
        var file = new FileInfo(path);
        return file.Exists && file.Length == size && string.Equals(Sha256(path), sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static ArchiveMeta ReadMeta(string root, string userId, Guid archiveId)
    {
        var path = Path.Combine(ArchiveFolder(root, userId, archiveId), "archive.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<ArchiveMeta>(File.ReadAllText(path)) ?? new(null, null) : new(null, null);
    }

    private static void WriteMeta(string root, string userId, Guid archiveId, ArchiveMeta meta)
    {
        var folder = ArchiveFolder(root, userId, archiveId);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "archive.json"), JsonSerializer.Serialize(meta));
    }

    private static string ShareUrl(HttpRequest request, string token) => $"{BackendStandIn.BaseUrl(request)}/shared/{token}";

    /// <summary>The archive a share token currently opens, found by scanning the stored archives.</summary>
    private static (string UserId, Guid ArchiveId, string Name)? Shared(string root, string token)
    {
        foreach (var userFolder in Directory.EnumerateDirectories(root))
        {
            var userId = Path.GetFileName(userFolder);
            foreach (var archiveId in Archives(root, userId))
                if (ReadMeta(root, userId, archiveId) is { ShareToken: { } shared } meta && shared == token)
                    return (userId, archiveId, meta.DisplayName ?? archiveId.ToString("N"));
        }
        return null;
    }
}
