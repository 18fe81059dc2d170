/*
 * Declares the contract for a session object: start, stop and pause calls, read-only status,
 * events for state, routes, transcripts and levels, and per-route audio controls. Many members
 * have default bodies, so an implementer only has to supply the rest.
 */
namespace LiveTranslate.Core;

public interface ISessionCoordinator : IAsyncDisposable
{
    SessionState State { get; }
    bool RequiresRestart { get; }
    Task Completion { get; }
    event Action<SessionUpdate>? StateChanged;
    event Action<SessionRouteUpdate>? RouteChanged;
    event Action<SessionTranscriptUpdate>? TranscriptReceived;
    event Action<SessionInputLevel>? InputLevelChanged;
    event Action<SessionOutputLevel>? OutputLevelChanged;
    /// <summary>
    /// By default these return null or empty arrays, so an implementer that does not override them
    /// reports no drain time, streams, queues, reconnects or quick-audio data.
    /// </summary>
    public TimeSpan? RemainingStopDrainTime => null;
    public IReadOnlyList<RecordingAudioStream> RecordingStreams => Array.Empty<RecordingAudioStream>();
    public IReadOnlyList<ContextualQueueSnapshot> ContextualQueueSnapshots => Array.Empty<ContextualQueueSnapshot>();
    public IReadOnlyList<SessionProviderReconnectSnapshot> ContextualProviderReconnects => Array.Empty<SessionProviderReconnectSnapshot>();
    public QuickAudioProcessingSnapshot? QuickAudioSnapshot => null;
    public SessionAudioHealthUpdate? QuickAudioHealthSnapshot => null;
    /// <summary>
    /// The empty accessors discard every subscription, so handlers attached here never run unless
    /// an implementer overrides the event.
    /// </summary>
    public event Action<SessionAudioHealthUpdate>? AudioHealthChanged { add { } remove { } }
    /// <summary>
    /// By default each of these does nothing and returns false.
    /// </summary>
    bool InterruptUnsafeSystemInput(AudioInputRouter.Reservation admission) => false;
    bool RetryRoute(Guid routeId) => false;
    bool SetMicrophoneMuted(bool muted) => false;
    bool SetNoiseGate(NoiseGateSettings settings) => false;
    bool ResetAudioHealth() => false;
    bool RefreshClosedSourceHealth() => false;
    bool PlayAudioTestTone(Guid routeId) => false;
    bool StopAudioTestTone(Guid routeId) => false;
    /// <summary>
    /// These four have no default body, so every implementer must supply them.
    /// </summary>
    Task StartAsync(SessionStartRequest request, string credential, CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
    Task PauseAsync(CancellationToken cancellationToken = default);
    bool SetRouteGain(Guid routeId, int volume, bool muted);
}
