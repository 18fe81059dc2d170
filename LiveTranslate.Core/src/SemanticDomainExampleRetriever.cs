/*
 * Chooses up to eight translation examples for a source text by comparing embeddings. Candidates
 * come from the profile's examples and translation memory for the target language, with duplicates
 * removed, and a lexical pre-ranking cuts them to at most 64. Only the source text and candidate
 * sources not already cached are sent to the embedding provider, in batches of 32. Vectors are
 * normalized to unit length, so their dot product is the cosine similarity, and candidates scoring
 * under 0.45 are dropped.
 */
namespace LiveTranslate.Core;

public sealed class SemanticDomainExampleRetriever(
    DomainTranslationProfile profile,
    string targetLanguage,
    IScriptEmbeddingProvider embeddings)
{
    /// <summary>
    /// Holds normalized embeddings keyed by exact source text, so each instance embeds a given
    /// candidate source only once.
    /// </summary>
    private readonly Dictionary<string, float[]> cached = new(StringComparer.Ordinal);

    public async Task<IReadOnlyList<ContextualExample>> RetrieveAsync(
        string sourceText,
        int maximumCount,
        CancellationToken cancellationToken)
    {
        ContextualExample[] candidates = profile.Examples
            .Where(item => item.TargetLanguage.Equals(targetLanguage, StringComparison.OrdinalIgnoreCase))
            .Select(item => new ContextualExample(item.Source, item.Target))
            .Concat(
                (profile.TranslationMemory ?? Array.Empty<DomainTranslationMemoryEntry>())
                .Where(item => item.TargetLanguage.Equals(targetLanguage, StringComparison.OrdinalIgnoreCase))
                .Select(item => new ContextualExample(item.Source, item.Target)))
            .DistinctBy(item => (item.Source, item.Target))
            .ToArray();
        // Returns before any embedding call when there is nothing to rank or nothing is requested.
        if (candidates.Length == 0 || maximumCount <= 0) return [];
        // Keeps the 32 lexically closest candidates plus the first 32 in profile order. For
        // example, with 50 candidates where the two groups share 20 items, 44 remain.
        candidates = candidates
            .OrderByDescending(item => LexicalTranslationExampleRetriever.Similarity(sourceText, item.Source))
            .Take(32)
            .Concat(candidates.Take(32))
            .DistinctBy(item => (item.Source, item.Target))
            .Take(64)
            .ToArray();

        string[] missing = candidates
            .Select(item => item.Source)
            .Distinct(StringComparer.Ordinal)
            .Where(source => !cached.ContainsKey(source))
            .ToArray();
        // The source text goes first and is always embedded, even when it matches a cached source;
        // Distinct drops its copy if it is also missing.
        string[] inputs = new[] { sourceText }.Concat(missing).Distinct(StringComparer.Ordinal).ToArray();
        float[]? spoken = null;
        for (int offset = 0; offset < inputs.Length; offset += 32)
        {
            string[] batch = inputs.Skip(offset).Take(32).ToArray();
            IReadOnlyList<float[]> vectors = await embeddings.EmbedAsync(batch, cancellationToken).ConfigureAwait(false);
            // Vectors are matched to inputs by position, so a count mismatch cannot be paired and
            // throws.
            if (vectors.Count != batch.Length)
                throw new InvalidDataException("Số vector câu tham khảo không khớp.");
            for (int index = 0; index < batch.Length; index++)
            {
                float[] normalized = Normalize(vectors[index]);
                if (batch[index] == sourceText) spoken = normalized;
                if (missing.Contains(batch[index], StringComparer.Ordinal)) cached[batch[index]] = normalized;
            }
        }

        if (spoken is null) throw new InvalidDataException("Thiếu vector phát ngôn.");
        return candidates
            .Select(item => (Item: item, Score: Similarity(spoken, cached[item.Source])))
            .Where(item => item.Score >= 0.45)
            .OrderByDescending(item => item.Score)
            .Take(Math.Clamp(maximumCount, 1, 8))
            .Select(item => item.Item)
            .ToArray();
    }

    private static float[] Normalize(float[] vector)
    {
        if (vector.Length == 0 || vector.Any(value => !float.IsFinite(value)))
            throw new InvalidDataException("Vector câu tham khảo không hợp lệ.");
        // Squares are summed as double to limit float rounding.
        double magnitude = Math.Sqrt(vector.Sum(value => (double)value * value));
        if (magnitude < 1e-10) throw new InvalidDataException("Vector câu tham khảo rỗng.");
        return vector.Select(value => (float)(value / magnitude)).ToArray();
    }

    private static double Similarity(float[] first, float[] second)
    {
        if (first.Length != second.Length) throw new InvalidDataException("Kích thước vector không khớp.");
        double sum = 0;
        // Both inputs are unit vectors, so this sum is the cosine similarity, between -1 and 1.
        for (int index = 0; index < first.Length; index++) sum += first[index] * second[index];
        return sum;
    }
}
