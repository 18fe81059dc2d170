/*
 * Turns the newest finalized translation segment for one target language into caption pages and
 * keeps a history of earlier pages. Each Update call compares the snapshot's session, generation
 * and stream with the stored identity, clears everything when they change, and then re-pages the
 * latest segment or moves on to its next page. The returned frame carries the current page, the
 * history with newest entries first, the next time the caller should update, and the prefix built
 * by AppendedCaptionText. Split and ReadingTime decide how long pages are and how long each one
 * stays.
 */
using LiveTranslate.Core;

namespace LiveTranslate.App.Views;

/// <summary>
/// Pages the latest finalized translation segment into readable caption chunks and keeps a
/// history of earlier pages, each of which stays active for a reading time that depends on its length.
/// </summary>
internal sealed class ContextualCaptionFlow
{
    /// <summary>
    /// History entries are stored oldest first and capped at 100, and an entry counts as active
    /// only while ExpiresAt is later than now.
    /// </summary>
    private readonly List<(string Text, TimeSpan? Timestamp, DateTimeOffset ExpiresAt)> history = [];
    /// <summary>
    /// Pages of the latest segment that have not been shown yet; current holds the page on screen.
    /// </summary>
    private readonly Queue<string> pages = new();
    private (Guid SessionId, long Generation, Guid StreamId) identity;
    private string? segmentId;
    private string segmentText = "";
    private string current = "";
    private TimeSpan? timestamp;
    private DateTimeOffset advanceAt;
    private readonly AppendedCaptionText appended = new();
    internal void StartFreshPage() => appended.ClearPrefix();

    internal PresentationCaptionFrame Update(
        SessionTranscriptSnapshot snapshot,
        string language,
        DateTimeOffset now)
    {
        var translation = snapshot.Translations.FirstOrDefault(item => item.TargetLanguage.Equals(language, StringComparison.OrdinalIgnoreCase));
        // A missing translation gives Guid.Empty as the stream id, so a translation that appears
        // or disappears also counts as an identity change.
        var nextIdentity = (snapshot.SessionId, snapshot.ActiveGeneration, translation?.StreamId ?? Guid.Empty);
        if (identity != nextIdentity)
        {
            identity = nextIdentity;
            segmentId = null;
            segmentText = current = "";
            history.Clear();
            pages.Clear();
            appended.Reset();
        }
        var activeSegments = translation?.Segments
            .Where(item => item.Generation == snapshot.ActiveGeneration &&
                           item.State == TranscriptSegmentState.Final &&
                           !string.IsNullOrWhiteSpace(item.Text))
            .ToArray() ?? [];
        var segments = activeSegments;

        // A session without finalized text never keeps the previous session's last pane.
        if (snapshot.SessionId == Guid.Empty || segments.Length == 0)
        {
            segmentId = null;
            segmentText = current = "";
            history.Clear();
            pages.Clear();
            appended.Reset();
            return new PresentationCaptionFrame("", [], null, "");
        }

        var latest = segments[^1];
        // revised means the same segment got new text; newSegment tells AppendedCaptionText to
        // start a new cue.
        var revised = segmentId == latest.Id && segmentText != latest.Text;
        var newSegment = segmentId != latest.Id;
        var textChanged = segmentId != latest.Id || segmentText != latest.Text;
        if (textChanged)
        {
            // The unread pages of the old segment go into one history entry together with its
            // current page. When nothing has been shown yet, earlier segments are backfilled
            // instead, and their MinValue expiry keeps them inactive from the start.
            if (segmentId != latest.Id && current.Length > 0) Archive(string.Join(" ", new[] { current }.Concat(pages)), timestamp, now);
            else if (segmentId is null) foreach (var item in activeSegments[..^1].TakeLast(100)) history.Add((item.Text.Trim(), item.SessionTimestamp, DateTimeOffset.MinValue));
            pages.Clear();
            // Split always returns at least one page here, because segments with only whitespace
            // were filtered out, so the Dequeue below cannot fail.
            foreach (var page in Split(latest.Text)) pages.Enqueue(page);
            current = pages.Dequeue();
            segmentId = latest.Id;
            segmentText = latest.Text;
            timestamp = latest.SessionTimestamp;
            // Restarted on each revision, including the first page, so the page stays readable
            // for at least this duration before the next page starts.
            advanceAt = now + ReadingTime(current);
        }
        else if (pages.Count > 0 && now >= advanceAt)
        {
            // Paging forward counts as a new cue, so the appended prefix can grow.
            newSegment = true;
            Archive(current, timestamp, now);
            current = pages.Dequeue();
            advanceAt = now + ReadingTime(current);
        }

        // nextAdvance is the earliest of the next page turn and any history expiry still in the
        // future, and it is null when neither exists.
        DateTimeOffset? nextAdvance = pages.Count > 0 ? advanceAt : null;
        foreach (var pane in history)
            if (pane.ExpiresAt > now && (nextAdvance is null || pane.ExpiresAt < nextAdvance)) nextAdvance = pane.ExpiresAt;

        return new PresentationCaptionFrame(
            current,
            [.. history.AsEnumerable().Reverse().Select(item => new PresentationCaptionHistoryEntry(item.Timestamp, item.Text, item.ExpiresAt > now))],
            nextAdvance,
            appended.Update(current, now, revised, newSegment));
    }

