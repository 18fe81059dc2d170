using System.Text.RegularExpressions;

namespace LiveTranslate.Core;

/// <summary>Condenses its own deterministic status turn for immediately following references.</summary>
public static class ContextualSourceGrounding
{
    /// <summary>
    /// Subject runs 1 to 80 characters and must start with a letter or digit; the lazy quantifier
    /// keeps trailing whitespace out of the captured subject.
    /// </summary>
    readonly static Regex EnglishStatus = new(
        @"^\s*(?<subject>[\p{L}\p{N}][\p{L}\p{N} '\-/]{0,79}?)\s+(?:has|have)\s+not\s+been\s+confirmed\.?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Whole-word pronouns and deictics; an English subject containing any of them points elsewhere
    /// and so cannot itself ground a following reference.
    /// </summary>
    readonly static Regex Reference = new(
        @"\b(?:it|its|this|that|these|those|he|she|they|them|his|her|their|my|our|your|same|such|other|another|former|latter|previous|earlier|above|aforementioned|one|ones)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Anchored continuations of the document/result just named by our own
    // Vietnamese-source confirmation. The bounded connector and demonstrative
    // forms are observed recognizer continuations, never the model's subject.
    readonly static Regex VietnameseDocumentSubject = new(
        @"^\s*(?<subject>(?:bảng|báo\s+cáo)(?:\s+(?:này|đó|kết\s+quả|thử|thống\s+kê|giải\s+phẫu\s+bệnh|xét\s+nghiệm|tổng\s+hợp))?)\s+(?:ghi\s+nhận|ghi|phân\s+biệt|nêu|mô\s+tả|cho\s+biết)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    static bool Contextual(string mode)
        => mode is "domain" or "domain-high-accuracy" or "script";

    static string Language(string language)
        => language.Replace('_', '-').Split('-') [0].ToLowerInvariant();

    /// <summary>The covered statement's subject, if this exact turn can ground a following referent.</summary>
    public static string? Subject(string mode, string language, string source)
    {
        if (!Contextual(mode) || string.IsNullOrWhiteSpace(source)) return null;
        // Only the primary subtag counts, so "en-US" and "vi_VN" select their language patterns;
        // any other language yields no subject.
        Match match = Language(language) switch
        {
            "en" => EnglishStatus.Match(source),
            "vi" => VietnameseDocumentSubject.Match(source),
            _ => Match.Empty,
        };
        if (!match.Success) return null;
        string subject = match.Groups["subject"].Value.Trim();
        // The pronoun filter applies to English only, because the Vietnamese pattern already fixes
        // the subject to bounded document forms.
        return Language(language) == "en" && Reference.IsMatch(subject) ? null : subject;
    }

    /// <summary>Drops the previous context when this English turn itself grounds a following reference.</summary>
    public static string? RecentContext(string mode, string language, string source, string? context)
        => Language(language) == "en" && Subject(mode, language, source) is not null ? "" : context;
}
