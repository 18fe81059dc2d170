/*
 * Immutable record of seven boolean options and one example count, each with a default when
 * omitted.
 */
namespace LiveTranslate.Core;

/// <summary>
/// The record does not check the range of MaxRelevantExamples, so it stores zero or a negative
/// value as given.
/// </summary>
public sealed record DomainHighAccuracySettings(
    bool UseRecentConversationContext = true,
    bool ValidateTerminology = true,
    bool ValidateNumbers = true,
    bool ValidateDates = true,
    bool ValidateCurrencies = true,
    bool ValidateProperNames = true,
    bool ValidateProductCodes = true,
    int MaxRelevantExamples = 5);
