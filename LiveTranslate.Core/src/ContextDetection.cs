/*
 * Records describing keyword-defined contexts, scored detection candidates, and tuning values for
 * threshold, hysteresis, required evidence, recent segments and cooldown.
 */
namespace LiveTranslate.Core;

public sealed record ContextFingerprint(
    Guid Id,
    string Name,
    string Description,
    IReadOnlyList<string> Keywords);

public sealed record ContextDetectionCandidate(Guid Id, double Confidence);

public sealed record ContextDetectionSettings(
    double ConfidenceThreshold = .7,
    double Hysteresis = .1,
    int ConsecutiveEvidence = 2,
    int RecentSegments = 3,
    int CooldownSeconds = 15,
    double ActiveContextBias = .05);
