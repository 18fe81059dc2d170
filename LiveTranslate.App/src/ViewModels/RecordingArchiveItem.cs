/*
 * Represents one saved recording session as an immutable record. Its positional values and init
 * properties hold the stored facts. The properties marked JsonIgnore are left out of JSON: two
 * hold per-row upload and UI state, and the rest are display text worked out from the stored facts
 * each time they are read. A with-expression that changes a fact therefore changes the matching
 * labels too.
 */
using System.Text.Json.Serialization;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

/// <summary>One locally saved multilingual recording session.</summary>
public sealed record RecordingArchiveItem(
    string DirectoryPath,
    DateTimeOffset? StartedAtUtc,
    TimeSpan? SourceAudioDuration,
    long SizeBytes,
    int PartCount,
    int TranslationCount,
    string StatusLabel,
    bool IsLegacy)
{
    public IReadOnlyList<RecordingArchiveFile> Files { get; init; } = Array.Empty<RecordingArchiveFile>();
    /// <summary>
    /// Each item gets its own progress and UI state objects unless an initializer supplies others.
    /// </summary>
    [JsonIgnore] public RecordingUploadProgress UploadProgress { get; init; } = new();
    [JsonIgnore] public RecordingRowUiState Ui { get; init; } = new();
    public string CloudStatusLabel { get; init; } = "Chưa tải lên cloud";
    public string SourceLanguageCode { get; init; } = "";
    public IReadOnlyList<string> TargetLanguageCodes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<RecordingAudioSourceMetadata> Sources { get; init; } = Array.Empty<RecordingAudioSourceMetadata>();
    /// <summary>
    /// Equal source descriptions appear only once. For example, two sources that describe the same
    /// way produce one entry, with no separator.
    /// </summary>
    [JsonIgnore] public string SourceDescription => Sources.Count == 0
        ? "Nguồn âm thanh chưa được ghi trong metadata"
        : string.Join("; ", Sources.Select(RecordingSourceMetadata.Describe).Distinct());
    /// <summary>
    /// These flags compare exact label text, so renaming a status or cloud label also changes the
    /// flag.
    /// </summary>
    [JsonIgnore] public bool IsUploaded => CloudStatusLabel == "Đã tải lên Firebase Storage";
    [JsonIgnore] public bool IsSaved => StatusLabel == "Đã lưu";
    [JsonIgnore] public bool IsRecording => StatusLabel == "Đang ghi";
    [JsonIgnore] public string StartedAtLabel =>
        StartedAtUtc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "Không rõ thời điểm";
    [JsonIgnore] public string ArchiveLabel => $"Phiên {Path.GetFileName(DirectoryPath)}";
    /// <summary>
    /// Hours come from TotalHours cast to long, so they do not wrap at a day. For example, 25 h 3
    /// min 7 s shows as 25:03:07.
    /// </summary>
    [JsonIgnore] public string DurationLabel => SourceAudioDuration is { } duration
        ? $"Âm thanh nguồn: {(long)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}"
        : "Chưa có âm thanh nguồn";
    [JsonIgnore] public string ShortDurationLabel => SourceAudioDuration is { } duration
        ? $"{(long)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}"
        : "Chưa rõ thời lượng";
    [JsonIgnore] public string SessionIdLabel => $"Mã phiên: {Path.GetFileName(DirectoryPath)}";
    [JsonIgnore] public string LanguageDetailLabel =>
        "Nguồn: " + (SourceLanguageCode.Length == 0 ? "chưa rõ" : SourceLanguageCode.ToUpperInvariant()) +
        " · Dịch: " + (TargetLanguageCodes.Count == 0 ? "chưa có" : string.Join(", ", TargetLanguageCodes.Select(code => code.ToUpperInvariant())));
    [JsonIgnore] public string SourceChipLabel =>
        "Nguồn: " + (SourceLanguageCode.Length == 0 ? "chưa rõ" : SourceLanguageCode.ToUpperInvariant());
    [JsonIgnore] public string TargetChipLabel =>
        "Dịch: " + (TargetLanguageCodes.Count == 0 ? "chưa có" : string.Join(", ", TargetLanguageCodes.Select(code => code.ToUpperInvariant())));
    [JsonIgnore] public string DetailsLabel =>
        $"{PartCount} phần ghi · {TranslationCount} ngôn ngữ đích · {Files.Count} tệp · {FormatSize(SizeBytes)}";
    [JsonIgnore] public string LocationLabel =>
        IsLegacy ? $"Bản ghi cũ trên máy · {CloudStatusLabel}" : $"Lưu trên máy · {CloudStatusLabel}";
    /// <summary>
    /// Uses decimal (1000-based) units and the current culture's number format. For example,
    /// 1,500,000 becomes 1.5 MB, and 999 stays as bytes.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes >= 1_000_000_000) return $"{bytes / 1_000_000_000d:0.##} GB";
        if (bytes >= 1_000_000) return $"{bytes / 1_000_000d:0.#} MB";
        if (bytes >= 1_000) return $"{bytes / 1_000d:0.#} KB";
        return $"{bytes} B";
    }
}
