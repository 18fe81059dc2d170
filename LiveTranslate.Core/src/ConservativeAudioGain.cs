namespace LiveTranslate.Core;

/// <summary>Bounds and timing constants for the conservative output gain stage.</summary>
public sealed record ConservativeGainConfiguration
{
    /// <summary>Gets whether any upward gain may be requested.</summary>
    public bool Enabled { get; init; } = true;
    /// <summary>Gets the target sampled RMS level in dBFS.</summary>
    public double TargetRmsDbfs { get; init; } = -22.0;
    /// <summary>Gets the maximum upward gain in decibels.</summary>
    public double MaximumBoostDb { get; init; } = 6.0;
    /// <summary>Gets the maximum reduction in decibels.</summary>
    public double MaximumAttenuationDb { get; init; } = 24.0;
    /// <summary>Gets the maximum boost progression in decibels per second.</summary>
    public double BoostDbPerSecond { get; init; } = 0.50;
    /// <summary>Gets the maximum attenuation and boost recovery in decibels per second.</summary>
    public double RecoveryDbPerSecond { get; init; } = 1.0;
    /// <summary>Gets the post-gain sampled peak target.</summary>
    public double PeakCeiling { get; init; } = 0.95;

    /// <summary>Validates finite bounds.</summary>
    public void Validate()
    {
        // Any out-of-range or non-finite bound rejects the whole configuration, and the exception
        // always names TargetRmsDbfs whichever field failed.
        if (!double.IsFinite(TargetRmsDbfs) || TargetRmsDbfs is < -40 or > -12 ||
            !double.IsFinite(MaximumBoostDb) || MaximumBoostDb is < 0 or > 6 ||
            !double.IsFinite(MaximumAttenuationDb) || MaximumAttenuationDb is < 0 or > 40 ||
            !double.IsFinite(BoostDbPerSecond) || BoostDbPerSecond is <= 0 or > 1 ||
            !double.IsFinite(RecoveryDbPerSecond) || RecoveryDbPerSecond is <= 0 or > 3 ||
            !double.IsFinite(PeakCeiling) || PeakCeiling is < 0.5 or >= 1)
            throw new ArgumentOutOfRangeException(nameof(TargetRmsDbfs));
    }
}

/// <summary>Immutable result of applying conservative gain to one output frame.</summary>
public sealed record ConservativeGainSnapshot(double AppliedGainDb, bool BoostPermitted, AudioSignalMetrics Output);

/// <summary>Bounded-rate sampled RMS gain with a hard scalar true-peak ceiling.</summary>
public sealed class ConservativeAudioGain
{
    private readonly ConservativeGainConfiguration configuration;
    private double gainDb;
    private double previousAppliedGain = 1;

    /// <summary>Creates a validated gain stage.</summary>
    public ConservativeAudioGain(ConservativeGainConfiguration configuration)
    {
        configuration.Validate();
        this.configuration = configuration;
    }

    /// <summary>Applies bounded gain in place.</summary>
    public ConservativeGainSnapshot Process(Span<float> samples, TimeSpan duration, bool speechEvidence)
    {
        // Measures before any early return, so a disabled stage still reports input metrics and
        // still rejects invalid samples.
        var input = AudioSignalMetrics.Measure(samples, 0.999);
        if (input.InvalidSamples != 0) throw new ArgumentException("Invalid PCM cannot enter gain control.", nameof(samples));
        // Rates are in dB per second, so each frame's step scales with duration; 20 ms at 0.5 dB/s
        // allows 0.01 dB of boost.
        if (duration <= TimeSpan.Zero || duration > TimeSpan.FromMilliseconds(100)) throw new ArgumentOutOfRangeException(nameof(duration));
        if (!configuration.Enabled)
            return new(0, false, input);
        double seconds = duration.TotalSeconds;
        // Silence or no speech requests 0 dB, so gain drifts back toward unity instead of chasing
        // noise.
        double requested = speechEvidence && input.Rms > 0
            ? Math.Clamp(configuration.TargetRmsDbfs - input.RmsDbfs, -configuration.MaximumAttenuationDb, configuration.MaximumBoostDb)
            : 0;
        // Linear gain that would bring the measured peak to the ceiling, capped at 1000 (60 dB);
        // peak 0.5 with ceiling 0.95 gives 1.9, about 5.6 dB.
        double peakLimited = input.Peak > 0 ? Math.Min(1000.0, configuration.PeakCeiling / input.Peak) : 1000.0;
        double peakLimitedDb = 20 * Math.Log10(peakLimited);
        requested = Math.Min(requested, peakLimitedDb);
        // A peak limit below the current gain is taken at once, since the ceiling is hard; other
        // reductions fall at the recovery rate.
        if (requested < gainDb)
            gainDb = peakLimitedDb < gainDb ? peakLimitedDb : Math.Max(requested, gainDb - configuration.RecoveryDbPerSecond * seconds);
        else
        {
            // Climbing back from attenuation uses the faster recovery rate; new boost above 0 dB
            // uses the slower boost rate.
            double rate = gainDb < 0 ? configuration.RecoveryDbPerSecond : configuration.BoostDbPerSecond;
            gainDb = Math.Min(requested, gainDb + rate * seconds);
        }
        // Re-clamped in linear terms so the ceiling holds even if gainDb lags above the peak
        // limit.
        double appliedGain = Math.Min(Math.Pow(10, gainDb / 20), peakLimited);
        if (!speechEvidence) appliedGain = Math.Min(1, appliedGain);
        // The ramp start is also clamped, so no sample in this frame, including the first, exceeds
        // the peak ceiling.
        double priorAppliedGain = Math.Min(previousAppliedGain, peakLimited);
        if (!speechEvidence) priorAppliedGain = Math.Min(1, priorAppliedGain);
        // Interpolate from the exact previous output gain to the new gain across
        // every sample. Applying the whole bounded change at a frame edge would
        // create the opposite discontinuity at the natural buffer boundary.
        for (int i = 0; i < samples.Length; i++)
        {
            // Uses (i + 1) so the last sample reaches exactly the new gain, which becomes the next
            // frame's starting point.
            double factor = priorAppliedGain + (appliedGain - priorAppliedGain) * (i + 1) / samples.Length;
            samples[i] = (float)(samples[i] * factor);
        }
        previousAppliedGain = appliedGain;
        return new(20 * Math.Log10(appliedGain), speechEvidence, AudioSignalMetrics.Measure(samples, 0.999));
    }

    /// <summary>Resets gain after an explicit session boundary.</summary>
    public void Reset()
    {
        // Both values return to unity together, so the first frame after a session boundary ramps
        // from 1.
        gainDb = 0;
        previousAppliedGain = 1;
    }
}
