/*
 * Holds the data for reviewing a recorded archive: clips grouped into source and translation
 * tracks, timestamped transcript rows, the duration and an optional start time. Each track builds
 * its file label, size label and distinct valid source metadata from its clips, unless fixture
 * values are passed in. A fixture source is accepted only when the process runs with --capture-ui.
 * Tracks also carry observable enabled, volume and waveform state that the UI can bind to.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;
using LiveTranslate.Providers.OpenAI;
using System.Linq;

namespace LiveTranslate.App.ViewModels;

internal sealed record RecordingArchiveReviewData(
    IReadOnlyList<RecordingReviewClip> Clips,
    IReadOnlyList<RecordingReviewTrack> Tracks,
    IReadOnlyList<RecordingReviewTranscriptRow> TranscriptRows,
    TimeSpan Duration,
    string SourceLanguage,
    DateTimeOffset? StartedAtUtc);

public sealed partial class RecordingReviewTrack : ObservableObject
{
    internal RecordingReviewTrack(
        string id,
        bool isSource,
        string languageCode,
        string language,
        IReadOnlyList<RecordingReviewClip> clips,
        string accentColor,
        string? fixtureFileLabel = null,
        string? fixtureSizeLabel = null,
        RecordingAudioSourceMetadata? fixtureSource = null)
    {
        Id = id;
        IsSource = isSource;
        LanguageCode = languageCode;
        Language = language;
        Clips = clips;
        AccentColor = accentColor;
        // A single clip shows its file name, and any other count shows the number of WAV segments,
        // so three clips give "3 đoạn WAV" and zero clips give "0 đoạn WAV".
        FileLabel = fixtureFileLabel ?? (clips.Count == 1
            ? Path.GetFileName(clips[0].Path)
            : $"{clips.Count} đoạn WAV");
        SizeLabel = fixtureSizeLabel ?? FormatSize(clips.Sum(clip => clip.SizeBytes));
        // Only clips whose Source is non-null and valid count here. Distinct drops repeats
        // according to the metadata type's own equality.
        Sources = clips
            .Where(clip => clip.Source is { IsValid: true })
            .Select(clip => clip.Source!)
            .Distinct()
            .ToArray();
        if (fixtureSource is not null)
        {
            // The fixture replaces the derived sources outright. Without the --capture-ui
            // argument, or with invalid metadata, the constructor throws instead.
            if (!Environment.GetCommandLineArgs().Contains("--capture-ui") || !fixtureSource.IsValid)
                throw new InvalidOperationException("Source metadata fixtures require capture-ui mode.");
            Sources = [fixtureSource];
        }
    }

    public string Id { get; }
    public bool IsSource { get; }
    public string LanguageCode { get; }
    public string Language { get; }
    /// <summary>
    /// Takes the first two characters upper-cased, so "vi-VN" gives "VI", and a code shorter than
    /// two characters gives "--".
    /// </summary>
    public string ShortCode => LanguageCode.Length >= 2 ? LanguageCode[..2].ToUpperInvariant() : "--";
    public string RoleLabel => IsSource ? "Nguồn gốc" : "Bản dịch";
    /// <summary>
    /// The source description is appended only for source tracks that have metadata.
    /// </summary>
    public string DisplayTitle => $"{RoleLabel} - {Language}{(IsSource && Sources.Count > 0 ? " · " + SourceDescription : "")}";
    public IReadOnlyList<RecordingAudioSourceMetadata> Sources { get; }
    public bool HasSourceMetadata => Sources.Count > 0;
    public string SourceDescription => Sources.Count == 0
        ? "Nguồn âm thanh chưa được ghi trong metadata"
        : string.Join("; ", Sources.Select(RecordingSourceMetadata.Describe).Distinct());
    public string FileLabel { get; }
    public string SizeLabel { get; }
    public string AccentColor { get; }
    internal IReadOnlyList<RecordingReviewClip> Clips { get; }

    /// <summary>
    /// Thresholds use decimal thousands, so 1_500_000 bytes is divided by 1_000_000.0 and shows as
    /// "1.5 MB".
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        < 1_000 => $"{bytes} B",
        < 1_000_000 => $"{bytes / 1_000.0:0.#} KB",
        < 1_000_000_000 => $"{bytes / 1_000_000.0:0.#} MB",
        _ => $"{bytes / 1_000_000_000.0:0.##} GB",
    };

    [ObservableProperty] private bool isEnabled = true;
    [ObservableProperty] private double volume = 100;
    [ObservableProperty] private IReadOnlyList<double> waveform = Array.Empty<double>();
}

public sealed record RecordingReviewTranscriptRow(
    double TimestampSeconds,
    string TimestampLabel,
    string LanguageCode,
    string Language,
    string Text,
    bool IsSource,
    string AccentColor)
{
    /// <summary>
    /// Uses the same two-character rule as the track's ShortCode.
    /// </summary>
    public string ShortCode => LanguageCode.Length >= 2 ? LanguageCode[..2].ToUpperInvariant() : "--";
}
