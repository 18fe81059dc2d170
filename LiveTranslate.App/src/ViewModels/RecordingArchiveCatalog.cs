/*
 * Builds the recordings list from archive folders on disk. Scan reads the main root and then a
 * distinct legacy root. AddRoot keeps only GUID-named folders (plain or with the
 * "session-recording-" prefix) and hands each one to ReadArchive; ReadOne does the same for a
 * single folder. ReadArchive merges each part's recording.json into a start time, duration,
 * languages, sources and status. GetFiles supplies sizes and WAV durations, and the upload record
 * supplies the cloud label. Links are skipped everywhere, cancellation is rethrown, and I/O or
 * access errors only drop the entry that caused them.
 */
using System.Collections;
using System.IO;
using System.Text.Json;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

internal static partial class RecordingArchiveCatalog
{
    /// <summary>
    /// Case-insensitive binding lets JSON keys in any casing fill these PascalCase classes; both
    /// recording.json and transcript.json are read with it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Shape of one part's recording.json, limited to the properties the catalog reads.
    /// </summary>
    private sealed class PartMetadata { public string State { get; set; } public DateTimeOffset? StartedAtUtc { get; set; } public TrackMetadata[] Tracks { get; set; } public StreamMetadata[] SelectedStreams { get; set; } public StreamMetadata[] Streams { get; set; } }
    private sealed class TrackMetadata { public StreamMetadata Stream { get; set; } public string Folder { get; set; } public string Directory { get; set; } public ResultMetadata Result { get; set; } }
    private sealed class StreamMetadata
    {
        public bool IsSource { get; set; }
        public string TargetLanguage { get; set; }
        public FormatMetadata Format { get; set; }
        /// <summary>
        /// Kept as a raw element and passed to RecordingSourceMetadata.Read; a null result from
        /// that call is not added.
        /// </summary>
        public JsonElement Source { get; set; }
    }
    private sealed class FormatMetadata { public int SampleRate { get; set; } public int Channels { get; set; } }
    private sealed class ResultMetadata { public long BytesWritten { get; set; } }
    /// <summary>
    /// The legacy root is read only when its full path differs, ignoring case, from the main root,
    /// so one folder is never listed twice. Items are ordered newest start first, and a null start
    /// sorts after every dated item; ties are ordered by path, ignoring case.
    /// </summary>
    public static IReadOnlyList<RecordingArchiveItem> Scan(string root, string? legacyRoot = null, string? activeArchive = null, CancellationToken cancellationToken = default)
    {
        var items = new List<RecordingArchiveItem>();
        AddRoot(root, false, items, activeArchive, cancellationToken);
        if (!string.IsNullOrWhiteSpace(legacyRoot) && !Path.GetFullPath(legacyRoot).Equals(Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase))
            AddRoot(legacyRoot, true, items, activeArchive, cancellationToken);
        return items.OrderByDescending(item => item.StartedAtUtc).ThenBy(item => item.DirectoryPath, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Returns null for a missing folder, a linked folder, or any I/O or access failure;
    /// cancellation still propagates to the caller.
    /// </summary>
    internal static RecordingArchiveItem? ReadOne(string directory, bool legacy, string? activeArchive = null, CancellationToken token = default)
    {
        try
        {
            // Archive discovery is intentionally shallow: never follow a link in the import/delete path.
            if (!Directory.Exists(directory) || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) return null;
            return ReadArchive(directory, legacy, activeArchive, token);
        }
        catch (OperationCanceledException) { throw; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Only direct children are considered. A "session-recording-" name marks the item legacy even
    /// under the main root.
    /// </summary>
    private static void AddRoot(string root, bool legacy, List<RecordingArchiveItem> result, string? activeArchive, CancellationToken token)
    {
        if (!Directory.Exists(root)) return;
        foreach (var directory in Directory.EnumerateDirectories(root))
        {
            token.ThrowIfCancellationRequested();
            var name = Path.GetFileName(directory);
            var isLegacyName = name.StartsWith("session-recording-", StringComparison.OrdinalIgnoreCase)
                && Guid.TryParseExact(name["session-recording-".Length..], "N", out _);
            if (!isLegacyName && !Guid.TryParseExact(name, "N", out _))
                continue;
            // A failure on one folder skips only that folder, and the loop continues with the
            // rest.
            try { if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) continue; result.Add(ReadArchive(directory, legacy || isLegacyName, activeArchive, token)); }
            catch (OperationCanceledException) { throw; }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private static RecordingArchiveItem ReadArchive(string directory, bool legacy, string? activeArchive, CancellationToken token)
    {
        // A recording.json directly in the archive folder overrides any part-* subfolders, and the
        // folder itself becomes the single part.
        var partDirs = Directory.EnumerateDirectories(directory, "part-*").Where(path => (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0).ToArray();
        // Absence of a published generation representative is meaningful. Fabricating part-0001 would report a
        // probe/move crash as complete instead of recoverably interrupted.
        if (File.Exists(Path.Combine(directory, "recording.json"))) partDirs = [directory];
        DateTimeOffset? start = null;
        var duration = 0d;
        var hasDuration = false;
        var folderDirs = new List<string>();
        var sources = new HashSet<RecordingAudioSourceMetadata>();
        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // An archive with no parts starts out incomplete.
        var incomplete = partDirs.Length == 0;
        var interrupted = false;

        foreach (var partDirectory in partDirs)
        {
            token.ThrowIfCancellationRequested();
            var metadataPath = Path.Combine(partDirectory, "recording.json");
            PartMetadata metadata = null;
            try
            {
                var info = new FileInfo(metadataPath);
                // A missing, empty or over-1,000,000-byte file leaves metadata null, and the part
                // then counts as incomplete.
                if (info.Exists && info.Length > 0 && info.Length <= 1_000_000)
                {
                    using var stream = info.OpenRead();
                    metadata = JsonSerializer.Deserialize<PartMetadata>(stream, JsonOptions);
                }
            }
            catch (JsonException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            if (metadata is null) { incomplete = true; continue; }
            // The earliest StartedAtUtc across all parts becomes the archive start.
            if (metadata.StartedAtUtc is { } value && (start is null || value < start)) start = value;
            // Any other state, null included, sets both flags; the status label checks interrupted
            // before incomplete.
            if (!string.Equals(metadata.State, "Completed", StringComparison.OrdinalIgnoreCase))
            { incomplete = true; interrupted = true; }
            // Streams is used only when SelectedStreams is null; an empty SelectedStreams array
            // does not fall back to it.
            foreach (var selected in metadata.SelectedStreams ?? metadata.Streams ?? [])
            {
                if (RecordingSourceMetadata.Read(selected.Source) is { } selectedSource) sources.Add(selectedSource);
                // Non-source streams give the target languages, deduplicated ignoring case.
                if (!selected.IsSource && !string.IsNullOrWhiteSpace(selected.TargetLanguage)) targets.Add(selected.TargetLanguage);
            }
            foreach (var track in metadata.Tracks ?? [])
            {
                // Old metadata could duplicate a transform folder for an assignment that wrote no audio.
                // Counting a folder as recording would turn that stale extra part into several false hours.
                if (track.Stream?.Source is { } trackSource && RecordingSourceMetadata.Read(trackSource) is { } trackAudioSource) sources.Add(trackAudioSource);
                // Only source tracks add duration, so translated tracks are not counted on top of
                // the source audio.
                if (track.Stream?.IsSource != true) continue;
                // When no byte count was recorded, a bare folder name (no separators) is queued so
                // its WAV files are measured later.
                if (track.Result?.BytesWritten is not > 0)
                { var folder = track.Folder ?? track.Directory; if (!string.IsNullOrWhiteSpace(folder) && Path.GetFileName(folder) == folder) folderDirs.Add(Path.Combine(partDirectory, folder)); continue; }
                var format = track.Stream.Format;
                // Assumes 16-bit samples. For example, 48000 Hz × 2 channels × 2 = 192000 bytes/s,
                // so 1,920,000 bytes written is 10 s. The long cast keeps the product from
                // overflowing int.
                var bytesPerSecond = (long)(format?.SampleRate ?? 0) * (format?.Channels ?? 0) * 2;
                // A missing or zero sample rate or channel count skips the track without marking a
                // duration.
                if (bytesPerSecond <= 0) continue;
                hasDuration = true;
                duration += (double)track.Result.BytesWritten / bytesPerSecond;
            }
        }

        var files = GetFiles(directory, token);
        foreach (var folder in folderDirs)
        {
            // The trailing separator stops folder "a" from also matching files under "ab".
            var prefix = Path.GetRelativePath(directory, folder) + Path.DirectorySeparatorChar;
            // Closed WAVs in the folder add their header duration. Non-WAV files have a null
            // duration and are excluded.
            foreach (var file in files.Where(file => file.RelativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && file.AudioDuration is not null && !file.RelativePath.EndsWith(".partial.wav", StringComparison.OrdinalIgnoreCase)))
            { duration += file.AudioDuration.Value.TotalSeconds; hasDuration = true; }
            foreach (var partial in files.Where(file => file.RelativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && file.RelativePath.EndsWith(".partial.wav", StringComparison.OrdinalIgnoreCase)))
            {
                // For "x.partial.wav", a sibling "x.recovered.wav" means the audio was already
                // counted through the recovered file, so the partial file is skipped. Partial WAVs
                // always carry a duration, which may be zero.
                var recovered = partial.RelativePath[..^".partial.wav".Length] + ".recovered.wav";
                if (files.Any(other => other.RelativePath.Equals(recovered, StringComparison.OrdinalIgnoreCase))) continue;
                duration += partial.AudioDuration.Value.TotalSeconds;
                hasDuration = true;
            }
        }

        // The size covers every file in the archive, not only audio.
        var bytes = files.Sum(file => file.SizeBytes);
        if (start is null)
        {
            // Without any metadata start, the folder creation time is used; if that read fails,
            // the start stays null.
            try { start = new DateTimeOffset(Directory.GetCreationTimeUtc(directory)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // Full paths are compared ignoring case, so an active path written with different casing
        // or relative form still matches.
        var active = !string.IsNullOrWhiteSpace(activeArchive) && Path.GetFullPath(directory).Equals(Path.GetFullPath(activeArchive), StringComparison.OrdinalIgnoreCase);
        var upload = RecordingArchiveUploadState.Read(directory);
        var uploadableFiles = files.Where(file => file.SizeBytes > 0 && RecordingArchiveUploadState.IsUploadFile(file.RelativePath)).ToArray();
        // A file counts as uploaded when the record holds its relative path with the same size;
        // the stored hash is not compared here.
        var uploadedCount = upload is null ? 0 : uploadableFiles.Count(file => upload.UploadedFiles.TryGetValue(file.RelativePath, out var saved) && saved.SizeBytes == file.SizeBytes);
        // No upload record gives the no-owner label. When uploadable files exist and every one
        // matches, the label is the finished one. Otherwise zero matches gives the not-uploaded
        // label and some matches give a count label, for example 3/5.
        var cloudStatus = upload is null ? "Chưa có chủ sở hữu để tải lên" : uploadableFiles.Length == 0 || uploadedCount != uploadableFiles.Length ? uploadedCount <= 0 ? "Chưa tải lên cloud" : $"Đã tải {uploadedCount}/{uploadableFiles.Length} tệp" : "Đã tải lên Firebase Storage";
        // Status precedence is active, then interrupted, then incomplete, then saved. Duration is
        // null when no track or file contributed.
        return new RecordingArchiveItem(directory, start, hasDuration ? TimeSpan.FromSeconds(duration) : null, bytes, partDirs.Length, targets.Count,
            active ? "Đang ghi" : interrupted ? "Bị gián đoạn" : incomplete ? "Chưa hoàn chỉnh" : "Đã lưu", legacy) { Files = files, CloudStatusLabel = cloudStatus, SourceLanguageCode = ReadSourceLanguage(directory), TargetLanguageCodes = targets.Order(StringComparer.OrdinalIgnoreCase).ToArray(), Sources = sources.ToArray() };
    }

    /// <summary>
    /// Returns "" when transcript.json is missing, larger than 16,000,000 bytes, unreadable or
    /// malformed. Otherwise it takes the first source segment's language, falling back to Entries.
    /// </summary>
    private static string ReadSourceLanguage(string directory)
    {
        // Past metadata had no explicit source/target property. The transcript still reports the recognized
        // source-language code per segment, while old files without any such code are queried generically.
        var path = Path.Combine(directory, "transcript.json");
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > 16_000_000) return "";
            using var stream = File.OpenRead(path);
            var document = JsonSerializer.Deserialize<TranscriptExportDocument>(stream, JsonOptions);
            return (document?.Segments?.FirstOrDefault(segment => segment.IsSource)?.ReportedLanguage)
                ?? (document?.Entries.FirstOrDefault(entry => entry.IsSource)?.ReportedLanguage)
                ?? "";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return ""; }
    }

    /// <summary>
    /// Duration of a 16-bit PCM WAV from its 44-byte header and length; null for any other file.
    /// A .partial.wav was never closed, so its header sizes are not trusted: whatever follows the
    /// header counts, and a partial file without a readable header holds no audio yet.
    /// </summary>
    private static TimeSpan? ReadWaveDuration(FileInfo info)
    {
        // Non-WAV files get null and never add duration.
        if (!info.Name.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) return null;
        var partial = info.Name.EndsWith(".partial.wav", StringComparison.OrdinalIgnoreCase);
        Span<byte> header = stackalloc byte[44];
        using (var stream = info.OpenRead())
        {
            // A file shorter than the header has no measurable audio.
            if (stream.ReadAtLeast(header, 44, throwOnEndOfStream: false) < 44)
                return partial ? TimeSpan.Zero : null;
        }
        // Byte rate sits at offset 28. The checks below accept only the canonical layout with
        // "data" at offset 36; other layouts give a closed file null.
        var byteRate = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header[28..]);
        if (!header[..4].SequenceEqual("RIFF"u8) || !header[8..16].SequenceEqual("WAVEfmt "u8)
            || !header[36..40].SequenceEqual("data"u8) || byteRate == 0)
            return partial ? TimeSpan.Zero : null;
        var available = info.Length - 44;
        // For a closed file, the header's data size is capped by the bytes on disk. For example,
        // byte rate 32000 and a 320,044-byte file with data size 320000 gives 10 s.
        var payload = partial ? available : Math.Min(available, System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header[40..]));
        return TimeSpan.FromSeconds((double)payload / byteRate);
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack and returns paths relative to root. The
    /// WAV header read happens inside the per-entry try, so an unreadable file is skipped.
    /// </summary>
    private static IReadOnlyList<RecordingArchiveFile> GetFiles(string root, CancellationToken token)
    {
        var files = new List<RecordingArchiveFile>();
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            token.ThrowIfCancellationRequested();
            foreach (var path in Directory.EnumerateFileSystemEntries(pending.Pop()))
            {
                token.ThrowIfCancellationRequested();
                // Enumeration and deletion race legitimately. Skip vanished/linked entries instead of dropping
                // the entire removable-storage archive from view because the finish pipeline replaced one part.
                try
                {
                    var attributes = File.GetAttributes(path);
                    if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
                    // Subfolders are pushed and enumerated later rather than recursed into.
                    if ((attributes & FileAttributes.Directory) != 0) pending.Push(path);
                    else { var info = new FileInfo(path); files.Add(new(Path.GetRelativePath(root, path), info.Length, ReadWaveDuration(info))); }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        return files;
    }
}
