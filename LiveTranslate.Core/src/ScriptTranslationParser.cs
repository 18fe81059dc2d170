namespace LiveTranslate.Core;

/// <summary>
/// A source file accepted for script parsing, with its content identity.
/// </summary>
public sealed record ScriptSourceFile(
    string FileName,
    long SizeBytes,
    string Sha256,
    string StoredFileName);

/// <summary>
/// One original-language segment plus the parser's planning data for it.
/// </summary>
public sealed record ScriptSegment(
    Guid Id,
    int Sequence,
    string SourceText,
    IReadOnlyDictionary<string, ScriptPreparedTranslation> PreparedTranslations,
    IReadOnlyList<ScriptDynamicToken> DynamicTokens,
    bool IsStatic,
    string Section = "",
    string Status = "pending");

/// <summary>
/// The outcome of parsing one script: the accepted source identity plus the
/// ordered segments ready for matching. Pure data; no IO.
/// </summary>
public sealed record ScriptParseResult(
    ScriptSourceFile SourceFile,
    IReadOnlyList<ScriptSegment> Segments,
    int WordCount,
    int DynamicTokenCount);

/// <summary>
/// Thresholds for the alignment state machine.
/// </summary>
public sealed record ScriptMatchingSettings(
    double HighConfidenceThreshold = 0.87,
    double MediumConfidenceThreshold = 0.68,
    int LookAheadSegments = 8,
    int LookBehindSegments = 3,
    double RecoveryThreshold = 0.82);
