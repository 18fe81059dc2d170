/*
 * Holds the Google text-to-speech settings and derives the model, style text, voice, supported
 * languages and audio cache keys from them. Version splits the behaviour. Legacy passes voices
 * through, skips language checks and uses a fixed cache identity. Gemini38 maps Quality to a
 * model, restricts voices and languages, and folds the model, style and CacheVersion into the key.
 * Every key uses the same 24 kHz mono 16-bit little-endian PCM format.
 */
namespace LiveTranslate.Core;

public sealed record GoogleTtsOptions(GoogleTtsProviderVersion Version = GoogleTtsProviderVersion.Gemini38,
    GoogleTtsQuality Quality = GoogleTtsQuality.Realtime,
    TtsSpeechStyle Style = TtsSpeechStyle.Professional)
{
    public static PcmFormat PcmFormat { get; } = new(24_000, 1, PcmEncoding.Signed16LittleEndian);
    public const string LiteModel = "gemini-3.8-flash-lite-tts";
    public const string FidelityModel = "gemini-3.8-flash-tts";
    /// <summary>
    /// Part of the Gemini cache identity and key, so raising it stops earlier cached entries from
    /// matching.
    /// </summary>
    public const int CacheVersion = 1;
    private static readonly IReadOnlyList<string> LiteLanguages = Array.AsReadOnly(("af am ar az eu be bn bg ca zh-Hans zh-Hant hr cs da nl en et fil fr gl ka " +
        "de el gu ha he hi hu is id it ja jv kn kk km rw ko lo lv mk ms ml mr mn ne nb fa pl pt-BR " +
        "pt-PT pa ro ru sr si sk es te tr uz vi").Split(' '));
    /// <summary>
    /// High fidelity covers every lite language plus nine more.
    /// </summary>
    private static readonly IReadOnlyList<string> FidelityLanguages = Array.AsReadOnly(LiteLanguages.Concat(
        ["sq", "my", "fi", "lt", "sd", "sl", "sw", "sv", "th"]).ToArray());
    public static IReadOnlyList<string> PrebuiltVoices { get; } = Array.AsReadOnly<string>(
    [
        "Zephyr", "Puck", "Charon", "Kore", "Fenrir", "Leda", "Orus", "Aoede", "Callirrhoe",
        "Autonoe", "Enceladus", "Iapetus", "Umbriel", "Algieba", "Despina", "Erinome",
        "Algenib", "Rasalgethi", "Laomedeia", "Achernar", "Alnilam", "Schedar", "Gacrux",
        "Pulcherrima", "Achird", "Zubenelgenubi", "Vindemiatrix", "Sadachbia", "Sadaltager",
        "Sulafat"
    ]);
    /// <summary>
    /// Quality picks the model; an undefined enum value throws instead of falling back.
    /// </summary>
    public string Model => Quality switch
    {
        GoogleTtsQuality.Realtime => LiteModel,
        GoogleTtsQuality.HighFidelity => FidelityModel,
        _ => throw new ArgumentOutOfRangeException(nameof(Quality))
    };
    public string StyleMetadata => Style switch
    {
        TtsSpeechStyle.Natural => "natural conversational delivery",
        TtsSpeechStyle.Professional => "natural professional conversational delivery",
        TtsSpeechStyle.Formal => "formal clear delivery",
        TtsSpeechStyle.Technical => "clear measured technical delivery",
        TtsSpeechStyle.Presentation => "clear presentation delivery",
        _ => throw new ArgumentOutOfRangeException(nameof(Style))
    };
    /// <summary>
    /// The Gemini identity changes with the model and style; Realtime with Professional gives
    /// google-gemini-tts/1/&lt;LiteModel&gt;/Professional, so audio cached under another quality or
    /// style is a different key.
    /// </summary>
    public string CacheIdentity => Version == GoogleTtsProviderVersion.Legacy
        ? "google-cloud-tts-v1"
        : $"google-gemini-tts/{CacheVersion}/{Model}/{Style}";
    /// <summary>
    /// The voice is resolved first, so an unsupported Gemini voice throws here; Legacy keys leave
    /// model and style null and the version 0.
    /// </summary>
    public ScriptAudioCacheKey CacheKey(Guid scriptId, Guid segmentId, string language,
        ScriptPreparedTranslation translation, string voiceId) =>
        new(scriptId, segmentId, language, translation.Text, translation.Version,
            ResolveVoice(voiceId), CacheIdentity, PcmFormat,
            Version == GoogleTtsProviderVersion.Gemini38 ? Model : null,
            Version == GoogleTtsProviderVersion.Gemini38 ? Style.ToString() : null,
            Version == GoogleTtsProviderVersion.Gemini38 ? CacheVersion : 0);
    /// <summary>
    /// Only "Gemini38", in any case, selects Gemini; an unset or other value gives Legacy, unlike
    /// the constructor's Gemini38 default.
    /// </summary>
    public static GoogleTtsOptions FromEnvironment() => new(
        string.Equals(Environment.GetEnvironmentVariable("LIVE_TRANSLATE_GOOGLE_TTS_VERSION"),
            "Gemini38", StringComparison.OrdinalIgnoreCase)
            ? GoogleTtsProviderVersion.Gemini38 : GoogleTtsProviderVersion.Legacy,
        GoogleTtsQuality.Realtime,
        TtsSpeechStyle.Professional);
    public string ResolveVoice(string voiceId)
    {
        // Legacy accepts any voice and maps null to "default"; Gemini maps blank or "default" to
        // Kore and otherwise needs an exact, case-sensitive prebuilt name.
        if (Version == GoogleTtsProviderVersion.Legacy) return voiceId ?? "default";
        if (string.IsNullOrWhiteSpace(voiceId) || voiceId == "default") return "Kore";
        if (PrebuiltVoices.Contains(voiceId, StringComparer.Ordinal)) return voiceId;
        throw new TtsVoiceNotSupportedException("Giọng đọc cũ không dùng được với Server mới. Hãy chọn lại giọng đọc.");
    }
    public TtsProviderCapabilities Capabilities => Version == GoogleTtsProviderVersion.Gemini38
        ? new TtsProviderCapabilities(true, false, true, true, PrebuiltVoices,
            Quality == GoogleTtsQuality.HighFidelity ? FidelityLanguages : LiteLanguages)
        : new TtsProviderCapabilities(false, false, false, false, null, null);
    public void ValidateLanguage(string language)
    {
        // Legacy never throws here. For Gemini the list depends on quality: "fi" passes with
        // HighFidelity but throws with Realtime.
        if (Version == GoogleTtsProviderVersion.Gemini38 && !Capabilities.SupportedLanguages.Contains(
            language, StringComparer.OrdinalIgnoreCase))
            throw new TtsLanguageNotSupportedException("Giọng đọc Server hiện tại chưa hỗ trợ ngôn ngữ này. Bản dịch chữ vẫn được giữ.");
    }
    /// <summary>
    /// The current key goes in as a deferred factory, and the legacy identity is passed only for
    /// Gemini with Realtime and Professional.
    /// </summary>
    public IEnumerable<ScriptAudioCacheKey> PreparedCacheCandidates(Guid scriptId, Guid segmentId,
        string language, ScriptPreparedTranslation translation, string voiceId) =>
        ScriptPreparedAudioCache.Candidates(scriptId, segmentId, language, translation, voiceId,
            () => CacheKey(scriptId, segmentId, language, translation, voiceId),
            Version == GoogleTtsProviderVersion.Gemini38 && Quality == GoogleTtsQuality.Realtime &&
            Style == TtsSpeechStyle.Professional ? "google-cloud-tts-v1" : null,
            PcmFormat);
}
