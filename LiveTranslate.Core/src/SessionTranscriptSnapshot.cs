/*
 * Bundles one session's identity, active generation, optional start time and state with its source
 * timeline and its translation timelines.
 */
using System;
using System.Collections.Generic;

namespace LiveTranslate.Core;

public sealed record SessionTranscriptSnapshot(
    Guid SessionId,
    long ActiveGeneration,
    DateTimeOffset? StartedAtUtc,
    SessionState State,
    TranscriptTimelineSnapshot Source,
    IReadOnlyList<TranscriptTimelineSnapshot> Translations,
    bool RetentionLimited);
