/*
 * Immutable record of a task's subject, action, pending context and resolved text.
 */
namespace LiveTranslate.Core;

public sealed record ContextualTaskFrame(
    string Subject,
    string Action,
    string PendingContext,
    string ResolvedSourceText);
