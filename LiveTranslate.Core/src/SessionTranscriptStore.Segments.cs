namespace LiveTranslate.Core;

public sealed partial class SessionTranscriptStore
{
    /// <summary>
    /// Writes one update into its segment: a known segment id is revised in place (an older
    /// revision is refused), an unknown one starts a new segment. An update without a segment id
    /// continues the open last segment, or starts one when the last is final or interrupted.
    /// Called under the gate.
    /// </summary>
    private bool Upsert(Timeline timeline, SessionTranscriptEvent update)
    {
        var last = timeline.Segments.Count == 0 ? null : timeline.Segments[^1];
        var id = update.SegmentId ?? (last is { State: not (TranscriptSegmentState.Final or TranscriptSegmentState.Interrupted) }
            ? last.Id : Guid.NewGuid().ToString("N"));
        var segment = timeline.Segments.FirstOrDefault(item => item.Id == id);
        if (segment is null)
        {
            var received = update.ReceivedAtUtc ?? DateTimeOffset.UtcNow;
            var timestamp = update.ProviderTimestamp ?? (startedAt is { } start && received > start ? received - start : TimeSpan.Zero);
            segment = new Segment(id, update.Revision, "", update.State, timestamp, update.ProviderTimestamp is not null);
            timeline.Segments.Add(segment);
            if (timeline.Segments.Count > maxSegmentsPerTimeline)
            {
                timeline.Segments.RemoveAt(0);
                timeline.RetentionLimited = retentionLimited = true;
            }
        }
        else if (update.Revision < segment.Revision) return false;
        var text = update.Mutation == TranscriptMutation.Replace ? update.Text : segment.Text + update.Text;
        segment.Text = Bound(text, timeline);
        segment.Revision = update.Revision;
        segment.State = update.State;
        segment.Generation = update.Generation;
        segment.StreamId = update.StreamId;
        segment.TextStartOffset = update.TextStartOffset;
        segment.LastUpdateText = update.Text;
        segment.LastMutation = update.Mutation;
        foreach (var health in (update.AudioHealth is null ? [] : new[] { update.AudioHealth })
                     .Concat(update.AudioHealthReceipts ?? []))
        {
            segment.AudioHealthHistory.Enqueue(health);
            if (segment.AudioHealthHistory.Count > MaximumHealthSnapshotsPerSegment)
            {
                segment.AudioHealthHistory.Dequeue();
                segment.AudioHealthHistoryLimited = true;
            }
        }
        segment.AudioHealthHistoryLimited |= update.AudioHealthReceiptsLimited;
        return true;
    }
}
