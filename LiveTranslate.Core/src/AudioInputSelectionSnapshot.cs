namespace LiveTranslate.Core;

/// <summary>The immutable source snapshot eligible for the next session; never mutated in place.</summary>
public sealed record AudioInputSelectionSnapshot(
    long Revision,
    AudioInputSourceDescriptor Source);
