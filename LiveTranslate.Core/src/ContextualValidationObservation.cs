namespace LiveTranslate.Core;

/// <summary>Immutable observation of one validation pass.</summary>
public sealed record ContextualValidationObservation(
    Guid SegmentId,
    ContextualTranslationRequest Request,
    string Translation,
    bool Passed,
    string Feedback,
    bool IsCorrection,
    long MonotonicTimestamp);
