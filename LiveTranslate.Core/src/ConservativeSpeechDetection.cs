/*
 * Decides frame by frame whether speech is strong and sustained enough to permit a boost. Observe
 * writes each frame's RMS into a circular window. Every 20 observations, and once at the warmup
 * count, it re-estimates a noise floor as the 10th-percentile level. A frame is a candidate only
 * if it clears the quiet-anchor, absolute-level, signal-to-noise and crest-factor tests, and a
 * boost needs a run of such frames. Reset returns all shared window state to empty.
 */
namespace LiveTranslate.Core;

public sealed record ConservativeSpeechConfiguration
{
    public int NoiseWindowFrames { get; init; } = 500;
    public int WarmupFrames { get; init; } = 50;
    public int MinimumSpeechFrames { get; init; } = 15;
    public double QuietAnchorRms { get; init; } = 0.003;
    public double MinimumSpeechRms { get; init; } = 0.006;
    public double MinimumNoiseFloorRms { get; init; } = 0.0005;
    public double MinimumSignalToNoiseRatio { get; init; } = 4;
    public double MinimumCrestFactor { get; init; } = 1.7;

    public void Validate()
    {
        // The bounds keep the window at 50–1000 frames, keep warmup inside the window, and require
        // MinimumSpeechRms to be strictly above QuietAnchorRms.
        if (NoiseWindowFrames is < 50 or > 1000 ||
            WarmupFrames is < 50 || WarmupFrames > NoiseWindowFrames ||
            MinimumSpeechFrames is < 10 or > 100 ||
            !double.IsFinite(QuietAnchorRms) || QuietAnchorRms is <= 0 or > 0.01 ||
            !double.IsFinite(MinimumSpeechRms) ||
            MinimumSpeechRms <= QuietAnchorRms || MinimumSpeechRms > 0.1 ||
            !double.IsFinite(MinimumNoiseFloorRms) || MinimumNoiseFloorRms is <= 0 or > 0.01 ||
            !double.IsFinite(MinimumSignalToNoiseRatio) ||
            MinimumSignalToNoiseRatio is < 3 or > 10 ||
            !double.IsFinite(MinimumCrestFactor) || MinimumCrestFactor is < 1.5 or > 4)
        {
            throw new ArgumentOutOfRangeException(nameof(NoiseWindowFrames));
        }
    }
}

public sealed record SpeechEvidenceSnapshot(
    bool BoostPermitted,
    double? NoiseFloorRmsEstimate,
    bool QuietAnchorAvailable,
    bool WarmingUp);

public sealed class ConservativeSpeechEvidence
{
    private readonly ConservativeSpeechConfiguration configuration;
    private readonly double[] levels;
    private readonly double[] sorting;
    private readonly bool[] quiet;
    /// <summary>
    /// position is the next slot to write, count is the number of filled slots capped at the window
    /// length, and quietFrames is how many slots in the window are flagged quiet.
    /// </summary>
    private int position, count, consecutiveSpeech, quietFrames;
    private long observations;
    private double? floor;

    public ConservativeSpeechEvidence(ConservativeSpeechConfiguration configuration)
    {
        configuration.Validate();
        this.configuration = configuration;
        levels = new double[configuration.NoiseWindowFrames];
        sorting = new double[levels.Length];
        quiet = new bool[levels.Length];
    }

    public SpeechEvidenceSnapshot Observe(AudioSignalMetrics level)
    {
        if (!double.IsFinite(level.Rms) || !double.IsFinite(level.Peak) ||
            level.Rms < 0 || level.Peak < 0)
            throw new ArgumentException("Invalid signal metrics.", nameof(level));

        // Once the window is full, the slot being overwritten leaves the window, so its quiet flag
        // is removed first to keep quietFrames exact.
        if (count == levels.Length && quiet[position]) quietFrames--;
        levels[position] = level.Rms;
        quiet[position] = level.Rms <= configuration.QuietAnchorRms && level.InvalidSamples == 0;
        if (quiet[position]) quietFrames++;
        position = (position + 1) % levels.Length;
        count = Math.Min(count + 1, levels.Length);
        observations++;

        if (observations % 20 == 0 || observations == configuration.WarmupFrames)
        {
            levels.AsSpan(0, count).CopyTo(sorting);
            Array.Sort(sorting, 0, count);
            // This takes the 10th-percentile level: 500 frames give ceil(50)-1 = index 49, and 50
            // frames give index 4. The clamp keeps the index at 0 for very small counts.
            floor = sorting[Math.Clamp((int)Math.Ceiling(count * 0.10) - 1, 0, count - 1)];
        }

        bool warming = count < configuration.WarmupFrames;
        bool quietAvailable = quietFrames >= configuration.WarmupFrames;
        // Example with the defaults and a floor of 0.001: the SNR test needs an RMS of at least
        // 0.004, but the 0.006 minimum still governs. The 1e-12 guard avoids division by zero on
        // silent frames.
        bool candidate = !warming && quietAvailable && floor is { } noise &&
            level.InvalidSamples == 0 &&
            level.Rms >= configuration.MinimumSpeechRms &&
            level.Rms >= Math.Max(noise, configuration.MinimumNoiseFloorRms) *
                configuration.MinimumSignalToNoiseRatio &&
            level.Peak / Math.Max(level.Rms, 1e-12) >= configuration.MinimumCrestFactor;
        // The counter saturates at MinimumSpeechFrames so it cannot grow without bound, and any
        // non-candidate frame restarts the run.
        consecutiveSpeech = candidate
            ? Math.Min(consecutiveSpeech + 1, configuration.MinimumSpeechFrames) : 0;
        // The floor is reported as null while warming up, even if an earlier estimate exists.
        return new SpeechEvidenceSnapshot(
            consecutiveSpeech >= configuration.MinimumSpeechFrames,
            warming ? null : floor,
            quietAvailable,
            warming);
    }

    public void Reset()
    {
        // The sorting buffer is overwritten before each use, so it needs no clearing.
        Array.Clear(levels);
        Array.Clear(quiet);
        position = count = consecutiveSpeech = quietFrames = 0;
        observations = 0;
        floor = null;
    }
}
