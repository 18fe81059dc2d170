/*
 * Keeps a JSON index of recording archive folders found under a root and an optional legacy root,
 * so the list can be shown without rereading every folder each time. Every public operation runs
 * one at a time behind a semaphore. Each one reads the saved index and rebuilds it from the
 * folders when the index is missing or rejected. Each write goes to a temporary file that then
 * replaces index.json. A rebuild reuses cached entries labelled "Đã lưu" unless a full scan is
 * asked for or the folder is the active archive, and it tries to recover partial WAV captures in
 * interrupted archives.
 */
using System.IO;
using System.Security;
using System.Text.Json;
using Avalonia.Media;
using LiveTranslate.ChromeBridge;
using LiveTranslate.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using LiveTranslate.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Security.Windows;

namespace LiveTranslate.App.ViewModels;

/// <summary>
/// SampleRate and Channels default to zero, IsCloud to false and Source to null when a caller
/// leaves them out.
/// </summary>
sealed record RecordingReviewClip(string Path, bool IsSource, string Language, DateTimeOffset StartedAtUtc, TimeSpan Duration, long SizeBytes, int SampleRate = 0, int Channels = 0, bool IsCloud = false, RecordingAudioSourceMetadata? Source = null);

internal sealed partial class RecordingArchiveIndex
{
    /// <summary>
    /// ReadIndex rejects any document whose SchemaVersion differs, so changing this value forces a
    /// rebuild from the folders.
    /// </summary>
    private const int CurrentSchemaVersion = 2;
    /// <summary>
    /// A single permit lets only one operation at a time read or write index.json.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly string rootPath;
    private readonly string? legacyPath;

    public RecordingArchiveIndex(string root, string? legacyRoot)
    {
        rootPath = Path.GetFullPath(root);
        // A blank legacy root becomes null, which turns off legacy enumeration and makes every
        // SamePath check against it false.
        legacyPath = string.IsNullOrWhiteSpace(legacyRoot) ? null : Path.GetFullPath(legacyRoot);
    }

    private string IndexPath => Path.Combine(rootPath, "index.json");

    public Task<IReadOnlyList<RecordingArchiveItem>> InitializeAsync(string? activeArchive = null, CancellationToken token = default) =>
        WithGateAsync(() => ReconcileCoreAsync(false, activeArchive, token), token);

    public Task<IReadOnlyList<RecordingArchiveItem>> RefreshAsync(string? activeArchive = null, CancellationToken token = default) =>
        WithGateAsync(() => ReconcileCoreAsync(true, activeArchive, token), token);

    public Task<IReadOnlyList<RecordingArchiveItem>> LoadAsync(string? activeArchive = null, CancellationToken token = default) =>
        WithGateAsync(async () => ReadIndex() ?? await ReconcileCoreAsync(false, activeArchive, token), token);

    public Task UpdateArchiveAsync(string directory, string? activeArchive = null, CancellationToken token = default) =>
        WithGateAsync(async () =>
        {
            var cached = ReadIndex() ?? await ReconcileCoreAsync(false, activeArchive, token);
            var archives = cached.ToList();
            var path = Path.GetFullPath(directory);
            // Dropping any entry for this folder first keeps it in the list at most once. If the
            // folder is gone or not allowed, its entry stays removed.
            archives.RemoveAll(item => item.DirectoryPath.Equals(path, StringComparison.OrdinalIgnoreCase));

            if (IsAllowedArchive(path) && Directory.Exists(path))
            {
                var updated = RecordingArchiveCatalog.ReadOne(path, IsLegacy(path), activeArchive, token);
                if (updated is not null)
                    archives.Add(updated);
            }

            // The list is not re-sorted, so a re-added entry ends up last in the saved file.
            await SaveAsync(archives, token);
            return true;
        }, token);

    private async Task<T> WithGateAsync<T>(Func<Task<T>> action, CancellationToken token)
    {
        // The wait happens before the try, so a cancelled wait throws without releasing a permit
        // it never took.
        await gate.WaitAsync(token);
        try { return await action(); }
        finally { gate.Release(); }
    }

    private async Task<IReadOnlyList<RecordingArchiveItem>> ReconcileCoreAsync(bool fullScan, string? activeArchive, CancellationToken token)
    {
        var cached = (ReadIndex() ?? []).ToDictionary(item => item.DirectoryPath, StringComparer.OrdinalIgnoreCase);
        var result = new List<RecordingArchiveItem>();
        foreach (var directory in EnumerateArchiveDirectories())
        {
            token.ThrowIfCancellationRequested();
            // Example: in an incremental scan, a folder that is not active and is cached as "Đã
            // lưu" is reused without reading it again.
            if (!fullScan && !SamePath(directory, activeArchive)
                && cached.TryGetValue(directory, out var previous)
                && previous.StatusLabel == "Đã lưu")
            {
                result.Add(previous);
                continue;
            }

            var item = RecordingArchiveCatalog.ReadOne(directory, IsLegacy(directory), activeArchive, token);
            if (item is not null)
            {
                // The active archive is skipped here because it may still be being written.
                if (!SamePath(directory, activeArchive) && item.StatusLabel is "Bị gián đoạn" or "Chưa hoàn chỉnh")
                {
                    await RecoverPartialWavesAsync(item, token);
                    // The folder is read again so the item lists the recovered files. The earlier
                    // item is kept if that read returns null.
                    item = RecordingArchiveCatalog.ReadOne(directory, IsLegacy(directory), activeArchive, token) ?? item;
                }
                result.Add(item);
            }
        }

        // Sorts newest first, and items with a null StartedAtUtc go last.
        result.Sort((a, b) => Nullable.Compare(b.StartedAtUtc, a.StartedAtUtc));
        // Only folders found in this pass are saved, so entries for deleted folders drop out of
        // the index.
        await SaveAsync(result, token);
        return result;
    }

