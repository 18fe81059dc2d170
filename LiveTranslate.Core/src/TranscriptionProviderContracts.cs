/*
 * Defines how a realtime transcription provider is described and used: a provider reports its PCM
 * input format and capabilities, and ConnectAsync turns a credential and a TranscriptionSetup into
 * a session. The session takes audio frames, is told when audio ends, and streams
 * TranscriptionUpdate values back. Default interface members let providers leave out reconnect
 * snapshots and transport state.
 */
namespace LiveTranslate.Core;

/// <summary>
/// MaxCustomVocabularyItemLength defaults to int.MaxValue, so a provider that sets no value puts no
/// length limit on single items.
/// </summary>
public sealed record TranscriptionProviderCapabilities(
    bool SupportsCustomVocabulary,
    int MaxCustomVocabularyItems,
    int MaxCustomVocabularyItemLength = int.MaxValue,
    bool SupportsContextHints = false);

public sealed record TranscriptionSetup(
    string SourceLanguage,
    IReadOnlyList<string> CustomVocabulary,
    string Prompt = "",
    string Delay = "low",
    bool PreferShortRecognizedTurns = false,
    int? AutomaticEndSilenceMilliseconds = null);

public sealed record TranscriptionUpdate(
    string Text,
    bool IsFinal,
    string? SegmentId = null);

public interface IRealtimeTranscriptionProvider
{
    PcmFormat InputFormat { get; }

    TranscriptionProviderCapabilities Capabilities { get; }

    Task<IRealtimeTranscriptionSession> ConnectAsync(
        string credential,
        TranscriptionSetup setup,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reconnect diagnostics. Providers that keep no snapshots report
    /// an empty list.
    /// </summary>
    IReadOnlyList<SessionProviderReconnectSnapshot> ReconnectSnapshots =>
        Array.Empty<SessionProviderReconnectSnapshot>();
}

public interface IRealtimeTranscriptionSession : IAsyncDisposable
{

    Task SendAudioAsync(AudioFrame frame, CancellationToken cancellationToken);

    Task EndAudioStreamAsync(CancellationToken cancellationToken);

    IAsyncEnumerable<TranscriptionUpdate> ReadUpdatesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Current transport state, or null if this provider cannot
    /// observe it.
    /// </summary>
    bool? TransportConnected => null;

    /// <summary>
    /// Defaults to false for any session that does not override it.
    /// </summary>
    bool SupportsFiniteInputCompletion => false;
}
