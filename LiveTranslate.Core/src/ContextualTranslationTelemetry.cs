/*
 * Telemetry records: stage timestamps per segment and target, segment metadata, and source
 * transcript timing.
 */
namespace LiveTranslate.Core;

/// <summary>
/// RouteId, Context and Generation default to null, so a stage can be stamped without them.
/// </summary>
public sealed record ContextualStageTimestamp(
    Guid SegmentId,
    string TargetLanguage,
    string Stage,
    long MonotonicTimestamp,
    Guid? RouteId = null,
    ContextualSegmentMetadata? Context = null,
    long? Generation = null);

public sealed record ContextualSegmentMetadata(
    string SourceLanguage,
    string Mode,
    DomainTranslationQuality Quality);

public sealed record ContextualSourceTiming(
    long FirstTranscriptAt,
    long FinalAt);
