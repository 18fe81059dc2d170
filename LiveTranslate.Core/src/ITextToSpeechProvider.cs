using System.Diagnostics;

namespace LiveTranslate.Core;

public interface IContextualSpeechPacingProvider
{
    /// <summary>A detached, rate-specific provider snapshot; callers never mutate a shared instance.</summary>
    ITextToSpeechProvider WithSpeakingRate(double rate);
    /// <summary>
    /// Defaults keep pacing at normal speed, capped at 1.25, until a provider overrides them.
    /// </summary>
    double MaximumSpeakingRate => ContextualSpeechPacing.MaximumRate;
    double MinimumContinuousSpeakingRate => 1.0;
    double MinimumActiveSourceSpeakingRate => 1.0;
    int MinimumContinuousSourceFinals => 3;
}

public static class ContextualSpeechPacing
{
    public const double MaximumRate = 1.25;
    public const double MaximumSupportedRate = 1.75;

    /// <summary>
    /// Rates must be finite and at least 1.0, so pacing can only speed speech up, never slow it;
    /// the cap itself may not exceed 1.75.
    /// </summary>
    public static bool IsValid(double rate, double maximumRate = MaximumRate)
        => double.IsFinite(maximumRate) && maximumRate >= 1.0 && maximumRate <= MaximumSupportedRate && double.IsFinite(rate) && rate >= 1.0 && rate <= maximumRate;

    /// <summary>A fresh uninterrupted source stream; VAD gaps require a recent final and real voiced energy.</summary>
    public static bool HasContinuingSourceSpeech(long origin, long now, long latestFinal, long lastVoice,
        long voicedSamples, int sampleRate) {
        if (origin <= 0 || now < origin || sampleRate <= 0) return false;
        // A final after the origin is enough by itself; otherwise voice activity needs at least
        // 0.35 s of voiced samples, 350 ms after the origin, and the last voice within 500 ms of
        // now.
        return latestFinal > origin && latestFinal <= now ||
            lastVoice > origin && lastVoice <= now && voicedSamples >= sampleRate * .35 &&
            Stopwatch.GetElapsedTime(origin, lastVoice) >= TimeSpan.FromMilliseconds(350) &&
            // Not a hard timing cut: final recognition and translated digits often trail mouth closure.
            Stopwatch.GetElapsedTime(lastVoice, now) <= TimeSpan.FromMilliseconds(500);
    }

    /// <summary>English-to-Vietnamese longform takes one small, fixed cadence step.</summary>
    public static double ForLongEnglishVietnameseTurn(string source, string target, string text,
        double recognizedSeconds, double minimumRate, double maximumRate) {
        // Only turns of 8 to 30 recognized seconds with at least 24 words qualify; everything else
        // stays at 1.0.
        if (!source.Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase) ||
            !target.Split('-')[0].Equals("vi", StringComparison.OrdinalIgnoreCase) ||
            !double.IsFinite(recognizedSeconds) || recognizedSeconds < 8 || recognizedSeconds > 30 ||
            text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Length < 24 ||
            !IsValid(minimumRate, maximumRate)) return 1.0;
        // A finalized recognizer turn has already shown that the speaker sustained its rhythm.
        return minimumRate;
    }

    /// <summary>Backlog of completed speech, including the near-time already inside finite audio frames.</summary>
    public static double ForPendingAudio(long bytes, PcmFormat format, double downstreamDurationMs = 0,
        double maximumRate = MaximumRate) {
        // An invalid cap falls back to 1.25 rather than failing.
        if (!IsValid(maximumRate, MaximumSupportedRate)) maximumRate = MaximumRate;
        double downstream = double.IsFinite(downstreamDurationMs) ? Math.Max(0, downstreamDurationMs) / 1000 : 0;
        double pending = Math.Max(0L, bytes) / (double)format.BlockAlign / format.SampleRate + downstream;
        // Up to 1 s pending keeps 1.0, and the rate reaches the cap at 2.5 s; for example, 1.75 s
        // pending with a 1.25 cap gives 1 + 0.5 × 0.25 = 1.13.
        return Math.Min(maximumRate, Math.Round(1 + Math.Clamp((pending - 1) / 1.5, 0, 1) * (maximumRate - 1), 2));
    }
}
