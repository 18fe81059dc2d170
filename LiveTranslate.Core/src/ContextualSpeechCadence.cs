/*
 * Counts consecutive recognizer finals whose Stopwatch timestamps arrive within 15 seconds of each
 * other, capped at the required count; IsContinuous holds once the cap is reached, and MinimumRate
 * only then returns the requested floor.
 */
using System.Diagnostics;

namespace LiveTranslate.Core;

/// <summary>Detects a recognizer stream that continues without a boundary or spoken pause.</summary>
public sealed class ContextualSpeechCadence
{
    readonly int requiredFinals;
    long? previous;
    int consecutive;

    public ContextualSpeechCadence(int minimumFinals = 3)
    {
        // Only 2 or 3 finals are accepted.
        if (minimumFinals is < 2 or > 3) throw new ArgumentOutOfRangeException(nameof(minimumFinals));
        requiredFinals = minimumFinals;
    }

    public bool IsContinuous => consecutive >= requiredFinals;

    public void ObserveFinal(long timestamp, long? firstTranscriptAt = null)
    {
        // A non-positive timestamp resets the count.
        if (timestamp <= 0) { previous = null; consecutive = 0; return; }
        // With two required finals, a turn whose first transcript began within 15 s of the
        // previous final and finished within 30 s still chains.
        bool connectedStart = requiredFinals == 2 && previous is { } start && firstTranscriptAt is { } firstFinal && firstFinal >= start && firstFinal < timestamp && Stopwatch.GetElapsedTime(start, firstFinal) <= TimeSpan.FromSeconds(15) && Stopwatch.GetElapsedTime(firstFinal, timestamp) <= TimeSpan.FromSeconds(30);
        consecutive = previous is { } before && ((timestamp > before && Stopwatch.GetElapsedTime(before, timestamp) <= TimeSpan.FromSeconds(15)) || connectedStart) ? Math.Min(requiredFinals, consecutive + 1) : 1;
        previous = timestamp;
    }

    /// <summary>Preserve the caller's baseline outside continuous contextual speech; otherwise use the requested floor.</summary>
    public double MinimumRate(double minimumRate, double maximumRate)
        => IsContinuous && ContextualSpeechPacing.IsValid(minimumRate, maximumRate) ? minimumRate : 1;
}
