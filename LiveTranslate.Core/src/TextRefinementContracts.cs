namespace LiveTranslate.Core;

/// <summary>
/// A glossary entry: <c>Source</c>/<c>Target</c> terms and a
/// free-form <c>Type</c> tag.
/// </summary>
public sealed record ContextualTerm(string Source, string Target, string Type);

/// <summary>
/// A pair of example sentences, source text with its target rendering, kept apart from glossary
/// terms.
/// </summary>
public sealed record ContextualExample(string Source, string Target);
