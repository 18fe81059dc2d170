/*
 * Lists selectable speech voices for a language. The list starts with a Default entry whose id is
 * null, followed by each built-in voice name that begins with the language's voice code. Each
 * voice line holds a name and a gender separated by '|'. The gender becomes a Vietnamese label
 * placed before the name.
 */
namespace LiveTranslate.Core;

public sealed record ScriptVoiceOption(string? Id, string Label);

public static class ScriptVoiceCatalog
{
    /// <summary>
    /// One voice per line as name|GENDER. Each name starts with a locale such as 'en-GB', which
    /// ForLanguage compares with the language's voice code. C# strips the closing-quote indentation
    /// from each line, and ForLanguage also trims lines, which drops any carriage return.
    /// </summary>
    private const string Voices = """
af-ZA-Standard-A|FEMALE
am-ET-Standard-A|FEMALE
am-ET-Standard-B|MALE
ar-XA-Standard-A|FEMALE
ar-XA-Standard-B|MALE
ar-XA-Standard-C|MALE
ar-XA-Standard-D|FEMALE
bg-BG-Standard-B|FEMALE
bn-IN-Standard-A|FEMALE
bn-IN-Standard-B|MALE
bn-IN-Standard-C|FEMALE
bn-IN-Standard-D|MALE
ca-ES-Standard-B|FEMALE
cmn-CN-Standard-A|FEMALE
cmn-CN-Standard-B|MALE
cmn-CN-Standard-C|MALE
cmn-CN-Standard-D|FEMALE
cmn-TW-Standard-A|FEMALE
cmn-TW-Standard-B|MALE
cmn-TW-Standard-C|MALE
cs-CZ-Standard-B|FEMALE
da-DK-Standard-F|FEMALE
da-DK-Standard-G|MALE
de-DE-Standard-G|FEMALE
de-DE-Standard-H|MALE
el-GR-Standard-B|FEMALE
en-AU-Standard-A|FEMALE
en-AU-Standard-B|MALE
en-AU-Standard-C|FEMALE
en-AU-Standard-D|MALE
en-GB-Standard-A|FEMALE
en-GB-Standard-B|MALE
en-GB-Standard-C|FEMALE
en-GB-Standard-D|MALE
en-GB-Standard-F|FEMALE
en-GB-Standard-N|FEMALE
en-GB-Standard-O|MALE
en-IN-Standard-A|FEMALE
en-IN-Standard-B|MALE
en-IN-Standard-C|MALE
en-IN-Standard-D|FEMALE
en-IN-Standard-E|FEMALE
en-IN-Standard-F|MALE
en-US-Standard-A|MALE
en-US-Standard-B|MALE
en-US-Standard-C|FEMALE
en-US-Standard-D|MALE
en-US-Standard-E|FEMALE
en-US-Standard-F|FEMALE
en-US-Standard-G|FEMALE
en-US-Standard-H|FEMALE
en-US-Standard-I|MALE
en-US-Standard-J|MALE
es-ES-Standard-E|MALE
es-ES-Standard-F|FEMALE
es-ES-Standard-G|MALE
es-ES-Standard-H|FEMALE
es-US-Standard-A|FEMALE
es-US-Standard-B|MALE
es-US-Standard-C|MALE
et-EE-Standard-A|MALE
eu-ES-Standard-B|FEMALE
fi-FI-Standard-B|FEMALE
fil-PH-Standard-A|FEMALE
fil-PH-Standard-B|FEMALE
fil-PH-Standard-C|MALE
fil-PH-Standard-D|MALE
fr-CA-Standard-A|FEMALE
fr-CA-Standard-B|MALE
fr-CA-Standard-C|FEMALE
fr-CA-Standard-D|MALE
fr-FR-Standard-F|FEMALE
fr-FR-Standard-G|MALE
gl-ES-Standard-B|FEMALE
gu-IN-Standard-A|FEMALE
gu-IN-Standard-B|MALE
gu-IN-Standard-C|FEMALE
gu-IN-Standard-D|MALE
he-IL-Standard-A|FEMALE
he-IL-Standard-B|MALE
he-IL-Standard-C|FEMALE
he-IL-Standard-D|MALE
hi-IN-Standard-A|FEMALE
hi-IN-Standard-B|MALE
hi-IN-Standard-C|MALE
hi-IN-Standard-D|FEMALE
hi-IN-Standard-E|FEMALE
hi-IN-Standard-F|MALE
hu-HU-Standard-B|FEMALE
id-ID-Standard-A|FEMALE
id-ID-Standard-B|MALE
id-ID-Standard-C|MALE
id-ID-Standard-D|FEMALE
is-IS-Standard-B|FEMALE
it-IT-Standard-E|FEMALE
it-IT-Standard-F|MALE
ja-JP-Standard-A|FEMALE
ja-JP-Standard-B|FEMALE
ja-JP-Standard-C|MALE
ja-JP-Standard-D|MALE
kn-IN-Standard-A|FEMALE
kn-IN-Standard-B|MALE
kn-IN-Standard-C|FEMALE
kn-IN-Standard-D|MALE
ko-KR-Standard-A|FEMALE
ko-KR-Standard-B|FEMALE
ko-KR-Standard-C|MALE
ko-KR-Standard-D|MALE
lt-LT-Standard-B|MALE
lv-LV-Standard-B|MALE
ml-IN-Standard-A|FEMALE
ml-IN-Standard-B|MALE
ml-IN-Standard-C|FEMALE
ml-IN-Standard-D|MALE
mr-IN-Standard-A|FEMALE
mr-IN-Standard-B|MALE
mr-IN-Standard-C|FEMALE
ms-MY-Standard-A|FEMALE
ms-MY-Standard-B|MALE
ms-MY-Standard-C|FEMALE
ms-MY-Standard-D|MALE
nb-NO-Standard-F|FEMALE
nb-NO-Standard-G|MALE
nl-BE-Standard-C|FEMALE
nl-BE-Standard-D|MALE
nl-NL-Standard-F|FEMALE
nl-NL-Standard-G|MALE
pa-IN-Standard-A|FEMALE
pa-IN-Standard-B|MALE
pa-IN-Standard-C|FEMALE
pa-IN-Standard-D|MALE
pl-PL-Standard-F|FEMALE
pl-PL-Standard-G|MALE
pt-BR-Standard-A|FEMALE
pt-BR-Standard-B|MALE
pt-BR-Standard-C|FEMALE
pt-BR-Standard-D|FEMALE
pt-BR-Standard-E|MALE
pt-PT-Standard-E|FEMALE
pt-PT-Standard-F|MALE
ro-RO-Standard-B|FEMALE
ru-RU-Standard-A|FEMALE
ru-RU-Standard-B|MALE
ru-RU-Standard-C|FEMALE
ru-RU-Standard-D|MALE
ru-RU-Standard-E|FEMALE
sk-SK-Standard-B|FEMALE
sr-RS-Standard-B|FEMALE
sv-SE-Standard-A|FEMALE
sv-SE-Standard-B|FEMALE
sv-SE-Standard-C|FEMALE
sv-SE-Standard-D|MALE
sv-SE-Standard-E|MALE
sv-SE-Standard-F|FEMALE
sv-SE-Standard-G|MALE
ta-IN-Standard-A|FEMALE
ta-IN-Standard-B|MALE
ta-IN-Standard-C|FEMALE
ta-IN-Standard-D|MALE
te-IN-Standard-A|FEMALE
te-IN-Standard-B|MALE
te-IN-Standard-C|FEMALE
te-IN-Standard-D|MALE
th-TH-Standard-A|FEMALE
tr-TR-Standard-A|FEMALE
tr-TR-Standard-B|MALE
tr-TR-Standard-C|FEMALE
tr-TR-Standard-D|FEMALE
tr-TR-Standard-E|MALE
uk-UA-Standard-B|FEMALE
ur-IN-Standard-A|FEMALE
ur-IN-Standard-B|MALE
vi-VN-Standard-A|FEMALE
vi-VN-Standard-B|MALE
vi-VN-Standard-C|FEMALE
vi-VN-Standard-D|MALE
yue-HK-Standard-A|FEMALE
yue-HK-Standard-B|MALE
yue-HK-Standard-C|FEMALE
yue-HK-Standard-D|MALE
""";

