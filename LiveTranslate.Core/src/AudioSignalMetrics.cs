/*
 * Measures one block of float samples: the RMS level, the peak, the share of samples at or above
 * the clipping level, and the count of non-finite samples. It also gives the RMS and peak in dBFS.
 */
namespace LiveTranslate.Core;

public readonly record struct AudioSignalMetrics(
    double Rms,
    double Peak,
    double ClippingRatio,
    long InvalidSamples)
{
    public const double DefaultClippingLevel = 0.999;

    public static AudioSignalMetrics Measure(
        ReadOnlySpan<float> samples,
        double clippingLevel = DefaultClippingLevel)
    {
        // The clipping level must lie in (0, 1].
        if (samples.IsEmpty || !double.IsFinite(clippingLevel) ||
            clippingLevel is <= 0 or > 1)
        {
            throw new ArgumentOutOfRangeException(nameof(samples));
        }
        double sumSquares = 0, peak = 0;
        long invalid = 0, clipped = 0;
        foreach (var sample in samples)
        {
            if (!float.IsFinite(sample))
            {
                invalid++;
                continue;
            }
            var absolute = Math.Abs((double)sample);
            peak = Math.Max(peak, absolute);
            if (absolute >= clippingLevel)
            {
                clipped++;
            }
            sumSquares += (double)sample * sample;
        }
        // Both ratios divide by the full length, so invalid samples still lower them; for example,
        // [0.5, NaN] gives Rms sqrt(0.25/2) ≈ 0.354.
        return new AudioSignalMetrics(
            Math.Sqrt(sumSquares / samples.Length), peak,
            (double)clipped / samples.Length, invalid);
    }

    /// <summary>
    /// Silence maps to -120 instead of negative infinity; an Rms of 0.1 gives -20 dBFS.
    /// </summary>
    public double RmsDbfs => Rms > 0 ? 20 * Math.Log10(Rms) : -120;
    public double PeakDbfs => Peak > 0 ? 20 * Math.Log10(Peak) : -120;
}