    private void Archive(string text, TimeSpan? at, DateTimeOffset now)
    {
        // An archived entry stays active for length/18 seconds, kept between 4 and 8. For example,
        // 90 characters give 5 seconds and 20 characters give the 4-second floor.
        history.Add((text, at, now + TimeSpan.FromSeconds(Math.Clamp(text.Length / 18.0, 4, 8))));
        if (history.Count > 100) history.RemoveAt(0);
    }

    /// <summary>
    /// Reading speed is 18 characters per second, kept between 2.5 and 6 seconds, so 72 characters
    /// stay for 4 seconds and 30 characters stay for 2.5.
    /// </summary>
    internal static TimeSpan ReadingTime(string text) => TimeSpan.FromSeconds(Math.Clamp(text.Length / 18.0, 2.5, 6));

    /// <summary>
    /// Cuts the text at sentence ends, and cuts any piece longer than 180 characters again. "Hi
    /// there. Bye." gives "Hi there." and "Bye.".
    /// </summary>
    internal static IReadOnlyList<string> Split(string text)
    {
        var result = new List<string>();
        var rest = text.Trim();
        while (rest.Length > 0)
        {
            var boundary = -1;
            // The last character is never checked, so a final terminator does not produce a cut
            // and the rest becomes one page.
            for (var i = 0; i < rest.Length - 1; i++)
            {
                if (rest[i] is not ('.' or '!' or '?' or '。' or '！' or '？')) continue;
                if (rest[i] == '.' && PresentationCaptionFlow.IsAbbreviationOrDecimal(rest, i)) continue;
                // This skips list numbers such as "12." at the start of the remaining text.
                if (rest[i] == '.' && i is > 0 and <= 3 && rest[..i].All(char.IsDigit)) continue;
                var end = i + 1;
                while (end < rest.Length && rest[end] is '!' or '?' or '’' or '”' or '"' or ')') end++;
                // Latin terminators need whitespace after them, while the full-width CJK ones cut
                // directly.
                if (end < rest.Length && (char.IsWhiteSpace(rest[end]) || rest[i] is '。' or '！' or '？'))
                {
                    boundary = end;
                    break;
                }
            }
            var take = boundary > 0 ? boundary : rest.Length;
            if (take > 180)
            {
                var pause = -1;
                // The cut goes after the last comma or semicolon between positions 45 and 179. A
                // separator with a digit on both sides, such as in "1,5", is skipped.
                for (var i = 45; i < Math.Min(take, 180); i++)
                    if (rest[i] is ',' or ';' or '，' or '；' && (i <= 0 || i + 1 >= rest.Length || !char.IsDigit(rest[i - 1]) || !char.IsDigit(rest[i + 1]))) pause = i + 1;
                if (pause > 0) take = pause;
                else
                {
                    // When there is no pause mark, the cut falls at the last space at or before
                    // position 159, provided that space is past position 45. Otherwise the whole
                    // long piece becomes one page.
                    var space = rest.LastIndexOf(' ', Math.Min(159, rest.Length - 1));
                    if (space > 45) take = space;
                }
            }
            result.Add(rest[..take].Trim());
            rest = rest[take..].TrimStart();
        }
        return result;
    }
}
/// <summary>
/// Builds text from earlier captions to show before the active one, while captions follow each
/// other closely enough to read as one passage.
/// </summary>
internal sealed class AppendedCaptionText
{
    private string active = "", prefix = "";
    private DateTimeOffset shownAt;

    internal void Reset()
    {
        active = prefix = "";
        shownAt = default;
    }

    internal void ClearPrefix() => prefix = "";

    internal string Update(string text, DateTimeOffset now, bool revised = false, bool newCue = false)
    {
        // Repeated calls with the same page and no new cue return the prefix unchanged.
        if (text == active && !newCue) return prefix;
        var accumulated = string.Join(" ", new[] { prefix, active }.Where(part => part.Length > 0));
        var elapsed = now - shownAt;
        // The previous page counts as continuous if the next one arrives within its reading time
        // plus 2 seconds. After Reset, shownAt is the default value, so the first page is never
        // continuous.
        var continuous = elapsed <= ContextualCaptionFlow.ReadingTime(active) + TimeSpan.FromSeconds(2);
        // A revision replaces the active text but keeps the existing prefix. In any other case the
        // prefix is rebuilt, or dropped once it would pass 320 characters.
        if (!revised)
            prefix = continuous && accumulated.Length + text.Length + 1 <= 320
                ? accumulated
                : "";
        active = text;
        shownAt = now;
        return prefix;
    }
}
