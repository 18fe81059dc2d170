/*
 * Holds one script-alignment outcome: state, route, optional segment, confidence and warning
 * flags.
 */
namespace LiveTranslate.Core;

public sealed record ScriptAlignmentResult(
    ScriptAlignmentState State,
    ScriptTranslationRoute Route,
    ScriptSegment? Segment,
    double Confidence,
    bool DynamicValuesDiffer,
    bool ShouldWarn);
