namespace LiveTranslate.Core;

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
