namespace LiveTranslate.Core;

/// <summary>
/// How a live domain phrase that fails validation is handled: one correction retry, or the text
/// kept with its audio suppressed.
/// </summary>
public enum DomainValidationPolicy { RetryOnceThenReference, WarningOnly }
