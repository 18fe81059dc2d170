using System.Text;
using System.Text.RegularExpressions;

namespace LiveTranslate.Core;

/// <summary>Keeps a read script and live speech aligned.</summary>
public sealed partial class ScriptAlignmentEngine {
    /// <summary>
    /// The segment list of this profile is read by index everywhere. The segmentTokens array and
    /// invertedIndex use the same index positions.
    /// </summary>
    private readonly ScriptTranslationProfile script;
    private readonly IScriptSemanticSimilarity? semantic;
    private readonly TimeProvider timeProvider;
    private readonly IReadOnlyList<HashSet<string>> segmentTokens;
    /// <summary>
    /// Maps each word token, ignoring case, to the indexes of every segment containing it. It lets
    /// CandidateIndices reach segments far outside the local window.
    /// </summary>
    private readonly Dictionary<string, HashSet<int>> invertedIndex = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Index of the last segment accepted as matched, or -1 before any match. Only a confident
    /// match in MatchFinal advances it.
    /// </summary>
    private int position = -1;
    private ScriptAlignmentState state = ScriptAlignmentState.Probable;
    /// <summary>
    /// Time the current off-script run began. Null whenever the engine is not off-script.
    /// </summary>
    private DateTimeOffset? offScriptSince;
    private int offScriptUtterances;
    public ScriptAlignmentEngine(ScriptTranslationProfile script, IScriptSemanticSimilarity? semantic = null, TimeProvider? timeProvider = null) {
        this.script = script ?? throw new ArgumentNullException(nameof(script));
        this.semantic = semantic;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        if (script.Segments.Count == 0) throw new ArgumentException("Kịch bản không có phân đoạn.", nameof(script));
        // Token sets are computed once here so each match compares speech only against cached
        // sets.
        segmentTokens = script.Segments.Select(segment => Tokens(segment.SourceText)).ToArray();
        for (var i = 0; i < segmentTokens.Count; i++) {
            foreach (var token in segmentTokens[i]) {
                if (!invertedIndex.TryGetValue(token, out var set)) invertedIndex[token] = set = [];
                set.Add(i);
            }
        }
    }
    public int Position => position;
    public ScriptAlignmentState State => state;
    public IReadOnlyList<ScriptSegment> CandidateSegments(string spokenText) =>
        CandidateIndices(Tokens(spokenText)).Select(index => script.Segments[index]).ToArray();
    /// <summary>Whether final speech equals the next segment or shares all of its words.</summary>
    public bool CanMatchNextWithoutSemantic(string spokenText) {
        // Only the segment right after the current position is tested. Before any match this is
        // segment 0.
        var index = position + 1;
        if (string.IsNullOrWhiteSpace(spokenText) || index < 0 || index >= script.Segments.Count) return false;
        var spoken = Tokens(spokenText);
        // The next segment must also be among the candidates, so the result agrees with what
        // MatchFinal would consider.
        if (!CandidateIndices(spoken).Contains(index)) return false;
        // A Dice score of 1 occurs only when the spoken token set and the segment token set are
        // identical.
        return Equivalent(spokenText, script.Segments[index].SourceText) || Dice(spoken, segmentTokens[index]) >= 1;
    }
    /// <summary>Whether speech matches a literal span or the next segment without invoking semantics.</summary>
    public bool CanMatchWithoutSemantic(string spokenText) =>
        FindLiteralSpan(spokenText) is not null || CanMatchNextWithoutSemantic(spokenText);
    public ScriptAlignmentResult MatchFinal(string spokenText) {
        // Blank speech leaves the state, position and off-script counters untouched.
        if (string.IsNullOrWhiteSpace(spokenText)) return new ScriptAlignmentResult(state, ScriptTranslationRoute.LiveOffScript, null, 0, false, false);
        var spoken = Tokens(spokenText);
        var candidates = CandidateIndices(spoken);
        var literal = FindLiteralSpan(spokenText);
        ScriptSegment? best = null;
        var bestEnd = -1;
        var bestScore = 0.0;
        foreach (var index in candidates) {
            // When a literal span was found, only its start index is scored. Its final score is
            // then forced to 1, so the span always wins.
            if (literal is not null && index != literal.Start) continue;
            var segment = literal?.Segment ?? script.Segments[index];
            var lexical = Dice(spoken, segmentTokens[index]);
            // Semantic similarity is clamped to 0..1 so it can be compared with the lexical Dice
            // score.
            var semanticScore = semantic is null ? 0 : Math.Clamp(semantic.Similarity(spokenText, segment), 0, 1);
            var score = Math.Max(lexical, semanticScore);
            if (Equivalent(spokenText, segment.SourceText)) score = 1;
            // Distance is measured from the expected next segment. For example, with position 4
            // and index 7 the distance is 2, giving a locality of 1/3.
            var distance = position < 0 ? index : Math.Abs(index - position - 1);
            var locality = 1d / (1 + distance);
            // Locality only breaks near-ties. A score of 0.8 with locality 1/3 gives 0.76 + 0.0167
            // ≈ 0.777.
            var finalScore = literal is null ? ((0.95 * score) + (0.05 * locality)) : 1;
            // A candidate must strictly beat the current best, so an equal score never replaces an
            // earlier winner.
            if (finalScore <= bestScore) continue;
            best = segment;
            bestEnd = literal?.End ?? index;
            bestScore = finalScore;
        }
        if (best is null || bestScore < script.Matching.MediumConfidenceThreshold) {
            // The timer and utterance count restart only when entering off-script, not on each
            // further off-script utterance.
            if (state != ScriptAlignmentState.OffScript) {
                offScriptSince = timeProvider.GetUtcNow();
                offScriptUtterances = 0;
            }
            offScriptUtterances++;
            state = ScriptAlignmentState.OffScript;
            var inPlayer = script.OffScriptBehavior != "translate";
            // A short excursion means a position is known, at most two off-script utterances have
            // occurred, and no more than 30 seconds have passed. The current segment is then
            // passed along as context.
            var brief = position >= 0 && offScriptUtterances <= 2 &&
                offScriptSince is { } since && timeProvider.GetUtcNow() - since <= TimeSpan.FromSeconds(30);
            return new ScriptAlignmentResult(state, script.OffScriptBehavior == "warn-only" ? ScriptTranslationRoute.WarnOnly : brief ? ScriptTranslationRoute.LiveOffScriptContextual : ScriptTranslationRoute.LiveOffScript,
                brief ? script.Segments[position] : null, bestScore, false, inPlayer);
        }
        // Once off-script, returning to the script needs the recovery threshold instead of the
        // normal high-confidence threshold.
        var needsHighConfidence = state == ScriptAlignmentState.OffScript;
        // A score between medium and the required threshold gives a probable match without moving
        // the position. It also clears off-script tracking.
        if (bestScore < (needsHighConfidence ? script.Matching.RecoveryThreshold : script.Matching.HighConfidenceThreshold)) {
            offScriptSince = null;
            offScriptUtterances = 0;
            state = ScriptAlignmentState.Probable;
            return new ScriptAlignmentResult(state, ScriptTranslationRoute.LiveWithScriptContext, best, bestScore,
                !DynamicValuesEqual(spokenText, best), false);
        }
        // Without automatic recovery, even a confident match keeps the engine off-script. Only
        // ResumeScript leaves this state.
        if (needsHighConfidence && !script.AutomaticRecovery) {
            state = ScriptAlignmentState.OffScript;
            return new ScriptAlignmentResult(state, script.OffScriptBehavior == "warn-only" ? ScriptTranslationRoute.WarnOnly : ScriptTranslationRoute.LiveOffScript, best, bestScore, false, script.OffScriptBehavior != "translate");
        }
        state = needsHighConfidence ? ScriptAlignmentState.Recovering : ScriptAlignmentState.Matched;
        offScriptSince = null;
        offScriptUtterances = 0;
        // For a multi-segment literal span, the position jumps to the span's last segment.
        position = bestEnd;
        var dynamicValueChanged = !DynamicValuesEqual(spokenText, best);
        var exact = state == ScriptAlignmentState.Matched && script.Kind == "fixed";
        // The prepared route needs a fixed script, a single-segment match, equal normalized text
        // and unchanged dynamic values.
        exact &= (literal is null || literal.Start == literal.End) && Equivalent(spokenText, best.SourceText) && !dynamicValueChanged;
        return new ScriptAlignmentResult(state, exact ? ScriptTranslationRoute.Prepared : ScriptTranslationRoute.LiveWithScriptContext, best, bestScore, dynamicValueChanged, false);
    }
    private LiteralSpan? FindLiteralSpan(string spokenText) {
        var key = LiteralKey(spokenText);
        // Blank keys and keys longer than 2,000 characters skip literal matching entirely.
        if (key.Length == 0 || key.Length > 2_000) return null;
        LiteralSpan? matched = null;
        foreach (var index in CandidateIndices(Tokens(spokenText))) {
            var original = "";
            // Spans cover at most four consecutive segments, starting at each candidate index.
            for (var end = index; end < Math.Min(script.Segments.Count, index + 4); end++) {
                original += (end == index ? "" : " ") + script.Segments[end].SourceText;
                var exact = string.Equals(key, LiteralKey(original), StringComparison.OrdinalIgnoreCase);
                // A single segment counts only on an exact key match. Joined spans may also pass
                // through the sentence-boundary check.
                if (!exact && end <= index) continue;
                if (!exact && !MatchesKnownSentenceBoundaries(key, index, end)) continue;
                // A second matching span makes the result ambiguous, so no literal span is
                // returned.
                if (matched is not null) return null;
                var segment = script.Segments[end];
                if (end != index) {
                    // A joined span becomes a synthetic segment with the combined text and no
                    // prepared translations. Its dynamic tokens are detected again from that text.
                    segment = segment with {
                        SourceText = original, PreparedTranslations = new Dictionary<string, ScriptPreparedTranslation>(), DynamicTokens = ScriptDynamicTokens.Detect(original),
                        IsStatic = ScriptDynamicTokens.Detect(original).Count == 0
                    };
                }
                matched = new LiteralSpan(index, end, segment);
            }
        }
        return matched;
    }
    private bool MatchesKnownSentenceBoundaries(string spokenKey, int start, int end) {
        // The offset walks through the spoken key as each segment's key is consumed in order.
        var offset = 0;
        for (var index = start; index <= end; index++) {
            var normalized = string.Join(' ', script.Segments[index].SourceText.Normalize(NormalizationForm.FormC).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            var key = LiteralKey(normalized);
            if (!spokenKey.AsSpan(offset).StartsWith(key, StringComparison.OrdinalIgnoreCase)) return false;
            offset += key.Length;
            // The last segment must end exactly at the end of the spoken key.
            if (index == end) return offset == spokenKey.Length;
            // Between segments, the segment must end in a single period after a letter, and the
            // speech must have ',', '.' or ';' at that spot. For example, "Hello there." plus
            // "Welcome." matches the spoken "Hello there, welcome".
            var boundary = normalized.EndsWith('.') && !normalized.EndsWith("..", StringComparison.Ordinal) &&
                key.Length > 0 && char.IsLetter(key[^1]) && offset < spokenKey.Length && spokenKey[offset] is ',' or '.' or ';';
            if (!boundary) return false;
            offset++;
            // The punctuation must be followed by exactly one space, the same as the collapsed
            // whitespace in the spoken key.
            if (offset >= spokenKey.Length || spokenKey[offset] != ' ') return false;
            offset++;
        }
        return false;
    }
    private static string LiteralKey(string text) {
        var normalized = string.Join(' ', text.Normalize(NormalizationForm.FormC).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Whitespace runs are collapsed and one trailing period is removed, but an ellipsis ending
        // in ".." is kept.
        return normalized.EndsWith('.') && !normalized.EndsWith("..", StringComparison.Ordinal)
            ? normalized[..^1] : normalized;
    }
    public void ResumeScript() {
        // The position is kept, so matching resumes around the last matched segment.
        state = ScriptAlignmentState.Probable;
        offScriptSince = null;
        offScriptUtterances = 0;
    }
    private IEnumerable<int> CandidateIndices(HashSet<string> spokenTokens) {
        var result = new HashSet<int>();
        var start = Math.Max(0, position - script.Matching.LookBehindSegments);
        // The window runs from LookBehindSegments before the position to LookAheadSegments after
        // it.
        var end = Math.Min(script.Segments.Count, (position < 0? 0 : position) + script.Matching.LookAheadSegments + 1);
        // Before any match, the first max(12, LookAheadSegments) segments form the window.
        if (position < 0) { start = 0; end = Math.Min(script.Segments.Count, Math.Max(12, script.Matching.LookAheadSegments)); }
        for (var i = start; i < end; i++) result.Add(i);
        var counts = new Dictionary<int, int>();
        foreach (var token in spokenTokens) {
            if (!invertedIndex.TryGetValue(token, out var indices)) continue;
            foreach (var candidate in indices) counts[candidate] = counts.GetValueOrDefault(candidate) + 1;
        }
        // Up to 32 segments that share the most tokens with the speech are added to the window.
        foreach (var candidate in counts.OrderByDescending(item => item.Value).Take(32)) result.Add(candidate.Key);
        return result;
    }
    private static bool DynamicValuesEqual(string spokenText, ScriptSegment segment) {
        var spoken = ScriptDynamicTokens.Detect(spokenText);
        // Dynamic values are compared in order, so a different count or order counts as changed.
        if (spoken.Count != segment.DynamicTokens.Count) return false;
        for (var i = 0; i < spoken.Count; i++)
            if (!string.Equals(NormalizeDynamic(spoken[i].ScriptValue), NormalizeDynamic(segment.DynamicTokens[i].ScriptValue), StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }
    /// <summary>
    /// Whitespace is removed and commas become periods, so "1 000,5" normalizes to "1000.5".
    /// </summary>
    private static string NormalizeDynamic(string value) => string.Concat(value.Where(ch => !char.IsWhiteSpace(ch))).Replace(',', '.');
    private static bool Equivalent(string first, string second) => string.Equals(Normalize(first), Normalize(second), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Only letters, digits and whitespace are kept, in uppercase with spaces collapsed. For
    /// example, "Hello, world!" becomes "HELLO WORLD".
    /// </summary>
    private static string Normalize(string text) {
        var builder = new System.Text.StringBuilder(text.Length);
        var normalized = text.Normalize(NormalizationForm.FormC);
        for (var i = 0; i < normalized.Length; i++) {
            var ch = normalized[i];
            if (char.IsLetterOrDigit(ch) || char.IsWhiteSpace(ch)) builder.Append(char.ToUpperInvariant(ch));
        }
        return string.Join(' ', builder.ToString().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
    /// <summary>
    /// Words are runs of letters, combining marks and digits. Using a set removes repeats, so word
    /// frequency is ignored.
    /// </summary>
    private static HashSet<string> Tokens(string text) => WordPattern().Matches(text.Normalize(NormalizationForm.FormC)).Select(match => match.Value.ToUpperInvariant()).ToHashSet(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// For example, {A,B,C} against {B,C,D} gives 2·2/6 ≈ 0.67. An empty set gives 0.
    /// </summary>
    private static double Dice(HashSet<string> left, HashSet<string> right) => left.Count == 0 || right.Count == 0 ? 0 :
        (2d * left.Count(right.Contains)) / (left.Count + right.Count);
    private sealed record LiteralSpan(int Start, int End, ScriptSegment Segment);
    [GeneratedRegex(@"[\p{L}\p{M}\p{N}]+", RegexOptions.CultureInvariant)]
    private static partial Regex WordPattern();
}
public sealed record ScriptPreparationProgress(int Completed, int Total, int Failed);
public sealed record ScriptPreparationEstimate(int PendingTranslations, int SegmentCount, int TargetCount, bool RefreshingAi);
