/*
 * Immutable record of four boolean options; any omitted constructor argument takes its shown
 * default.
 */
namespace LiveTranslate.Core;

public sealed record DomainAdvancedSettings(
    bool PreferTerminology = true,
    bool ExpandAbbreviations = true,
    bool WarnUnknownTerms = false,
    bool AllowOutsideGlossary = true);
