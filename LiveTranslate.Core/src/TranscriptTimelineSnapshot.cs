/*
 * Immutable records for transcript segments and the timelines that hold them; the timeline's
 * derived properties recompute from Segments on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace LiveTranslate.Core;

/// <summary>
/// When omitted, Generation defaults to -1 and StreamId to an empty Guid; JSON serialization skips
/// both audio-health fields.
/// </summary>
public sealed record TranscriptSegmentSnapshot(
    string Id,
    long Revision,
    string Text,
    TranscriptSegmentState State,
    TimeSpan SessionTimestamp,
    bool UsesProviderTimestamp,
    long Generation = -1,
    long TextStartOffset = 0,
    [property: JsonIgnore] IReadOnlyList<TranscriptAudioHealthCorrelation>? AudioHealthHistory = null,
    [property: JsonIgnore] bool AudioHealthHistoryLimited = false,
    Guid StreamId = default);

/// <summary>
/// Immutable copy of one producer/target timeline.
/// </summary>
public sealed record TranscriptTimelineSnapshot(
    Guid StreamId,
    string LanguageCode,
    string? TargetLanguage,
    IReadOnlyList<Guid> RouteIds,
    IReadOnlyList<TranscriptSegmentSnapshot> Segments,
    bool RetentionLimited)
{
    /// <summary>
    /// An empty timeline yields an empty string instead of failing on the last-index access.
    /// </summary>
    public string LatestText => Segments.Count == 0 ? "" : Segments[^1].Text;
    /// <summary>
    /// Scans every segment on each call, so the cost grows with the segment count.
    /// </summary>
    public int FinalCount => Segments.Count(segment => segment.State == TranscriptSegmentState.Final);
}
