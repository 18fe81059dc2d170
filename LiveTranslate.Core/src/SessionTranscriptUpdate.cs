namespace LiveTranslate.Core;

/// <summary>
/// Stream-scoped transcript snapshot emitted by <see cref="SessionController"/>.
/// </summary>
/// <param name="Generation">Immutable session/pipeline generation captured at utterance assembly.</param>
/// <param name="StreamId">Source-speaker identity.</param>
/// <param name="TargetLanguage">Target-language call-level scope for this assembler lifecycle.</param>
/// <param name="Transcript">Immutable original source plus complete translated text.</param>
/// <param name="RouteIds">Target-language route identifiers that share this specific assembler.</param>
/// <param name="ReceivedAtUtc">Producer receipt/assembly time.</param>
/// <param name="SegmentId">Transcript segment correlation identifier (per utterance/revision).</param>
/// <param name="Revision">Revision of the segment, starting at 0.</param>
/// <param name="Mutation">How this update changes the segment.</param>
/// <param name="SegmentState">Finality signal of this specific update.</param>
/// <param name="TextStartOffset">Text-stream offset for the first mutated grapheme; 0 for full projections.</param>
/// <param name="AudioHealth">Typed receipt chosen for the startup latency overlay; <see langword="null"/> when unavailable.</param>
/// <param name="AudioHealthReceipts">
/// Combinable producer-receipt window since the previous emitted transcript update.
/// </param>
/// <param name="AudioHealthReceiptsLimited">Whether the typed receipt window exceeded its retention cap.</param>
public sealed record SessionTranscriptUpdate(
    long Generation,
    Guid StreamId,
    string TargetLanguage,
    TranslationTranscript Transcript,
    IReadOnlyList<Guid>? RouteIds = null,
    DateTimeOffset? ReceivedAtUtc = null,
    string? SegmentId = null,
    long Revision = 0,
    TranscriptMutation Mutation = TranscriptMutation.Append,
    TranscriptSegmentState SegmentState = TranscriptSegmentState.Unverified,
    long TextStartOffset = 0,
    TranscriptAudioHealthCorrelation? AudioHealth = null,
    IReadOnlyList<TranscriptAudioHealthCorrelation>? AudioHealthReceipts = null,
    bool AudioHealthReceiptsLimited = false)
{
    /// <summary>
    /// True for an original-language overlay that has not been bound to a specific final
    /// target translation yet.
    /// </summary>
    public bool IsTranslationPreview { get; init; }
}
