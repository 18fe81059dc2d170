/*
 * Turns paragraphs into ordered script segments. Each paragraph is whitespace-normalized, split
 * into sentences, and cut into pieces of at most 500 characters. Every piece gets a Guid from the
 * first 16 bytes of a SHA-256 over the source hash, its ordinal and its text, so identical input
 * gives identical ids. Detected dynamic tokens are attached, and the boolean passed to
 * ScriptSegment is true only when none were found.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LiveTranslate.Core;

public static partial class ScriptSegmentation
{
    public const int MaximumSegments = 10_000;
    public const int MaximumSegmentCharacters = 500;

    public static IReadOnlyList<ScriptSegment> Create(
        IEnumerable<string> paragraphs,
        string sourceHash,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paragraphs);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceHash);
        var result = new List<ScriptSegment>();
        foreach (var paragraph in paragraphs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(paragraph)) continue;
            foreach (var sentence in Sentences(Normalize(paragraph)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                foreach (var piece in Chunk(sentence))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The limit is checked before adding, so at most 10,000 segments are kept, and
                    // one more throws rather than truncating.
                    if (result.Count >= MaximumSegments)
                        throw new InvalidDataException("Kịch bản vượt quá 10.000 đoạn.");
                    var ordinal = result.Count;
                    // Including the ordinal keeps ids distinct when the same sentence appears
                    // twice in one script.
                    var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{sourceHash}\n{ordinal}\n{piece}"));
                    var tokens = ScriptDynamicTokens.Detect(piece);
                    result.Add(new ScriptSegment(new Guid(hash.AsSpan(0, 16)), ordinal, piece,
                        new Dictionary<string, ScriptPreparedTranslation>(), tokens,
                        tokens.Count == 0, "", "pending"));
                }
            }
        }
        // Input made only of blank paragraphs ends here with an exception, never an empty list.
        return result.Count == 0
            ? throw new InvalidDataException("Không tìm thấy văn bản có thể đọc trong kịch bản.")
            : result;
    }

    [GeneratedRegex("\\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Whitespace();

    /// <summary>
    /// Trims first, then collapses any whitespace run, newlines and tabs included, to one space.
    /// </summary>
    private static string Normalize(string text) => Whitespace().Replace(text.Trim(), " ");

    private static IEnumerable<string> Sentences(string paragraph)
    {
        var start = 0;
        for (var i = 0; i < paragraph.Length; i++)
        {
            if (paragraph[i] is not ('.' or '!' or '?' or '。' or '！' or '？')) continue;
            // A '.' after a bare number since the last split, as in '3. Next', is read as a list
            // marker and does not end the sentence.
            if (paragraph[i] == '.' && i + 1 < paragraph.Length && Regex.IsMatch(paragraph[start..i].Trim(), "^\\d+$")) continue;
            // Digits on both sides, as in '3.14', keep the number whole.
            if (i > 0 && i + 1 < paragraph.Length && char.IsDigit(paragraph[i - 1]) && char.IsDigit(paragraph[i + 1])) continue;
            // The mark must be followed by whitespace or end the paragraph, so in '...' only the
            // last dot can split.
            if (i + 1 < paragraph.Length && !char.IsWhiteSpace(paragraph[i + 1])) continue;
            var end = paragraph[start..(i + 1)].Trim();
            if (end.Length > 0) yield return end;
            start = i + 1;
        }
        // Trailing text without end punctuation becomes a last sentence.
        if (start < paragraph.Length)
        {
            var end = paragraph[start..].Trim();
            if (end.Length > 0) yield return end;
        }
    }

    private static IEnumerable<string> Chunk(string sentence)
    {
        while (sentence.Length > MaximumSegmentCharacters)
        {
            // Searches backward from index 500 for a space. A space before 250, or none at all
            // (-1), falls back to a hard cut at 500 so that no piece is tiny.
            var split = sentence.LastIndexOf(' ', MaximumSegmentCharacters);
            if (split < 250) split = MaximumSegmentCharacters;
            yield return sentence[..split].Trim();
            sentence = sentence[split..].TrimStart();
        }
        if (sentence.Length > 0) yield return sentence;
    }
}
