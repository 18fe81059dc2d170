/*
 * Immutable records: a typed script token with its start and length, and a versioned prepared
 * translation text with its source.
 */
namespace LiveTranslate.Core;

public sealed record ScriptDynamicToken(string Type, string ScriptValue, int Start, int Length);

public sealed record ScriptPreparedTranslation(string Text, string Source, int Version);
