/*
 * One transcript update for a stream, tagged with a generation and, for each segment, a revision
 * and mutation kind.
 */
namespace LiveTranslate.Core;

/// <summary>
/// Defaults describe an appended, unverified segment with no timing, routes or audio-health data.
/// </summary>
public sealed record SessionTranscriptEvent(
    long Generation,
    Guid StreamId,
    string TargetLanguage,
    bool IsSource,
    string Text,
    string? LanguageCode = null,
    string? SegmentId = null,
    long Revision = 0,
    TranscriptMutation Mutation = TranscriptMutation.Append,
    TranscriptSegmentState State = TranscriptSegmentState.Unverified,
    TimeSpan? ProviderTimestamp = null,
    DateTimeOffset? ReceivedAtUtc = null,
    IReadOnlyList<Guid>? RouteIds = null,
    long TextStartOffset = 0,
    TranscriptAudioHealthCorrelation? AudioHealth = null,
    IReadOnlyList<TranscriptAudioHealthCorrelation>? AudioHealthReceipts = null,
    bool AudioHealthReceiptsLimited = false);
