/*
 * Plays audio from a RoutePlaybackBuffer on Windows output endpoints and publishes each rendered
 * PCM block to subscribers as render-reference packets. OpenAsync reserves the endpoint id, so
 * only one session can use it at a time. It then builds a player, either an ASIO channel or a
 * WASAPI render device, on a worker thread and hands it to a PlaybackSession. The session
 * subscribes to player events and starts playback. A background lifetime task waits for the device
 * to stop or for an abort, decides whether the ending was an error, and then releases the player,
 * its owner and the reservation. FinishAsync drains the buffer under a deadline, while AbortAsync
 * and DisposeAsync stop at once.
 */
using System.Collections.Concurrent;
using LiveTranslate.Core;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace LiveTranslate.Audio.Windows;

public sealed class WindowsAudioPlaybackService : IAudioPlaybackService, IAudioRenderReferenceSource
{
    /// <summary>
    /// Given an endpoint id, returns the player together with a second object that is disposed
    /// after the player. For WASAPI devices that second object is the MMDevice.
    /// </summary>
    private readonly Func<string, (IWavePlayer Player, IDisposable Owner)> createPlayer;
    private readonly IDiagnosticLog log;
    public event Action<string, RenderedPcmBlock>? RenderObserved;
    public event Action<RenderReferenceStream>? RenderStreamOpened;
    public event Action<RenderReferenceStream>? RenderStreamClosed;
    public event Action<RenderReferencePacket>? RenderReferenceAvailable;
    /// <summary>
    /// Set of endpoint ids held by a session or by an open still in progress; the byte value is
    /// unused. Ids are compared ordinally, so ids that differ only in case count as different
    /// endpoints.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> endpoints = new(StringComparer.Ordinal);
    public WindowsAudioPlaybackService(Func<string, (IWavePlayer Player, IDisposable Owner)>? createPlayer = null,
        IDiagnosticLog? diagnosticLog = null,
        bool useDeviceTiming = false,
        Func<bool>? useDeviceTimingForOpen = null)
    {
        // The timing mode is decided each time the default factory runs: true for useDeviceTiming
        // forces clocked output, otherwise the callback is asked per open, and a null callback
        // means false.
        this.createPlayer = createPlayer ?? (id => CreateNativePlayer(id, useDeviceTiming || (useDeviceTimingForOpen?.Invoke() ?? false)));
        log = diagnosticLog ?? NullDiagnosticLog.Instance;
    }
    /// <summary>
    /// Merges the buffer's diagnostic snapshot with endpoint and error details and logs a warning
    /// when an error is given, otherwise information. Player fields are read in their own try, so a
    /// throwing property still leaves the other fields logged. The outer catch keeps logging from
    /// disturbing playback or cleanup.
    /// </summary>
    private void Report(string name, string endpointId, RoutePlaybackBuffer buffer, Exception? error = null, IWavePlayer? player = null)
    {
        try
        {
            var fields = buffer.DiagnosticSnapshot();
            fields["endpointId"] = endpointId;
            fields["errorType"] = error?.GetType().FullName;
            fields["errorHResult"] = error?.HResult;
            fields["innerErrorType"] = error?.InnerException?.GetType().FullName;
            fields["innerErrorHResult"] = error?.InnerException?.HResult;
            if (player is not null)
            {
                try
                {
                    fields["playerState"] = player.PlaybackState.ToString();
                    fields["deviceSampleRate"] = player.OutputWaveFormat.SampleRate;
                    fields["deviceChannels"] = player.OutputWaveFormat.Channels;
                }
                catch
                {
                }
            }
            log.Write(error is null ? DiagnosticLogLevel.Information : DiagnosticLogLevel.Warning, name, fields);
        }
        catch
        {
        }
    }
    public static (IWavePlayer Player, IDisposable Owner) CreateDevicePlayer(string endpointId) => CreateNativePlayer(endpointId, false);
    private static (IWavePlayer Player, IDisposable Owner) CreateNativePlayer(string id, bool useDeviceTiming)
    {
        // ASIO channel ids go through the shared ASIO manager and return no separate owner, so
        // later owner?.Dispose calls do nothing for them.
        if (AsioChannelEndpoint.TryParse(id, out var asio))
        {
            return (AsioDeviceManager.Shared.OpenPlayback(asio), null!);
        }

        // The enumerator is disposed when the method returns, but the device is returned as the
        // owner, so it stays alive as long as the player does.
        using var enumerator = new MMDeviceEnumerator();
        var device = enumerator.GetDevice(id);
        try
        {
            // Only active render endpoints are accepted; any failure here or in player
            // construction disposes the device before rethrowing.
            if (device.DataFlow != DataFlow.Render || device.State != DeviceState.Active)
            {
                throw new InvalidOperationException("Thiết bị phát đã chọn không khả dụng.");
            }
            // The WasapiOut arguments select shared mode, event-driven callbacks and 100 ms
            // latency.
            IWavePlayer player = useDeviceTiming
                ? new ClockedWasapiOut(device)
                : new WasapiOut(device, AudioClientShareMode.Shared, true, 100);
            return (player, device);
        }
        catch
        {
            device.Dispose();
            throw;
        }
    }
    public Task<IAudioPlaybackSession> OpenAsync(string endpointId, RoutePlaybackBuffer buffer, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(endpointId);
        ArgumentNullException.ThrowIfNull(buffer);
        // The reservation is taken synchronously before any work is queued, so a second open of
        // the same id fails immediately. It is freed by the catch below on failure, or by the
        // session's release callback when its lifetime ends.
        if (!endpoints.TryAdd(endpointId, 0))
        {
            throw new InvalidOperationException("Thiết bị đã được một đầu ra sử dụng.");
        }
        // Device creation runs on the thread pool, so the caller is not blocked while the endpoint
        // opens.
        return Task.Run(IAudioPlaybackSession () =>
        {
            IWavePlayer? player = null;
            IDisposable? owner = null;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                (player, owner) = createPlayer(endpointId);
                // Each open gets a new Guid, so reopening the same endpoint yields a distinct
                // stream identity tied to the buffer's generation session.
                var identity = new RenderReferenceStream(endpointId, Guid.NewGuid(), buffer.Generation.Session);
                // Every event raise is wrapped in its own try/catch, so a throwing subscriber
                // cannot break rendering, block the other event, or interrupt cleanup.
                var session = new PlaybackSession(player, owner, buffer, identity, () => endpoints.TryRemove(endpointId, out _), (name, error, device) => Report(name, endpointId, buffer, error, device), block =>
                {
                    try { RenderObserved?.Invoke(endpointId, block); } catch { }
                    try { RenderReferenceAvailable?.Invoke(new RenderReferencePacket(identity, block)); } catch { }
                }, () => { try { RenderStreamOpened?.Invoke(identity); } catch { } }, () => { try { RenderStreamClosed?.Invoke(identity); } catch { } });
                // Clearing the locals hands ownership to the session. If Begin throws, it has
                // already disposed the player and owner, so the catch below only reports the
                // failure and frees the reservation.
                player = null;
                owner = null;
                session.Begin(cancellationToken);
                return session;
            }
            catch (Exception error)
            {
                Report("playback.device_open_failed", endpointId, buffer, error);
                // The nested finally blocks make sure the owner is disposed and the reservation
                // removed even if an earlier dispose throws.
                try { player?.Dispose(); }
                finally
                {
                    try { owner?.Dispose(); }
                    finally { endpoints.TryRemove(endpointId, out _); }
                }
                throw;
            }
        });
    }
    private sealed class PlaybackSession : IAudioPlaybackSession, IAsyncDisposable
    {
        private IWavePlayer? player;
        private IDisposable? owner;
        private RoutePlaybackBuffer buffer;
        private readonly RenderReferenceStream renderIdentity;
        private Action release;
        private Action<string,Exception?,IWavePlayer?>? report;
        private Action<RenderedPcmBlock>? renderObserved;
        /// <summary>
        /// Completed by AbortAsync, by a timed-out or cancelled FinishAsync, or by token
        /// cancellation. Continuations run asynchronously, so completing it never runs the lifetime
        /// task inline on the caller's thread.
        /// </summary>
        private readonly TaskCompletionSource abort = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Holds the exception from PlaybackStopped, or null for a clean stop. TrySetResult keeps
        /// the first stop if the event fires more than once.
        /// </summary>
        private readonly TaskCompletionSource<Exception?> stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private Action? renderOpened;
        private Action? renderClosed;
        /// <summary>
        /// Stays 0 until lifetime cleanup has finished. After that, RenderTiming returns null and
        /// AbortAsync may ignore a faulted Completion.
        /// </summary>
        private int cleanupConfirmed;
        public PlaybackSession(IWavePlayer player,IDisposable? owner,RoutePlaybackBuffer buffer,
            RenderReferenceStream identity, Action release, Action<string,Exception?,IWavePlayer?> report,
            Action<RenderedPcmBlock> renderObserved, Action renderOpened, Action renderClosed)
        {
            // Completion is an already-finished task until Begin starts the lifetime task.
            this.player = player; this.owner = owner; this.buffer = buffer; renderIdentity = identity; this.release = release; this.report = report; this.renderObserved = renderObserved; this.renderOpened = renderOpened; this.renderClosed = renderClosed; Completion = Task.CompletedTask;
        }
        public RoutePlaybackBuffer Buffer => buffer;
        public AudioThreadSchedulingSnapshot? Scheduling => (player as IAudioThreadSchedulingSource)?.Scheduling;
        public AudioPlaybackTimingSnapshot? RenderTiming => Volatile.Read(ref cleanupConfirmed) == 0 && player is IRenderObservationSource source
            ? new AudioPlaybackTimingSnapshot(renderIdentity, source.Timing) : null;
        public Task Completion { get; private set; }
        private void OnStopped(object? sender, StoppedEventArgs args) { report!("playback.device_stopped", args.Exception, null); stopped.TrySetResult(args.Exception); }
        public void Begin(CancellationToken cancellationToken)
        {
            // Handlers are attached before Init and Play, so no stop or rendered block is missed.
            // renderOpened fires only for players that expose render observation, and a matching
            // renderClosed is raised during cleanup.
            player!.PlaybackStopped += OnStopped;
            if (player is IRenderObservationSource renderSource)
            {
                renderOpened!();
                renderSource.Rendered += renderObserved!;
            }
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                player.Init(new RouteWaveProvider(buffer));
                cancellationToken.ThrowIfCancellationRequested();
                player.Play();
                report!("playback.device_started", null, player);
            }
            catch
            {
                // The failure path undoes setup in reverse order. It does not call release,
                // because OpenAsync's catch frees the reservation.
                buffer.Abort();
                player.PlaybackStopped -= OnStopped;
                if (player is IRenderObservationSource failedRenderSource)
                {
                    failedRenderSource.Rendered -= renderObserved!;
                }
                try { player.Dispose(); }
                finally
                {
                    try { owner?.Dispose(); }
                    finally { if (player is IRenderObservationSource) { renderClosed!(); } }
                }
                throw;
            }
            // The lifetime task starts only after Play has succeeded.
            Completion = Task.Run(() => RunLifetimeAsync(cancellationToken));
        }
        private async Task RunLifetimeAsync(CancellationToken cancellationToken)
        {
            // Cancelling the token aborts the buffer and signals abort. The registration is
            // disposed when the lifetime ends.
            using var registration = cancellationToken.Register(() => { buffer.Abort(); abort.TrySetResult(); });
            try
            {
                await Task.WhenAny(stopped.Task, abort.Task).ConfigureAwait(false);
                // On abort the player is asked to stop, then the task waits up to 3 s for
                // PlaybackStopped; a timeout throws, is logged, and cleanup still runs.
                if (abort.Task.IsCompleted) { player!.Stop(); }
                Exception? stopError = await stopped.Task.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                if (stopError is not null) { throw new IOException("Thiết bị phát đã ngắt hoặc gặp lỗi.", stopError); }
                // Ending rules: a stop error is wrapped, a Backlogged buffer is an error, and a
                // device stop that was not requested is an error unless the buffer had reached
                // Stopped. For example, Drain leads to Stopped and then a device stop, which ends
                // normally.
                if (buffer.Snapshot.State == PlaybackBufferState.Backlogged) { throw new IOException("Đầu ra không theo kịp; đã xóa hàng đợi và dừng nhánh phát."); }
                if (!abort.Task.IsCompleted && buffer.Snapshot.State != PlaybackBufferState.Stopped) { throw new IOException("Thiết bị phát dừng ngoài yêu cầu."); }
            }
            catch (Exception error) { report!("playback.device_lifetime_failed", error, null); throw; }
            finally
            {
                // Cleanup runs on every path. release comes last so the endpoint is only freed
                // after the device is disposed, and then cleanupConfirmed is set.
                report!("playback.device_final", null, null);
                buffer.Abort();
                player!.PlaybackStopped -= OnStopped;
                if (player is IRenderObservationSource renderSource)
                {
                    renderSource.Rendered -= renderObserved!;
                }
                try { player.Dispose(); }
                finally
                {
                    try { owner?.Dispose(); }
                    finally { if (player is IRenderObservationSource) { renderClosed!(); } release(); }
                }
                Volatile.Write(ref cleanupConfirmed, 1);
            }
        }
        /// <summary>
        /// Drain lets the queued audio play out. If the deadline passes or the token is cancelled,
        /// the session falls back to an abort and rethrows. For example, with a 2 s deadline and
        /// audio still playing, a TimeoutException follows and the lifetime task stops the player.
        /// </summary>
        public async Task FinishAsync(TimeSpan deadline, CancellationToken cancellationToken = default)
        {
            if (deadline <= TimeSpan.Zero) { throw new ArgumentOutOfRangeException(nameof(deadline)); }
            buffer.Drain();
            try { await Completion.WaitAsync(deadline, cancellationToken).ConfigureAwait(false); }
            catch (Exception error) when (error is TimeoutException or OperationCanceledException)
            {
                buffer.Abort(); abort.TrySetResult(); throw;
            }
        }
        public async Task AbortAsync(CancellationToken cancellationToken = default)
        {
            buffer.Abort(); abort.TrySetResult();
            // The token only cancels this wait; the abort has already been signalled and cleanup
            // continues in the background.
            try { await Completion.WaitAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception) when (!cancellationToken.IsCancellationRequested && Completion.IsFaulted && Volatile.Read(ref cleanupConfirmed) != 0)
            {
                // A fault raised while stopping is ignored once all owned
                // resources have been released.
            }
        }
        /// <summary>
        /// Uses no token, so disposal waits for the lifetime task to finish, including its stop
        /// wait of up to 3 s.
        /// </summary>
        public async ValueTask DisposeAsync() => await AbortAsync().ConfigureAwait(false);
    }
}
