/*
 * Tests SessionTranscriptStore, which keeps a source timeline and one timeline per translation for
 * the active generation and raises Changed with a new snapshot when updates apply.
 */
using LiveTranslate.Core;

namespace LiveTranslate.Tests.Core;

public class SessionTranscriptStoreTests
{
    private static readonly Guid Mic = Guid.NewGuid();
    private static readonly Guid English = Guid.NewGuid();

    /// <summary>
    /// Source events on one fixed channel in Vietnamese; with no id they extend the current open
    /// segment.
    /// </summary>
    private static SessionTranscriptEvent Source(long generation, string text, string? id = null, long revision = 0,
        TranscriptSegmentState state = TranscriptSegmentState.Unverified) =>
        new(generation, Mic, "", true, text, "vi", id, revision, State: state);

    [Fact]
    public void Begin_then_source_and_translation_updates_build_the_snapshot()
    {
        var store = new SessionTranscriptStore();
        SessionTranscriptSnapshot? notified = null;
        store.Changed += snapshot => notified = snapshot;
        store.Begin(3, DateTimeOffset.UtcNow);

        // Begin(3) makes generation 3 active; the two id-less fragments join into one segment,
        // which ends Final.
        Assert.True(store.Apply(Source(3, "Xin ")));
        Assert.True(store.Apply(Source(3, "chào", state: TranscriptSegmentState.Final)));
        Assert.True(store.Apply(new(3, English, "en", false, "Hel", SegmentId: "s1", Revision: 0)));
        // Replace at revision 1 overwrites the segment text instead of appending.
        Assert.True(store.Apply(new(3, English, "en", false, "Hello", SegmentId: "s1", Revision: 1,
            Mutation: TranscriptMutation.Replace, State: TranscriptSegmentState.Final)));
        // An event from an older generation is refused.
        Assert.False(store.Apply(Source(2, "old run")));

        var snapshot = store.Snapshot;
        Assert.Equal(3, snapshot.ActiveGeneration);
        var source = Assert.Single(snapshot.Source.Segments);
        Assert.Equal(("Xin chào", TranscriptSegmentState.Final), (source.Text, source.State));
        var translation = Assert.Single(Assert.Single(snapshot.Translations).Segments);
        Assert.Equal(("s1", 1L, "Hello"), (translation.Id, translation.Revision, translation.Text));
        Assert.Equal("Hello", notified!.Translations[0].LatestText);
    }

    [Fact]
    public void Segments_refuse_older_revisions_restart_after_final_and_keep_only_the_newest()
    {
        // Keeps at most two segments per timeline.
        var store = new SessionTranscriptStore(maxSegmentsPerTimeline: 2);
        store.Begin(1, DateTimeOffset.UtcNow);
        store.Apply(Source(1, "first", "a", revision: 2, state: TranscriptSegmentState.Final));

        // Revision 1 is older than the stored revision 2 of segment a, so it is refused.
        Assert.False(store.Apply(Source(1, "stale", "a", revision: 1)));
        // Segment a is Final, so this id-less event starts a new segment instead of extending it.
        Assert.True(store.Apply(Source(1, "second", state: TranscriptSegmentState.Final)));
        Assert.True(store.Apply(Source(1, "third")));

        var snapshot = store.Snapshot;
        // The third segment pushes out "first", and both the snapshot and the source timeline
        // report that retention dropped data.
        Assert.Equal(new[] { "second", "third" }, snapshot.Source.Segments.Select(s => s.Text));
        Assert.True(snapshot.RetentionLimited && snapshot.Source.RetentionLimited);
    }
}
