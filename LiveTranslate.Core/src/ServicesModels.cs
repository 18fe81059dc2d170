/*
 * Declares the interfaces through which the core reaches translation providers, account and
 * authentication services, settings and secret storage, audio devices, capture, playback and
 * recording, diagnostics, and transcript storage. Three translation contracts share
 * ContextualTranslationRequest and differ only in the timing callbacks they add. Capture and
 * recording contracts add lifecycle members on top of base session and tap contracts. None of
 * these interfaces holds state. The only order they imply comes from their member shapes, such as
 * the session identifier string that heartbeat and end calls need.
 */
namespace LiveTranslate.Core;

public interface IContextualTranslationProvider
{
    Task<string> TranslateAsync(ContextualTranslationRequest request, CancellationToken cancellationToken);
}
public interface ITranslationExampleRetriever
{
    /// <summary>
    /// The result list may hold fewer examples than maximumCount, including none.
    /// </summary>
    IReadOnlyList<DomainTranslationExample> Retrieve(DomainTranslationProfile profile, string targetLanguage,
        string sourceText, int maximumCount);
}
public interface IContextualFirstTextTranslationProvider
{
    /// <summary>
    /// Adds a callback that receives a long value when the first text arrives, while the final
    /// translation still comes back as the string result.
    /// </summary>
    Task<string> TranslateWithFirstTextAsync(ContextualTranslationRequest request, Action<long> firstTextReceived,
        CancellationToken cancellationToken);
}
public interface IContextualReconnectTranslationProvider
{
    /// <summary>
    /// Adds a second long callback for connection readiness next to the first-text callback.
    /// </summary>
    Task<string> TranslateWithReconnectProgressAsync(ContextualTranslationRequest request,
        Action<long> firstTextReceived, Action<long> connectionReady, CancellationToken cancellationToken);
}
public interface IContextualSessionSwitcher
{
    Task SwitchDomainAsync(DomainTranslationProfile profile, CancellationToken cancellationToken = default);
    Task SwitchScriptAsync(ScriptTranslationProfile script, DomainTranslationProfile supportProfile,
        CancellationToken cancellationToken = default);
}
public interface IContextualSessionWarmup
{
    Task WarmupAsync(IReadOnlyList<string> targetLanguages, CancellationToken cancellationToken);
}
public interface IBackendConnectivityService
{
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);
}
public interface IAccountSessionService
{
    /// <summary>
    /// Heartbeat and end both need a session identifier string as well as the identity token, so a
    /// caller has to keep that identifier between calls.
    /// </summary>
    Task<AccountSession> StartAsync(string idToken, AccountSessionRequest request, CancellationToken cancellationToken = default);
    Task<AccountSession> HeartbeatAsync(string idToken, string sessionId, CancellationToken cancellationToken = default);
    Task EndAsync(string idToken, string sessionId, string reason, CancellationToken cancellationToken = default);
}
public interface IAccountBootstrapService
{
    Task<AccountBootstrap> LoadAsync(string idToken, CancellationToken cancellationToken = default);
}
public interface IProviderConnectionProbe
{
    Task ValidateAsync(string apiKey, string targetLanguage, CancellationToken cancellationToken);
}
public interface ISettingsRepository
{
    /// <summary>
    /// Load returns a result object instead of bare settings, while Save takes settings and returns
    /// nothing.
    /// </summary>
    SettingsLoadResult Load();
    void Save(ApplicationSettings settings);
}
/// <summary>
/// Takes no key, so read, save and delete all act on a single stored secret, and the nullable read
/// result allows for there being none.
/// </summary>
public interface ISecretStore
{
    Task<string?> ReadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(string secret, CancellationToken cancellationToken = default);
    Task DeleteAsync(CancellationToken cancellationToken = default);
}
public interface IAuthenticationService
{
    /// <summary>
    /// Sign-in and GetValidSessionAsync return non-nullable sessions, while TryRestoreAsync may
    /// return null.
    /// </summary>
    Task<AuthenticationSession> SignInAsync(string username, string password, bool remember,
        CancellationToken cancellationToken = default);
    Task<AuthenticationSession?> TryRestoreAsync(CancellationToken cancellationToken = default);
    Task<AuthenticationSession> GetValidSessionAsync(CancellationToken cancellationToken = default);
    Task LogoutAsync(CancellationToken cancellationToken = default);
}
public interface IAudioDeviceService
{
    IReadOnlyList<AudioEndpoint> Enumerate();
    /// <summary>
    /// The microphone test reports peak levels through a float callback instead of a return value.
    /// </summary>
    Task TestMicrophoneAsync(string endpointId, Action<float> onPeak, CancellationToken cancellationToken);
    Task TestSpeakerAsync(string endpointId, CancellationToken cancellationToken);
}
public interface IAudioDeviceMonitor
{
    /// <summary>
    /// Device changes arrive through the event, while Refresh returns the current list on demand.
    /// </summary>
    event EventHandler<AudioDevicesChangedEventArgs> DevicesChanged;
    IReadOnlyList<AudioEndpoint> Refresh();
}
public interface IBackendTranslationLatencyDiagnostics
{
    IReadOnlyList<BackendTranslationLatencyDistribution> SnapshotBackendTranslationLatency();
    void ResetBackendTranslationLatency();
}
public interface IDiagnosticLog
{
    /// <summary>
    /// A caller can check IsEnabled for a level before building the optional property dictionary
    /// and exception that Write accepts.
    /// </summary>
    bool IsEnabled(DiagnosticLogLevel level);
    void Write(DiagnosticLogLevel level, string eventName,
        IReadOnlyDictionary<string, object?>? properties = null, Exception? exception = null);
}
public interface IDiagnosticLogHealth
{
    DiagnosticLogHealth Health { get; }
    event Action<DiagnosticLogHealth> HealthChanged;
}
public interface ISpeechSessionLifecycle
{
    Task CloseSessionAsync();
}
public interface IContextualTranslationSessionLifecycle
{
    Task CloseSessionAsync();
}
public interface IAudioMasterClock
{
    long Frequency { get; }
    long GetTimestamp();
}
public interface IAudioInputSource
{
    AudioInputSourceDescriptor Descriptor { get; }
    Task<IAudioCaptureSession> StartAsync(AudioGeneration generation, CancellationToken cancellationToken);
}
/// <summary>
/// Combines a capture session with asynchronous disposal, and adds the selection, source metadata
/// and generation, plus members that attach a processor and report a cleanup failure.
/// </summary>
public interface IAudioInputCaptureLease : IAudioCaptureSession, IAsyncDisposable
{
    AudioInputSelectionSnapshot Selection { get; }
    AudioSourceFrameMetadata SourceMetadata { get; }
    AudioGeneration Generation { get; }
    void ReportCleanupFailure();
    void AttachProcessor(IAudioSourceProcessor processor);
}
public interface IAudioInputSourceDiscovery
{
    IReadOnlyList<AudioInputSourceDescriptor> Discover(AudioInputSourceType type);
}
/// <summary>
/// The interface enforces no order among these four calls, and each of them returns nothing.
/// </summary>
public interface IAudioInputProducerLease
{
    void CommitAllowance();
    void CancelBeforeAllowance();
    void ConfirmClosed();
    void ReportCleanupFailure();
}
public interface IAudioRenderReferenceSource
{
    event Action<RenderReferenceStream> RenderStreamOpened;
    event Action<RenderReferenceStream> RenderStreamClosed;
    event Action<RenderReferencePacket> RenderReferenceAvailable;
}
public interface IContextualValidationObservationSink
{
    /// <summary>
    /// A caller can read the enabled flag before building an observation to pass to the sink.
    /// </summary>
    bool IsContextualValidationObservationEnabled { get; }
    void ObserveContextualValidation(ContextualValidationObservation observation);
}
public interface ITranscriptionProgressControl
{
    Task<bool> RequestProgressAsync(CancellationToken cancellationToken);
}
public interface ITranscriptionProgressRecoveryStatus
{
    bool AwaitingProgress { get; }
    bool RecoveryInFlight { get; }
    bool Failed { get; }
}
public interface IRecordingFrameSink : IAsyncDisposable
{
    /// <summary>
    /// CompleteAsync is separate from DisposeAsync, so a sink can be completed and then disposed,
    /// and each write takes its own token.
    /// </summary>
    Task WriteAsync(AudioFrame frame, CancellationToken token);
    Task CompleteAsync(CancellationToken token);
}
/// <summary>
/// Extends the recording tap with start, stop and per-generation stop. StartAsync takes an optional
/// archive identifier after the token, and StopAsync drains by default.
/// </summary>
public interface ISessionRecordingController : IAudioRecordingTap, IAsyncDisposable
{
    RecordingJobStatus Status { get; }
    Task StartAsync(string selectedFolder, IReadOnlyList<RecordingAudioStream> selectedStreams, CancellationToken cancellationToken = default, Guid? archiveId = null);
    Task StopAsync(bool drain = true, CancellationToken cancellationToken = default);
    Task StopGenerationAsync(long generation, CancellationToken cancellationToken = default);
}
public interface IAudioCaptureService { Task<IAudioCaptureSession> StartAsync(string endpointId, AudioGeneration generation, CancellationToken cancellationToken); }
public interface IAudioPlaybackService { Task<IAudioPlaybackSession> OpenAsync(string endpointId, RoutePlaybackBuffer buffer, CancellationToken cancellationToken); }
/// <summary>
/// Process may return any number of frames for one input frame, and Finish takes no input.
/// </summary>
public interface IAudioFrameConverter { IReadOnlyList<AudioFrame> Process(AudioFrame frame); IReadOnlyList<AudioFrame> Finish(); }
public interface ISessionTranscriptStore
{
    SessionTranscriptSnapshot Snapshot { get; }
    event Action<SessionTranscriptSnapshot>? Changed;
    /// <summary>
    /// Begin takes a generation, a start time and an optional continuation flag. Apply returns a
    /// boolean, and Changed passes the new snapshot to its handlers.
    /// </summary>
    void Begin(long generation, DateTimeOffset startedAtUtc, bool continuation = false);
    bool Apply(SessionTranscriptEvent update);
    void SetState(SessionState state);
}
