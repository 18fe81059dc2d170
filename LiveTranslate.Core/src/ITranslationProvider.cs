/*
 * Defines the contract between translation backends and callers: a provider reports its PCM
 * formats and supported targets and opens one session per stream, and that session accepts audio
 * frames while yielding translated audio, transcripts and interruptions as records derived from
 * one abstract event type.
 */
namespace LiveTranslate.Core;

public abstract record TranslationEvent;
public sealed record TranslatedAudio(AudioFrame Frame) : TranslationEvent;
public sealed record TranslationTranscript(bool IsSource, string Text, string LanguageCode) : TranslationEvent;
public sealed record TranslationInterrupted() : TranslationEvent;

public interface ITranslationProvider
{
    string Id { get; }
    string Environment { get; }
    string Model { get; }
    PcmFormat InputFormat { get; }
    PcmFormat OutputFormat { get; }
    IReadOnlySet<string> SupportedTargets { get; }
    Task<ITranslationSession> ConnectAsync(string credential, string target, Guid streamId,
        AudioGeneration generation, CancellationToken cancellationToken);

    public bool ReconnectAfterStreamFailure => false;

    /// <summary>
    /// By default the source language code is ignored and the call forwards to the five-argument
    /// ConnectAsync, so providers that don't override this never see it.
    /// </summary>
    public Task<ITranslationSession> ConnectAsync(string credential, string target, Guid streamId,
        AudioGeneration generation, CancellationToken cancellationToken, string sourceLanguageCode)
        => ConnectAsync(credential, target, streamId, generation, cancellationToken);
}

public interface ITranslationSession : IAsyncDisposable
{
    Task SendAudioAsync(AudioFrame frame, CancellationToken cancellationToken);
    IAsyncEnumerable<TranslationEvent> ReadEventsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// CompleteInputAsync routes through EndAudioStreamAsync, so overriding only
    /// EndAudioStreamAsync changes both; by default, ending is a completed no-op.
    /// </summary>
    public bool SupportsFiniteInputCompletion => false;
    public Task EndAudioStreamAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task CompleteInputAsync(CancellationToken cancellationToken) => EndAudioStreamAsync(cancellationToken);
}

public sealed class TranslationCatchUpRequiredException()
    : IOException("Bản dịch đang tồn đọng; chuyển sang âm thanh nguồn hiện tại.");
