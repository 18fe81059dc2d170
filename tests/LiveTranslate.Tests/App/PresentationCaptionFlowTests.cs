/*
 * Checks how PresentationCaptionFlow turns a SessionTranscriptStore snapshot into a caption frame:
 * a current line plus finished history lines. Helpers begin a store and replace the text of one
 * translated segment, then pass the snapshot to Update with the language "en". The tests cover a
 * whitespace-only final text and long unpunctuated provisional text that must wrap into history.
 */
using LiveTranslate.App.Views;
using LiveTranslate.Core;

namespace LiveTranslate.Tests.App;

/// <summary>The presentation window's line-by-line captions, fed from the session's transcript store.</summary>
public sealed class PresentationCaptionFlowTests
{
    private static readonly Guid Stream = Guid.NewGuid();

    /// <summary>
    /// Every call resends the whole text with TranscriptMutation.Replace under the same stream and
    /// "t-1" key. Repeated calls therefore change one segment rather than adding new ones.
    /// </summary>
    private static SessionTranscriptSnapshot Translated(SessionTranscriptStore store, string text, TranscriptSegmentState state)
    {
        store.Apply(new SessionTranscriptEvent(1, Stream, "en", false, text, "en", "t-1", text.Length,
            TranscriptMutation.Replace, state, TimeSpan.FromSeconds(1)));
        return store.Snapshot;
    }

    private static SessionTranscriptStore Started()
    {
        var store = new SessionTranscriptStore();
        // The 1 given to Begin is the same number that every event in Translated carries.
        store.Begin(1, DateTimeOffset.UtcNow);
        return store;
    }

    [Fact]
    public void A_committed_translation_of_only_spaces_shows_an_empty_caption()
    {
        var frame = new PresentationCaptionFlow().Update(Translated(Started(), "  ", TranscriptSegmentState.Final), "en", DateTimeOffset.UtcNow);

        // A final text of two spaces yields an empty current line and no history lines.
        Assert.Equal(("", 0), (frame.Current, frame.History.Count));
    }

    [Fact]
    public void Long_speech_without_punctuation_moves_on_to_a_fresh_line_once_the_line_is_full()
    {
        // The same flow instance must see both updates so it can compare the second text with the
        // first.
        var flow = new PresentationCaptionFlow();
        var store = Started();
        // Joined, word1 to word40 are 270 characters; with the "word0 " prefix the final text is
        // 276, far past one line.
        var words = string.Join(' ', Enumerable.Range(1, 40).Select(index => $"word{index}"));
        flow.Update(Translated(store, "word0 ", TranscriptSegmentState.Provisional), "en", DateTimeOffset.UtcNow);

        var frame = flow.Update(Translated(store, "word0 " + words, TranscriptSegmentState.Provisional), "en", DateTimeOffset.UtcNow);

        var line = Assert.Single(frame.History).Text;
        Assert.InRange(line.Length, 75, 110);
        // The history line plus a space plus the current line must rebuild the text exactly, so
        // the wrap falls on a space and no word is lost or repeated.
        Assert.Equal("word0 " + words, line + " " + frame.Current);
    }
}
