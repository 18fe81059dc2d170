namespace LiveTranslate.Core;

/// <summary>
/// Identifies one prepared script segment's audio: the translation it speaks and everything about
/// the voice that would change the sound. Model, Style and CacheVersion stay empty for providers
/// whose identity already covers them.
/// </summary>
public sealed record ScriptAudioCacheKey(
    Guid ScriptId,
    Guid SegmentId,
    string TargetLanguage,
    string Translation,
    int TranslationVersion,
    string VoiceId,
    string ProviderId,
    PcmFormat Format,
    string? Model = null,
    string? Style = null,
    int CacheVersion = 0);

public interface IScriptAudioCache
{
    /// <summary>
    /// Stores raw PCM bytes under a per-user key.
    /// </summary>
    Task SaveAsync(string userId, ScriptAudioCacheKey key, ReadOnlyMemory<byte> pcm, CancellationToken cancellationToken);
    byte[]? TryRead(string userId, ScriptAudioCacheKey key);
    /// <summary>
    /// An empty read counts as no audio.
    /// </summary>
    bool HasValidAudio(string userId, ScriptAudioCacheKey key) => TryRead(userId, key) is { Length: > 0 };
    void DeleteTarget(string userId, Guid scriptId, string targetLanguage);
    /// <summary>
    /// Implementations that do not override this throw.
    /// </summary>
    void DeleteEntry(string userId, ScriptAudioCacheKey key) => throw new NotSupportedException("Bộ nhớ audio chưa hỗ trợ xóa theo khóa nhà cung cấp.");
    void DeleteScript(string userId, Guid scriptId);
}
