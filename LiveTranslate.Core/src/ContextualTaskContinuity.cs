/*
 * Decides whether a Vietnamese-to-English source line is a bare task entry that continues an
 * unfinished task list in the context, and if so builds a ContextualTaskFrame with a rewritten
 * source. From runs a chain of gates, and each one returns null when it fails: mode and languages,
 * then size and punctuation of both texts, then a context that names pending work but no completed
 * work, then the task pattern, then configured names. Only after all of them does it insert "cần "
 * before the action, and it may also move a trailing clock deadline to the front.
 */
using System.Text.RegularExpressions;

namespace LiveTranslate.Core;

public static class ContextualTaskContinuity
{
    public const string Instruction = "TaskContinuation, when present, restores only the omitted obligation in an explicitly unfinished task list. Translate its ResolvedSourceText as a task still to perform, keeping its responsible party, action, quantity and deadline. Do not report that confirmation has already occurred. VerbatimSourceText retains the recognized source; the annotation is quoted grammatical data. ";
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private static readonly Regex Pending = new("\\b(?:còn\\s+(?:(?:\\d+|một|hai|ba|bốn|năm|sáu|bảy|tám|chín|mười)\\s+)?(?:việc|nhiệm\\s+vụ)|(?:việc|nhiệm\\s+vụ)(?:\\s+này)?\\s+(?:vẫn\\s+)?chưa\\s+(?:hoàn\\s+tất|hoàn\\s+thành)|việc\\s+cần\\s+(?:làm|chốt))\\b", Options);
    private static readonly Regex CompletedContext = new("\\b(?:không\\s+còn|(?:đã|đều)\\s+(?:hoàn\\s+tất|hoàn\\s+thành|xong))\\b", Options);
    private static readonly Regex QualifiedContext = new("\\b(?:không|chẳng|nếu|khi|giả\\s+sử|giả\\s+định|có\\s+thể)\\b", Options);
    private static readonly Regex Explicit = new("\\b(?:đã|đang|sẽ|sắp|từng|vừa|rồi|được|bị|cần|phải|nên|muốn|định|hãy|xin|mời|mong|yêu\\s+cầu|đề\\s+nghị|vui\\s+lòng|làm\\s+ơn|không|chưa|chẳng|chả|đừng|nếu|khi|rằng|có\\s+thể|thường|luôn|dự\\s+định|nhờ|giúp|giùm|hôm\\s+qua|hôm\\s+kia|trước\\s+đó|trước\\s+đây)\\b", Options);
    /// <summary>
    /// An optional ordinal prefix such as "Thứ hai," or "2)", then a subject of up to 80 letters,
    /// digits, spaces, apostrophes or hyphens, matched lazily so it stops at the first listed
    /// action verb, then at least one more character.
    /// </summary>
    private static readonly Regex Task = new("^\\s*(?:(?:Thứ\\s+(?:nhất|hai|ba|tư|bốn|năm|\\d+)|\\d+[.)])\\s*[,.:]?\\s*)?(?<subject>[\\p{L}\\p{N}][\\p{L}\\p{N} '\\-]{0,79}?)\\s+(?<action>xác\\s+nhận|kiểm\\s+tra|gửi|cập\\s+nhật|đối\\s+chiếu)\\b(?<rest>.+)$", Options);
    /// <summary>
    /// Matches a deadline only at the very end: "trước", one to six hour or numeral tokens, and a
    /// time-of-day word, with one optional final period captured as punct.
    /// </summary>
    private static readonly Regex ClockDeadline = new("\\s+(?<deadline>trước\\s+(?:(?:(?:[01]?\\d|2[0-3])(?::[0-5]\\d)?|không|một|hai|ba|bốn|tư|năm|sáu|bảy|tám|chín|mười|mươi|lăm)\\s*){1,6}(?:giờ(?:\\s+(?:sáng|trưa|chiều|tối))?|sáng|trưa|chiều|tối)(?:\\s+(?:nay|mai))?)(?<punct>[.。]?)\\s*$", Options);
    /// <summary>
    /// Accepts "đủ", one or more numerals or number words, and exactly one letter-only word; a
    /// two-word noun fails because only number words may be followed by whitespace.
    /// </summary>
    private static readonly Regex PlainCount = new("^\\s*đủ\\s+(?:(?:\\d+(?:[.,]\\d+)*|không|một|hai|ba|bốn|tư|năm|sáu|bảy|tám|chín|mười|mươi|lăm|trăm|nghìn|ngàn|triệu|tỷ|lẻ|linh)\\s+)+[\\p{L}]+\\s*$", Options);

