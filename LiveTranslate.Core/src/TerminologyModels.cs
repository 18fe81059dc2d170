namespace LiveTranslate.Core;

/// <summary>
/// PageNumber and Heading are nullable, so a section may carry neither; Text and OriginalText are
/// kept side by side with StartOffset and EndOffset bounds.
/// </summary>
public sealed record DocumentSection(
    string Id,
    int? PageNumber,
    string? Heading,
    string Text,
    string OriginalText,
    int StartOffset,
    int EndOffset);

/// <summary>
/// PageCount is nullable and is not checked against the sections' own page numbers.
/// </summary>
public sealed record DocumentAnalysisSource(
    string FileName,
    string FileType,
    int? PageCount,
    IReadOnlyList<DocumentSection> Sections);

/// <summary>
/// One sampled context window retained on a candidate so the user can see how the term was used.
/// </summary>
public sealed record TerminologyContextSample(
    string SectionId,
    int? PageNumber,
    string Text);

/// <summary>
/// Record equality compares the list members by reference, so candidates holding equal contents in
/// separate lists are not equal.
/// </summary>
public sealed record TerminologyCandidate(
    string Id,
    string SurfaceText,
    string NormalizedText,
    TerminologyCandidateType SuggestedType,
    int OccurrenceCount,
    double ConfidenceScore,
    string? SuggestedTranslation,
    string? SuggestedCanonicalForm,
    IReadOnlyList<TerminologyContextSample> ContextSamples,
    IReadOnlyList<int> PageReferences,
    IReadOnlyList<string> Variants);

public sealed record TerminologyScoreEvidence(
    double PatternScore,
    int OccurrenceCount,
    int DistinctSectionCount,
    bool AppearsInHeading);
