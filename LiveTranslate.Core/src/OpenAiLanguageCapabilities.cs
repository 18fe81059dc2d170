/*
 * Lists the target languages allowed for quick translation and converts app language codes to
 * those sent to OpenAI, collapsing script and regional variants.
 */
namespace LiveTranslate.Core;

public static class OpenAiLanguageCapabilities
{
    public static IReadOnlySet<string> QuickTargets { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "en", "vi", "ja", "zh", "zh-Hans", "zh-Hant", "ko", "de", "fr", "es", "pt", "pt-BR", "pt-PT", "ru", "hi", "id", "it"
    };

    public static string WireCode(string language) => language switch
    {
        "zh-Hans" or "zh-Hant" => "zh",
        "pt-BR" or "pt-PT" => "pt",
        _ => language,
    };

    /// <summary>
    /// For transcription, Chinese keeps its script as zh-cn or zh-tw, while Portuguese variants
    /// still become pt.
    /// </summary>
    public static string TranscriptionWireCode(string language) => language switch
    {
        "zh-Hans" => "zh-cn",
        "zh-Hant" => "zh-tw",
        _ => WireCode(language),
    };
}
