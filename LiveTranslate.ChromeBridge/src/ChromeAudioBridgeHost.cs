/*
 * Owns the lifetime of the Chrome tab-audio bridge for one verified owner scope at a time.
 * StartAsync builds the pairing from that owner's secret store and starts the server, the pairing
 * and native-connection methods act only while it runs, and StopAsync or UnlinkAsync tear it down.
 * The lifecycle semaphore serializes every method that changes pairing, server or the native
 * listener, while the gate lock guards owner and the stopping and unlinking tasks, so a closure
 * can be started without waiting. A closure that fails sets uncertain, after which RequiresRestart
 * blocks further starts.
 */
using System.Runtime.CompilerServices;
using LiveTranslate.Core;

namespace LiveTranslate.ChromeBridge;

public sealed class ChromeAudioBridgeHost : IAsyncDisposable
{
    /// <summary>
    /// Held across each start, bootstrap, pairing, reset and closure step so they never overlap;
    /// StopCoreAsync and CompleteUnlinkAsync wait on it without a token, so they cannot be
    /// cancelled.
    /// </summary>
    private readonly SemaphoreSlim lifecycle = new(1, 1);
    private readonly object gate = new();
    private readonly Func<string, ISecretStore> secrets;
    private readonly ChromeBridgeOptions options;
    private ChromeBridgePairing? pairing;
    private ChromeAudioBridgeServer? server;
    private ChromeNativeBootstrapServer? nativeBootstrap;
    private string? owner;
    private Task? stopping;
    private Task? unlinking;
    private string? unlinkingOwner;
    /// <summary>
    /// Read by the Hub predicates built in the constructor: false refuses new shares and producer
    /// reservations. It becomes true only while no stop has been requested.
    /// </summary>
    private volatile bool accepting;
    /// <summary>
    /// Set when a stop or unlink could not be confirmed and never cleared here, so RequiresRestart
    /// stays true for the rest of this instance.
    /// </summary>
    private volatile bool uncertain;
    private volatile bool disposed;
    public ChromeTabAudioSourceHub Hub { get; }
    public int? ListeningPort => server?.ListeningPort;
    public bool IsPaired => pairing?.IsPaired == true;
    public string? ConnectedExtensionVersion => server?.ConnectedExtensionVersion;
    public bool RequiresRestart => uncertain || Hub.RequiresRestart;
    public bool HasPendingClosure
    {
        get
        {
            lock (gate) { return stopping is { IsCompleted: false } || unlinking is { IsCompleted: false }; }
        }
    }

    public ChromeAudioBridgeHost(Func<string, ISecretStore> secrets,
        Func<AudioInputSelection, bool> canShare,
        ChromeBridgeOptions? options = null,
        TimeSpan? stopTimeout = null,
        Func<AudioInputSelection, IAudioInputProducerLease?>? reserveProducer = null,
        bool requireDesktopCaptureRequest = false)
    {
        ArgumentNullException.ThrowIfNull(secrets);
        ArgumentNullException.ThrowIfNull(canShare);
        this.secrets = secrets;
        this.options = options ?? new ChromeBridgeOptions();
        this.options.Validate();
        // The caller's canShare and reserveProducer are wrapped so both refuse while accepting is
        // false; a null reserveProducer stays null instead of being wrapped.
        Hub = new ChromeTabAudioSourceHub(selection => accepting && canShare(selection),
            stopTimeout: stopTimeout,
            reserveProducer: reserveProducer is null ? null : selection => accepting ? reserveProducer(selection) : null,
            requireDesktopCaptureRequest: requireDesktopCaptureRequest);
    }

