/*
 * Sizes presentation captions and extracts recent sentences from a session transcript snapshot.
 * PresentationFontScale turns a user scale into pixels per layout and clamps it between a 16 px
 * floor and 1.5 times the base size. PresentationContent picks the newest timeline for a language,
 * keeps only non-interrupted segments of the active generation, and splits them with one shared
 * sentence pattern.
 */
using System.Text.RegularExpressions;
using LiveTranslate.Core;

namespace LiveTranslate.App.Views;

sealed record PresentationCaptionHistoryEntry(
    TimeSpan? Timestamp,
    string Text,
    bool RecentlyCompleted);

sealed record PresentationCaptionFrame(
    string Current,
    IReadOnlyList<PresentationCaptionHistoryEntry> History,
    DateTimeOffset? NextRefreshAtUtc,
    string CompletedPrefix = "");

static class PresentationFontScale
{
    internal const double MinimumPixels = 16;
    internal const double Maximum = 1.50;

    /// <summary>
    /// Layouts other than 2, 3 and 4 use the default row.
    /// </summary>
    static double BaseCaptionSize(int layout, bool compact) => layout switch
    {
        4 => compact ? 16 : 30,
        2 => compact ? 25 : 42,
        3 => compact ? 20 : 34,
        _ => compact ? 36 : 44
    };

    /// <summary>
    /// The floor depends on the base so every layout bottoms out at 16 px: layout 4 compact has
    /// base 16, so its minimum scale is 1.0, while base 44 allows about 0.36.
    /// </summary>
    internal static double MinimumFor(int layout, bool compact)
        => MinimumPixels / BaseCaptionSize(layout, compact);

    internal static double Normalize(double value, int layout, bool compact)
        => Math.Clamp(value, MinimumFor(layout, compact), Maximum);

    internal static double CaptionSize(double scale, int layout, bool compact)
        => BaseCaptionSize(layout, compact) * Normalize(scale, layout, compact);

    internal static string Label(double scale, int layout, bool compact)
        => $"{Math.Round(CaptionSize(scale, layout, compact)):0} px";
}

static partial class PresentationContent
{
    /// <summary>
    /// A sentence is a run without terminators or line breaks plus at most one terminator, so "Hi.
    /// Ok" yields "Hi." and " Ok", which callers trim.
    /// </summary>
    [GeneratedRegex(@"[^.!?。！？\r\n]+[.!?。！？]?", RegexOptions.CultureInvariant)]
    internal static partial Regex SentencePattern();

    internal static readonly string[] VisibleSentenceOptions =
        ["1 câu", "2 câu", "3 câu", "4 câu", "5 câu", "6 câu"];

    internal static IReadOnlyList<string> RecentSentences(
        SessionTranscriptSnapshot snapshot,
        string languageCode,
        bool source,
        int count)
    {
        var timeline = source
            ? snapshot.Source
            : snapshot.Translations
                .Where(item => string.Equals(item.TargetLanguage, languageCode, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.Segments.LastOrDefault()?.SessionTimestamp)
                .FirstOrDefault();
        if (timeline is null || snapshot.SessionId == Guid.Empty) return [];

        // Segments are joined before splitting, so a sentence can span segment boundaries.
        var text = string.Join(" ", timeline.Segments
            .Where(item => item.Generation == snapshot.ActiveGeneration
                           && item.State != TranscriptSegmentState.Interrupted)
            .Select(item => item.Text));
        // The count is clamped to 0..6, matching the six VisibleSentenceOptions.
        return SentencePattern().Matches(text)
            .Select(match => match.Value.Trim())
            .Where(value => value.Length > 0)
            .TakeLast(Math.Clamp(count, 0, 6))
            .ToArray();
    }

    internal static IReadOnlyList<PresentationHistoryEntry> RecentHistory(
        SessionTranscriptSnapshot snapshot,
        string languageCode,
        int count = 3)
    {
        if (snapshot.SessionId == Guid.Empty || count <= 0) return [];
        var timeline = snapshot.Translations
            .Where(item => string.Equals(item.TargetLanguage, languageCode, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.Segments.LastOrDefault()?.SessionTimestamp)
            .FirstOrDefault();
        if (timeline is null) return [];
        // Splitting per segment keeps each sentence's segment timestamp. One extra sentence is
        // taken, the newest is dropped, and the rest come newest first: count 3 takes four and
        // returns the three before the latest; counts above 5 return five.
        return timeline.Segments
            .Where(item => item.Generation == snapshot.ActiveGeneration
                           && item.State != TranscriptSegmentState.Interrupted)
            .SelectMany(segment => SentencePattern().Matches(segment.Text)
                .Select(match => new PresentationHistoryEntry(
                    segment.SessionTimestamp,
                    match.Value.Trim())))
            .Where(item => item.Text.Length > 0)
            .TakeLast(Math.Clamp(count + 1, 1, 6))
            .SkipLast(1)
            .Reverse()
            .ToArray();
    }
}
