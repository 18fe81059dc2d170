using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

/// <summary>
/// Pre-generates speech for a prepared script. Every segment that has a prepared translation for
/// one of the targets is synthesized with the script's prepared-audio quality, style and voice
/// and stored under the provider's primary cache key, the key the live runner looks up first.
/// Pairs whose audio is already cached under any candidate key are counted without a request. A
/// failed pair is logged and counted as failed; cancellation stops the whole run.
/// </summary>
internal sealed class ScriptAudioPreparationService(IDiagnosticLog? diagnostics = null, AiProvider? provider = null)
{
    public async Task<ScriptPreparationProgress> PrepareAsync(
        string userId,
        ScriptTranslationProfile script,
        ITextToSpeechProvider speech,
        IScriptAudioCache cache,
        Action<ScriptPreparationProgress>? progress,
        CancellationToken cancellationToken,
        IReadOnlyList<string>? targets = null,
        Action<TtsSynthesisTelemetry>? telemetry = null)
    {
        var voice = speech.ForPreparedAudio(script.PreparedAudioTtsQuality, script.AudioSpeechStyle);
        var languages = (targets ?? script.AudioTargetLanguages ?? script.TargetLanguages)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var work = script.Segments
            .SelectMany(segment => languages.Select(language => (Segment: segment, Language: language)))
            .Where(item => item.Segment.PreparedTranslations.TryGetValue(item.Language, out var translation)
                && !string.IsNullOrWhiteSpace(translation.Text))
            .ToArray();
        int completed = 0, failed = 0;
        progress?.Invoke(new(0, work.Length, 0));
        foreach (var (segment, language) in work)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var translation = segment.PreparedTranslations[language];
            var voiceId = script.VoiceForTarget(language);
            var keys = ScriptPreparedAudioCache.Candidates(script.Id, segment.Id, language, translation, voice, voiceId).ToArray();
            if (!ScriptPreparedAudioCache.HasValidAudio(cache, userId, keys))
            {
                try
                {
                    using var audio = new MemoryStream();
                    await foreach (var chunk in voice.SynthesizeAsync(
                        new TtsSynthesisRequest(translation.Text, language, voice.ResolveVoice(voiceId), segment.Id, telemetry),
                        cancellationToken).ConfigureAwait(false))
                        audio.Write(chunk.Span);
                    if (audio.Length == 0) throw new IOException("Dịch vụ giọng đọc không trả về âm thanh.");
                    await cache.SaveAsync(userId, keys[0], audio.ToArray(), cancellationToken).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    failed++;
                    diagnostics?.Write(DiagnosticLogLevel.Warning, "script.prepared_audio_failed", new Dictionary<string, object?>
                    {
                        ["provider"] = provider is { } item ? AiProviders.Id(item) : null,
                        ["scriptId"] = script.Id, ["segmentId"] = segment.Id, ["targetLanguage"] = language
                    }, exception);
                }
            }
            completed++;
            progress?.Invoke(new(completed, work.Length, failed));
        }
        return new(completed, work.Length, failed);
    }
}