    public async Task StartAsync(string verifiedOwnerScope, CancellationToken token = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(verifiedOwnerScope);
        // Fails fast before queuing on the semaphore; the same check is repeated under the gate
        // once the semaphore is held.
        lock (gate) { if (unlinking is { IsCompleted: false }) throw new InvalidOperationException("Chrome bridge đang đóng."); }
        await lifecycle.WaitAsync(token).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (RequiresRestart) throw new InvalidOperationException("Chưa xác nhận đóng Chrome; hãy khởi động lại ứng dụng.");
            lock (gate)
            {
                if (stopping is { IsCompleted: false } || unlinking is { IsCompleted: false })
                    throw new InvalidOperationException("Chrome bridge đang đóng.");
                // A stop or unlink that finished successfully is forgotten so this start can
                // proceed. A faulted one is not cleared, but it also set uncertain, so
                // RequiresRestart has already thrown.
                if (stopping is { IsCompletedSuccessfully: true })
                    stopping = null;
                if (unlinking is { IsCompletedSuccessfully: true })
                    (unlinking, unlinkingOwner) = (null, null);
                // The instance stays bound to one owner until StopCoreAsync clears it; another
                // account must stop first. Starting again with the same scope reuses the existing
                // pairing and server.
                if (owner is not null && owner != verifiedOwnerScope)
                    throw new InvalidOperationException("Đóng Chrome bridge của tài khoản trước trước khi kết nối tài khoản mới.");
                owner ??= verifiedOwnerScope;
            }
            pairing ??= new ChromeBridgePairing(secrets(owner), owner, options);
            await pairing.InitializeAsync(token).ConfigureAwait(false);
            server ??= new ChromeAudioBridgeServer(pairing, Hub, options);
            // Sharing is re-enabled and the server started only when it is not yet listening, so
            // repeated starts leave a running server alone.
            if (server.ListeningPort is null)
            {
                Hub.EnableSharing();
                await server.StartAsync(token).ConfigureAwait(false);
            }
            // If StopAsync or UnlinkAsync ran while this held the semaphore, stopping is now set
            // and accepting stays false.
            lock (gate) accepting = stopping is null;
        }
        finally { lifecycle.Release(); }
    }

    public async Task EnableNativeConnectionAsync(CancellationToken token = default)
    {
        await lifecycle.WaitAsync(token).ConfigureAwait(false);
        try
        {
            EnsureRunning();
            if (nativeBootstrap is not null) return;
            // A pairing that is paired but not natively paired must be fenced by the Hub, then
            // reset with sharing refused, so the native bootstrap starts from an unpaired state.
            if (pairing!.IsPaired && !pairing.IsNativePaired)
            {
                if (!Hub.TryFenceLegacyCredentialMigration())
                    throw new InvalidOperationException("Đóng kết nối Chrome cũ trước khi chuyển sang kết nối tự động.");
                accepting = false;
                await pairing.ResetAsync(token).ConfigureAwait(false);
                Hub.EnableSharing();
                lock (gate) accepting = stopping is null;
            }
            var listener = new ChromeNativeBootstrapServer(BootstrapNativeAsync);
            listener.Start();
            nativeBootstrap = listener;
        }
        finally { lifecycle.Release(); }
    }

    /// <summary>
    /// Callback for the native listener. It queues on the same semaphore, so no grant is issued
    /// during a stop or reset, and EnsureRunning rejects it once a stop was requested; a null grant
    /// yields null, otherwise the current port with the grant's token.
    /// </summary>
    private async Task<ChromeNativeConnection?> BootstrapNativeAsync(ChromeNativeRequest request, CancellationToken token)
    {
        await lifecycle.WaitAsync(token).ConfigureAwait(false);
        try
        {
            EnsureRunning();
            var grant = await pairing!.BootstrapNativeAsync(request.ProtocolVersion, request.ExtensionVersion, token).ConfigureAwait(false);
            return grant is null ? null : new ChromeNativeConnection(server!.ListeningPort!.Value, grant.Token);
        }
        finally { lifecycle.Release(); }
    }

    public async Task<ChromePairingCode> BeginPairingAsync(CancellationToken token = default)
    {
        await lifecycle.WaitAsync(token).ConfigureAwait(false);
        try
        {
            EnsureRunning();
            return await pairing!.BeginPairingAsync(token).ConfigureAwait(false);
        }
        finally { lifecycle.Release(); }
    }

    public async Task ResetPairingAsync(CancellationToken token = default)
    {
        await lifecycle.WaitAsync(token).ConfigureAwait(false);
        try
        {
            EnsureRunning();
            // Sharing is refused and the active producer closed before the credentials are reset,
            // so no stream keeps running across the reset.
            accepting = false;
            await Hub.CloseProducerAsync().ConfigureAwait(false);
            await pairing!.ResetAsync(token).ConfigureAwait(false);
            Hub.EnableSharing();
            lock (gate) accepting = stopping is null;
        }
        finally { lifecycle.Release(); }
    }

    /// <summary>
    /// Any non-null stopping counts, even a completed one, so after a stop only a new StartAsync,
    /// which clears it, makes these methods usable again.
    /// </summary>
    private void EnsureRunning()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (RequiresRestart || pairing is null || server?.ListeningPort is null)
            throw new InvalidOperationException("Hãy mở Chrome bridge trước khi kết nối tiện ích.");
        lock (gate) { if (stopping is not null) throw new InvalidOperationException("Chrome bridge đang đóng."); }
    }

    /// <summary>
    /// Every call shares the one StopCoreAsync task, joined with a pending unlink. The token only
    /// abandons the wait; the closure keeps running.
    /// </summary>
    public Task StopAsync(CancellationToken token = default)
    {
        lock (gate)
        {
            accepting = false;
            var closure = stopping ??= StopCoreAsync();
            var task = unlinking is null ? closure : Task.WhenAll(closure, unlinking);
            return task.WaitAsync(token);
        }
    }

    public Task UnlinkAsync(string verifiedOwnerScope, CancellationToken token = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(verifiedOwnerScope);
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // && binds tighter than ||, so this rejects a scope that differs from the bound owner
            // or from an unlink already in progress.
            if (owner is not null && owner != verifiedOwnerScope ||
                unlinkingOwner is not null && unlinkingOwner != verifiedOwnerScope)
                throw new InvalidOperationException("Không thể hủy liên kết Chrome của tài khoản khác.");
            if (unlinking is null)
            {
                accepting = false;
                // The result is set while CompleteUnlinkAsync holds the semaphore; asynchronous
                // continuations keep awaiting callers from running under it.
                var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                unlinking = completion.Task;
                unlinkingOwner = verifiedOwnerScope;
                _ = CompleteUnlinkAsync(stopping ??= StopCoreAsync(),
                    verifiedOwnerScope, completion);
            }
            return unlinking.WaitAsync(token);
        }
    }

    private async Task CompleteUnlinkAsync(Task closure, string scope,
        TaskCompletionSource completion)
    {
        // The secret store is deleted even when the stop failed; the first failure of either step
        // is reported wrapped and marks the bridge uncertain.
        Exception? failure = null;
        try { await closure.ConfigureAwait(false); }
        catch (Exception exception) { failure = exception; }
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            try { await secrets(scope).DeleteAsync().ConfigureAwait(false); }
            catch (Exception exception) { failure ??= exception; }
            if (failure is null)
                completion.TrySetResult();
            else
            {
                uncertain = true;
                completion.TrySetException(new AudioInputCleanupUncertainException(
                    "Chưa xác nhận hủy liên kết Chrome; hãy khởi động lại ứng dụng.", failure));
            }
        }
        finally { lifecycle.Release(); }
    }

    /// <summary>
    /// Every step runs even if an earlier one threw, in order: native listener, producer, server,
    /// pairing; only the first exception is kept. Server, pairing and owner are cleared only on
    /// full success.
    /// </summary>
    private async Task StopCoreAsync()
    {
        await lifecycle.WaitAsync().ConfigureAwait(false);
        try
        {
            accepting = false;
            Exception? failure = null;
            if (nativeBootstrap is not null)
            {
                try { await nativeBootstrap.StopAsync().ConfigureAwait(false); }
                catch (Exception exception) { failure = exception; }
                nativeBootstrap = null;
            }
            try { await Hub.CloseProducerAsync().ConfigureAwait(false); }
            catch (Exception exception) { failure ??= exception; }
            try { if (server is not null) await server.StopAsync().ConfigureAwait(false); }
            catch (Exception exception) { failure ??= exception; }
            try { if (pairing is not null) await pairing.DisposeAsync().ConfigureAwait(false); }
            catch (Exception exception) { failure ??= exception; }
            if (failure is not null)
            {
                uncertain = true;
                throw new AudioInputCleanupUncertainException(
                    "Chưa xác nhận đóng Chrome bridge; hãy khởi động lại ứng dụng.", failure);
            }
            Hub.ClearClosedMetadata();
            server = null;
            pairing = null;
            owner = null;
        }
        finally { lifecycle.Release(); }
    }

    /// <summary>
    /// disposed is set first so operations that check it afterwards throw; repeated disposal waits
    /// on the same closure.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        disposed = true;
        await StopAsync().ConfigureAwait(false);
    }
}
