/*
 * Turns a session transcript snapshot into a subtitle frame for one target language: a current
 * line, older lines newest first, and the time when the next visible history row expires. When
 * every active segment is final, the frame is rebuilt without state by splitting the segments at
 * sentence boundaries. Otherwise state is kept across calls: each snapshot's text is diffed
 * against the window seen last time, and only the appended tail feeds the current line. FindSplit
 * decides where a line ends, either after a sentence or at a word break once the line outgrows its
 * display budget, and text past that point waits until it is long enough to replace the line. A
 * change of session, generation or stream, or a revision that cannot be matched, clears the state
 * and rebuilds it from the full text.
 */
using LiveTranslate.Core;

namespace LiveTranslate.App.Views;

/// <summary>
/// Models live subtitles. While speech is still in progress, the active line
/// grows word by word until a sentence boundary is found or the bounded
/// surface fills; the following text then waits for a fresh line.
/// </summary>
internal sealed class PresentationCaptionFlow
{
    /// <summary>
    /// Line budget in display units, where characters at or above U+2E80 count as two; FindSplit
    /// only breaks for length once a candidate exceeds it.
    /// </summary>
    private const int MaximumCaptionUnits = 110;
    /// <summary>
    /// Caps both the archived rows kept across calls and the history rows of a stateless final
    /// frame.
    /// </summary>
    private const int HistoryLimit = 100;

    /// <summary>
    /// Handles the full-utterance mode; its state is separate from every field below.
    /// </summary>
    private readonly ContextualCaptionFlow contextual = new();
    /// <summary>
    /// Oldest first; Update reverses it so rows come out newest first, and ShowNext drops the
    /// oldest entry past HistoryLimit.
    /// </summary>
    private readonly List<ArchivedCaption> archived = [];

    private Guid sessionId;
    private Guid streamId;
    private long generation = -1;
    /// <summary>
    /// The source window seen on the previous call: its text, its segment id (null when several
    /// segments were joined) and its absolute start and exclusive end offsets, which
    /// TryAppendedText uses to find what is new.
    /// </summary>
    private string observedText = "";
    private string? observedSegmentId;
    private long observedStartOffset;
    private long observedEndOffset;
    /// <summary>
    /// The line on screen; text past its split point goes to waitingRaw, which then receives all
    /// further input until ShowNext promotes it.
    /// </summary>
    private string currentRaw = "";
    private string waitingRaw = "";
    /// <summary>
    /// When the current line became the shown line; ShowNext uses it for the archived row's
    /// timestamp.
    /// </summary>
    private DateTimeOffset currentShownAt;
    private DateTimeOffset currentChangedAt;
    private DateTimeOffset lastInputAt;

    /// <summary>
    /// Starts a fresh page of the full-utterance presentation.
    /// </summary>
    internal void StartFreshContextualPage()
        => contextual.StartFreshPage();

