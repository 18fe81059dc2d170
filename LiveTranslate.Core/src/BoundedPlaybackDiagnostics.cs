/*
 * Two immutable snapshot records: one holds silence frame counts by phase with empty and partial
 * read counts, the other queue-wait measurement counts with an optional latest reading.
 */
namespace LiveTranslate.Core;
public sealed record PlaybackSilenceSnapshot(
    int SampleRate,
    long StartupFrames,
    long StreamingFrames,
    long EmptyReads,
    long PartialReads);

public sealed record PlaybackQueueWaitSnapshot(
    long MeasuredChunks,
    long InvalidMeasurements,
    long? Timestamp,
    double? LastQueueWaitMs);
