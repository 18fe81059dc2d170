namespace LiveTranslate.Core;

/// <summary>
/// Shared result type produced by all domain validators.
/// </summary>
/// <param name="Issues">Empty when the subject is valid.</param>
public sealed record DomainValidationResult(IReadOnlyList<string> Issues)
{
    /// <summary>True when no issues were found.</summary>
    public bool Passed => Issues.Count == 0;

    /// <summary>Concatenated feedback string suitable for retry prompts.</summary>
    public string Feedback => string.Join("; ", Issues);
}
