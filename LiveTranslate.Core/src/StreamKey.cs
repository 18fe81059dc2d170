/*
 * Record of five strings whose value equality identifies a stream.
 */
namespace LiveTranslate.Core;

public sealed record StreamKey(
    string Provider,
    string Environment,
    string Model,
    string TargetLanguage,
    string OptionsFingerprint);
