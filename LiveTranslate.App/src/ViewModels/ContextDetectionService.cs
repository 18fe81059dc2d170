/*
 * Keeps state across calls and is meant to be fed one source segment at a time. PrepareAsync
 * embeds each fingerprint's name, description and keywords once. Each ObserveAsync call then
 * scores the joined recent segments. If that embedding step never ran, failed to match the
 * fingerprint count, or there is no provider, keyword scoring is used instead. The leader and
 * evidence fields carry the streak between calls and reset whenever it breaks or a candidate is
 * returned.
 */
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

/// <summary>
/// Detects which session context (domain profile or script) the recent speech belongs to. Each
/// fingerprint is scored against the last RecentSegments source texts: by cosine similarity of
/// embeddings when an embedding provider is given, otherwise by the share of its keywords that
/// occur in the text. The active context gets ActiveContextBias. Another context becomes a
/// candidate only after it reaches ConfidenceThreshold, leads the active one by Hysteresis for
/// ConsecutiveEvidence observations in a row, and CooldownSeconds have passed since the last one.
/// </summary>
internal sealed class ContextDetectionService(
    IReadOnlyList<ContextFingerprint> fingerprints,
    IScriptEmbeddingProvider? embeddings,
    ContextDetectionSettings? settings) : IContextDetectionService
{
    private readonly ContextDetectionSettings options = settings ?? new ContextDetectionSettings();
    private readonly Queue<string> recent = new();
    /// <summary>
    /// Holds one vector per fingerprint, in the same order as fingerprints; it stays null until
    /// PrepareAsync succeeds.
    /// </summary>
    private IReadOnlyList<float[]>? vectors;
    private Guid? leader;
    private int evidence;
    private DateTimeOffset lastCandidateAt = DateTimeOffset.MinValue;

    public async Task PrepareAsync(CancellationToken cancellationToken)
    {
        if (embeddings is null || fingerprints.Count == 0) return;
        vectors = await embeddings.EmbedAsync(fingerprints.Select(Describe).ToArray(), cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<ContextDetectionCandidate?> ObserveAsync(
        string sourceText, Guid activeId, CancellationToken cancellationToken)
    {
        // With fewer than two contexts there is nothing to switch to, and blank text neither
        // scores nor enters the window.
        if (string.IsNullOrWhiteSpace(sourceText) || fingerprints.Count < 2) return null;
        recent.Enqueue(sourceText.Trim());
        while (recent.Count > Math.Max(1, options.RecentSegments)) recent.Dequeue();
        var text = string.Join(" ", recent);
        var scores = vectors is { } prepared && prepared.Count == fingerprints.Count && embeddings is not null
            ? await EmbeddingScoresAsync(text, prepared, cancellationToken).ConfigureAwait(false)
            : fingerprints.Select(item => KeywordScore(item, text)).ToArray();
        var active = -1;
        for (var index = 0; index < fingerprints.Count; index++)
            if (fingerprints[index].Id == activeId) { scores[index] += options.ActiveContextBias; active = index; }
        // On equal scores the lowest index wins, so the active context can win a tie and block a
        // switch.
        var best = Array.IndexOf(scores, scores.Max());
        // An active id that matches no fingerprint counts as score 0, so only the threshold and
        // hysteresis gate a switch.
        var activeScore = active >= 0 ? scores[active] : 0;
        if (best == active || scores[best] < options.ConfidenceThreshold
            || scores[best] - activeScore < options.Hysteresis)
        {
            leader = null;
            evidence = 0;
            return null;
        }
        // The streak restarts at 1 whenever a different context leads. With ConsecutiveEvidence 3,
        // the same leader must win three observations in a row.
        evidence = leader == fingerprints[best].Id ? evidence + 1 : 1;
        leader = fingerprints[best].Id;
        var now = DateTimeOffset.UtcNow;
        // A blocked streak keeps its leader and count, so the candidate is returned as soon as the
        // cooldown ends if the lead holds.
        if (evidence < options.ConsecutiveEvidence || now - lastCandidateAt < TimeSpan.FromSeconds(options.CooldownSeconds))
            return null;
        lastCandidateAt = now;
        leader = null;
        evidence = 0;
        // The bias can push the score past 1 or embeddings can give a negative score, so the
        // reported confidence is clamped.
        return new ContextDetectionCandidate(fingerprints[best].Id, Math.Clamp(scores[best], 0, 1));
    }

    private static string Describe(ContextFingerprint item) =>
        string.Join(" ", new[] { item.Name, item.Description }.Concat(item.Keywords)
            .Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>
    /// Matching is a case-insensitive substring match. For example, 3 of 4 keywords found in the
    /// text gives 0.75.
    /// </summary>
    private static double KeywordScore(ContextFingerprint item, string text)
    {
        var keywords = item.Keywords.Where(word => !string.IsNullOrWhiteSpace(word)).ToArray();
        return keywords.Length == 0
            ? 0
            : keywords.Count(word => text.Contains(word.Trim(), StringComparison.OrdinalIgnoreCase)) / (double)keywords.Length;
    }

    private async Task<double[]> EmbeddingScoresAsync(
        string text, IReadOnlyList<float[]> prepared, CancellationToken cancellationToken)
    {
        var spoken = (await embeddings!.EmbedAsync([text], cancellationToken).ConfigureAwait(false))[0];
        return prepared.Select(vector => Cosine(spoken, vector)).ToArray();
    }

    private static double Cosine(float[] left, float[] right)
    {
        double dot = 0, leftNorm = 0, rightNorm = 0;
        // Vectors of different lengths are compared only over their shared prefix.
        for (var index = 0; index < Math.Min(left.Length, right.Length); index++)
        {
            dot += left[index] * right[index];
            leftNorm += left[index] * left[index];
            rightNorm += right[index] * right[index];
        }
        // A zero vector has no direction, so it scores 0 instead of dividing by zero.
        return leftNorm == 0 || rightNorm == 0 ? 0 : dot / Math.Sqrt(leftNorm * rightNorm);
    }
}
