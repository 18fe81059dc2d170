/*
 * Immutable per-language progress row whose labels and colours come from Translated and Total; a
 * language counts as done only when Total is positive and fully translated.
 */
namespace LiveTranslate.App.ViewModels;

public sealed record ScriptPreparedTargetRow(string Language, int Translated, int Total)
{
    public string StatusBackground => Translated == Total && Total > 0
        ? "#DDF6E9"
        : Translated > 0 ? "#E7F2FF" : "#EDF2F7";

    public string StatusForeground => Translated == Total && Total > 0
        ? "#087A45"
        : Translated > 0 ? "#0878F9" : "#62718A";

    public bool CanEdit => Total > 0;

    public string LanguageDisplay
        => LiveTranslate.Core.SupportedLanguageCatalog.ByCode(Language)?.DisplayName ?? Language;

    public string LanguageFlagCode
        => Language.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "ZH" : Language.ToUpperInvariant();

    public string ProgressLabel => $"{Translated}/{Total}";

    /// <summary>
    /// A Total of 0 or a partial count such as 3/5 picks one of the two unfinished labels,
    /// depending on whether anything is translated.
    /// </summary>
    public string StatusLabel => Total <= 0 || Translated != Total
        ? (Translated <= 0 ? "Chưa dịch" : "Đang chuẩn bị")
        : "Đã dịch";
}
