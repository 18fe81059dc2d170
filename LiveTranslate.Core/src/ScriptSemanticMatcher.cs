/*
 * Scores how close spoken text is to script segments by cosine similarity of embedding vectors.
 * Segment vectors are cached by id at unit length, and the first vector stored fixes the dimension
 * that all later ones must match. PrepareAsync warms the cache with the first 12 segments.
 * SetSpokenAsync embeds the spoken text together with uncached candidates, after which Similarity
 * returns a clamped dot product. Until SetSpokenAsync completes, or after ClearSpoken, every score
 * is 0.
 */
namespace LiveTranslate.Core;

public sealed class ScriptSemanticMatcher : IScriptSemanticSimilarity
{
    private ScriptTranslationProfile script;
    private IScriptEmbeddingProvider embeddings;
    private readonly Dictionary<Guid, float[]> segments = new();
    private float[]? spoken;
    private int dimension;

    public ScriptSemanticMatcher(ScriptTranslationProfile script, IScriptEmbeddingProvider provider)
    { this.script = script; embeddings = provider; }

    public async Task PrepareAsync(CancellationToken cancellationToken)
        => await EmbedMissingAsync(script.Segments.Take(12).ToArray(), cancellationToken);

    public async Task SetSpokenAsync(string text, IReadOnlyList<ScriptSegment> candidates, CancellationToken cancellationToken)
    {
        // Cleared first, so that if embedding throws or is cancelled, Similarity returns 0 rather
        // than scoring against the previous utterance.
        spoken = null;
        var missing = candidates.Where(item => !segments.ContainsKey(item.Id)).DistinctBy(item => item.Id).ToArray();
        // 31 candidates plus the spoken text make a first request of 32, matching
        // EmbedMissingAsync's batch size. For example, 70 missing give 31 here, then 32 and 7.
        var firstBatch = missing.Take(31).ToArray();
        var batch = new string[firstBatch.Length + 1]; batch[0] = text;
        for (var i = 0; i < firstBatch.Length; i++) batch[i + 1] = firstBatch[i].SourceText;
        var vectors = await embeddings.EmbedAsync(batch, cancellationToken);
        if (vectors.Count != batch.Length) throw new IOException("Số vector lời nói/kịch bản không khớp.");
        var normalizedSpoken = Normalize(vectors[0]);
        // Whichever vector arrives first sets the dimension for the spoken vector and all cached
        // segments.
        dimension = dimension == 0 ? normalizedSpoken.Length : dimension;
        if (normalizedSpoken.Length != dimension) throw new IOException("Kích thước vector lời nói không khớp.");
        StoreSegmentVectors(firstBatch, vectors.Skip(1).ToArray());
        await EmbedMissingAsync(missing.Skip(firstBatch.Length).ToArray(), cancellationToken);
        // Set only after every candidate has a cached vector.
        spoken = normalizedSpoken;
    }

    private async Task EmbedMissingAsync(IReadOnlyList<ScriptSegment> candidates, CancellationToken cancellationToken)
    {
        var missing = candidates.Where(item => !segments.ContainsKey(item.Id)).ToArray();
        // Re-checks the cache so that ids already embedded are skipped, then sends at most 32
        // texts per request.
        for (var offset = 0; offset < missing.Length; offset += 32)
        {
            var chunk = missing.Skip(offset).Take(32).ToArray();
            var vectors = await embeddings.EmbedAsync(chunk.Select(item => item.SourceText).ToArray(), cancellationToken);
            StoreSegmentVectors(chunk, vectors);
        }
    }

    private void StoreSegmentVectors(IReadOnlyList<ScriptSegment> chunk, IReadOnlyList<float[]> vectors)
    {
        if (vectors.Count != chunk.Count) throw new IOException("Số vector kịch bản không khớp số đoạn.");
        for (var i = 0; i < chunk.Count; i++)
        {
            var normalized = Normalize(vectors[i]);
            dimension = dimension == 0 ? normalized.Length : dimension;
            if (normalized.Length != dimension) throw new IOException("Kích thước vector kịch bản không khớp.");
            segments[chunk[i].Id] = normalized;
        }
    }

    public void ClearSpoken() => spoken = null;
    public double Similarity(string spokenText, ScriptSegment segment)
    {
        // A segment with no cached vector also scores 0.
        if (spoken is null || !segments.TryGetValue(segment.Id, out var vector)) return 0;
        var value = 0d;
        for (var i = 0; i < spoken.Length; i++) value += spoken[i] * vector[i];
        // Both vectors have unit length, so the dot product is the cosine; negative values clamp
        // to 0.
        return Math.Clamp(value, 0d, 1d);
    }

    private static float[] Normalize(float[] input)
    {
        // Empty, NaN or infinite vectors are rejected, and so are those with a magnitude below
        // 1e-10, so the division cannot blow up.
        if (input.Length == 0 || input.Any(value => !float.IsFinite(value)))
            throw new IOException("Vector ngữ nghĩa không hợp lệ.");
        // Sums in double to limit rounding error before the result is scaled back to float.
        var magnitude = Math.Sqrt(input.Sum(value => (double)value * value));
        if (magnitude < 1e-10) throw new IOException("Vector ngữ nghĩa rỗng.");
        return input.Select(value => (float)(value / magnitude)).ToArray();
    }
}
