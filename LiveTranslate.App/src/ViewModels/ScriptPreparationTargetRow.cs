/*
 * Holds one row pairing a script with a target language during translation preparation. Script and
 * language data are fixed by the constructor, while the translated-segment count and the audio
 * toggle can change. The status label and colours are derived from that count against
 * TotalSegments. Setting TranslatedSegments raises notifications for each derived status member,
 * so bound views refresh.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LiveTranslate.App.ViewModels;

public partial class ScriptPreparationTargetRow : ObservableObject
{
    public ScriptPreparationTargetRow(
        Guid scriptId,
        string scriptName,
        string targetLanguage,
        int totalSegments,
        bool canCreateAudio,
        string supportProfileName)
    {
        ScriptId = scriptId;
        ScriptName = scriptName;
        SupportProfileName = supportProfileName;
        TargetLanguage = targetLanguage;
        TotalSegments = totalSegments;
        CanCreateAudio = canCreateAudio;
    }

    public Guid ScriptId { get; }
    public string ScriptName { get; }
    public string SupportProfileName { get; }
    public string TargetLanguage { get; }

    /// <summary>
    /// Falls back to the raw code when the catalog has no entry for it.
    /// </summary>
    public string TargetLanguageDisplay =>
        LiveTranslate.Core.SupportedLanguageCatalog.ByCode(TargetLanguage)?.DisplayName
        ?? TargetLanguage;

    /// <summary>
    /// Every code starting with zh, such as zh-Hant, shows as ZH; other codes are upper-cased, so
    /// vi becomes VI.
    /// </summary>
    public string TargetFlagCode => TargetLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
        ? "ZH"
        : TargetLanguage.ToUpperInvariant();

    public int TotalSegments { get; }
    public bool CanCreateAudio { get; }
    public bool IsComplete => TotalSegments > 0 && TranslatedSegments >= TotalSegments;
    public string StatusBackground => IsComplete
        ? "#DDF6E9"
        : TranslatedSegments > 0 ? "#E6F2FF" : "#ECEEF3";
    public string StatusForeground => IsComplete
        ? "#087A45"
        : TranslatedSegments > 0 ? "#0878F9" : "#62718A";
    /// <summary>
    /// With zero segments and zero translated, the first branch matches and gives the 0/0 label.
    /// IsComplete stays false there because it needs at least one segment.
    /// </summary>
    public string StatusLabel => TranslatedSegments == TotalSegments
        ? $"Đã dịch {TotalSegments}/{TotalSegments}"
        : TranslatedSegments == 0
            ? "Chưa dịch"
            : $"Đang dịch {TranslatedSegments}/{TotalSegments}";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLabel), nameof(IsComplete), nameof(StatusBackground), nameof(StatusForeground))]
    private int translatedSegments;

    [ObservableProperty]
    private bool createAudio;
}