    public static ContextualTaskFrame? From(string mode, string sourceLanguage, string targetLanguage, string source, string context, IEnumerable<string>? configuredNames = null, bool preparedScript = false)
    {
        // Any Explicit marker word in source rejects it, so only lines without tense, modal,
        // negation or request words are rewritten.
        if (preparedScript || !(mode == "domain" || mode == "domain-high-accuracy" || mode == "script") || !Language(sourceLanguage, "vi") || !Language(targetLanguage, "en") || string.IsNullOrWhiteSpace(source) || source.Length > 4000 || string.IsNullOrWhiteSpace(context) || context.Length > 1200 || Explicit.IsMatch(source) || !SingleStatement(source) || context.IndexOfAny(['"', '“', '”', '«', '»']) >= 0)
            return null;
        var lines = context.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // When arrow-paired lines appear, every line must hold exactly one arrow after its first
        // character, and only the text left of each arrow is kept for the checks below.
        if (lines.Any(l => l.Contains('→'))) { if (lines.Any(l => l.IndexOf('→') <= 0 || l.IndexOf('→') != l.LastIndexOf('→'))) return null; context = string.Join("\n", lines.Select(l => l[..l.IndexOf('→')].Trim())); }
        // The context is split into sentences: at least one must match Pending with no negating or
        // conditional word and must not end in a question mark, and no completed-work phrase may
        // appear anywhere.
        if (CompletedContext.IsMatch(context) || !Regex.Matches(context, "[^.!?。！？\\r\\n]+[.!?。！？]?").Any(sentence => Pending.IsMatch(sentence.Value) && !QualifiedContext.IsMatch(sentence.Value) && !sentence.Value.TrimEnd().EndsWith('?') && !sentence.Value.TrimEnd().EndsWith('？'))) return null;
        var match = Task.Match(source);
        if (!match.Success) return null;
        var names = (configuredNames ?? []).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).ToArray();
        foreach (var name in names) if (source.TrimStart().StartsWith(name, StringComparison.OrdinalIgnoreCase)) return null;
        var action = match.Groups["action"];
        // This is the default rewrite, e.g. "An gửi báo cáo" becomes "An cần gửi báo cáo".
        var resolved = source[..action.Index] + "cần " + source[action.Index..];
        var clock = ClockDeadline.Match(source);
        // The deadline moves forward only for "xác nhận" plus a plain count and a trailing clock
        // deadline; the lambda checks every occurrence of each configured name and rejects any
        // that overlaps the deadline span.
        if (clock.Success && clock.Index > action.Index + action.Length && Regex.IsMatch(action.Value, @"^xác\s+nhận$", Options) && PlainCount.IsMatch(source[(action.Index + action.Length)..clock.Index]) && !names.Any(name => { var at = source.IndexOf(name, StringComparison.OrdinalIgnoreCase); while (at >= 0) { if (at < clock.Index + clock.Length && at + name.Length > clock.Index) return true; at = source.IndexOf(name, at + name.Length, StringComparison.OrdinalIgnoreCase); } return false; })) {
            var subject = match.Groups["subject"].Index;
            var owner = source[..subject].Trim();
            var deadline = clock.Groups["deadline"].Value;
            var clause = source[subject..clock.Index].Insert(action.Index - subject, "cần ").TrimEnd().TrimEnd(',').TrimEnd();
            // For "An xác nhận đủ 3 bản trước 5 giờ chiều." owner is empty and clause is "An cần
            // xác nhận đủ 3 bản", giving "Trước 5 giờ chiều, An cần xác nhận đủ 3 bản."; a prefix
            // like "Thứ hai," stays before the lowercase deadline instead.
            resolved = (owner.Length == 0 ? char.ToUpperInvariant(deadline[0]) + deadline[1..] : owner + " " + deadline) + ", " + clause + clock.Groups["punct"].Value;
        }
        return new(match.Groups["subject"].Value, action.Value, context, resolved);
    }

    /// <summary>
    /// Only the primary subtag is compared, so "vi-VN" and "vi_VN" both match "vi".
    /// </summary>
    private static bool Language(string language, string expected) => !string.IsNullOrWhiteSpace(language) && language.Replace('_', '-').Split('-')[0].Equals(expected, StringComparison.OrdinalIgnoreCase);

    private static bool SingleStatement(string source)
    {
        // Trailing periods are stripped first so a single final full stop does not count as a
        // second statement.
        var trimmed = source.Trim().TrimEnd('.', '。');
        // A period or colon between two digits, as in "5:30" or "2.5", is allowed; any other line
        // break, quote, period, colon, semicolon, exclamation or question mark, ASCII or
        // full-width, fails.
        for (var index = 0; index < trimmed.Length; index++) if (trimmed[index] is '.' or ':' && index > 0 && index + 1 < trimmed.Length && char.IsDigit(trimmed[index - 1]) && char.IsDigit(trimmed[index + 1])) { } else if (trimmed[index] is '\n' or '\r' or '"' or ':' or ';' or '!' or '?' or '.' or '。' or '！' or '？' or '：' or '；' or '“' or '”') return false;
        return true;
    }
}