    /// <summary>
    /// A null id stands for automatic voice choice. This entry heads every list, even when no voice
    /// matches.
    /// </summary>
    public static readonly ScriptVoiceOption Default = new((string?)null, "Tự động (mặc định)");

    public static IReadOnlyList<ScriptVoiceOption> ForLanguage(string language)
    {
        // An unknown language gives a null code, which filters out every voice and leaves only
        // Default.
        var code = SupportedLanguageCatalog.ByCode(language)?.VoiceCode;
        // The prefix test needs the code followed by '-', so 'vi-VN' matches 'vi-VN-Standard-B'
        // but not a longer locale that merely starts with the same letters. A short code such as
        // 'en' would take every en-* voice. FEMALE maps to 'Nữ', MALE to 'Nam', and any other
        // value to 'Trung tính'. The label joins that word and the name with ' · ', giving for
        // example 'Nam · vi-VN-Standard-B'. List order follows the string's line order.
        return [Default,
            ..Voices.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim().Split('|'))
            .Where(parts => code is not null && parts[0].StartsWith(code + "-", StringComparison.Ordinal))
            .Select(parts => new ScriptVoiceOption(parts[0],
                (parts[1] == "FEMALE" ? "Nữ" : parts[1] == "MALE" ? "Nam" : "Trung tính") + " · " + parts[0]))];
    }
}