    private async Task RecoverPartialWavesAsync(RecordingArchiveItem item, CancellationToken token)
    {
        foreach (var file in item.Files.Where(file => file.RelativePath.EndsWith(".partial.wav", StringComparison.OrdinalIgnoreCase)))
        {
            token.ThrowIfCancellationRequested();
            var full = Path.GetFullPath(Path.Combine(item.DirectoryPath, file.RelativePath));
            // A relative path that climbs out of the archive, such as "..\x.partial.wav", is
            // skipped.
            if (!full.StartsWith(item.DirectoryPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                continue;
            // Example: "a\b.partial.wav" maps to "a\b.recovered.wav". An existing output means the
            // file was already recovered, so it is not recovered again.
            var output = full[..^".partial.wav".Length] + ".recovered.wav";
            if (File.Exists(output)) continue;
            try { await PartialWaveRecovery.RecoverCopyAsync(full, token); }
            catch (OperationCanceledException) { throw; }
            catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                // The raw file remains visible; one damaged capture must not hide other archives.
            }
        }
    }

    private IEnumerable<string> EnumerateArchiveDirectories()
    {
        // Distinct stops a folder from being scanned twice when the legacy root is the same as the
        // root.
        foreach (var parent in new[] { rootPath, legacyPath }.Where(path => path is not null).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(parent!))
                continue;
            IEnumerable<string> candidates;
            // ToArray lists the whole directory inside the try, so listing errors are caught here
            // and that parent is skipped.
            try { candidates = Directory.EnumerateDirectories(parent!).ToArray(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { continue; }

            foreach (var candidate in candidates)
            {
                if (!IsAllowedArchive(candidate))
                    continue;
                // A recording archive must be a normal directory. A matching name alone
                // must not expose paths through a junction or symbolic link.
                try
                {
                    var attributes = File.GetAttributes(candidate);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        continue;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    continue;
                }
                yield return candidate;
            }
        }
    }

    private bool IsAllowedArchive(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return false;
        string full;
        try { full = Path.GetFullPath(directory); }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        { return false; }

        var parent = Path.GetDirectoryName(full);
        // Only direct children of the root or the legacy root qualify, and deeper folders are
        // rejected.
        if (!SamePath(parent, rootPath) && !SamePath(parent, legacyPath))
            return false;
        var name = Path.GetFileName(full);
        // Accepts a 32-digit hex GUID name, or the same GUID after the "session-recording-"
        // prefix.
        return Guid.TryParseExact(name, "N", out _)
            || (name.StartsWith("session-recording-", StringComparison.OrdinalIgnoreCase)
                && Guid.TryParseExact(name["session-recording-".Length..], "N", out _));
    }

    /// <summary>
    /// A prefixed folder counts as legacy even when it sits under the current root.
    /// </summary>
    private bool IsLegacy(string path) =>
        SamePath(Path.GetDirectoryName(path), legacyPath) || Path.GetFileName(path).StartsWith("session-recording-", StringComparison.OrdinalIgnoreCase);

    private static bool SamePath(string? first, string? second) =>
        first is not null && second is not null && Path.GetFullPath(first).Equals(Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);

    private async Task SaveAsync(IEnumerable<RecordingArchiveItem> archives, CancellationToken token)
    {
        Directory.CreateDirectory(rootPath);
        // A unique name in the same directory lets File.Move replace the index without copying
        // across volumes.
        var temporary = Path.Combine(rootPath, ".index-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(new IndexDocument(CurrentSchemaVersion, archives.ToArray()), JsonOptions);
            await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await file.WriteAsync(bytes, token);
                await file.FlushAsync(token);
                // Forces the bytes to disk before the move, so the index that gets swapped in is
                // complete.
                file.Flush(flushToDisk: true);
            }
            // Cancelling after the write leaves the old index in place, and the finally block
            // removes the temporary file.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, IndexPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so only a failed or
            // cancelled save deletes it.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    private sealed record IndexDocument(int SchemaVersion, RecordingArchiveItem[] Archives);
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The saved index, or null when it is missing, unreadable, of another schema version, or holds
    /// any entry that fails the trust checks; the caller then rebuilds it from the folders.
    /// </summary>
    private IReadOnlyList<RecordingArchiveItem>? ReadIndex()
    {
        IndexDocument? document;
        try
        {
            if (!File.Exists(IndexPath))
                return null;
            document = JsonSerializer.Deserialize<IndexDocument>(File.ReadAllBytes(IndexPath), JsonOptions);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return null;
        }
        // A missing Archives array, another schema version or any untrusted entry rejects the
        // whole document, not just that entry.
        if (document is not { SchemaVersion: CurrentSchemaVersion, Archives: { } archives } || archives.Any(IsUntrustedEntry))
            return null;
        return archives;
    }

    private bool IsUntrustedEntry(RecordingArchiveItem? item)
    {
        if (item is null || item.Files is null || item.Sources is null)
            return true;

        // Every source must be non-null and report IsValid true.
        if (item.Sources.Any(source => source is not { IsValid: true }))
            return true;

        // An entry whose directory is outside both roots, or whose name is not an archive name,
        // causes a rebuild from the folders.
        return !IsAllowedArchive(item.DirectoryPath);
    }
}
