/*
 * Defines the events a route carries for each target language and segment (raw PCM audio,
 * completion, an error naming its stage, a warning message), plus the result of enqueueing a plan.
 */
using System.Threading.Channels;

namespace LiveTranslate.Core;

public sealed record ContextualAudioEvent(
    string TargetLanguage,
    Guid SegmentId,
    byte[] Pcm) : ContextualRouteEvent(TargetLanguage, SegmentId);

public sealed record ContextualAudioCompleted(string TargetLanguage, Guid SegmentId) : ContextualRouteEvent(TargetLanguage, SegmentId);

public sealed record ContextualRouteError(string TargetLanguage, Guid SegmentId, string Stage) : ContextualRouteEvent(TargetLanguage, SegmentId);

public sealed record ContextualRouteWarning(string TargetLanguage, Guid SegmentId, string Message) : ContextualRouteEvent(TargetLanguage, SegmentId);

/// <summary>
/// Pairs the plan with the target languages reported as backlogged; an empty list means none were.
/// </summary>
public sealed record ContextualEnqueueResult(
    ContextualTranslationPlan Plan,
    IReadOnlyList<string> BackloggedTargets);
