/*
 * Immutable record pairing a path with a message, compared by value.
 */
namespace LiveTranslate.Core;

public sealed record WorkspaceLoadIssue(string Path, string Message);
