namespace LiveTranslate.Core;

/// <summary>
/// The cache keys under which a prepared script segment's audio may already be stored: the
/// provider's own key first, then the key of a retained older provider whose audio it may reuse.
/// </summary>
public static class ScriptPreparedAudioCache
{
    public static IEnumerable<ScriptAudioCacheKey> Candidates(Guid scriptId, Guid segmentId,
        string language, ScriptPreparedTranslation translation, string? voiceId,
        Func<ScriptAudioCacheKey> primary, string? retainedProvider, PcmFormat format)
    {
        yield return primary();
        if (retainedProvider is not null)
            yield return new(scriptId, segmentId, language, translation.Text, translation.Version,
                voiceId ?? "default", retainedProvider, format);
    }

    public static IEnumerable<ScriptAudioCacheKey> Candidates(Guid scriptId, Guid segmentId,
        string language, ScriptPreparedTranslation translation, ITextToSpeechProvider speech,
        string? voiceId) =>
        Candidates(scriptId, segmentId, language, translation, voiceId,
            () => new(scriptId, segmentId, language, translation.Text, translation.Version,
                speech.ResolveVoice(voiceId), speech.CacheIdentity, speech.OutputFormat,
                speech.TtsModel, speech.SpeechStyle, speech.TtsCacheVersion),
            speech.RetainedPreparedCacheProvider, speech.OutputFormat);

    public static bool HasValidAudio(IScriptAudioCache cache, string userId,
        IEnumerable<ScriptAudioCacheKey> keys) => keys.Any(key => cache.HasValidAudio(userId, key));
}
