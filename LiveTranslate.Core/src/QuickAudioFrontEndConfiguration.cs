using System;

namespace LiveTranslate.Core;

public sealed record QuickAudioFrontEndConfiguration
{
    public const string FeatureFlagName = "QuickAudioFrontEndV2";

    public bool Enabled { get; init; }

    // Raw capture prevents Windows communications processing from learning a
    // session-specific echo delay before this front-end sees microphone audio.
    public bool PreferRawCapture { get; init; } = true;

    // Fixed-policy enhancement. A device's private RawEchoPath engine is
    // enabled independently and conservatively by the coordinator.
    public bool NoiseSuppressionEnabled { get; init; } = true;
    /// <summary>
    /// Validate rejects values that are not defined members of the enum.
    /// </summary>
    public QuickNoiseSuppressionLevel NoiseSuppressionLevel { get; init; }
    public ConservativeGainConfiguration Gain { get; init; } = new();
    public ConservativeSpeechConfiguration SpeechEvidence { get; init; } = new();

    public AudioHealthConfiguration Health { get; init; } = new();

    /// <summary>
    /// Validate accepts exactly 100 here; any other packet size is rejected.
    /// </summary>
    public int PacketMilliseconds { get; init; } = 100;

    /// <summary>
    /// Must be above zero and at most 5 seconds.
    /// </summary>
    public TimeSpan ReferenceHistory { get; init; } = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Zero is allowed, up to 10 seconds.
    /// </summary>
    public TimeSpan ReferenceWarmup { get; init; } = TimeSpan.FromSeconds(1);

    // One queue trims with the other, so the immutable snapshot is the exact
    // playback intersection and the wider bound provides only cache slack.
    public TimeSpan ReferenceQueueDuration { get; init; } = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Accepted range is 1 to 256 blocks.
    /// </summary>
    public int ReferenceQueueBlocks { get; init; } = 32;
    /// <summary>
    /// Default is 512 KiB (524,288 bytes); accepted range is 1 KiB to 8 MiB.
    /// </summary>
    public long ReferenceQueueBytes { get; init; } = 512L * 1024L;

    public void Validate()
    {
        Gain.Validate();
        SpeechEvidence.Validate();
        Health.Validate();

        // Any single out-of-range value fails the whole check, and the exception always names
        // PacketMilliseconds whichever setting was wrong. Nested Gain, SpeechEvidence and Health
        // checks run first, so their failures surface before these.
        if (!Enum.IsDefined(NoiseSuppressionLevel) ||
            PacketMilliseconds != 100 ||
            ReferenceHistory <= TimeSpan.Zero ||
            ReferenceHistory > TimeSpan.FromSeconds(5) ||
            ReferenceWarmup < TimeSpan.Zero ||
            ReferenceWarmup > TimeSpan.FromSeconds(10) ||
            ReferenceQueueDuration <= TimeSpan.Zero ||
            ReferenceQueueDuration > TimeSpan.FromSeconds(5) ||
            ReferenceQueueBlocks is < 1 or > 256 ||
            ReferenceQueueBytes is < 1024 or > 8L * 1024L * 1024L)
        {
            throw new ArgumentOutOfRangeException(nameof(PacketMilliseconds));
        }
    }
}
