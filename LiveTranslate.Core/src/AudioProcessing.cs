/*
 * Immutable records holding a noise-gate support flag and a nullable front end and health
 * configuration.
 */
namespace LiveTranslate.Core;

public readonly record struct AudioInputProcessingPolicy(bool SupportsNoiseGate);

public sealed record AudioInputProcessingPreparation(
    IQuickAudioFrontEnd? FrontEnd,
    AudioHealthConfiguration? HealthConfiguration
);
