/*
 * Adapts a resumable Gemini connection to the app's translation provider contract. ConnectAsync
 * logs the attempt, opens the connection with the credential, target and optional source language,
 * and wraps it in a session. A failed connect is logged at error level and rethrown. The session
 * forwards audio sending, stream ending and input completion straight to the connection, and maps
 * the connection's events to provider-neutral ones. Disposing the session disposes the connection.
 */
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using LiveTranslate.Core;

namespace LiveTranslate.Providers.Gemini;

public sealed class GeminiTranslationProvider : ITranslationProvider
{
    /// <summary>
    /// Optional socket factory, handed unchanged to GeminiResumableConnection.ConnectAsync; null is
    /// passed through as is.
    /// </summary>
    private readonly Func<IGeminiSocket>? socketFactory;
    private readonly IDiagnosticLog log;

    public GeminiTranslationProvider(IDiagnosticLog? diagnosticLog = null, Func<IGeminiSocket>? socketFactory = null)
    {
        this.socketFactory = socketFactory;
        // Falling back to the shared null log means no later call needs a null check on the log.
        log = diagnosticLog ?? NullDiagnosticLog.Instance;
    }

    public string Id => "gemini";
    public string Environment => "developer";
    public string Model => "gemini-3.5-live-translate-preview";
    public bool ReconnectAfterStreamFailure => true;
    public PcmFormat InputFormat => GeminiTranslationProtocol.InputFormat;
    public PcmFormat OutputFormat => GeminiTranslationProtocol.OutputFormat;
    public IReadOnlySet<string> SupportedTargets => GeminiTranslationProtocol.SupportedTargets;

    /// <summary>
    /// This overload passes a null source language, which the start entry records as "auto".
    /// </summary>
    public async Task<ITranslationSession> ConnectAsync(
        string credential,
        string target,
        Guid streamId,
        AudioGeneration generation,
        CancellationToken cancellationToken) =>
        await ConnectAsync(credential, target, streamId, generation, cancellationToken, null)
            .ConfigureAwait(false);

    public async Task<ITranslationSession> ConnectAsync(
        string credential,
        string target,
        Guid streamId,
        AudioGeneration generation,
        CancellationToken cancellationToken,
        string? sourceLanguageCode)
    {
        // The start, success and failure entries all carry the stream id and both generation
        // numbers, so one attempt's entries can be matched up.
        log.Write(
            DiagnosticLogLevel.Information,
            "provider.connect_started",
            new Dictionary<string, object?>
            {
                ["provider"] = Id,
                ["targetLanguage"] = target,
                ["sourceLanguage"] = sourceLanguageCode ?? "auto",
                ["streamId"] = streamId,
                ["generation"] = generation.Session,
                ["streamGeneration"] = generation.Stream
            });
        // The catch takes every exception, including cancellation, so each failed or cancelled
        // attempt leaves an error entry.
        try
        {
            var connection = await GeminiResumableConnection.ConnectAsync(
                    credential,
                    target,
                    streamId,
                    generation,
                    cancellationToken,
                    socketFactory,
                    sourceLanguageCode: sourceLanguageCode,
                    log: log)
                .ConfigureAwait(false);
            log.Write(
                DiagnosticLogLevel.Information,
                "provider.connect_succeeded",
                new Dictionary<string, object?>
                {
                    ["provider"] = Id,
                    ["targetLanguage"] = target,
                    ["streamId"] = streamId,
                    ["generation"] = generation.Session,
                    ["streamGeneration"] = generation.Stream
                });
            return new Session(connection, log);
        }
        catch (Exception exception)
        {
            // Unlike the start entry, this entry omits the source language.
            log.Write(
                DiagnosticLogLevel.Error,
                "provider.connect_failed",
                new Dictionary<string, object?>
                {
                    ["provider"] = Id,
                    ["targetLanguage"] = target,
                    ["streamId"] = streamId,
                    ["generation"] = generation.Session,
                    ["streamGeneration"] = generation.Stream
                },
                exception);
            // A bare throw rethrows the original exception with its stack trace intact, so callers
            // see the connection's own failure type.
            throw;
        }
    }

    /// <summary>
    /// Owns the connection it wraps; the connection is created by ConnectAsync and released only
    /// through DisposeAsync.
    /// </summary>
    private sealed class Session : ITranslationSession, IAsyncDisposable
    {
        private readonly GeminiResumableConnection connection;
        private readonly IDiagnosticLog log;

        public Session(GeminiResumableConnection connection, IDiagnosticLog log)
        {
            this.connection = connection;
            this.log = log;
        }

        public Task SendAudioAsync(AudioFrame frame, CancellationToken cancellationToken) =>
            connection.SendAudioAsync(frame, cancellationToken);

        public Task EndAudioStreamAsync(CancellationToken cancellationToken) =>
            connection.EndAudioStreamAsync(cancellationToken);

        public Task CompleteInputAsync(CancellationToken cancellationToken) =>
            connection.CompleteInputAsync(cancellationToken);

        /// <summary>
        /// Events are mapped one to one as they arrive. A connection event matching none of the
        /// cases yields nothing and is dropped without notice.
        /// </summary>
        public async IAsyncEnumerable<TranslationEvent> ReadEventsAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await foreach (var evt in connection.ReadEventsAsync(cancellationToken).ConfigureAwait(false))
            {
                switch (evt)
                {
                    case GeminiAudio audio:
                        yield return new TranslatedAudio(audio.Frame);
                        break;
                    case GeminiTranscript transcript:
                        // Only the logging sits inside try/catch, because C# forbids yield return
                        // inside a try block that has a catch clause; the transcript is yielded
                        // after it.
                        try
                        {
                            // Checking IsEnabled first skips building the dictionary when debug
                            // output is off. Only the text length is logged, so transcript content
                            // never reaches the log.
                            if (log.IsEnabled(DiagnosticLogLevel.Debug))
                            {
                                log.Write(
                                    DiagnosticLogLevel.Debug,
                                    "provider.gemini_transcript_decoded",
                                    new Dictionary<string, object?>
                                    {
                                        ["isSource"] = transcript.IsSource,
                                        ["characters"] = transcript.Text.Length
                                    });
                            }
                        }
                        catch
                        {
                            // Logging must never interrupt the translation event stream.
                        }
                        yield return new TranslationTranscript(
                            transcript.IsSource,
                            transcript.Text,
                            transcript.LanguageCode);
                        break;
                    case GeminiInterrupted:
                        yield return new TranslationInterrupted();
                        break;
                    // A remote error ends enumeration by throwing; the message is fixed and
                    // carries no detail from the error event.
                    case GeminiRemoteError:
                        throw new IOException("Gemini trả về lỗi trong phiên dịch.");
                }
            }
        }

        /// <summary>
        /// Disposal goes straight to the connection; the session holds no other resources of its
        /// own.
        /// </summary>
        public ValueTask DisposeAsync() => connection.DisposeAsync();
    }
}
