/*
 * Puts one fixed quick session and an optional, swappable contextual session behind a single
 * coordinator interface, and passes almost every call and property on to whichever of the two is
 * currently active. SelectAsync changes the active session under a semaphore, and only when the
 * current session is idle and its completion has finished. Events from each attached source are
 * re-raised only while that source is active, stamped with a generation counter. StartAsync
 * increments that counter under the same lock that RefreshClosedSourceHealth merely tries to take.
 * Disposal releases the contextual session, then the quick one, then the semaphore.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LiveTranslate.Core;

/// <summary>
/// Single long-lived UI-facing coordinator used by the HTTP layer and multi-device
/// orchestrator.  Quick mode is constructed once at process start and never
/// replaced.  If the process needs a Contextual graph, it is constructed through
/// a bounded application seam while the singleton remains stopped.
/// </summary>
public sealed class ModeSessionCoordinator : ISessionCoordinator, IAsyncDisposable, IContextualSessionSwitcher
{
    /// <summary>
    /// Fallback session, never reassigned; it becomes active whenever SelectAsync receives null.
    /// </summary>
    private readonly ISessionCoordinator quick;
    /// <summary>
    /// Target of all delegation. It is written only inside the selection semaphore, but Forward and
    /// BindPresentationCue read it with Volatile.Read from event threads.
    /// </summary>
    private ISessionCoordinator active;
    /// <summary>
    /// The most recently selected contextual session, kept apart from active so it can still be
    /// disposed after active has switched back to quick.
    /// </summary>
    private ISessionCoordinator? contextual;
    /// <summary>
    /// Counts StartAsync calls and is stamped onto forwarded updates. After two starts, for
    /// example, every forwarded update carries Generation 2.
    /// </summary>
    private long generation;
    /// <summary>
    /// 0 until DisposeAsync sets it to 1 with Interlocked.Exchange.
    /// </summary>
    private int disposed;
    /// <summary>
    /// Serialises SelectAsync so that two selections cannot interleave the dispose and reassign
    /// steps.
    /// </summary>
    private readonly SemaphoreSlim selection = new(1, 1);
    /// <summary>
    /// StartAsync holds this lock while bumping the generation and starting the session.
    /// RefreshClosedSourceHealth only tries to take it, so a refresh skips rather than waits while
    /// a start is in progress.
    /// </summary>
    private readonly object closureRefreshGate = new();

    public ModeSessionCoordinator(ISessionCoordinator quick)
    {
        this.quick = quick;
        active = quick;
        // The quick handlers stay attached for the process lifetime; Forward drops their events
        // whenever quick is not active.
        Attach(quick);
    }

    public SessionState State => active.State;

    public bool RequiresRestart => active.RequiresRestart;

    public Task Completion => active.Completion;

    public TimeSpan? RemainingStopDrainTime => active.RemainingStopDrainTime;

    public IReadOnlyList<RecordingAudioStream> RecordingStreams => active.RecordingStreams;

    public IReadOnlyList<ContextualQueueSnapshot> ContextualQueueSnapshots => active.ContextualQueueSnapshots;

    public IReadOnlyList<SessionProviderReconnectSnapshot> ContextualProviderReconnects =>
        active.ContextualProviderReconnects;

    public QuickAudioProcessingSnapshot QuickAudioSnapshot => active.QuickAudioSnapshot;

    /// <summary>
    /// The inner snapshot's generation is replaced with this coordinator's counter; a null snapshot
    /// stays null.
    /// </summary>
    public SessionAudioHealthUpdate? QuickAudioHealthSnapshot =>
        active.QuickAudioHealthSnapshot is { } health
            ? health with { Generation = CurrentGeneration }
            : null;

    public event Action<SessionAudioHealthUpdate>? AudioHealthChanged;
    public event Action<SessionUpdate>? StateChanged;
    public event Action<SessionRouteUpdate>? RouteChanged;
    public event Action<SessionTranscriptUpdate>? TranscriptReceived;
    public event Action<SessionInputLevel>? InputLevelChanged;
    public event Action<SessionOutputLevel>? OutputLevelChanged;

    public async Task SelectAsync(
        ISessionCoordinator? contextualSession,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        await selection.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Switching is refused in every in-progress state, so only an idle or finished session
            // can be replaced.
            if (active.State is SessionState.Validating or SessionState.Connecting or SessionState.Running
                or SessionState.Pausing
                or SessionState.Reconnecting or SessionState.Stopping)
            {
                throw new InvalidOperationException("Không thể đổi model trong phiên đang chạy.");
            }
            // Even in an idle state, the previous run's Completion task must have finished.
            if (!active.Completion.IsCompleted)
            {
                throw new InvalidOperationException("Phiên trước chưa đóng xong.");
            }
            // Null means quick. Selecting the session that is already active returns without
            // disposing or attaching anything.
            if (ReferenceEquals(active, contextualSession ?? quick))
            {
                return;
            }

            var stale = contextual;
            // The previous contextual session is disposed only when a different object replaces it
            // or quick replaces it.
            if (stale is not null && !ReferenceEquals(stale, contextualSession))
            {
                await stale.DisposeAsync().ConfigureAwait(false);
            }
            contextual = contextualSession;
            active = contextualSession ?? quick;
            if (contextualSession is not null)
            {
                Attach(contextualSession);
            }
        }
        finally
        {
            selection.Release();
        }
    }

    private void Attach(ISessionCoordinator source)
    {
        // Each handler captures its own source, which lets Forward discard events from a session
        // that has since been deselected.
        source.StateChanged += update => Forward(source, () =>
            StateChanged?.Invoke(update with { Generation = CurrentGeneration }));
        source.RouteChanged += update => Forward(source, () =>
            RouteChanged?.Invoke(update with { Generation = CurrentGeneration }));
        source.TranscriptReceived += update => Forward(source, () =>
            TranscriptReceived?.Invoke(update with { Generation = CurrentGeneration }));
        source.InputLevelChanged += update => Forward(source, () =>
            InputLevelChanged?.Invoke(update with { Generation = CurrentGeneration }));
        source.OutputLevelChanged += update => Forward(source, () =>
            OutputLevelChanged?.Invoke(update with { Generation = CurrentGeneration }));
        source.AudioHealthChanged += update => Forward(source, () =>
            AudioHealthChanged?.Invoke(update with { Generation = CurrentGeneration }));
    }

    private long CurrentGeneration => Volatile.Read(ref generation);

    /// <summary>
    /// Returns a generation-stamped copy only for a "playback_read" stage coming from the active
    /// source; any other source or stage yields null.
    /// </summary>
    public ContextualStageTimestamp? BindPresentationCue(
        ISessionCoordinator source,
        ContextualStageTimestamp stage) =>
        ReferenceEquals(source, Volatile.Read(ref active)) && stage.Stage == "playback_read"
            ? stage with { Generation = CurrentGeneration }
            : null;

    private void Forward(ISessionCoordinator source, Action send)
    {
        // Events from an inactive source are dropped silently.
        if (!ReferenceEquals(source, Volatile.Read(ref active))) return;
        try { send(); }
        catch { /* Consumer feedback failure must not stop the realtime session. */ }
    }

    public Task StartAsync(
        SessionStartRequest request,
        string? credential,
        CancellationToken cancellationToken = default)
    {
        lock (closureRefreshGate)
        {
            // The counter is incremented before the inner start, so updates raised during the new
            // run already carry the new generation.
            Interlocked.Increment(ref generation);
            return active.StartAsync(request, credential, cancellationToken);
        }
    }
    public Task StopAsync(CancellationToken cancellationToken = default) => active.StopAsync(cancellationToken);

    public bool InterruptUnsafeSystemInput(AudioInputRouter.Reservation admission) =>
        active.InterruptUnsafeSystemInput(admission);

    public bool ResetAudioHealth() => active.ResetAudioHealth();

    public bool RefreshClosedSourceHealth()
    {
        if (Volatile.Read(ref disposed) != 0) return false;
        // Returns false at once instead of blocking when StartAsync holds the gate.
        if (!Monitor.TryEnter(closureRefreshGate))
        {
            return false;
        }
        try
        {
            // Disposal may have begun while the gate was being acquired, so the flag is checked
            // again.
            return Volatile.Read(ref disposed) == 0 && active.RefreshClosedSourceHealth();
        }
        finally
        {
            Monitor.Exit(closureRefreshGate);
        }
    }

    public bool PlayAudioTestTone(Guid routeId) => active.PlayAudioTestTone(routeId);

    public bool StopAudioTestTone(Guid routeId) => active.StopAudioTestTone(routeId);

    public Task PauseAsync(CancellationToken cancellationToken = default) => active.PauseAsync(cancellationToken);
    public bool RetryRoute(Guid routeId) => active.RetryRoute(routeId);
    public bool SetRouteGain(Guid routeId, int volume, bool muted) => active.SetRouteGain(routeId, volume, muted);
    public bool SetMicrophoneMuted(bool muted) => active.SetMicrophoneMuted(muted);
    public bool SetNoiseGate(NoiseGateSettings settings) => active.SetNoiseGate(settings);

    public Task SwitchDomainAsync(
        DomainTranslationProfile profile,
        CancellationToken cancellationToken = default)
    {
        // Only a concrete ContextualSessionCoordinator supports domain switching; quick or any
        // other implementation throws.
        if (active is not ContextualSessionCoordinator contextual)
        {
            throw new InvalidOperationException("Chưa có phiên Chuyên ngành.");
        }
        return contextual.SwitchDomainAsync(profile, cancellationToken);
    }

    public Task SwitchScriptAsync(
        ScriptTranslationProfile nextScript,
        DomainTranslationProfile supportProfile,
        CancellationToken cancellationToken = default)
    {
        // Same rule as SwitchDomainAsync: script switching throws unless the active session is a
        // ContextualSessionCoordinator.
        if (active is not ContextualSessionCoordinator contextual)
        {
            throw new InvalidOperationException("Chưa có phiên Theo kịch bản.");
        }
        return contextual.SwitchScriptAsync(nextScript, supportProfile, cancellationToken);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller proceeds; repeated calls return immediately.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // The contextual session is disposed whether or not it is active at the time.
        if (contextual is not null) await contextual.DisposeAsync().ConfigureAwait(false);
        await quick.DisposeAsync().ConfigureAwait(false);
        selection.Dispose();
    }
}
