using System.Text.RegularExpressions;

namespace LiveTranslate.Providers.OpenAI;

/// <summary>
/// Spoken shipping-container counts in Vietnamese trade talk: "hai cont bốn mươi" is two 40-foot
/// containers, not two and forty of something.
/// </summary>
internal static class ContextualContainerCount
{
    internal const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    internal const string Number = @"(?:\d{1,4}|một|hai|ba|bốn|năm|sáu|bảy|tám|chín|mười)";
    internal const string Size = @"(?:20|40|45|hai\s+mươi|bốn\s+mươi(?:\s+lăm)?|bốn\s+lăm)(?![\p{L}\p{N}])";
    internal const string Container = @"(?:cont|container|công[\s-]?te[\s-]?nơ)(?![\p{L}\p{N}])";
    internal static readonly Regex Mention = new(@"(?<![\p{L}\p{N}])" + Container, Options);
    static readonly Regex Counted = new(@"(?<![\p{L}\p{N}])" + Number + @"\s+" + Container + @"\s+" + Size, Options);
    /// <summary>
    /// The recognizer often writes a spoken "cont" as "công" or "côn"; only the form between a count
    /// and a container size is taken for it.
    /// </summary>
    static readonly Regex Misheard = new(@"(?<![\p{L}\p{N}])(?<count>" + Number + @")\s+(?:công|côn)\s+(?=" + Size + ")", Options);

    /// <summary>
    /// Contextual modes only, Vietnamese source into another language, never a prepared script.
    /// Only the primary subtag counts, so "vi-VN" and "vi_VN" are Vietnamese.
    /// </summary>
    internal static bool Applies(string mode, string sourceLanguage, string targetLanguage, bool preparedScript)
        => mode is "domain" or "domain-high-accuracy" or "script" && !preparedScript
            && Primary(sourceLanguage) == "vi" && Primary(targetLanguage) is not ("vi" or "");

    static string Primary(string? language)
        => (language ?? "").Replace('_', '-').Split('-')[0].Trim().ToLowerInvariant();

    /// <summary>
    /// Returns "" or a sentence starting with a space, ready to append to the instructions. It is
    /// given when the source the model receives counts containers of a stated size.
    /// </summary>
    public static string Instruction(string mode, string sourceLanguage, string targetLanguage,
        string sourceText, string recentConversationContext, bool preparedScript)
        => Applies(mode, sourceLanguage, targetLanguage, preparedScript)
            && Counted.IsMatch(ResolveSource(mode, sourceLanguage, targetLanguage, sourceText,
                recentConversationContext, preparedScript, null))
            ? " A number before cont or container counts the containers, and a following 20, 40 or 45 "
                + "is the container size in feet, never a second quantity: \"2 cont 40\" is two 40-foot "
                + "containers."
            : "";

    /// <summary>
    /// Starts from resolved, or from the source when nothing was resolved, and writes "container"
    /// for a misheard "công"/"côn" between a count and a container size. That happens only when
    /// the source or the recent conversation already names a container; otherwise the text is
    /// returned unchanged.
    /// </summary>
    public static string ResolveSource(string mode, string sourceLanguage, string targetLanguage,
        string sourceText, string recentConversationContext, bool preparedScript, string? resolved)
    {
        var text = resolved ?? sourceText;
        if (!Applies(mode, sourceLanguage, targetLanguage, preparedScript)
            || !Mention.IsMatch(sourceText) && !Mention.IsMatch(recentConversationContext ?? ""))
            return text;
        return Misheard.Replace(text, match => match.Groups["count"].Value + " container ");
    }
}

/// <summary>
/// What one container holds ("mỗi cont đóng được 20 tấn") is a per-container capacity, which a
/// translation must not turn into the shipment total.
/// </summary>
internal static class ContextualContainerCapacity
{
    /// <summary>
    /// "mỗi"/"một" with a container word, or with "cái"/"chiếc" standing for one, then a loading
    /// verb and a number.
    /// </summary>
    static readonly Regex Capacity = new(@"(?<![\p{L}\p{N}])(?:mỗi|một|1)\s+(?:"
        + ContextualContainerCount.Container + @"|cái|chiếc)(?:\s+" + ContextualContainerCount.Size
        + @")?\s+(?:(?:chứa|đóng|xếp|tải|chở)(?:\s+được)?|được)\s+(?:tối\s+đa\s+|khoảng\s+)?"
        + ContextualContainerCount.Number + @"(?![\p{L}\p{N}])", ContextualContainerCount.Options);

    /// <summary>
    /// Returns "" or a sentence starting with a space. "cái"/"chiếc" count as a container only when
    /// the source or the recent conversation names one.
    /// </summary>
    public static string Instruction(string mode, string sourceLanguage, string targetLanguage,
        string sourceText, string recentConversationContext, bool preparedScript)
    {
        if (!ContextualContainerCount.Applies(mode, sourceLanguage, targetLanguage, preparedScript)) return "";
        if (!Capacity.IsMatch(sourceText ?? "")
            || !ContextualContainerCount.Mention.IsMatch(sourceText!)
                && !ContextualContainerCount.Mention.IsMatch(recentConversationContext ?? ""))
            return "";
        return " A quantity the source gives for what one container holds is a per-container capacity: "
            + "keep it per container, and never multiply it by the container count or present it as "
            + "the shipment total.";
    }
}
