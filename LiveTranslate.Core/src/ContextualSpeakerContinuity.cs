/*
 * Restores the omitted subject and modality of a Vietnamese fragment that continues the previous
 * source turn, for Vietnamese-to-English contextual translation. From checks mode, languages,
 * lengths, a single statement and no request words, matches the fragment with Current, and takes
 * the previous source from the last arrow-separated context line, which must match Previous.
 * ForRequest wraps From and drops frames whose fragment starts with a configured entity name.
 */
using System.Text.RegularExpressions;

namespace LiveTranslate.Core;

/// <summary>One-turn grammatical restoration for coordinated speaker continuation.</summary>
public sealed record ContextualSpeakerFrame(
    string Subject,
    string Modality,
    string PreviousSource,
    string ResolvedSourceText);

public static class ContextualSpeakerContinuity
{
    /// <summary>Shared instruction for every model-backed Contextual provider.</summary>
    public const string Instruction = "SpeakerContinuation, when present, supplies ResolvedSourceText: the current coordinated fragment with only its omitted subject and modality restored from the immediately preceding source. Translate that grammatical rendering only, without translating or repeating the preceding sentence. The verbatim recognized fragment is retained separately for reference. It does not authorize replacing an explicit subject, request, negation or fact in the current source. ";

    const string Verbs = "(?:giới\\s+thiệu|trình\\s+bày|giải\\s+thích|mô\\s+tả|nêu|tóm\\s+tắt|đối\\s+chiếu|so\\s+sánh|phân\\s+tích)";
    /// <summary>
    /// The fragment must open with a listed verb, optionally after a connector; the lookahead
    /// rejects a verb directly followed by one of the listed words.
    /// </summary>
    readonly static Regex Current = new($@"^\s*(?<connector>(?:và|đồng\s+thời)\s+)?(?<verb>{Verbs})\b(?!\s+(?:này|đó|của|là|được|đã|sẽ|cần|phải)\b)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    readonly static Regex Coordinated = new($@"\bvà\s+{Verbs}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    readonly static Regex Previous = new(@"^\s*(?:Trong\s+[^.!?:;\r\n]{1,60},\s*)?(?<subject>tôi|chúng\s+tôi|chúng\s+ta)\s+(?<modality>sẽ)\s+(?:giới\s+thiệu|trình\s+bày|giải\s+thích|mô\s+tả|nêu|tóm\s+tắt|đối\s+chiếu|so\s+sánh|phân\s+tích)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    readonly static Regex Request = new(@"\b(?:hãy|vui\s+lòng|làm\s+ơn|yêu\s+cầu|đề\s+nghị|phân\s+công|giao\s+việc|bảo|nhờ|giúp|giùm|cho\s+(?:tôi|chúng\s+tôi|chúng\s+ta))\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    readonly static Regex QualifiedPrior = new(@"\b(?:không|chưa|chẳng|đừng|nhưng|nếu|khi|miễn\s+là|tuy\s+nhiên)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static ContextualSpeakerFrame? From(string mode, string sourceLanguage, string targetLanguage, string source, string context) {
        // Any failed precondition yields null; languages compare only their primary subtag, so
        // "vi_VN" and "vi-VN" both count as "vi".
        if (mode is not ("domain" or "domain-high-accuracy" or "script") || string.IsNullOrWhiteSpace(sourceLanguage) || string.IsNullOrWhiteSpace(targetLanguage) ||
            !sourceLanguage.Replace('_', '-').Split('-')[0].Equals("vi", StringComparison.OrdinalIgnoreCase) ||
            !targetLanguage.Replace('_', '-').Split('-')[0].Equals("en", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(source) || source.Length > 4000 || string.IsNullOrWhiteSpace(context) ||
            context.Length > 1200 || !SingleStatement(source) || Request.IsMatch(source)) return null;
        var continuation = Current.Match(source);
        if (!continuation.Success) return null;
        var lines = context.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Every context line, not just the last, must hold exactly one arrow with text before it,
        // so "→ text" or a line with two arrows rejects the whole context.
        if (lines.Length == 0 || lines.Any(line => line.IndexOf('→') <= 0 || line.IndexOf('→') != line.LastIndexOf('→'))) return null;
        string last = lines[^1];
        int tokenIndex = last.IndexOf('→');
        if (tokenIndex <= 0 || tokenIndex != last.LastIndexOf('→')) return null;
        string previous = last[..tokenIndex].Trim();
        if (previous.Length > 500 || Request.IsMatch(previous) || QualifiedPrior.IsMatch(previous)) return null;
        // Without a connector the previous turn must not close with an exclamation mark, and a
        // closing period is tolerated only if the rest of the fragment after its verb holds
        // another connector-plus-verb pair.
        if (continuation.Groups["connector"].Length == 0 && previous.Length > 0 && (previous[^1] is '!' or '！' || previous[^1] is '.' or '。' && !Coordinated.IsMatch(source[(continuation.Groups["verb"].Index + continuation.Groups["verb"].Length)..]))) return null;
        // Remaining punctuation or quotes mean the prior turn holds more than one statement.
        if (previous.TrimEnd('.', '!', '。', '！').IndexOfAny(['.', '!', '?', '。', '！', '？', ':', ';', '：', '；', '"', '“', '”', '«', '»']) >= 0) return null;
        var match = Previous.Match(previous);
        if (!match.Success) return null;
        string subject = match.Groups["subject"].Value;
        string modality = match.Groups["modality"].Value;
        // Example: connector "và ", subject "tôi", modality "sẽ" and fragment "và giải thích X"
        // give "và tôi sẽ giải thích X".
        return new(subject, modality, previous, continuation.Groups["connector"].Value + subject + " " + modality + " " + source[continuation.Groups["verb"].Index..]);
    }

    public static ContextualSpeakerFrame? ForRequest(string mode, string sourceLanguage, string targetLanguage, string source, string context, IEnumerable<string>? configuredEntityNames) {
        var frame = From(mode, sourceLanguage, targetLanguage, source, context);
        if (frame is null) return null;
        string current = source.TrimStart();
        foreach (string name in configuredEntityNames ?? [])
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            string trimmed = name.Trim();
            // A configured name counts only as a whole leading word, compared case-insensitively:
            // it must end the fragment or be followed by whitespace or punctuation.
            if (current.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase) && (current.Length == trimmed.Length || char.IsWhiteSpace(current[trimmed.Length]) || char.IsPunctuation(current[trimmed.Length]))) return null;
        }
        return frame;
    }

    static bool SingleStatement(string source)
    {
        string text = source.Trim().TrimEnd('.', '!', '。', '！');
        for (int i = 0; i < text.Length; i++)
        {
            char current = text[i];
            // A period between two digits, as in "2.5", is a decimal point and not a sentence
            // break; closing marks were stripped above so a single trailing period still passes.
            if (current == '.' && i > 0 && i + 1 < text.Length && char.IsDigit(text[i - 1]) && char.IsDigit(text[i + 1])) continue;
            if (current is '.' or '!' or '?' or '。' or '！' or '？' or ':' or ';' or '：' or '；' or '\r' or '\n') return false;
        }
        return true;
    }
}
