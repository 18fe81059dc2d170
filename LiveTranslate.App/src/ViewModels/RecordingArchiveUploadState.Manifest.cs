/*
 * Tracks, for each recording archive directory, which account owns it and which files have been
 * uploaded, in an indented JSON file named upload.json. Each mutating call reads the document,
 * checks the owner uid, changes the map and rewrites it through SaveAsync, which writes a
 * temporary file and moves it over the old one. EnsureOwnerAsync is the only shown method that
 * creates the document, and the others throw while none exists. PendingFiles and
 * EnsureCompleteMarkerAsync filter the archive listing through IsUploadFile's layout rules. The
 * two records feed the cloud recording list with display labels and a summary that compares its
 * sources element by element.
 */
namespace LiveTranslate.App.ViewModels;

using System.Text.Json;

internal static partial class RecordingArchiveUploadState
{
    private const string Filename = "upload.json";
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// The archive's upload.json, or null when it is missing or cannot be read as a document with
    /// an owner. The map is rebuilt case-insensitive, as new documents are written.
    /// </summary>
    public static RecordingArchiveUploadDocument? Read(string directory)
    {
        // IO, access, JSON and argument failures all collapse to null, so a missing file and a
        // corrupt one look the same to callers.
        try
        {
            var path = Path.Combine(directory, Filename);
            if (!File.Exists(path)) return null;
            var document = JsonSerializer.Deserialize<RecordingArchiveUploadDocument>(File.ReadAllBytes(path), JsonOptions);
            // A document without an owner is treated as unreadable.
            if (document is null || string.IsNullOrEmpty(document.OwnerUid)) return null;
            // The serializer builds the map with the default case-sensitive comparer, so it is
            // copied into an OrdinalIgnoreCase dictionary, and a null map becomes empty.
            return document with
            {
                UploadedFiles = new Dictionary<string, RecordingUploadedFile>(
                    document.UploadedFiles ?? [], StringComparer.OrdinalIgnoreCase)
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// A matching owner is a no-op, a different owner throws, and a missing file creates a fresh
    /// document with version 2 and an empty map.
    /// </summary>
    public static async Task EnsureOwnerAsync(string directory, string uid, CancellationToken token = default)
    {
        var state = Read(directory);
        if (state is not null)
        {
            if (state.OwnerUid != uid)
            {
                throw new InvalidDataException("Bản ghi thuộc tài khoản khác.");
            }
            return;
        }
        // Read returned null while the file exists, so it is corrupt or ownerless; throwing keeps
        // it from being overwritten with a new owner.
        if (File.Exists(Path.Combine(directory, Filename)))
        {
            throw new InvalidDataException("Thông tin chủ sở hữu bản ghi bị hỏng.");
        }
        await SaveAsync(directory, new RecordingArchiveUploadDocument(2, uid, new Dictionary<string, RecordingUploadedFile>(StringComparer.OrdinalIgnoreCase)), token);
    }

    public static async Task MarkUploadedAsync(string directory, string uid, string relativePath, long size, string sha256, CancellationToken token = default)
    {
        var state = Read(directory);
        if (state is null || state.OwnerUid != uid) throw new InvalidDataException("Bản ghi không thuộc tài khoản hiện tại.");
        // An existing entry for the same path, in any letter case, is replaced.
        state.UploadedFiles[relativePath] = new RecordingUploadedFile(size, sha256);
        await SaveAsync(directory, state, token);
    }

    public static async Task ClearUploadedAsync(string directory, string uid, CancellationToken token = default)
    {
        var state = Read(directory);
        if (state is null || state.OwnerUid != uid) throw new InvalidDataException("Bản ghi không thuộc tài khoản hiện tại.");
        // The owner and version are kept, and only the map is emptied.
        await SaveAsync(directory, state with { UploadedFiles = new Dictionary<string, RecordingUploadedFile>(StringComparer.OrdinalIgnoreCase) }, token);
    }

    public static async Task MarkUploadedFilesAsync(
        string directory,
        string uid,
        IEnumerable<KeyValuePair<string, RecordingUploadedFile>> files,
        CancellationToken token = default)
    {
        // Cancellation is checked before reading and before each entry, so a cancelled batch
        // throws before anything is saved. A repeated key keeps its last value.
        token.ThrowIfCancellationRequested();
        var state = Read(directory);
        if (state is null || state.OwnerUid != uid) throw new InvalidDataException("Bản ghi không thuộc tài khoản hiện tại.");
        foreach (var file in files)
        {
            token.ThrowIfCancellationRequested();
            state.UploadedFiles[file.Key] = file.Value;
        }
        await SaveAsync(directory, state, token);
    }

    public static IReadOnlyList<RecordingArchiveFile> PendingFiles(RecordingArchiveItem archive, string uid)
    {
        var state = Read(archive.DirectoryPath);
        if (state is null || state.OwnerUid != uid)
            throw new InvalidDataException("Bản ghi không thuộc tài khoản hiện tại hoặc chưa có thông tin chủ sở hữu.");
        // A file is pending when it is non-empty, matches the upload layout, and is either
        // unrecorded or recorded with a different size. The hash is not compared, so if 1000 bytes
        // were recorded and the file now has 1200, it is pending, but an equal size with other
        // content is not.
        return archive.Files
            .Where(file => file.SizeBytes > 0 && IsUploadFile(file.RelativePath)
                && (!state.UploadedFiles.TryGetValue(file.RelativePath, out var uploaded) || uploaded.SizeBytes != file.SizeBytes))
            .ToArray();
    }

    public static bool IsUploadFile(string relativePath)
    {
        // Backslashes are normalized, but name checks stay case-sensitive even though the map
        // ignores case.
        var normalized = relativePath.Replace('\\', '/');
        if (normalized is "transcript.json" or "transcript.txt" or "cloud-complete.json") return true;
        var segments = normalized.Split('/');
        // This accepts a recording.json directly inside a part folder.
        if (segments.Length == 2 && IsPart(segments[0]) && segments[1] == "recording.json") return true;
        // Track files must sit at part/track/file. For example, segment-0001.wav is accepted, but
        // segment-0001.partial.wav is rejected.
        return segments.Length == 3 && IsPart(segments[0]) && IsTrack(segments[1]) &&
               (segments[2] == "manifest.json" || (segments[2].StartsWith("segment-", StringComparison.Ordinal) &&
                segments[2].EndsWith(".wav", StringComparison.Ordinal) &&
                !segments[2].EndsWith(".partial.wav", StringComparison.Ordinal)));
    }

    /// <summary>
    /// Only the prefix and total length are checked, not the characters after the prefix.
    /// </summary>
    private static bool IsPart(string name) =>
        name.StartsWith("part-", StringComparison.Ordinal) && name.Length == "part-".Length + 45;

    private static bool IsTrack(string name) =>
        name.StartsWith("recording-", StringComparison.Ordinal) && name.Length == "recording-".Length + 32;

    public static async Task EnsureCompleteMarkerAsync(RecordingArchiveItem archive, CancellationToken token)
    {
        var path = Path.Combine(archive.DirectoryPath, "cloud-complete.json");
        // An existing marker is left untouched, so the file count it holds is fixed at first
        // creation and never includes the marker itself.
        if (File.Exists(path)) return;
        var files = archive.Files.Where(file => IsUploadFile(file.RelativePath) && file.SizeBytes > 0).ToArray();
        if (files.Length == 0) throw new InvalidDataException("Bản ghi không có tệp để tải lên.");
        var temporary = Path.Combine(archive.DirectoryPath, ".cloud-complete-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(output, new { version = 1, fileCount = files.Length }, JsonOptions, token);
                await output.FlushAsync(token);
                // Flush(true) asks the OS to write the buffers to disk before the rename.
                output.Flush(true);
            }
            token.ThrowIfCancellationRequested();
            // Overwrite is false, so if a marker appeared meanwhile, Move throws and the finally
            // block removes the temporary file.
            File.Move(temporary, path, false);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private static async Task SaveAsync(string directory, RecordingArchiveUploadDocument state, CancellationToken token)
    {
        // The temporary file lives in the same directory, so the final Move is a rename there, not
        // a rewrite of upload.json in place.
        var temporary = Path.Combine(directory, ".upload-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(file, state, JsonOptions, token);
                await file.FlushAsync(token);
                file.Flush(true);
            }
            // Cancellation after writing but before the move leaves the previous upload.json
            // intact.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, Path.Combine(directory, Filename), true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

public sealed record CloudRecordingArchiveItem(Guid ArchiveId, DateTimeOffset? UploadedAtUtc)
{
    public RecordingRowUiState Ui { get; init; } = new();
    public CloudRecordingListSummary? Summary { get; init; }
    public bool HasLocalCopy { get; init; }
    public bool SummaryFailed { get; init; }
    /// <summary>
    /// Loading means no summary has arrived and no failure has been flagged. Once either is set,
    /// the labels below switch text.
    /// </summary>
    public bool IsSummaryLoading => Summary is null && !SummaryFailed;
    public bool HasSummary => Summary is not null;

    /// <summary>
    /// Uses the first eight hex digits of the id in upper case.
    /// </summary>
    public string Title => "Phiên " + ArchiveId.ToString("N")[..8].ToUpperInvariant();
    public string DateLabel =>
        Summary?.StartedAtUtc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
        ?? UploadedAtUtc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
        ?? "Chưa rõ thời gian";
    /// <summary>
    /// Hours come from TotalHours cast to long, so 27 hours, 5 minutes and 9 seconds shows as
    /// 27:05:09 instead of wrapping past a day.
    /// </summary>
    public string DurationLabel => Summary is null
        ? (SummaryFailed ? "Chưa có thời lượng" : "Đang đọc thời lượng…")
        : $"{(long)Summary.Duration.TotalHours:00}:{Summary.Duration.Minutes:00}:{Summary.Duration.Seconds:00}";
    public string DetailsLabel => Summary is null
        ? (SummaryFailed ? "Chưa đọc được thông tin chi tiết" : "Đang đọc thông tin bản ghi…")
        : $"{Summary.TrackCount} kênh · {Summary.TargetCount} ngôn ngữ dịch · {Summary.FileCount} tệp · {Summary.SizeLabel}";
    public string LanguageDetailLabel => Summary?.LanguageLabel ?? "";
    public string SourceChipLabel => Summary is null ? "" : "Nguồn: " + Summary.SourceLanguageCode;
    /// <summary>
    /// Descriptions are de-duplicated before joining, so two identical sources show once.
    /// </summary>
    public string SourceDescription => Summary is { Sources.Count: > 0 }
        ? string.Join("; ", Summary.Sources.Select(RecordingSourceMetadata.Describe).Distinct())
        : "Nguồn âm thanh chưa được ghi trong metadata";
    public string TargetChipLabel => Summary is null ? "" : "Dịch: " + Summary.TargetLanguageCodes;
    public string SessionIdLabel => "Mã phiên: " + ArchiveId.ToString("N");
    public string UploadedAtLabel => UploadedAtUtc is { } uploaded
        ? "Đã tải lên: " + uploaded.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
        : "Lưu trên Firebase Storage";
}

public sealed record CloudRecordingListSummary(
    DateTimeOffset? StartedAtUtc,
    TimeSpan Duration,
    int TrackCount,
    int TargetCount,
    int FileCount,
    string SizeLabel,
    string LanguageLabel,
    string SourceLanguageCode,
    string TargetLanguageCodes)
{
    public IReadOnlyList<LiveTranslate.Core.RecordingAudioSourceMetadata> Sources { get; init; } = Array.Empty<LiveTranslate.Core.RecordingAudioSourceMetadata>();

    /// <summary>
    /// Generated record equality would compare the Sources list by reference. This override
    /// compares it element by element, so summaries with equal contents in separate lists are
    /// equal.
    /// </summary>
    public bool Equals(CloudRecordingListSummary? other) =>
        other is not null
        && StartedAtUtc == other.StartedAtUtc
        && Duration == other.Duration
        && TrackCount == other.TrackCount
        && TargetCount == other.TargetCount
        && FileCount == other.FileCount
        && SizeLabel == other.SizeLabel
        && LanguageLabel == other.LanguageLabel
        && SourceLanguageCode == other.SourceLanguageCode
        && TargetLanguageCodes == other.TargetLanguageCodes
        && (ReferenceEquals(Sources, other.Sources)
            || (Sources is not null && other.Sources is not null && Sources.SequenceEqual(other.Sources)));

    /// <summary>
    /// Each source is added in order so that summaries equal under Equals produce the same hash.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(StartedAtUtc);
        hash.Add(Duration);
        hash.Add(TrackCount);
        hash.Add(TargetCount);
        hash.Add(FileCount);
        hash.Add(SizeLabel);
        hash.Add(LanguageLabel);
        hash.Add(SourceLanguageCode);
        hash.Add(TargetLanguageCodes);
        if (Sources is not null)
        {
            foreach (var source in Sources)
            {
                hash.Add(source);
            }
        }
        return hash.ToHashCode();
    }
}
