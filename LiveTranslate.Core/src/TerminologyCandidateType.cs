namespace LiveTranslate.Core;

/// <summary>
/// Lists the kinds a terminology candidate can be classified as.
/// </summary>
public enum TerminologyCandidateType
{
    Terminology,
    ProperName,
    DoNotTranslate,
    RecognitionVocabulary
}
