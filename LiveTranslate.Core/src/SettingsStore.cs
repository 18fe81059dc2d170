/*
 * Builds a fixed catalog of supported languages from an embedded pipe-delimited table and offers
 * lookups by code or by display name. Each table line yields one language; languages that also
 * carry both a transcription code and a voice code make up the contextual subset. Seven common
 * languages are sorted to the front in a fixed order, and the rest follow in table order. A small
 * record also carries loaded settings together with a backup-recovery flag and an optional
 * message.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LiveTranslate.Core;

public sealed record SettingsLoadResult(
    ApplicationSettings Settings,
    bool RecoveredFromBackup,
    string? Message);

public sealed record SupportedLanguage(
    string Code,
    string DisplayName,
    string? TranscriptionCode = null,
    string? VoiceCode = null)
{
    /// <summary>
    /// True only when both optional codes are present; for example, "ak|Tiếng Akan" has neither, so
    /// Akan is left out of Contextual.
    /// </summary>
    public bool SupportsContextualPipeline
        => TranscriptionCode is not null && VoiceCode is not null;
}

public static class SupportedLanguageCatalog
{
    /// <summary>
    /// Position in this array sets position at the top of All: "vi" comes first and "fr" seventh.
    /// </summary>
    private static readonly string[] CommonCodes =
        ["vi", "en", "ja", "ko", "zh-Hans", "th", "fr"];

    /// <summary>
    /// Each line is code|display name, optionally followed by |transcription code|voice code; lines
    /// with only two fields have no pipeline codes.
    /// </summary>
    private const string Languages = """
        af|Tiếng Afrikaans|af-ZA|af-ZA
        ak|Tiếng Akan
        sq|Tiếng Albania
        am|Tiếng Amhara|am-ET|am-ET
        ar|Tiếng Ả Rập|ar-EG|ar-XA
        hy|Tiếng Armenia
        az|Tiếng Azerbaijan
        eu|Tiếng Basque
        be|Tiếng Belarus
        bn|Tiếng Bengal|bn-IN|bn-IN
        bg|Tiếng Bulgaria|bg-BG|bg-BG
        my|Tiếng Myanmar
        ca|Tiếng Catalan|ca-ES|ca-ES
        zh-Hans|Tiếng Trung|cmn-Hans-CN|cmn-CN
        zh-Hant|Tiếng Trung phồn thể
        hr|Tiếng Croatia|hr-HR|hr-HR
        cs|Tiếng Séc|cs-CZ|cs-CZ
        da|Tiếng Đan Mạch|da-DK|da-DK
        nl|Tiếng Hà Lan|nl-NL|nl-NL
        en|Tiếng Anh|en-US|en-US
        et|Tiếng Estonia|et-EE|et-EE
        fil|Tiếng Filipino|fil-PH|fil-PH
        fi|Tiếng Phần Lan|fi-FI|fi-FI
        fr|Tiếng Pháp|fr-FR|fr-FR
        gl|Tiếng Galicia|gl-ES|gl-ES
        ka|Tiếng Gruzia
        de|Tiếng Đức|de-DE|de-DE
        el|Tiếng Hy Lạp|el-GR|el-GR
        gu|Tiếng Gujarat|gu-IN|gu-IN
        ha|Tiếng Hausa
        he|Tiếng Do Thái|he-IL|he-IL
        hi|Tiếng Hindi|hi-IN|hi-IN
        hu|Tiếng Hungary|hu-HU|hu-HU
        is|Tiếng Iceland|is-IS|is-IS
        id|Tiếng Indonesia|id-ID|id-ID
        it|Tiếng Ý|it-IT|it-IT
        ja|Tiếng Nhật|ja-JP|ja-JP
        jv|Tiếng Java
        kn|Tiếng Kannada|kn-IN|kn-IN
        kk|Tiếng Kazakhstan
        km|Tiếng Khmer
        rw|Tiếng Kinyarwanda
        ko|Tiếng Hàn|ko-KR|ko-KR
        lo|Tiếng Lào
        lv|Tiếng Latvia|lv-LV|lv-LV
        lt|Tiếng Litva|lt-LT|lt-LT
        mk|Tiếng Macedonia
        ms|Tiếng Mã Lai|ms-MY|ms-MY
        ml|Tiếng Malayalam|ml-IN|ml-IN
        mr|Tiếng Marathi|mr-IN|mr-IN
        mn|Tiếng Mông Cổ
        ne|Tiếng Nepal
        no|Tiếng Na Uy
        nb|Tiếng Na Uy Bokmål|nb-NO|nb-NO
        fa|Tiếng Ba Tư
        pl|Tiếng Ba Lan|pl-PL|pl-PL
        pt-BR|Tiếng Bồ Đào Nha (Brazil)|pt-BR|pt-BR
        pt-PT|Tiếng Bồ Đào Nha (Bồ Đào Nha)|pt-PT|pt-PT
        pa|Tiếng Punjab|pa-IN|pa-IN
        ro|Tiếng Romania|ro-RO|ro-RO
        ru|Tiếng Nga|ru-RU|ru-RU
        sr|Tiếng Serbia|sr-RS|sr-RS
        sd|Tiếng Sindhi
        si|Tiếng Sinhala
        sk|Tiếng Slovakia|sk-SK|sk-SK
        sl|Tiếng Slovenia|sl-SI|sl-SI
        es|Tiếng Tây Ban Nha|es-US|es-US
        su|Tiếng Sunda
        sw|Tiếng Swahili|sw-KE|sw-KE
        sv|Tiếng Thụy Điển|sv-SE|sv-SE
        ta|Tiếng Tamil
        te|Tiếng Telugu|te-IN|te-IN
        th|Tiếng Thái|th-TH|th-TH
        tr|Tiếng Thổ Nhĩ Kỳ|tr-TR|tr-TR
        uk|Tiếng Ukraina|uk-UA|uk-UA
        ur|Tiếng Urdu
        uz|Tiếng Uzbek
        vi|Tiếng Việt|vi-VN|vi-VN
        zu|Tiếng Zulu
        """;

    /// <summary>
    /// Trim strips surrounding whitespace, including any trailing carriage return. Every line needs
    /// at least two fields, or parts[1] throws during type initialization.
    /// </summary>
    public static IReadOnlyList<SupportedLanguage> All { get; } =
        Languages
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Trim().Split('|'))
            .Select(parts => new SupportedLanguage(
                parts[0],
                parts[1],
                parts.Length > 2 ? parts[2] : null,
                parts.Length > 3 ? parts[3] : null))
            .OrderBy(language =>
            {
                // For example, "en" gets index 1 and sorts second, while "af" is not listed and
                // gets int.MaxValue. Because OrderBy is stable, all unlisted languages keep their
                // table order after the seven common ones.
                var index = Array.IndexOf(CommonCodes, language.Code);
                return index < 0 ? int.MaxValue : index;
            })
            .ToArray();

    /// <summary>
    /// This must stay declared after All, because static initializers run in textual order and All
    /// would otherwise still be null here.
    /// </summary>
    public static IReadOnlyList<SupportedLanguage> Contextual { get; } =
        All.Where(language => language.SupportsContextualPipeline).ToArray();

    /// <summary>
    /// The match ignores case, so "ZH-hans" finds zh-Hans; the method returns null when nothing
    /// matches.
    /// </summary>
    public static SupportedLanguage? ByCode(string code)
        => All.FirstOrDefault(language =>
            string.Equals(
                language.Code,
                code,
                StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Unlike ByCode, this requires an exact, case-sensitive ordinal match and returns null when
    /// nothing matches.
    /// </summary>
    public static SupportedLanguage? ByDisplayName(string name)
        => All.FirstOrDefault(language =>
            string.Equals(
                language.DisplayName,
                name,
                StringComparison.Ordinal));
}