    internal PresentationCaptionFrame Update(
        SessionTranscriptSnapshot snapshot,
        string languageCode,
        DateTimeOffset now,
        bool fullUtterance = false)
    {
        // Full-utterance mode is handled entirely by the contextual flow and leaves the subtitle
        // state here untouched.
        if (fullUtterance)
            return contextual.Update(snapshot, languageCode, now);

        // Picks this language's translation whose last segment has the latest session timestamp;
        // timelines without segments have a null key and sort last.
        var timeline = snapshot.Translations
            .Where(item => item.TargetLanguage.Equals(languageCode, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.Segments.LastOrDefault()?.SessionTimestamp)
            .FirstOrDefault();
        if (snapshot.SessionId == Guid.Empty || timeline is null)
        {
            // Clearing here makes the next usable snapshot bootstrap from scratch.
            Reset();
            return new PresentationCaptionFrame("", [], null, "");
        }

        // Only non-empty, non-interrupted segments of the active generation count; CurrentText
        // applies the same filter.
        var segments = timeline.Segments
            .Where(item => item.Generation == snapshot.ActiveGeneration
                           && item.State != TranscriptSegmentState.Interrupted
                           && item.Text.Length > 0)
            .ToArray();
        // Once a Realtime API boundary is confirmed, the active presentation
        // must move immediately instead of waiting for another word. Do not let
        // a prefix that merely ends in punctuation replace an output that has
        // not claimed the boundary yet.
        if (segments.Length > 0 && segments.All(item => item.State == TranscriptSegmentState.Final))
        {
            // Final output needs no incremental state, so the state is cleared and the frame is
            // built from the segments alone; the next partial snapshot then bootstraps afresh.
            Reset();
            if (fullUtterance)
            {
                return new PresentationCaptionFrame(
                    segments[^1].Text.Trim(),
                    segments[..^1]
                        .TakeLast(HistoryLimit).Reverse()
                        .Select(segment => new PresentationCaptionHistoryEntry(
                            segment.SessionTimestamp, segment.Text.Trim(), false))
                        .ToArray(),
                    null,
                    "");
            }

            var chunks = new List<(TimeSpan? Timestamp, string Text)>();
            foreach (var segment in segments)
            {
                // Each segment is cut at every sentence boundary; the last piece has no following
                // word, so FindSplit returns -1 for it, it is added whole and the loop ends.
                var remaining = segment.Text;
                while (remaining.Trim().Length > 0)
                {
                    var split = FindSplit(remaining, 0, splitLong: false);
                    // Timestamps are attached only when there are several segments, so a single
                    // final segment yields untimestamped rows.
                    chunks.Add((segments.Length > 1 ? segment.SessionTimestamp : null,
                        (split > 0 ? remaining[..split] : remaining).Trim()));
                    if (split <= 0)
                        break;
                    remaining = remaining[split..];
                }
            }

            // Reached when every segment is whitespace, since the loop above adds nothing for
            // blank text.
            if (chunks.Count == 0)
                return new PresentationCaptionFrame("", [], null, "");
            // The last chunk is the current line; the rest become history rows, newest first, none
            // marked visible.
            return new PresentationCaptionFrame(
                chunks[^1].Text,
                chunks.SkipLast(1)
                    .TakeLast(HistoryLimit).Reverse()
                    .Select(item => new PresentationCaptionHistoryEntry(item.Timestamp, item.Text, false))
                    .ToArray(),
                null,
                "");
        }

        // A new session, generation or stream invalidates the observed window, so the page is
        // rebuilt from the whole current text.
        if (sessionId != snapshot.SessionId
            || generation != snapshot.ActiveGeneration
            || streamId != timeline.StreamId)
        {
            Reset();
            sessionId = snapshot.SessionId;
            generation = snapshot.ActiveGeneration;
            streamId = timeline.StreamId;
            var bootstrap = CurrentText(timeline, generation);
            // Observe records the same text Bootstrap shows, so the next call's diff starts from
            // it.
            Observe(bootstrap);
            Bootstrap(bootstrap.Text, now);
        }
        else
        {
            var latest = CurrentText(timeline, generation);
            // An empty tail means the text is unchanged; the observed window is still refreshed
            // below, so a moved start offset is tracked.
            if (TryAppendedText(latest, out var appended))
            {
                if (appended.Length > 0)
                    Append(appended, now);
            }
            else
            {
                // The identity fields are restored right after Reset because the session,
                // generation and stream did not change.
                Reset();
                sessionId = snapshot.SessionId;
                generation = snapshot.ActiveGeneration;
                streamId = timeline.StreamId;
                // A corrected source means the prefix cannot be trusted;
                // restart the subtitle page from the observed state.
                Bootstrap(latest.Text, now);
            }

            Observe(latest);
        }

        DateTimeOffset? nextRefresh = null;
        // The waiting text replaces the line only once it is not a short fragment; until then the
        // frame shows both joined.
        if (waitingRaw.Trim().Length > 0 && !NeedsMoreText(waitingRaw.Trim()))
            ShowNext(now, snapshot.StartedAtUtc);

        // Each row stays visible until its archive time plus its readability window, and
        // nextRefresh becomes the earliest such release among visible rows. Rows archived by
        // Bootstrap carry DateTimeOffset.MinValue and are never visible.
        var rows = archived.AsEnumerable().Reverse().Select(item =>
        {
            var release = item.ArchivedAt + ReadabilityWindow(item.Text);
            var visible = now < release;
            if (visible && (nextRefresh is null || release < nextRefresh))
                nextRefresh = release;
            return new PresentationCaptionHistoryEntry(item.Timestamp, item.Text, visible);
        }).ToArray();
        return new PresentationCaptionFrame(
            (currentRaw + waitingRaw).Trim(), rows, nextRefresh, "");
    }

    /// <summary>
    /// A single segment keeps its id and absolute offset; several are joined with spaces and
    /// reported with offset 0 and no id, which TryAppendedText then compares by plain prefix.
    /// </summary>
    private static (string Text, long StartOffset, string? SegmentId) CurrentText(
        TranscriptTimelineSnapshot timeline, long generation)
    {
        var active = timeline.Segments
            .Where(item => item.Generation == generation
                           && item.State != TranscriptSegmentState.Interrupted
                           && item.Text.Length > 0)
            .ToArray();
        return active.Length == 1
            ? (active[0].Text, active[0].TextStartOffset, active[0].Id)
            : (string.Join(" ", active.Select(item => item.Text)), 0, null);
    }

    private bool TryAppendedText(
        (string Text, long StartOffset, string? SegmentId) latest,
        out string appended)
    {
        // Realtime transcripts may be revised retroactively. Identify the
        // previous window by stable segment identity and absolute text offset;
        // never rely only on a changed prefix.
        if (latest.SegmentId is not null
            && latest.SegmentId == observedSegmentId
            && latest.StartOffset >= observedStartOffset
            && latest.StartOffset <= observedEndOffset
            && latest.StartOffset + latest.Text.Length >= observedEndOffset)
        {
            // Example: observed "Hello wor" at offset 10 (end 19) and latest "world" at offset 16
            // give overlap 6 and suffix 3; the shared "wor" matches and "ld" is appended. The
            // checked casts throw OverflowException if an offset gap exceeds the int range.
            var overlap = checked((int)(latest.StartOffset - observedStartOffset));
            var suffix = checked((int)(observedEndOffset - latest.StartOffset));
            // overlap plus suffix equals the observed length, so the compared span is exactly the
            // observed tail and stays in range.
            if (observedText.AsSpan(overlap, suffix)
                .SequenceEqual(latest.Text.AsSpan(0, suffix)))
            {
                appended = latest.Text[suffix..];
                return true;
            }
        }

        // Joined text has no identity, so an ordinal prefix match is the only test; a segment id
        // appearing or disappearing fails both tests.
        if (latest.SegmentId is null
            && observedSegmentId is null
            && latest.Text.StartsWith(observedText, StringComparison.Ordinal))
        {
            appended = latest.Text[observedText.Length..];
            return true;
        }

        appended = "";
        return false;
    }

    private void Observe((string Text, long StartOffset, string? SegmentId) latest)
    {
        observedText = latest.Text;
        observedSegmentId = latest.SegmentId;
        observedStartOffset = latest.StartOffset;
        observedEndOffset = latest.StartOffset + latest.Text.Length;
    }

    private void Bootstrap(string text, DateTimeOffset now)
    {
        // Empty text leaves the reset state, with currentShownAt at default, which Append replaces
        // on the first input.
        if (text.Length == 0)
            return;

        // If an append was missed, keep any sentences already present as
        // ordinary history and resume presentation from the remaining text.
        var chunks = new List<string>();
        var remaining = text;
        while (true)
        {
            // Only sentence boundaries split here; since a boundary needs a following word, the
            // final sentence always stays in remaining.
            var split = FindSplit(remaining, 0, splitLong: false);
            if (split <= 0)
                break;
            var chunk = remaining[..split].Trim();
            if (chunk.Length > 0)
                chunks.Add(chunk);
            remaining = remaining[split..];
        }

        // A tiny tail such as "So" cannot stand as a line, so the last complete sentence stays
        // current and the tail waits; otherwise the tail itself is current and every sentence goes
        // to history.
        if (NeedsMoreText(remaining.Trim()) && chunks.Count > 0)
        {
            waitingRaw = remaining;
            currentRaw = chunks[^1];
            chunks.RemoveAt(chunks.Count - 1);
        }
        else
        {
            currentRaw = remaining.TrimStart();
        }

        // Earlier sentences are archived without a timestamp and with MinValue, so they are never
        // marked visible.
        foreach (var chunk in chunks.TakeLast(HistoryLimit))
            archived.Add(new ArchivedCaption(null, chunk, DateTimeOffset.MinValue));

        currentShownAt = currentChangedAt = lastInputAt = now;
    }

    private void Append(string text, DateTimeOffset now)
    {
        lastInputAt = now;
        // While text is waiting, the current line is frozen and all input accumulates for the next
        // line.
        if (waitingRaw.Length > 0)
        {
            waitingRaw += text;
            return;
        }

        // previousUnits excludes trailing spaces, so a period already ending the line can still
        // split once a word follows: with "Hi." shown and " there" appended, the split falls at 3
        // and " there" waits.
        var previousUnits = currentRaw.TrimEnd().Length;
        var candidate = currentRaw + text;
        // Passing previousUnits means only a terminator or word break in the new text can end the
        // current line.
        var split = FindSplit(candidate, previousUnits, splitLong: true);
        currentRaw = split > 0 ? candidate[..split] : candidate;
        if (split > 0)
            waitingRaw = candidate[split..];
        // The change time moves only when the visible length of the line differs.
        if (currentRaw.Trim().Length != previousUnits)
            currentChangedAt = now;
        // After a reset with an empty bootstrap, the first input sets the shown time.
        if (currentShownAt == default)
            currentChangedAt = currentShownAt = now;
    }

    private void ShowNext(DateTimeOffset now, DateTimeOffset? startedAtUtc)
    {
        var shown = currentRaw.Trim();
        if (shown.Length > 0)
        {
            // The timestamp is relative to session start, clamped at zero, and null when the start
            // is unknown.
            var relative = startedAtUtc is { } startedAt
                ? currentShownAt - startedAt
                : (TimeSpan?)null;
            if (relative < TimeSpan.Zero)
                relative = TimeSpan.Zero;
            archived.Add(new ArchivedCaption(relative, shown, now));
            // Only one row is added per call, so removing a single oldest entry keeps the cap.
            if (archived.Count > HistoryLimit)
                archived.RemoveAt(0);
        }

        // The waiting text becomes the line even if empty, and both timestamps restart at now.
        currentRaw = waitingRaw.TrimStart();
        waitingRaw = "";
        currentShownAt = currentChangedAt = now;
    }

    internal static int LastSentenceStart(string text)
    {
        // Example: "Hi there. Go on" splits at 9, whitespace skipping moves to 10, no further
        // boundary follows, so 10 is returned; text with no boundary returns 0.
        var start = 0;
        while (start < text.Length)
        {
            var split = FindSplit(text[start..], 0, splitLong: false);
            // FindSplit returns at least 1 on success, so start always advances and the loop ends.
            if (split < 0)
                break;
            start += split;
            while (start < text.Length && char.IsWhiteSpace(text[start]))
                start++;
        }

        return start;
    }

    private static int FindSplit(
        string text, int alreadyVisible, bool splitLong = true)
    {
        // A terminator counts only if it sits at or after the last already visible unit, is at
        // least the second visible character, and is not an abbreviation or decimal point.
        var sentence = -1;
        var firstVisible = 0;
        while (firstVisible < text.Length && char.IsWhiteSpace(text[firstVisible])) firstVisible++;
        for (var index = 0; index < text.Length - 1; index++)
        {
            if (!IsTerminator(text[index]) || index + 1 < alreadyVisible
                || index + 1 - firstVisible < 2
                || (text[index] == '.' && IsAbbreviationOrDecimal(text, index)))
                continue;

            // The break extends over repeated terminators and closing quotes or brackets, so
            // "Wait... what" splits after all three dots, at 7.
            var end = index + 1;
            while (end < text.Length && (IsTerminator(text[end]) || text[end] is '"' or '\'' or ')' or ']' or '}'
                   or '»' or '’' or '”' or '」' or '』' or '）'))
                end++;
            var boundary = end;
            while (boundary < text.Length && char.IsWhiteSpace(text[boundary])) boundary++;
            // The boundary is rejected when no following text exists yet, when more punctuation
            // follows, or when the next visible character is neither a letter, a digit nor an
            // opening quote.
            if (boundary == text.Length || text[boundary] is '!' or ',' or '.' or ':' or ';'
                or '?' or '。' or '！' or '？' || (!char.IsLetterOrDigit(text[boundary])
                && text[boundary] is not '"' and not '“' and not '\''))
                continue;
            sentence = end;
            break;
        }

        // Bootstrap, the final path and LastSentenceStart want sentence breaks only.
        if (!splitLong)
            return sentence;

        var wordBreak = -1;
        // display sums widths, and limit is the index just past the character at which the
        // 110-unit budget is reached.
        var display = 0;
        var limit = -1;
        for (var index = 0; index < text.Length; index++)
        {
            display += text[index] >= 0x2e80 ? 2 : 1;
            if (limit < 0 && display >= MaximumCaptionUnits)
                limit = index + 1;
        }
        // Example: 120 ASCII characters give limit 110; whitespace is sought backward from index
        // 110 to 75, then forward from 110 to 119, and no hard cut is made because a forced cut
        // needs at least 140 units.
        if (display > MaximumCaptionUnits && limit > 0)
        {
            for (var index = Math.Min(limit, text.Length - 1);
                 index >= Math.Max(alreadyVisible, limit - 35); index--)
            {
                if (!char.IsWhiteSpace(text[index])) continue;
                wordBreak = index;
                break;
            }
            if (wordBreak < 0)
            {
                for (var index = Math.Max(limit, alreadyVisible);
                     index < Math.Min(text.Length, limit + 30); index++)
                {
                    if (!char.IsWhiteSpace(text[index])) continue;
                    wordBreak = index;
                    break;
                }
            }

            if (wordBreak < 0 && display >= 140)
            {
                wordBreak = Math.Max(limit, alreadyVisible);
                // A hard cut steps one unit forward rather than separate a surrogate pair, and a
                // cut at or past the end is dropped.
                if (wordBreak < text.Length && wordBreak > 0
                    && char.IsLowSurrogate(text[wordBreak])
                    && char.IsHighSurrogate(text[wordBreak - 1]))
                    wordBreak++;
                if (wordBreak >= text.Length)
                    wordBreak = -1;
            }
        }

        // Whichever break comes first wins, but a word break at index 0 never displaces a sentence
        // break.
        if (sentence < 0)
            return wordBreak;
        if (wordBreak > 0 && wordBreak < sentence)
            return wordBreak;
        return sentence;
    }

    private static bool IsTerminator(char value)
        => value is '.' or '!' or '?' or '。' or '！' or '？';

    internal static bool IsAbbreviationOrDecimal(string text, int period)
    {
        // A period between digits, as in "3.5", is a decimal point.
        if (period > 0 && period + 1 < text.Length
            && char.IsDigit(text[period - 1]) && char.IsDigit(text[period + 1]))
            return true;
        // The run of letters before the period is the token; a single ASCII letter such as an
        // initial, or a listed title, counts as an abbreviation, while an empty token does not.
        var start = period - 1;
        while (start >= 0 && char.IsLetter(text[start]))
            start--;
        var token = text[(start + 1)..period];
        return token.Length == 1 && char.IsAsciiLetter(token[0])
               || token.Equals("Dr", StringComparison.OrdinalIgnoreCase)
               || token.Equals("Mr", StringComparison.OrdinalIgnoreCase)
               || token.Equals("Ms", StringComparison.OrdinalIgnoreCase)
               || token.Equals("Jr", StringComparison.OrdinalIgnoreCase)
               || token.Equals("Sr", StringComparison.OrdinalIgnoreCase)
               || token.Equals("St", StringComparison.OrdinalIgnoreCase)
               || token.Equals("vs", StringComparison.OrdinalIgnoreCase)
               || token.Equals("Mrs", StringComparison.OrdinalIgnoreCase)
               || token.Equals("Prof", StringComparison.OrdinalIgnoreCase)
               || token.Equals("Inc", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only text under four characters can need more: under two characters, lacking a final
    /// terminator, or ending in an abbreviation period. "Hi." can stand; "So" and "A." wait.
    /// </summary>
    private static bool NeedsMoreText(string text)
        => text.Length < 4 && (text.Length < 2 || !IsTerminator(text[^1])
           || text[^1] == '.' && IsAbbreviationOrDecimal(text, text.Length - 1));

    /// <summary>
    /// Example: 70 characters give ceil(3.5) = 4 seconds; short rows get at least 3 and long ones
    /// at most 5.
    /// </summary>
    private static TimeSpan ReadabilityWindow(string text)
        => TimeSpan.FromSeconds(Math.Clamp(Math.Ceiling(text.Length / 20d), 3, 5));

    private void Reset()
    {
        // An empty session id never equals a snapshot's once Update is past its early return, so
        // the next call always bootstraps.
        sessionId = Guid.Empty;
        streamId = Guid.Empty;
        generation = -1;
        observedText = currentRaw = waitingRaw = "";
        observedSegmentId = null;
        observedStartOffset = observedEndOffset = 0;
        currentChangedAt = currentShownAt = lastInputAt = default;
        archived.Clear();
    }

    /// <summary>
    /// ArchivedAt is when the row left the screen and starts its visibility window.
    /// </summary>
    private sealed record ArchivedCaption(
        TimeSpan? Timestamp, string Text, DateTimeOffset ArchivedAt);
}
