/*
 * Defines routing events keyed by target language and segment, with a text event carrying source
 * and translated text.
 */
namespace LiveTranslate.Core;

public abstract record ContextualRouteEvent(string TargetLanguage, Guid SegmentId);

public sealed record ContextualTextEvent(
    string TargetLanguage,
    Guid SegmentId,
    string SourceText,
    string TranslatedText,
    bool WasPrepared) : ContextualRouteEvent(TargetLanguage, SegmentId);
