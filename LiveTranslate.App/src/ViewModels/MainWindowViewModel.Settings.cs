/*
 * Stores a per-user list of cloud recordings as a JSON file and reads it back. Loading returns
 * null for any missing, unreadable, foreign or malformed file, so the caller can fall back to
 * fetching the list again. Saving writes a temporary file and then moves it over the cache file,
 * so a reader never sees a half-written file.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;

using LiveTranslate.Providers.OpenAI;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveTranslate.App.ViewModels;
internal sealed record CloudRecordingCacheEntry(
    Guid ArchiveId,
    DateTimeOffset? UploadedAtUtc,
    CloudRecordingListSummary? Summary,
    string? DisplayName);

internal sealed record CloudRecordingCacheDocument(
    int SchemaVersion,
    string UserId,
    CloudRecordingCacheEntry[]? Entries);

internal sealed class CloudRecordingListCache
{
    private const int CurrentSchemaVersion = 1;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };
    private readonly string path;
    private string userId;

    public CloudRecordingListCache(string rootDirectory, string userId)
    {
        this.userId = userId;
        // The file name is the uppercase hex SHA-256 of the UTF-8 user id, which keeps the raw id
        // out of the path. It gives each user a separate file.
        path = Path.Combine(
            rootDirectory,
            "CloudRecordingCache",
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(this.userId))) + ".json");
    }

    public async Task<CloudRecordingCacheEntry[]?> LoadAsync(
        CancellationToken token = default)
    {
        try
        {
            if (!File.Exists(path)) return null;
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 64 * 1024,
                options: FileOptions.Asynchronous);
            var document = await JsonSerializer.DeserializeAsync<
                CloudRecordingCacheDocument>(stream, JsonOptions, token);
            // All entries are discarded if any one fails a check. Checks cover schema version, a
            // user id that differs from the stored one, null entries, more than 10,000 entries, an
            // empty ArchiveId, and a summary whose Sources list is null or holds a null or invalid
            // source. For a null list the null-conditional yields null, and null != false is true,
            // so it is rejected.
            if (document?.SchemaVersion != CurrentSchemaVersion
                || document.UserId != userId
                || document.Entries is null
                || document.Entries.Length > 10_000
                || document.Entries.Any(static item =>
                    item.ArchiveId == Guid.Empty
                    || (item.Summary is not null
                        && item.Summary.Sources?.Any(static source =>
                            source is null || !source.IsValid) != false)))
                return null;
            // Duplicate archive ids keep their first occurrence in file order.
            return document.Entries.DistinctBy(static item => item.ArchiveId).ToArray();
        }
        catch (Exception exception)
            when (exception is IOException
                or UnauthorizedAccessException
                or JsonException)
        {
            return null;
        }
    }

    public async Task SaveAsync(
        CloudRecordingCacheEntry[] entries,
        CancellationToken token = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A random suffix lets concurrent saves avoid clashing, and FileMode.CreateNew refuses to
        // overwrite an existing file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                options: FileOptions.Asynchronous))
                await JsonSerializer.SerializeAsync(
                    stream,
                    new CloudRecordingCacheDocument(
                        CurrentSchemaVersion,
                        userId,
                        entries),
                    JsonOptions,
                    token);
            // Moving the finished file over the old one replaces it in one step. The stream is
            // closed before this by the using block above.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // This only finds a file if the write or the move failed or was cancelled. The partial
            // temporary file is removed and the exception still propagates.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
