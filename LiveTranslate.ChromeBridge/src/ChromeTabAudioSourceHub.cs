/*
 * Brokers audio from shared Chrome tabs between the desktop's capture pipeline and at most two
 * extension connections, with shared state guarded by the single gate lock. A share goes through a
 * handshake. START_STREAM creates a pending offer and is answered with STREAM_ALLOWED.
 * STREAM_CONFIG turns that offer into the entry and is answered with STREAM_READY. OpenAsync then
 * attaches a Capture, which AudioAsync feeds through its fanout. A stop sends STOP_STREAM and
 * waits for STREAM_STOPPED, STREAM_ENDED or CAPTURE_RECOVERED as proof that Chrome released the
 * capture. Paged TAB_LIST messages build per-connection tab directories, which DiscoverTabs and
 * RequestTabCaptureAsync (CAPTURE_TAB) read. If a close cannot be proven, the uncertain flag makes
 * the hub refuse new work and RequiresRestart report true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LiveTranslate.Core;

namespace LiveTranslate.ChromeBridge;

public sealed partial class ChromeTabAudioSourceHub : IChromeBridgeSessionHandler
{
    /// <summary>
    /// The single outstanding SET_ORIGINAL_AUDIO request. HandleOriginalAudioResult completes it
    /// and DisconnectedAsync fails it. A second SetOriginalAudioAsync call is refused while this is
    /// non-null.
    /// </summary>
    private OriginalAudioRequest? originalAudioRequest;

    /// <summary>
    /// Asks Chrome to switch the tab's own audio output on or off for the current ready share, and
    /// returns only once Chrome confirms the requested value. The call is refused while a capture
    /// is open, a stop is in progress, cleanup is uncertain or another request is outstanding. The
    /// wait is bounded by stopTimeout as well as the caller's token.
    /// </summary>
    public async Task SetOriginalAudioAsync(
        AudioInputSelection selection,
        Guid streamId,
        bool enabled,
        CancellationToken token = default)
    {
        // The request is captured here so the later steps work on this request even if the field
        // is replaced or cleared meanwhile.
        OriginalAudioRequest request;
        lock (gate)
        {
            // Every condition is checked under gate in one step, so a STREAM_STOPPED or disconnect
            // cannot slip between the checks and the registration of the request.
            Entry? target = entry;
            if (target is null ||
                target.RemoteClosed ||
                target.State != AudioInputSourceState.Ready ||
                target.OriginalAudio is null ||
                target.Selection != selection ||
                target.Share.StreamId != streamId ||
                target.Share.Stopping is not null ||
                active is not null ||
                uncertain ||
                originalAudioRequest is not null)
                throw new InvalidOperationException("Tab không còn sẵn sàng thay đổi âm thanh gốc.");
            // Storing the request in the field lets HandleOriginalAudioResult match Chrome's reply
            // by its Id and lets DisconnectedAsync fail it if the connection drops.
            request = originalAudioRequest = new(target, enabled);
        }
        try
        {
            // The linked source ends the wait on whichever comes first: the caller cancelling or
            // stopTimeout (5 seconds by default) elapsing.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            deadline.CancelAfter(stopTimeout);
            await request.Entry.Share.Connection.SendControlAsync(new
            {
                type = "SET_ORIGINAL_AUDIO",
                requestId = request.Id,
                streamId,
                enabled
            }, deadline.Token).ConfigureAwait(false);
            // Result is false when Chrome reported a different state or the entry changed. It
            // faults with an IOException when the connection drops.
            bool applied = await request.Result.Task.WaitAsync(deadline.Token)
                .ConfigureAwait(false);
            // The entry is checked again after the await because the share may have stopped or
            // been replaced while waiting. OriginalAudio must now equal the requested value, which
            // HandleOriginalAudioResult wrote from Chrome's report.
            lock (gate)
                if (!applied || entry != request.Entry || request.Entry.RemoteClosed ||
                    request.Entry.State != AudioInputSourceState.Ready ||
                    request.Entry.OriginalAudio != enabled)
                    throw new IOException(
                        "Chrome chưa xác nhận thay đổi âm thanh gốc của tab này.");
        }
        catch
        {
            // If no result arrived (timeout, send failure or disconnect), the tab's audio state is
            // unknown, so OriginalAudio is reset to null rather than left stale. A completed false
            // result keeps the value Chrome reported.
            lock (gate)
                if (entry == request.Entry &&
                    !request.Result.Task.IsCompletedSuccessfully)
                    request.Entry.OriginalAudio = null;
            // The caller still sees the original failure after the state has been reset.
            throw;
        }
        finally
        {
            // The request is cleared only if it is still this one, so a newer request registered
            // later is never wiped.
            lock (gate)
                if (originalAudioRequest == request) originalAudioRequest = null;
        }
    }

    /// <summary>
    /// Consumes ORIGINAL_AUDIO_RESULT messages and returns false for any other type so ControlAsync
    /// keeps dispatching. A result for an unknown or stale request, or one arriving from another
    /// connection, is consumed silently rather than raised as a protocol error.
    /// </summary>
    private bool HandleOriginalAudioResult(
        ChromeBridgeConnection connection,
        JsonElement control)
    {
        if (Text(control, "type", 32) != "ORIGINAL_AUDIO_RESULT") return false;
        Guid requestId = Id(control, "requestId"), streamId = Id(control, "streamId");
        bool applied = Boolean(control, "applied");
        // "enabled" must be present. JSON null means Chrome does not know the state, and any other
        // non-boolean value makes Boolean throw CONTROL_FIELD_INVALID.
        bool? enabled = control.TryGetProperty("enabled", out var value) &&
            value.ValueKind == JsonValueKind.Null
            ? null
            : Boolean(control, "enabled");
        lock (gate)
        {
            OriginalAudioRequest? request = originalAudioRequest;
            // The reply must carry the outstanding request's Id and arrive from the connection and
            // stream the request was sent on.
            if (request is null || request.Id != requestId ||
                !ReferenceEquals(request.Entry.Share.Connection, connection) ||
                request.Entry.Share.StreamId != streamId)
                return true;
            // If the share closed or changed state while the request was in flight, the request
            // fails without recording the reported audio state.
            if (entry != request.Entry || request.Entry.RemoteClosed ||
                request.Entry.State != AudioInputSourceState.Ready)
                request.Result.TrySetResult(false);
            else
            {
                // Chrome's reported state is recorded even when the change was not applied, so
                // snapshots show the tab's real setting.
                request.Entry.OriginalAudio = enabled;
                // Success needs both the applied flag and a matching state. For example, a request
                // for false that comes back with applied true and enabled null completes with
                // false.
                request.Result.TrySetResult(applied && enabled == request.Enabled);
            }
        }
        return true;
    }

    /// <summary>
    /// Only feeds the "playing" flag in GET_SOURCE_STATE replies.
    /// </summary>
    private bool translationSessionActive;

    public void SetTranslationSessionActive(bool value)
    {
        lock (gate) translationSessionActive = value;
    }

    /// <summary>
    /// Descriptor uses this as the unavailability reason once the entry failed with TAB_CLOSED.
    /// </summary>
    public const string ClosedTabMessage = "Tab Chrome đang sử dụng đã đóng.";
    /// <summary>
    /// One lock for all hub state, including the Capture members that lock hub.gate themselves.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Policy hook consulted on each START_STREAM before an offer is made. By default every tab may
    /// be shared.
    /// </summary>
    private readonly Func<AudioInputSelection, bool> canShare;
    /// <summary>
    /// When supplied, an offer is accepted only if this returns a lease. The lease is committed
    /// before STREAM_ALLOWED is sent, cancelled when the offer is rejected, and told about
    /// confirmed closes or cleanup failures.
    /// </summary>
    private readonly Func<AudioInputSelection, IAudioInputProducerLease>? reserveProducer;
    /// <summary>
    /// When true, a share that was not started from the extension popup must answer the outstanding
    /// desktop CAPTURE_TAB request.
    /// </summary>
    private readonly bool requireDesktopCaptureRequest;
    private readonly TimeProvider clock;
    /// <summary>
    /// Bound on waiting for close proofs and cancel confirmations. The constructor enforces 100 ms
    /// to 30 s.
    /// </summary>
    private readonly TimeSpan stopTimeout;
    /// <summary>
    /// Duration given to each capture's queue. The constructor enforces 40 ms to 1 s.
    /// </summary>
    private readonly TimeSpan queueDuration;
    /// <summary>
    /// An offer that has been allowed but has not yet received STREAM_CONFIG. At most one exists,
    /// and it becomes entry.Share once configured.
    /// </summary>
    private Pending? pending;
    /// <summary>
    /// The configured share. It stays after a remote close so descriptors and snapshots can show
    /// why the tab stopped, until a new share replaces it or ClearClosedMetadata drops it.
    /// </summary>
    private Entry? entry;
    /// <summary>
    /// The capture session currently consuming the entry's audio.
    /// </summary>
    private Capture? active;
    /// <summary>
    /// A capture that Finish completed cleanly and whose queue producer reports completion. It
    /// blocks new shares until the capture is disposed or CloseProducerAsync releases it.
    /// </summary>
    private Capture? completedCapture;
    /// <summary>
    /// Set whenever closing a capture, share or tab request could not be confirmed. While set,
    /// connections, offers, captures and tab requests are refused.
    /// </summary>
    private bool uncertain;
    /// <summary>
    /// Closes the hub to new offers and makes every directory non-live. CloseProducerAsync and
    /// TryFenceLegacyCredentialMigration set it, and EnableSharing clears it.
    /// </summary>
    private bool sharingClosed;
    /// <summary>
    /// Registered extension connections with their session tokens, capped at two by ConnectedAsync.
    /// A cancelled token marks a peer as no longer live.
    /// </summary>
    private readonly Dictionary<Guid, (ChromeBridgeConnection Connection, CancellationToken Token)> connections = new();
    /// <summary>
    /// The last complete tab list published by each connection.
    /// </summary>
    private readonly Dictionary<Guid, DirectorySnapshot> directories = new();
    /// <summary>
    /// A tab list being assembled from TAB_LIST_PAGE messages, one per connection.
    /// </summary>
    private readonly Dictionary<Guid, DirectoryDraft> directoryDrafts = new();
    /// <summary>
    /// One in-flight REFRESH_TAB_LIST per connection, shared by every concurrent caller.
    /// </summary>
    private readonly Dictionary<Guid, DirectoryRefresh> directoryRefreshes = new();
    /// <summary>
    /// The desktop-initiated CAPTURE_TAB awaiting TAB_CAPTURE_RESULT. While non-null, new offers
    /// must answer it and descriptors report the source as unavailable.
    /// </summary>
    private TabCaptureRequest? tabCaptureRequest;
    /// <summary>
    /// Every parameter is optional. Timeouts default to 5 s for stops and 250 ms for queues, and
    /// values outside the checked ranges throw ArgumentException.
    /// </summary>
    public ChromeTabAudioSourceHub(
        Func<AudioInputSelection, bool>? canShare = null,
        TimeSpan? stopTimeout = null,
        TimeSpan? queueDuration = null,
        TimeProvider? clock = null,
        Func<AudioInputSelection, IAudioInputProducerLease>? reserveProducer = null,
        bool requireDesktopCaptureRequest = false)
    {
        this.canShare = canShare ?? (_ => true);
        this.stopTimeout = stopTimeout ?? TimeSpan.FromSeconds(5);
        this.reserveProducer = reserveProducer;
        this.requireDesktopCaptureRequest = requireDesktopCaptureRequest;
        this.queueDuration = queueDuration ?? TimeSpan.FromMilliseconds(250);
        this.clock = clock ?? TimeProvider.System;
        if (this.stopTimeout < TimeSpan.FromMilliseconds(100) || this.stopTimeout > TimeSpan.FromSeconds(30) ||
            this.queueDuration < TimeSpan.FromMilliseconds(40) || this.queueDuration > TimeSpan.FromSeconds(1))
            throw new ArgumentException("Chrome lifecycle bounds không hợp lệ.");
    }
    /// <summary>
    /// True once cleanup became uncertain, which means the Chrome side may still hold a capture.
    /// </summary>
    public bool RequiresRestart { get { lock (gate) return uncertain; } }

    /// <summary>
    /// Called under gate. True only when an uncancelled desktop request exists, was sent over this
    /// connection, targets this selection, and the message echoes its requestId as a GUID string. A
    /// popup share never carries a requestId, so it never matches.
    /// </summary>
    private bool MatchesRequestedCapture(
        ChromeBridgeConnection connection,
        JsonElement control,
        AudioInputSelection selection)
    {
        return tabCaptureRequest is { CancelRequested: false } request &&
            ReferenceEquals(request.Connection, connection) &&
            request.Tab.Selection == selection &&
            control.TryGetProperty("requestId", out var element) &&
            element.ValueKind == JsonValueKind.String &&
            element.TryGetGuid(out Guid requestId) &&
            requestId == request.Id;
    }
    /// <summary>
    /// Counts a tab request in flight, a pending offer, or an entry that Chrome has not yet
    /// reported closed as a live producer.
    /// </summary>
    public bool HasProducer {
        get { lock (gate) return tabCaptureRequest is not null || pending is not null || entry is { RemoteClosed: false }; }
    }

    /// <summary>
    /// Succeeds only when nothing at all is connected or in progress. It then closes sharing so no
    /// offer can start until EnableSharing runs. In any other state it returns false and changes
    /// nothing.
    /// </summary>
    internal bool TryFenceLegacyCredentialMigration()
    {
        lock (gate)
        {
            if (uncertain || connections.Count != 0 || active is not null ||
                completedCapture is not null || tabCaptureRequest is not null ||
                pending is not null || entry is { RemoteClosed: false })
                return false;
            sharingClosed = true;
            return true;
        }
    }

    /// <summary>
    /// Reopens sharing, but only after every capture, request and offer has been proven closed.
    /// Otherwise it throws.
    /// </summary>
    public void EnableSharing()
    {
        lock (gate)
        {
            if (uncertain || tabCaptureRequest is not null || active is not null ||
                completedCapture is not null || pending is not null ||
                entry is { RemoteClosed: false }) throw new InvalidOperationException(
                    "Chưa xác nhận đóng Chrome capture trước khi mở chia sẻ lại.");
            sharingClosed = false;
        }
    }

    /// <summary>
    /// Drops the retained entry, and with it the title, site and failure reason. This is allowed
    /// only while sharing is closed and nothing live remains.
    /// </summary>
    public void ClearClosedMetadata()
    {
        lock (gate)
        {
            if (!sharingClosed || uncertain || tabCaptureRequest is not null ||
                active is not null || completedCapture is not null ||
                pending is not null || entry is { RemoteClosed: false })
                throw new InvalidOperationException(
                    "Chưa xác nhận đóng Chrome trước khi xóa metadata tài khoản.");
            entry = null;
        }
    }

    /// <summary>
    /// Closes whatever currently produces audio and keeps sharing closed so no new offer is
    /// accepted. Exactly one path runs: uncertain returns a failed task, an outstanding tab request
    /// is cancelled, an active capture is stopped, and otherwise an idle pending or configured
    /// share is stopped. The caller's token only bounds the caller's wait, not the close itself.
    /// </summary>
    public Task CloseProducerAsync(CancellationToken token = default)
    {
        lock (gate)
        {
            // Set before anything else so a START_STREAM racing this call is rejected.
            sharingClosed = true;
            // A drained capture no longer needs to block new shares once the producer is closing.
            completedCapture?.Fanout.Dispose();
            completedCapture = null;
            if (uncertain)
                return Task.FromException(new AudioInputCleanupUncertainException(
                    "Chưa xác nhận đóng Chrome capture; hãy khởi động lại ứng dụng.",
                    new IOException("Chrome cleanup uncertain.")));
            if (tabCaptureRequest is { } requested)
                return CancelTabCaptureAsync(requested).WaitAsync(token);
            if (active is not null)
            {
                // Disposing the fanout first cuts consumers off at once, without waiting for
                // Chrome's close proof.
                active.Fanout.Dispose();
                return active.StopAsync(token);
            }
            // With no capture open, the share to stop is the pending offer if there is one,
            // otherwise the configured entry's share.
            Pending? share = pending ?? entry?.Share;
            // A share Chrome already reported closed needs no STOP_STREAM.
            if (share is null || share.RemoteClosed)
                return Task.CompletedTask;
            // Moving the entry to Stopping makes AudioAsync ignore its packets and keeps OpenAsync
            // from attaching a capture.
            if (entry?.Share == share)
                entry.State = AudioInputSourceState.Stopping;
            // ??= starts one close per share, so repeated calls await the same task and the same
            // outcome.
            return (share.Stopping ??= CloseIdleProducerCoreAsync(share))
                .WaitAsync(token);
        }
    }

    /// <summary>
    /// Stops a share no consumer holds. The deadline is not linked to the share's connection:
    /// DisconnectedAsync fails Closed when no capture owner can prove the close later, and
    /// otherwise CAPTURE_RECOVERED from a new connection may still confirm it.
    /// </summary>
    private async Task CloseIdleProducerCoreAsync(Pending share)
    {
        // The stop deadline covers both the wait for the allowance and the wait for the close
        // proof.
        using var deadline = new CancellationTokenSource(stopTimeout);
        try
        {
            // STOP_STREAM must not overtake STREAM_ALLOWED. If the allowance never reached
            // Chrome, there is no stream to stop and the offer is retired here.
            try { await share.AllowanceSent.Task.WaitAsync(deadline.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (share.AllowanceSent.Task.IsCanceled)
            {
                // The STREAM_ALLOWED send failed, so Chrome never started a stream. The offer is
                // closed locally and its lease confirmed closed, without any STOP_STREAM.
                lock (gate)
                {
                    share.Producer?.ConfirmClosed();
                    share.RemoteClosed = true;
                    share.Closed.TrySetResult();
                    if (pending == share) pending = null;
                }
                return;
            }
            // The desktop_stop reason makes the STREAM_STOPPED handler keep the entry's existing
            // Failure value, so a later Finish can still complete cleanly.
            await share.Connection.SendControlAsync(new
            {
                type = "STOP_STREAM",
                streamId = share.StreamId,
                reason = "desktop_stop"
            }, deadline.Token).ConfigureAwait(false);
            // Closed is set when Chrome reports the stream stopped or a recovery proves it.
            await share.Closed.Task.WaitAsync(deadline.Token).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // The deadline expired, the send failed, or DisconnectedAsync faulted Closed.
            lock (gate)
            {
                // A close proof that landed between the failure and this lock still counts.
                if (share.RemoteClosed) return;
                // From here on the hub refuses new work, and each awaiter of share.Stopping
                // receives the exception thrown below.
                uncertain = true;
                share.Producer?.ReportCleanupFailure();
                if (entry?.Share == share)
                {
                    entry.State = AudioInputSourceState.Faulted;
                    entry.Failure = "CLEANUP_UNCERTAIN";
                }
            }
            // Wraps the cause so callers can tell an unconfirmed Chrome cleanup apart from an
            // ordinary failure.
            throw new AudioInputCleanupUncertainException(
                "Chưa xác nhận đóng Chrome capture; hãy khởi động lại ứng dụng.", error);
        }
    }

    /// <summary>
    /// Only a share started from the extension popup that Chrome has not reported closed. A
    /// desktop-requested share returns null here.
    /// </summary>
    public AudioInputSourceDescriptor? PopupSharedSource
    {
        get
        {
            lock (gate)
                return entry is { Share.UserInitiated: true, RemoteClosed: false }
                    ? Descriptor(entry.Selection)
                    : null;
        }
    }

    /// <summary>
    /// Returns a descriptor even for a closed entry, so the reason it stopped stays visible.
    /// </summary>
    public AudioInputSourceDescriptor? SharedSource
    {
        get { lock (gate) return entry is null ? null : Descriptor(entry.Selection); }
    }
    /// <summary>
    /// True only after Chrome ended this selection's stream with reason tab_closed. Other endings
    /// use different failure codes.
    /// </summary>
    public bool IsTabClosed(AudioInputSelection selection)
    {
        lock (gate) return entry is
        {
            State: AudioInputSourceState.Unavailable,
            Failure: "TAB_CLOSED",
            RemoteClosed: true
        } value && value.Selection == selection;
    }
    /// <summary>
    /// Builds the UI view of the current share under gate so every field comes from one consistent
    /// state. Ages are in milliseconds measured with clock.
    /// </summary>
    public ChromeSharePresentationSnapshot? SharePresentation
    {
        get
        {
            lock (gate)
            {
                if (entry is null) return null;
                var snapshot = new ChromeSharePresentationSnapshot(
                    entry.Title,
                    entry.Share.Connection.ExtensionVersion,
                    entry.State,
                    entry.RemoteClosed)
                { SourceId = entry.Selection.SourceId,
                  CaptureStreamId = entry.Share.StreamId,
                  OriginalAudio = entry.OriginalAudio,
                  RecoveryPending = entry.Share.CaptureOwnerId is not null &&
                    !uncertain && !entry.RemoteClosed &&
                    entry.State is AudioInputSourceState.Unavailable or AudioInputSourceState.Faulted,
                  HasAudioFrames = entry.Received > 0,
                  FramesFresh = entry.Received > 0 &&
                    clock.GetElapsedTime(entry.LastReceive) < TimeSpan.FromSeconds(3),
                  Level = entry.Level,
                  AudioObservationAgeMs = entry.Received > 0
                        ? clock.GetElapsedTime(entry.FirstReceive).TotalMilliseconds
                        : 0,
                  LastAudibleAgeMs = entry.HeardAudio
                        ? clock.GetElapsedTime(entry.LastAudible).TotalMilliseconds
                        : null };
                return snapshot;
            }
        }
    }

    /// <summary>
    /// Statistics for the entry under gate. Jitter is withheld until two packets exist, because it
    /// is derived from the spacing between arrivals.
    /// </summary>
    public ChromeSourceSnapshot? Snapshot
    {
        get
        {
            lock (gate)
                return entry is null
                    ? null
                    : new(
                        entry.State,
                        entry.Format,
                        entry.Received,
                        entry.IdleDiscarded,
                        entry.Reordered,
                        entry.Missing,
                        entry.Received > 1 ? entry.Jitter : null,
                        entry.ClientBuffered,
                        entry.ClientDropped,
                        entry.Rtt,
                        entry.Offset,
                        entry.RemoteClosed,
                        entry.Failure);
        }
    }

    /// <summary>
    /// Registers a connection with its session token. A third connection, or any connection while
    /// cleanup is uncertain, is refused with SOURCE_BUSY. A repeated ConnectionId makes
    /// Dictionary.Add throw.
    /// </summary>
    public Task ConnectedAsync(ChromeBridgeConnection connection, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        lock (gate)
        {
            if (uncertain || connections.Count >= 2)
                throw new ChromeBridgeProtocolException("SOURCE_BUSY");
            connections.Add(
                connection.ConnectionId,
                (connection, token));
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Dispatches one control message. The directory, tab-capture-result and original-audio
    /// handlers each read "type" first and return false if it is not theirs. Any remaining type
    /// goes to the switch, and an unknown type throws CONTROL_UNSUPPORTED.
    /// </summary>
    public async Task ControlAsync(ChromeBridgeConnection connection, JsonElement control, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (HandleDirectoryControl(connection, control, token)) return;
        if (HandleCaptureRequestResult(connection, control)) return;
        if (HandleOriginalAudioResult(connection, control)) return;
        string type = Text(control, "type", 32);
        switch (type)
        {
            case "GET_SOURCE_STATE":
                object state;
                lock (gate)
                {
                    // A connection only sees the stream it owns. Any other connection gets an
                    // empty state with connected false.
                    Entry? current = entry is { RemoteClosed: false } value &&
                        ReferenceEquals(value.Share.Connection, connection)
                        ? value
                        : null;
                    // The reply is built under gate and sent after the lock is released, because
                    // sending is awaited.
                    state = new
                    {
                        type = "SOURCE_STATE",
                        streamId = current?.Share.StreamId,
                        connected = current is not null,
                        received = current?.Received ?? 0L,
                        playing = current is not null &&
                            ReferenceEquals(active?.Entry, current) &&
                            !active.StopRequested &&
                            translationSessionActive
                    };
                }
                await connection.SendControlAsync(state, token).ConfigureAwait(false);
                break;
            case "START_STREAM":
                // An explicit null captureOwnerId means no owner, which later keeps
                // CAPTURE_RECOVERED from closing this share. An absent field does the same.
                Guid? captureOwnerId = control.TryGetProperty("captureOwnerId", out var captureOwner) &&
                    captureOwner.ValueKind != JsonValueKind.Null
                        ? Id(control, "captureOwnerId")
                        : null;
                var identity = new ChromeTabIdentity(
                    Id(control, "browserInstanceId"),
                    Integer(control, "windowId"),
                    Integer(control, "tabId"),
                    Id(control, "tabNonce"));
                string title = Title(control);
                string? siteLabel = ReadSiteLabel(control);
                Guid captureSessionId = Id(control, "captureSessionId");
                // Chrome tab selections always use the Digital processing profile, so the same tab
                // maps to the same selection every time.
                var selection = new AudioInputSelection(
                    AudioInputSourceType.ChromeTab,
                    identity.SourceId,
                    AudioSourceProcessingProfile.Digital);
                // An offer counts as user-initiated only when it is flagged true and carries no
                // requestId. An offer that answers a desktop request never counts as
                // user-initiated.
                bool userInitiated = control.TryGetProperty("userInitiated", out var popupValue) &&
                    popupValue.ValueKind == JsonValueKind.True &&
                    !control.TryGetProperty("requestId", out _);
                bool tabRequested = userInitiated || !requireDesktopCaptureRequest;
                // With the flag set, a popup share is accepted only while no desktop request is
                // outstanding. A desktop-requested share must match that request exactly.
                if (requireDesktopCaptureRequest)
                    lock (gate)
                        tabRequested = userInitiated && tabCaptureRequest is null ||
                            MatchesRequestedCapture(connection, control, selection);
                // canShare and reserveProducer run outside gate, so everything they influenced is
                // checked again under the lock below.
                bool approved = tabRequested && canShare(selection);
                IAudioInputProducerLease? producerLease = approved
                    ? reserveProducer?.Invoke(selection)
                    : null;
                // When reserveProducer is configured, a null lease means the producer slot is
                // taken and the offer is refused.
                bool available = approved && (reserveProducer is null || producerLease is not null);
                Pending? offer = null;
                lock (gate)
                {
                    // The origin check is repeated because a tab request may have started or ended
                    // while the lock was released.
                    bool requestOrigin = tabCaptureRequest is null
                        ? (userInitiated || !requireDesktopCaptureRequest) &&
                            !control.TryGetProperty("requestId", out _)
                        : MatchesRequestedCapture(connection, control, selection);
                    // The hub must be idle: sharing open, no uncertainty, no capture, no drained
                    // capture, no pending offer, no live entry. The connection must also still be
                    // registered with a live token.
                    if (available && requestOrigin && !sharingClosed && !uncertain && active is null &&
                        completedCapture is null && pending is null &&
                        (entry is null || entry.RemoteClosed) && connections.TryGetValue(
                            connection.ConnectionId,
                            out var peer) &&
                        !peer.Token.IsCancellationRequested && !token.IsCancellationRequested)
                    {
                        // Each offer gets a fresh StreamId, and its Started timestamp opens the
                        // 5-second STREAM_CONFIG window.
                        offer = new(
                            connection,
                            peer.Token,
                            identity,
                            title,
                            captureSessionId,
                            Guid.NewGuid(),
                            clock.GetTimestamp())
                        { Producer = producerLease,
                          UserInitiated = userInitiated,
                          SiteLabel = siteLabel,
                          CaptureOwnerId = captureOwnerId };
                        pending = offer;
                    }
                }
                // Any refusal, whether policy, busy or origin, is reported as SOURCE_BUSY. The
                // lease is cancelled first so it never counts as allowed.
                if (offer is null)
                {
                    producerLease?.CancelBeforeAllowance();
                    await connection.SendControlAsync(new
                    {
                        type = "STREAM_REJECTED",
                        reason = "SOURCE_BUSY"
                    }, token).ConfigureAwait(false);
                    break;
                }
                // The lease is committed before the allowance leaves, so a producer exists
                // whenever Chrome may start streaming.
                producerLease?.CommitAllowance();
                try
                {
                    await connection.SendControlAsync(new
                    {
                        type = "STREAM_ALLOWED",
                        streamId = offer.StreamId
                    }, token).ConfigureAwait(false);
                    // Releases CloseIdleProducerCoreAsync, which must not send STOP_STREAM before
                    // this allowance.
                    offer.AllowanceSent.TrySetResult();
                }
                catch
                {
                    // A cancelled allowance tells an idle close that Chrome never saw the offer,
                    // so the offer can be retired without a stop.
                    offer.AllowanceSent.TrySetCanceled();
                    throw;
                }
                break;
            // Configures the pending offer. The track must be live and the audio context running,
            // or the whole message is a protocol error.
            case "STREAM_CONFIG":
                Guid streamId = Id(control, "streamId");
                if (!control.TryGetProperty("format", out var format) ||
                    format.ValueKind != JsonValueKind.Object ||
                    !Boolean(control, "trackLive") ||
                    Text(control, "audioContextState", 32) != "running")
                    throw new ChromeBridgeProtocolException("STREAM_CONFIG_INVALID");
                // Only wire codes 1 (32-bit float) and 2 (signed 16-bit) are known. Integer
                // rejects negative values before this switch runs.
                PcmEncoding encoding = Integer(format, "encoding") switch
                {
                    1 => PcmEncoding.Float32LittleEndian,
                    2 => PcmEncoding.Signed16LittleEndian,
                    _ => throw new ChromeBridgeProtocolException("STREAM_CONFIG_INVALID")
                };
                var configuredFormat = new PcmFormat(
                    Integer(format, "sampleRate"),
                    Integer(format, "channels"),
                    encoding);
                // Accepts 8 to 96 kHz, mono or stereo. For example, 44100 Hz with 2 channels
                // passes, while 192000 Hz or 6 channels is rejected.
                if (configuredFormat.SampleRate is < 8_000 or > 96_000 ||
                    configuredFormat.Channels is < 1 or > 2)
                    throw new ChromeBridgeProtocolException("STREAM_CONFIG_INVALID");
                lock (gate)
                {
                    // The config must name the pending offer on its own connection and arrive
                    // within 5 s of the offer. An offer already being stopped is still configured
                    // late, so its close proof can be matched against the entry.
                    if (uncertain || active is not null || pending is not { } share ||
                        !ReferenceEquals(share.Connection, connection) ||
                        share.StreamId != streamId ||
                        share.Stopping is null && clock.GetElapsedTime(share.Started)
                            >= TimeSpan.FromSeconds(5))
                        throw new ChromeBridgeProtocolException("STREAM_CONFIG_INVALID");
                    // The stream id and format are handed to the connection before STREAM_READY is
                    // sent.
                    connection.ConfigureStream(streamId, configuredFormat);
                    // The new entry replaces any previous, closed entry. It starts as Stopping if
                    // sharing closed or a stop began meanwhile, so no capture can open on it.
                    entry = new(share, configuredFormat)
                    { State = sharingClosed || share.Stopping is not null
                        ? AudioInputSourceState.Stopping
                        : AudioInputSourceState.Ready };
                    pending = null;
                }
                await connection.SendControlAsync(new
                {
                    type = "STREAM_READY",
                    streamId
                }, token).ConfigureAwait(false);
                break;
            // Another connection reports that a capture owned by a vanished connection has been
            // released. Only after this proof may the hub treat that share as closed without
            // having seen STREAM_STOPPED itself.
            case "CAPTURE_RECOVERED":
                Guid recoveredStreamId = Id(control, "streamId");
                Guid previousOwner = Id(control, "previousOwnerId");
                Guid owner = Id(control, "ownerId");
                // Two shapes are accepted. native_closed must report nativeResourcesClosed with
                // the same owner. document_replaced, or no closureKind at all, must report
                // previousDocumentClosed with a different owner. Both must report noCaptures.
                bool nativeClosure = control.TryGetProperty("closureKind", out var closureKind) &&
                    closureKind.ValueKind == JsonValueKind.String &&
                    closureKind.GetString() == "native_closed";
                bool documentClosure = !control.TryGetProperty(
                        "closureKind",
                        out _) ||
                    closureKind.ValueKind == JsonValueKind.String &&
                    closureKind.GetString() == "document_replaced";
                if (!Boolean(control, "noCaptures") ||
                    !(nativeClosure
                        ? Boolean(control, "nativeResourcesClosed") &&
                            previousOwner == owner
                        : documentClosure &&
                            Boolean(control, "previousDocumentClosed") &&
                            previousOwner != owner))
                    throw new ChromeBridgeProtocolException("STREAM_CLOSE_UNCONFIRMED");
                lock (gate)
                {
                    // The share can be either a pending offer or the configured entry's share.
                    Pending? share = pending ?? entry?.Share;
                    // The proof must name this share's stream and owner. It must come from a
                    // different connection of the same extension while the old connection is gone
                    // and the new one is live. Anything else is ignored without an error.
                    if (uncertain || share is null || share.RemoteClosed ||
                        share.StreamId != recoveredStreamId ||
                        share.CaptureOwnerId != previousOwner ||
                        ReferenceEquals(share.Connection, connection) ||
                        share.Connection.ExtensionId != connection.ExtensionId ||
                        connections.ContainsKey(share.Connection.ConnectionId) ||
                        !connections.TryGetValue(
                            connection.ConnectionId,
                            out var peer) ||
                        peer.Token.IsCancellationRequested)
                        break;
                    // Confirming the close resolves the share's Closed task, which an idle close
                    // awaiting the proof is waiting on.
                    share.Producer?.ConfirmClosed();
                    share.RemoteClosed = true;
                    share.Closed.TrySetResult();
                    if (pending == share)
                        pending = null;
                    if (entry?.Share == share)
                    {
                        entry.RemoteClosed = true;
                        entry.State = AudioInputSourceState.Unavailable;
                        entry.Failure = "CAPTURE_ENDED";
                        // An open capture on this entry ends too, but Failure is CAPTURE_ENDED, so
                        // Finish disposes its fanout instead of draining it.
                        Capture? previousCapture = active;
                        if (previousCapture is not null &&
                            ReferenceEquals(
                                previousCapture.Entry,
                                entry))
                        {
                            Finish(previousCapture);
                        }
                    }
                }
                break;
            // Chrome reports that the stream ended on its own or stopped on request. Both require
            // confirmation that the tracks and the audio context are closed before anything is
            // released.
            case "STREAM_ENDED":
            case "STREAM_STOPPED":
                Guid stoppedStreamId = Id(control, "streamId");
                if (!Boolean(control, "tracksClosed") ||
                    !Boolean(control, "audioContextClosed"))
                    throw new ChromeBridgeProtocolException("STREAM_CLOSE_UNCONFIRMED");
                string reason = Text(control, "reason", 32);
                lock (gate)
                {
                    // A stream that never got STREAM_CONFIG closes as a pending offer with no
                    // entry changes.
                    Pending? candidate = pending;
                    if (candidate is not null &&
                        ReferenceEquals(candidate.Connection, connection) &&
                        candidate.StreamId == stoppedStreamId)
                    {
                        candidate.Producer?.ConfirmClosed();
                        candidate.RemoteClosed = true;
                        candidate.Closed.TrySetResult();
                        pending = null;
                        connection.ClearStream();
                        break;
                    }
                    // Otherwise the message must name the entry's stream on this connection, or
                    // Match throws STREAM_ID_INVALID.
                    Entry stopped = Match(connection, stoppedStreamId);
                    stopped.Share.Producer?.ConfirmClosed();
                    stopped.Share.RemoteClosed = true;
                    stopped.Share.Closed.TrySetResult();
                    stopped.RemoteClosed = true;
                    stopped.State = AudioInputSourceState.Unavailable;
                    // Maps Chrome's reason to a failure code. desktop_stop keeps the current
                    // value, normally null, which lets Finish complete the capture cleanly and
                    // keep its queued frames.
                    stopped.Failure = reason switch
                    {
                        "tab_closed" => "TAB_CLOSED",
                        "navigation" => "CAPTURE_ENDED",
                        "desktop_stop" => stopped.Failure,
                        _ => "CAPTURE_ENDED"
                    };
                    // The closed tab is hidden from every directory that lists it until a fresh
                    // list stops listing it.
                    if (stopped.Failure == "TAB_CLOSED") MarkDirectoryTabClosed(stopped.Selection);
                    connection.ClearStream();
                    Capture? current = active;
                    // A capture that was awaiting this proof in StopCoreAsync is finished here,
                    // which completes its Closed task.
                    if (current is not null && ReferenceEquals(current.Entry, stopped)) Finish(current);
                }
                break;
            // Updates the title always. The site label changes only when "site" is present, and
            // JSON null clears it.
            case "TAB_METADATA":
                string updatedTitle = Title(control);
                bool siteChanged = control.TryGetProperty("site", out var siteElement);
                string? updatedSite = siteChanged && siteElement.ValueKind != JsonValueKind.Null
                    ? ReadSiteLabel(control)
                    : null;
                lock (gate)
                {
                    Entry metadata = Match(connection, Id(control, "streamId"));
                    metadata.Title = updatedTitle;
                    if (siteChanged) metadata.Share.SiteLabel = updatedSite;
                }
                break;
            // Copies the extension's periodic health report onto the entry after validating every
            // field. A context that is not running, or a dead track, faults the share and stops
            // its capture.
            case "HEALTH":
                // Buffered bytes are capped at 8 MiB (8,388,608). Larger values are a protocol
                // error.
                long buffered = Counter(control, "bufferedBytes", 8 * 1024 * 1024);
                long dropped = Counter(control, "droppedFrames", long.MaxValue);
                long? captured = OptionalCounter(control, "framesCaptured");
                long? sent = OptionalCounter(control, "framesSent");
                string? contextState = Text(control, "audioContextState", 32);
                if (contextState is not ("running" or "suspended" or "closed" or "interrupted"))
                    throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");
                bool trackLive = Boolean(control, "trackLive");
                // originalAudio may be absent but not null, since Boolean rejects null.
                bool? originalAudio = control.TryGetProperty("originalAudio", out _)
                    ? Boolean(control, "originalAudio")
                    : null;
                // RTT is limited to 0–10 s. The ages and drift bounds of 86,400,000 ms equal one
                // day.
                double? rtt = OptionalNumber(control, "rttMs", 0, 10_000);
                double? offset = OptionalNumber(control, "clockOffsetMs", -1_000_000_000_000, 1_000_000_000_000);
                double? syncAge = OptionalNumber(control, "clockSyncAgeMs", 0, 86_400_000);
                double? clockOffsetDrift = OptionalNumber(control, "audioClockOffsetDriftMs", -86_400_000, 86_400_000);
                double? workletToClient = OptionalNumber(control, "workletToClientEstimateMs", -86_400_000, 86_400_000);
                double? workletAge = OptionalNumber(control, "workletObservationAgeMs", 0, 86_400_000);
                lock (gate)
                {
                    Entry current = Match(connection, Id(control, "streamId"));
                    current.ClientBuffered = buffered;
                    current.ClientDropped = dropped;
                    current.ClientCaptured = captured;
                    current.ClientSent = sent;
                    current.ContextState = contextState;
                    current.TrackLive = trackLive;
                    current.OriginalAudio = originalAudio;
                    current.Rtt = rtt;
                    current.Offset = offset;
                    current.ClockSyncAge = syncAge;
                    current.AudioClockOffsetDrift = clockOffsetDrift;
                    current.WorkletToClientEstimate = workletToClient;
                    current.WorkletObservationAge = workletAge;
                    // The health timestamp comes from the shared audio master clock rather than
                    // clock, matching the frequency passed to ClockSkew.
                    current.ClientHealthTimestamp = AudioMasterClock.Instance.GetTimestamp();
                    // Health is tagged with the open capture's stream id and generation when one
                    // is attached. Otherwise it uses the share's stream id and generation 0,0.
                    Capture? activeCapture = active is not null && ReferenceEquals(active.Entry, current) ? active : null;
                    current.ClockSkew.Observe(
                        HealthReport(
                            current,
                            activeCapture?.StreamId ?? current.Share.StreamId,
                            activeCapture?.Generation ?? new AudioGeneration(0, 0)),
                        current.ClientHealthTimestamp.Value,
                        AudioMasterClock.Instance.Frequency);
                    // A Faulted entry makes AudioAsync ignore further packets. The non-null
                    // Failure later makes Finish dispose the fanout rather than drain it.
                    if (contextState is not "running" || !trackLive)
                    {
                        current.State = AudioInputSourceState.Faulted;
                        current.Failure = "CAPTURE_NOT_RUNNING";
                        Capture? capture = active;
                        if (capture is not null && ReferenceEquals(capture.Entry, current))
                        {
                            capture.Fanout.Dispose();
                            // The stop runs without being awaited here because this code holds
                            // gate. Its failure surfaces through the capture's Completion.
                            _ = capture.StopAsync();
                        }
                    }
                }
                break;
            default:
                throw new ChromeBridgeProtocolException("CONTROL_UNSUPPORTED");
        }
    }

    /// <summary>
    /// Handles one audio packet under gate. It validates ordering, updates counters, level, jitter
    /// and latency, and publishes a frame only while an unstopped capture is attached to this
    /// entry.
    /// </summary>
    public Task AudioAsync(
        ChromeBridgeConnection connection,
        ChromeBridgeAudioPacket packet,
        long receivedTimestamp,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        lock (gate)
        {
            Entry current = Match(connection, packet.StreamId);
            // A backwards receive timestamp after the first packet, or a format different from
            // STREAM_CONFIG, is a protocol error rather than a dropped packet.
            if (receivedTimestamp < 0 ||
                (current.PreviousSequence >= 0 &&
                    receivedTimestamp < current.LastReceive) ||
                packet.Format != current.Format)
                throw new ChromeBridgeProtocolException("AUDIO_FORMAT_INVALID");
            // Packets for a stopping, faulted or unavailable entry are ignored without touching
            // any counter.
            if (current.State is not (AudioInputSourceState.Ready or AudioInputSourceState.Active))
                return Task.CompletedTask;
            // Old, duplicate or backward packets are counted as reordered and dropped.
            // PreviousSequence starts at -1, so the first packet always passes the sequence test.
            if (packet.Sequence <= current.PreviousSequence ||
                packet.SourceSampleIndex < current.NextSample ||
                (current.PreviousSequence >= 0 &&
                    packet.BrowserTimestampSeconds < current.PreviousBrowserTime))
            {
                current.Reordered++;
                return Task.CompletedTask;
            }
            // A gap in sequence or sample index marks the frame discontinuous. For example, after
            // seq 10 ending at sample 4800, a packet with seq 12 at sample 5760 is flagged.
            bool discontinuity = current.PreviousSequence >= 0 &&
                (packet.Sequence != current.PreviousSequence + 1 ||
                 packet.SourceSampleIndex != current.NextSample);
            if (current.PreviousSequence >= 0)
            {
                // In that example skipped is 12 − 10 − 1 = 1. The addition saturates at
                // long.MaxValue instead of overflowing.
                long skipped = packet.Sequence - current.PreviousSequence - 1;
                current.Missing = skipped > long.MaxValue - current.Missing
                    ? long.MaxValue
                    : current.Missing + skipped;
                // Arrival spacing in milliseconds, converted from clock ticks.
                double elapsed = (receivedTimestamp - current.LastReceive) /
                    (double)clock.TimestampFrequency * 1000;
                // Jitter moves 1/16 of the way toward the gap between arrival spacing and packet
                // duration. For example, 480 samples at 48 kHz last 10 ms, so arriving 14 ms later
                // moves jitter from 0 to 0.25.
                current.Jitter += (Math.Abs(elapsed -
                    packet.SampleCount * 1000.0 / packet.Format.SampleRate) -
                    current.Jitter) / 16;
            }
            if (current.Received == 0) current.FirstReceive = receivedTimestamp;
            // Level is measured on the first packet and then at most once per 100 ms. An RMS above
            // 0.001 counts as audible.
            if (current.Received == 0 ||
                clock.GetElapsedTime(current.LastLevel, receivedTimestamp) >=
                    TimeSpan.FromMilliseconds(100))
            {
                current.Level = packet.MeasureRms();
                current.LastLevel = receivedTimestamp;
                if (current.Level > 0.001)
                {
                    current.HeardAudio = true;
                    current.LastAudible = receivedTimestamp;
                }
            }
            current.Received++;
            current.PreviousSequence = packet.Sequence;
            current.NextSample = packet.SourceSampleIndex + packet.SampleCount;
            current.LastReceive = receivedTimestamp;
            current.PreviousBrowserTime = packet.BrowserTimestampSeconds;
            Capture? diagnosticCapture = active is not null &&
                ReferenceEquals(active.Entry, current)
                    ? active
                    : null;
            ChromeAudioSourceHealthSnapshot health = HealthReport(
                current,
                diagnosticCapture?.StreamId ?? current.Share.StreamId,
                diagnosticCapture?.Generation ?? new AudioGeneration(0, 0));
            // Bridge latency is observed for every accepted packet, even with no consumer
            // attached.
            current.BridgeLatency.Observe(
                health,
                packet.BrowserTimestampSeconds,
                receivedTimestamp,
                AudioMasterClock.Instance.Frequency);
            Capture? capture = active;
            // Audio without a consumer, or arriving after a stop request, is counted as
            // idle-discarded.
            if (capture is null || !ReferenceEquals(capture.Entry, current) || capture.StopRequested)
            {
                current.IdleDiscarded++;
                return Task.CompletedTask;
            }
            // The first packet a capture receives sets its base. Frame sequence and sample
            // positions are relative to it. For example, a base of seq 100 at sample 48000 makes
            // seq 101 at sample 48480 frame 1 at sample 480.
            capture.FirstSequence ??= packet.Sequence;
            capture.FirstSample ??= packet.SourceSampleIndex;
            AudioFrame frame = packet.CreateFrame(
                capture.StreamId,
                capture.Generation,
                packet.Sequence - capture.FirstSequence.Value,
                receivedTimestamp,
                packet.SourceSampleIndex - capture.FirstSample.Value,
                new AudioCaptureObservation(
                    AudioTimestampSource.Callback,
                    DeviceSamplePosition: null,
                    Discontinuity: discontinuity,
                    TimestampError: false),
                new AudioSourceFrameMetadata(
                    current.Selection.SourceId,
                    current.Selection.Type,
                    current.Selection.Profile,
                    current.CaptureIdentity,
                    BrowserSequence: packet.Sequence,
                    BrowserTimestampSeconds: packet.BrowserTimestampSeconds,
                    DesktopReceiveTimestamp: receivedTimestamp));
            capture.Fanout.Publish(frame);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cleans up everything tied to a dropped connection under gate. Outstanding requests on it
    /// fail, its directories go, and its share and capture are closed or marked uncertain depending
    /// on whether a close proof can still arrive.
    /// </summary>
    public Task DisconnectedAsync(ChromeBridgeConnection connection)
    {
        lock (gate)
        {
            connections.Remove(connection.ConnectionId);
            connection.ClearStream();
            if (originalAudioRequest is { } originalRequest &&
                ReferenceEquals(originalRequest.Entry.Share.Connection, connection))
                originalRequest.Result.TrySetException(
                    new IOException("Chrome original-audio request disconnected."));
            if (directoryRefreshes.Remove(connection.ConnectionId, out var refresh))
                refresh.Result.TrySetException(
                    new IOException("Chrome directory refresh disconnected."));
            directories.Remove(connection.ConnectionId);
            directoryDrafts.Remove(connection.ConnectionId);
            if (tabCaptureRequest is { } requested && ReferenceEquals(requested.Connection, connection))
            {
                // Failing CancellationClosed too means a cancel in progress cannot be confirmed,
                // so CancelTabCaptureCoreAsync sets uncertain.
                requested.Result.TrySetException(new IOException("Chrome selected-tab request disconnected."));
                requested.CancellationClosed.TrySetException(new IOException("Chrome selected-tab closure unconfirmed."));
            }
            // A pending offer being stopped with no capture owner can never be proven closed now.
            // Failing Closed makes its idle close set uncertain. An offer with an owner is left
            // open for CAPTURE_RECOVERED.
            Pending? queued = pending;
            if (queued is not null &&
                ReferenceEquals(queued.Connection, connection) &&
                queued.Stopping is not null &&
                queued.CaptureOwnerId is null)
                queued.Closed.TrySetException(
                    new IOException("Chrome transport disconnected before close proof."));
            Entry? current = entry;
            if (current is not null && ReferenceEquals(current.Share.Connection, connection))
            {
                // Already-uncertain state is reported as a cleanup fault, otherwise as a plain
                // disconnect.
                current.State = uncertain ? AudioInputSourceState.Faulted : AudioInputSourceState.Unavailable;
                current.Failure = uncertain ? "CLEANUP_UNCERTAIN" : "EXTENSION_DISCONNECTED";
                if (current.Share.Stopping is not null &&
                    current.Share.CaptureOwnerId is null &&
                    !current.RemoteClosed)
                    current.Share.Closed.TrySetException(new IOException(
                        "Chrome transport disconnected before close proof."));
                Capture? capture = active;
                if (capture is not null && ReferenceEquals(capture.Entry, current))
                {
                    // A stop was requested but no close proof arrived before the transport
                    // dropped, so the capture may still run in Chrome. This path sets uncertain
                    // even when the share has a capture owner.
                    if (capture.StopRequested && !current.RemoteClosed)
                    {
                        uncertain = true;
                        current.Share.Producer?.ReportCleanupFailure();
                        capture.Closed.TrySetException(new AudioInputCleanupUncertainException(
                            "Không xác nhận được Chrome đã đóng capture.",
                            new IOException("Chrome transport disconnected.")));
                        capture.Fanout.Dispose();
                        return Task.CompletedTask;
                    }
                    else Finish(capture);
                }
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Flattens the entry into a health snapshot. Callers hold gate. Jitter stays null below two
    /// packets and the last-receive time stays null before the first.
    /// </summary>
    private static ChromeAudioSourceHealthSnapshot HealthReport(
        Entry entry,
        Guid streamId,
        AudioGeneration generation) =>
        new(streamId,
            generation,
            entry.CaptureIdentity,
            entry.Format,
            entry.State,
            entry.Received,
            entry.IdleDiscarded,
            entry.Reordered,
            entry.Missing,
            entry.Received > 1 ? entry.Jitter : null,
            entry.Received > 0 ? entry.LastReceive : null,
            entry.ClientHealthTimestamp,
            entry.ClientBuffered,
            entry.ClientDropped,
            entry.ClientCaptured,
            entry.ClientSent,
            entry.ContextState,
            entry.TrackLive,
            entry.Rtt,
            entry.Offset,
            entry.RemoteClosed,
            entry.ClockSyncAge,
            null,
            entry.AudioClockOffsetDrift,
            entry.WorkletToClientEstimate,
            entry.WorkletObservationAge)
        { ExtensionVersion = entry.Share.Connection.ExtensionVersion,
          ProtocolVersion = entry.Share.Connection.ProtocolVersion };
    /// <summary>
    /// Absent "site" yields null. A present value must be a 1–253 character string that
    /// Uri.CheckHostName recognises as a host name, or the message is rejected.
    /// </summary>
    private static string? ReadSiteLabel(JsonElement control)
    {
        if (!control.TryGetProperty("site", out var value)) return null;
        if (value.ValueKind != JsonValueKind.String ||
            (value.GetString() is not { Length: > 0 and <= 253 } label) ||
            Uri.CheckHostName(label) == UriHostNameType.Unknown)
            throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");
        return label;
    }
    /// <summary>
    /// Public lookup for one Chrome tab selection. Any other source type throws ArgumentException.
    /// </summary>
    public AudioInputSourceDescriptor Describe(AudioInputSelection selection)
    {
        selection.Validate();
        if (selection.Type != AudioInputSourceType.ChromeTab)
            throw new ArgumentException("Không phải nguồn Chrome.");
        lock (gate) return Descriptor(selection);
    }

    /// <summary>
    /// Called under gate. It combines the entry, the tab directories and the hub flags into a
    /// descriptor whose availability and message explain what the user can do next.
    /// </summary>
    private AudioInputSourceDescriptor Descriptor(AudioInputSelection selection)
    {
        Entry? matching = entry?.Selection == selection
            ? entry
            : null;
        // Available requires an open hub, no tab request in flight, and a matching entry that is
        // Ready or Active on a connection whose token is live.
        bool available = !sharingClosed && !uncertain &&
            tabCaptureRequest is null &&
            matching is
                { State: AudioInputSourceState.Ready or AudioInputSourceState.Active } &&
            !matching.Share.Token.IsCancellationRequested;
        // A tab listed in a live directory but not yet captured gets a "not started" descriptor
        // with the directory's title and playback activity.
        if (!available && matching is null or { RemoteClosed: true } &&
            FindDirectoryTab(selection) is { } requested)
            return new(
                selection,
                requested.Title,
                new(true, false, true, false, "Tab chưa bắt đầu thu âm."),
                "chrome-tab:" + selection.SourceId)
            { PlaybackActivity = requested.PlaybackActivity };
        return new(
            selection,
            matching?.Title ?? "Tab Chrome",
            new(available, available, true, false,
                available ? null :
                uncertain ? "Chưa xác nhận đóng Chrome capture; hãy khởi động lại ứng dụng." :
                matching?.Failure == "TAB_CLOSED" ? ClosedTabMessage :
                connections.Values.Any(peer => !peer.Token.IsCancellationRequested)
                    ? "Tab đã chọn không còn trong danh sách Chrome. Hãy chọn lại tab trên App."
                    : "Hãy kết nối tiện ích và chia sẻ lại tab Chrome."),
            matching?.CaptureIdentity ?? "chrome-unavailable:" + selection.SourceId)
        { PlaybackActivity = FindDirectoryTab(selection)?.PlaybackActivity ??
            AudioInputPlaybackActivity.Unknown,
          SiteLabel = matching?.Share.SiteLabel };
    }

    /// <summary>
    /// Opens the consumer session for a descriptor. The descriptor's CaptureIdentity embeds the
    /// share's StreamId, so a descriptor from an earlier share is refused. The capture is
    /// registered and the entry set Active before CONSUMER_STARTED is sent.
    /// </summary>
    internal async Task<IAudioCaptureSession> OpenAsync(AudioInputSourceDescriptor descriptor, AudioGeneration generation, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        Capture opened;
        lock (gate)
        {
            if (sharingClosed || uncertain || tabCaptureRequest is not null || active is not null ||
                completedCapture is not null || entry is not { State: AudioInputSourceState.Ready } ||
                entry.Selection != descriptor.Selection ||
                entry.CaptureIdentity != descriptor.CaptureIdentity ||
                entry.Share.Token.IsCancellationRequested)
                throw new InvalidOperationException("Nguồn Chrome chưa sẵn sàng hoặc đang được sử dụng.");
            active = opened = new(this, entry, generation, queueDuration);
            entry.State = AudioInputSourceState.Active;
        }
        try
        {
            await opened.Entry.Share.Connection.SendControlAsync(new
            {
                type = "CONSUMER_STARTED",
                streamId = opened.Entry.Share.StreamId
            }, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return opened;
        }
        catch
        {
            // Disposing stops the stream with STOP_STREAM, so a failed start does not leave Chrome
            // streaming to nobody.
            await opened.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
    /// <summary>
    /// Callers hold gate. Any message naming a stream other than the entry's, or coming from
    /// another connection, is a protocol error.
    /// </summary>
    private Entry Match(ChromeBridgeConnection connection, Guid streamId)
    {
        Entry? current = entry;
        if (current is null ||
            !ReferenceEquals(current.Share.Connection, connection) ||
            current.Share.StreamId != streamId)
            throw new ChromeBridgeProtocolException("STREAM_ID_INVALID");
        return current;
    }

    /// <summary>
    /// Callers hold gate. A capture ends cleanly only if it was asked to stop, Chrome proved the
    /// close, no failure was recorded and cleanup is not uncertain. Then the fanout is completed so
    /// queued frames drain. Every other ending disposes the fanout.
    /// </summary>
    private void Finish(Capture capture)
    {
        if (capture.StopRequested && capture.Entry.RemoteClosed &&
            capture.Entry.Failure is null && !uncertain)
        {
            capture.Fanout.Complete();
            // A fully drained queue is kept as completedCapture, which blocks new shares until the
            // capture is disposed.
            if (capture.Frames.IsProducerCompleted) completedCapture = capture;
        }
        else capture.Fanout.Dispose();
        capture.Finished = true;
        capture.Closed.TrySetResult();
        capture.Ended.TrySetResult();
        if (ReferenceEquals(active, capture)) active = null;
    }

    /// <summary>
    /// Runs at most once per capture through Capture.StopAsync. It marks the capture stopping so
    /// packets are discarded, then sends STOP_STREAM and waits until Finish completes Closed. The
    /// deadline is linked to the share's connection token plus stopTimeout.
    /// </summary>
    private async Task StopCoreAsync(Capture capture)
    {
        lock (gate)
        {
            // A capture already finished by a close proof or a disconnect needs no stop message.
            if (capture.Finished) return;
            capture.StopRequested = true;
            capture.Entry.State = AudioInputSourceState.Stopping;
        }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(capture.Entry.Share.Token);
        deadline.CancelAfter(stopTimeout);
        try
        {
            await capture.Entry.Share.Connection.SendControlAsync(new
            {
                type = "STOP_STREAM",
                streamId = capture.Entry.Share.StreamId,
                reason = "desktop_stop"
            }, deadline.Token).ConfigureAwait(false);
            await capture.Closed.Task.WaitAsync(deadline.Token).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            var uncertainty = new AudioInputCleanupUncertainException(
                "Chưa xác nhận đóng Chrome capture; hãy khởi động lại ứng dụng.", error);
            lock (gate)
            {
                // If a close proof finished the capture before this lock was taken, the stop
                // succeeded despite the failure and returns normally.
                if (capture.Entry.RemoteClosed && capture.Finished) return;
                uncertain = true;
                capture.Entry.State = AudioInputSourceState.Faulted;
                capture.Entry.Failure = "CLEANUP_UNCERTAIN";
                capture.Entry.Share.Producer?.ReportCleanupFailure();
                capture.Fanout.Dispose();
                capture.Ended.TrySetException(uncertainty);
            }
            throw uncertainty;
        }
    }

    /// <summary>
    /// Requires a string field no longer than maximum with no control characters. It throws
    /// CONTROL_FIELD_INVALID otherwise.
    /// </summary>
    private static string Text(JsonElement element, string name, int maximum)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String ||
            value.GetString() is not { } text || text.Length > maximum || text.Any(char.IsControl))
            throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");
        return text;
    }

    /// <summary>
    /// Accepts titles of up to 512 characters, keeps the first 256, replaces control characters
    /// with spaces and trims. A title that ends up empty becomes "Tab Chrome".
    /// </summary>
    private static string Title(JsonElement element)
    {
        if (!element.TryGetProperty("title", out var value) || value.ValueKind != JsonValueKind.String ||
            value.GetString() is not { Length: <= 512 } title)
            throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");
        string sanitized = new string(title.Take(256).Select(character => char.IsControl(character) ? ' ' : character).ToArray()).Trim();
        return sanitized.Length == 0 ? "Tab Chrome" : sanitized;
    }
    /// <summary>
    /// Only the hyphenated 36-character "D" form is accepted, and the all-zero GUID is rejected.
    /// </summary>
    private static Guid Id(JsonElement element, string name)
    {
        if (!Guid.TryParseExact(
            Text(element, name, 36),
            "D",
            out var value) ||
            value == Guid.Empty)
            throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");
        return value;
    }
    /// <summary>
    /// Accepts only a JSON number that fits Int32 and is not negative.
    /// </summary>
    private static int Integer(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt32(out int number) || number < 0)
            throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");
        return number;
    }

    /// <summary>
    /// Only literal true or false. Strings, numbers and null are rejected.
    /// </summary>
    private static bool Boolean(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) ||
            value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");
        return value.GetBoolean();
    }

    /// <summary>
    /// A whole number from 0 to maximum inclusive.
    /// </summary>
    private static long Counter(JsonElement element, string name, long maximum)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number ||
            !value.TryGetInt64(out long number) || number < 0 || number > maximum)
            throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");
        return number;
    }

    /// <summary>
    /// An absent field or JSON null yields null. Any other value must be a valid non-negative
    /// counter.
    /// </summary>
    private static long? OptionalCounter(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? Counter(element, name, long.MaxValue)
            : null;

    /// <summary>
    /// An absent field or JSON null yields null. Otherwise the value must be a finite number within
    /// the inclusive range, so NaN and infinities are rejected.
    /// </summary>
    private static double? OptionalNumber(
        JsonElement element,
        string name,
        double minimum,
        double maximum)
    {
        if (!element.TryGetProperty(name, out var property) ||
            property.ValueKind == JsonValueKind.Null)
            return null;
        if (property.ValueKind != JsonValueKind.Number ||
            !property.TryGetDouble(out double value) ||
            !double.IsFinite(value) ||
            value < minimum ||
            value > maximum)
            throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");
        return value;
    }

    /// <summary>
    /// Asks the connection that lists this tab to capture it, then waits up to 10 s for
    /// TAB_CAPTURE_RESULT. READY is only accepted once that tab's share is configured and Ready, so
    /// the returned descriptor describes a usable share. On any failure the request is cancelled
    /// and the error rethrown.
    /// </summary>
    public async Task<AudioInputSourceDescriptor> RequestTabCaptureAsync(
        AudioInputSelection selection,
        bool originalAudio = true,
        CancellationToken token = default)
    {
        selection.Validate();
        token.ThrowIfCancellationRequested();
        TabCaptureRequest activeRequest;
        lock (gate)
        {
            // Starts only from a fully idle hub: no request, capture, drained capture, offer or
            // live entry.
            if (selection.Type != AudioInputSourceType.ChromeTab || sharingClosed ||
                uncertain || tabCaptureRequest is not null || active is not null ||
                completedCapture is not null || pending is not null ||
                entry is { RemoteClosed: false })
                throw new InvalidOperationException("Nguồn Chrome đang bận hoặc chưa đóng.");
            // The tab must appear in a live directory. The connection that published that
            // directory is the one asked to capture it.
            var promoted = directories.FirstOrDefault(pair =>
                LiveDirectory(pair.Key, pair.Value) &&
                pair.Value.BySource.ContainsKey(selection.SourceId));
            if (promoted.Value is null)
                throw new InvalidOperationException("Tab đã đóng hoặc thay đổi. Hãy chọn lại tab.");
            activeRequest = new TabCaptureRequest(
                connections[promoted.Key].Connection,
                promoted.Value.BySource[selection.SourceId]);
            tabCaptureRequest = activeRequest;
        }
        try
        {
            ChromeTabIdentity tab = activeRequest.Tab.Identity;
            await activeRequest.Connection.SendControlAsync(new
            {
                type = "CAPTURE_TAB",
                requestId = activeRequest.Id,
                browserInstanceId = tab.BrowserInstanceId,
                windowId = tab.WindowId,
                tabId = tab.TabId,
                tabNonce = tab.TabNonce,
                originalAudio
            }, token).ConfigureAwait(false);
            // READY, FAILED, CANCELLED or GRANT_REQUIRED arrive through
            // HandleCaptureRequestResult. A disconnect faults the task with an IOException.
            string result = await activeRequest.Result.Task
                .WaitAsync(TimeSpan.FromSeconds(10), token)
                .ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            lock (gate)
            {
                // GRANT_REQUIRED gets its own exception type. The catch below still cancels the
                // request with Chrome first.
                if (!activeRequest.CancelRequested && result == "GRANT_REQUIRED")
                    throw new ChromeTabGrantRequiredException();
                if (activeRequest.CancelRequested || result != "READY")
                    throw new InvalidOperationException("Chrome chưa thu được tab đã chọn.");
                if (ReferenceEquals(tabCaptureRequest, activeRequest))
                    tabCaptureRequest = null;
                return Descriptor(selection);
            }
        }
        catch
        {
            // If the cancel itself cannot be confirmed, its cleanup-uncertain exception propagates
            // in place of the original error.
            await CancelTabCaptureAsync(activeRequest).ConfigureAwait(false);
            throw;
        }
        finally
        {
            // Under uncertainty the request is left in place, so tabCaptureRequest keeps blocking
            // new offers and captures.
            lock (gate)
                if (!uncertain && ReferenceEquals(tabCaptureRequest, activeRequest))
                    tabCaptureRequest = null;
        }
    }

    /// <summary>
    /// Marks the request cancelled so MatchesRequestedCapture stops matching it and a late READY is
    /// ignored. The cancel exchange starts only once, and repeat calls share its task.
    /// </summary>
    private Task CancelTabCaptureAsync(TabCaptureRequest request)
    {
        lock (gate)
        {
            request.CancelRequested = true;
            return request.Cancelling ??= CancelTabCaptureCoreAsync(request);
        }
    }

    /// <summary>
    /// Sends CANCEL_CAPTURE_TAB and waits for Chrome's CANCELLED result within stopTimeout. The
    /// deadline is not tied to any caller token. Failure marks cleanup uncertain and reports it on
    /// the current share's lease.
    /// </summary>
    private async Task CancelTabCaptureCoreAsync(TabCaptureRequest request)
    {
        using var deadline = new CancellationTokenSource(stopTimeout);
        try
        {
            await request.Connection.SendControlAsync(new
            {
                type = "CANCEL_CAPTURE_TAB",
                requestId = request.Id
            }, deadline.Token).ConfigureAwait(false);
            await request.CancellationClosed.Task.WaitAsync(deadline.Token).ConfigureAwait(false);
            lock (gate)
                if (ReferenceEquals(tabCaptureRequest, request)) tabCaptureRequest = null;
        }
        catch (Exception error)
        {
            lock (gate)
            {
                uncertain = true;
                (pending ?? entry?.Share)?.Producer?.ReportCleanupFailure();
            }
            throw new AudioInputCleanupUncertainException("Không xác nhận được Chrome đã đóng yêu cầu thu tab.", error);
        }
    }

    /// <summary>
    /// Consumes TAB_CAPTURE_RESULT, which must contain exactly type, requestId and status. Unlike
    /// original-audio results, a result that does not match the outstanding request is a protocol
    /// error.
    /// </summary>
    private bool HandleCaptureRequestResult(
        ChromeBridgeConnection connection,
        JsonElement control)
    {
        if (Text(control, "type", 32) != "TAB_CAPTURE_RESULT") return false;
        string[] fields = control.EnumerateObject()
            .Select(field => field.Name)
            .ToArray();
        if (fields.Length != 3 ||
            fields.Distinct().Count() != 3 ||
            fields.Any(field => field is not ("type" or "requestId" or "status")))
            throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");
        Guid requestId = Id(control, "requestId");
        string status = Text(control, "status", 16);
        lock (gate)
        {
            TabCaptureRequest? request = tabCaptureRequest;
            bool result = request is not null &&
                request.Id == requestId &&
                ReferenceEquals(request.Connection, connection) &&
                status is "READY" or "FAILED" or "CANCELLED" or "GRANT_REQUIRED";
            if (!result) throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");
            Entry? stream = entry;
            // READY is only believable if this connection's entry is for the requested tab.
            bool previousStreamMatches = stream is not null &&
                ReferenceEquals(stream.Share.Connection, connection) &&
                stream.Selection == request!.Tab.Selection;
            if (status == "READY")
            {
                // READY before STREAM_CONFIG has produced a Ready entry is rejected. After a
                // cancel, READY is swallowed because the cancel path owns the request.
                if (!previousStreamMatches || entry is not { RemoteClosed: false,
                        State: AudioInputSourceState.Ready })
                    throw new ChromeBridgeProtocolException("STREAM_NOT_CONFIGURED");
                if (request!.CancelRequested) return true;
                request.Result.TrySetResult(status);
                return true;
            }
            // A non-READY status is accepted only once Chrome left no pending offer, live entry or
            // capture. CANCELLED is accepted only in reply to a cancel.
            if (pending is not null ||
                entry is not null and not { RemoteClosed: true } ||
                active is not null ||
                (status == "CANCELLED" && !request!.CancelRequested))
                throw new ChromeBridgeProtocolException(
                    "STREAM_CLOSE_UNCONFIRMED");
            request!.Result.TrySetResult(status);
            // CANCELLED also confirms the cancel that CancelTabCaptureCoreAsync is waiting for.
            if (status == "CANCELLED") request.CancellationClosed.TrySetResult();
        }
        return true;
    }

    /// <summary>
    /// Refreshes tab lists only from live connections whose extension version parses as at least
    /// 1.0.28. For example, "1.0.9" parses to 1.0.9, which is below 1.0.28, so that connection is
    /// skipped.
    /// </summary>
    public Task RefreshDirectoryAsync(CancellationToken token = default)
    {
        ChromeBridgeConnection[] peers;
        lock (gate)
            peers = connections.Values
                .Where(peer => !peer.Token.IsCancellationRequested &&
                    Version.TryParse(
                        peer.Connection.ExtensionVersion,
                        out var version) &&
                    version >= new Version(1, 0, 28))
                .Select(peer => peer.Connection)
                .ToArray();
        return Task.WhenAll(peers.Select(peer => RefreshDirectoryPeerAsync(peer, token)));
    }

    /// <summary>
    /// The first caller for a connection sends REFRESH_TAB_LIST and waits up to 5 s for the
    /// matching TAB_LIST_END. Later callers share that wait under their own tokens. A connection no
    /// longer registered is skipped.
    /// </summary>
    private async Task RefreshDirectoryPeerAsync(
        ChromeBridgeConnection peer,
        CancellationToken token)
    {
        DirectoryRefresh request;
        bool initiator;
        lock (gate)
        {
            if (!connections.ContainsKey(peer.ConnectionId)) return;
            initiator = !directoryRefreshes.TryGetValue(peer.ConnectionId, out request!);
            if (initiator)
                directoryRefreshes[peer.ConnectionId] = request = new();
        }
        if (!initiator)
        {
            // A joiner does not resend the request. It only waits for the initiator's outcome.
            await request.Result.Task.WaitAsync(token).ConfigureAwait(false);
            return;
        }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            await peer.SendControlAsync(new
            {
                type = "REFRESH_TAB_LIST",
                requestId = request.Id
            }, deadline.Token).ConfigureAwait(false);
            await request.Result.Task.WaitAsync(deadline.Token).ConfigureAwait(false);
        }
        catch
        {
            // Any failure of the initiator, including a timeout, cancels the shared task, so
            // joiners see cancellation rather than hang.
            request.Result.TrySetCanceled();
            throw;
        }
        finally
        {
            // Only this refresh is removed, so a newer refresh for the same connection stays
            // registered.
            lock (gate)
                if (directoryRefreshes.TryGetValue(
                        peer.ConnectionId,
                        out var current) && ReferenceEquals(current, request))
                    directoryRefreshes.Remove(peer.ConnectionId);
        }
    }

    /// <summary>
    /// True when a live directory still lists the tab and it is not marked closed.
    /// </summary>
    public bool IsTabListed(AudioInputSelection selection)
    {
        selection.Validate();
        lock (gate)
            return selection.Type == AudioInputSourceType.ChromeTab &&
                FindDirectoryTab(selection) is not null;
    }

    /// <summary>
    /// Lists every open tab from live directories. The current entry's selection is added even if
    /// no directory lists it, so a stopped share still shows its reason.
    /// </summary>
    public IReadOnlyList<AudioInputSourceDescriptor> DiscoverTabs()
    {
        lock (gate)
        {
            var selections = directories
                .Where(pair => LiveDirectory(pair.Key, pair.Value))
                .SelectMany(pair => pair.Value.Tabs
                    .Where(tab => !pair.Value.ClosedSources.Contains(tab.Identity.SourceId)))
                .Select(tab => tab.Selection)
                .ToList();
            if (entry is not null && !selections.Contains(entry.Selection))
                selections.Add(entry.Selection);
            return selections.Select(Descriptor).ToArray();
        }
    }

    /// <summary>
    /// A directory counts only for 20 s after publication, while its connection is live and the hub
    /// is open and certain.
    /// </summary>
    private bool LiveDirectory(Guid connectionId, DirectorySnapshot directory) =>
        !sharingClosed &&
        !uncertain &&
        connections.TryGetValue(connectionId, out var peer) &&
        !peer.Token.IsCancellationRequested &&
        clock.GetElapsedTime(directory.Published) < DirectoryLifetime;
    /// <summary>
    /// Callers hold gate. A tab whose share ended with TAB_CLOSED is never offered, even if a
    /// directory still lists it.
    /// </summary>
    private ChromeDirectoryTab? FindDirectoryTab(AudioInputSelection selection)
    {
        if (IsTabClosed(selection)) return null;
        foreach (var directory in directories)
            if (LiveDirectory(directory.Key, directory.Value) &&
                !directory.Value.ClosedSources.Contains(selection.SourceId) &&
                directory.Value.BySource.TryGetValue(selection.SourceId, out var tab))
                return tab;
        return null;
    }
    /// <summary>
    /// Marks the tab closed in every directory listing it, live or not. The marks survive into
    /// later lists that still include it.
    /// </summary>
    private void MarkDirectoryTabClosed(AudioInputSelection selection)
    {
        foreach (var directory in directories.Values)
            if (directory.BySource.ContainsKey(selection.SourceId))
                directory.ClosedSources.Add(selection.SourceId);
    }

    /// <summary>
    /// Assembles tab lists from TAB_LIST_BEGIN, then pages numbered from 0, then TAB_LIST_END, each
    /// with an exact field set. Other types return false. Every failure is a protocol error, and a
    /// list must finish within 5 s of BEGIN.
    /// </summary>
    private bool HandleDirectoryControl(
        ChromeBridgeConnection connection,
        JsonElement control,
        CancellationToken token)
    {
        string type = Text(control, "type", 32);
        if (type is not ("TAB_LIST_BEGIN" or "TAB_LIST_PAGE" or "TAB_LIST_END"))
            return false;
        string[] fields = type switch
        {
            "TAB_LIST_BEGIN" => control.TryGetProperty("requestId", out _)
                ? ["type", "snapshotId", "browserInstanceId", "count", "requestId"]
                : ["type", "snapshotId", "browserInstanceId", "count"],
            "TAB_LIST_PAGE" => ["type", "snapshotId", "page", "tabs"],
            _ => ["type", "snapshotId"]
        };
        string[] actual = control.EnumerateObject()
            .Select(property => property.Name)
            .ToArray();
        if (actual.Length != fields.Length ||
            actual.Distinct().Count() != fields.Length ||
            actual.Any(name => !fields.Contains(name)))
            throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");
        lock (gate)
        {
            // Checked inside the lock so a cancelled session cannot publish a directory after its
            // cancellation.
            token.ThrowIfCancellationRequested();
            if (!connections.TryGetValue(connection.ConnectionId, out var peer) ||
                peer.Token.IsCancellationRequested)
                throw new ChromeBridgeProtocolException("SOURCE_BUSY");
            Guid snapshotId = Id(control, "snapshotId");
            if (type == "TAB_LIST_BEGIN")
            {
                Guid browser = Id(control, "browserInstanceId");
                int count = Integer(control, "count");
                // At most 128 tabs. A browser instance may have only one live publisher, so a
                // second connection cannot shadow another's list.
                if (count > 128 || directories.Any(pair =>
                        pair.Key != connection.ConnectionId &&
                        pair.Value.BrowserId == browser &&
                        LiveDirectory(pair.Key, pair.Value)))
                    throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");
                // BEGIN always starts a new draft and discards any unfinished one. The optional
                // requestId ties the list to a refresh.
                directoryDrafts[connection.ConnectionId] = new(
                    snapshotId,
                    browser,
                    count,
                    clock.GetTimestamp())
                { RefreshRequestId = control.TryGetProperty(
                        "requestId",
                        out _)
                    ? Id(control, "requestId")
                    : null };
                return true;
            }
            if (!directoryDrafts.TryGetValue(
                    connection.ConnectionId,
                    out var draft) ||
                draft.SnapshotId != snapshotId ||
                clock.GetElapsedTime(draft.Started) >= TimeSpan.FromSeconds(5))
                throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");
            if (type == "TAB_LIST_PAGE")
            {
                int page = Integer(control, "page");
                // Pages must arrive in order with 1–8 tabs each and not exceed the announced
                // count. For example, a count of 20 needs pages 0, 1 and 2, such as 8, 8 and 4
                // tabs.
                if (page != draft.NextPage ||
                    !control.TryGetProperty("tabs", out var tabs) ||
                    tabs.ValueKind != JsonValueKind.Array ||
                    tabs.GetArrayLength() is < 1 or > 8 ||
                    draft.Tabs.Count + tabs.GetArrayLength() > draft.Count)
                    throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");
                var pageTabs = new List<ChromeDirectoryTab>();
                foreach (JsonElement element in tabs.EnumerateArray())
                {
                    string[] tabFields = element.ValueKind == JsonValueKind.Object
                        ? [.. element.EnumerateObject().Select(property => property.Name)]
                        : [];
                    int tabCount = tabFields.Length;
                    // Each tab has exactly tabId, windowId, tabNonce and title, plus an optional
                    // audioState.
                    if (tabCount is not (4 or 5) ||
                        tabFields.Distinct().Count() != tabFields.Length ||
                        tabFields.Any(name => name is not
                            ("tabId" or "windowId" or "tabNonce" or "title" or "audioState")))
                        throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");
                    // Tabs take the browser id from BEGIN, not from the page.
                    var identity = new ChromeTabIdentity(
                        draft.BrowserId,
                        Integer(element, "windowId"),
                        Integer(element, "tabId"),
                        Id(element, "tabNonce"));
                    string title = Text(element, "title", 96);
                    // Tab ids must be unique across the whole snapshot, including earlier pages.
                    if (draft.Tabs.Concat(pageTabs)
                        .Any(previous => previous.Identity.TabId == identity.TabId))
                        throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");
                    AudioInputPlaybackActivity activity = element.TryGetProperty(
                        "audioState",
                        out _)
                        ? Text(element, "audioState", 16) switch
                        {
                            "playing" => AudioInputPlaybackActivity.Playing,
                            "silent" => AudioInputPlaybackActivity.Silent,
                            "muted" => AudioInputPlaybackActivity.Muted,
                            "unknown" => AudioInputPlaybackActivity.Unknown,
                            _ => throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID")
                        }
                        : AudioInputPlaybackActivity.Unknown;
                    pageTabs.Add(new(
                        identity,
                        string.IsNullOrWhiteSpace(title) ? "Tab Chrome" : title)
                    { PlaybackActivity = activity });
                }
                draft.Tabs.AddRange(pageTabs);
                draft.NextPage++;
                return true;
            }
            // END requires exactly the announced number of tabs. A count of 0 is completed by END
            // alone, since a page cannot be empty.
            if (draft.Tabs.Count != draft.Count ||
                directories.Any(pair =>
                    pair.Key != connection.ConnectionId &&
                    pair.Value.BrowserId == draft.BrowserId &&
                    LiveDirectory(pair.Key, pair.Value)))
                throw new ChromeBridgeProtocolException("CONTROL_FIELD_INVALID");
            var accepted = new DirectorySnapshot(
                draft.BrowserId,
                draft.Tabs.ToArray(),
                clock.GetTimestamp());
            // Closed marks carry over only for tabs the new list still includes.
            if (directories.TryGetValue(
                    connection.ConnectionId,
                    out var previousSnapshot))
                accepted.ClosedSources.UnionWith(
                    previousSnapshot.ClosedSources
                        .Where(accepted.BySource.ContainsKey));
            // Tabs of a share Chrome reported as tab-closed stay hidden in the new list.
            foreach (ChromeDirectoryTab tab in accepted.Tabs)
                if (IsTabClosed(tab.Selection))
                    accepted.ClosedSources.Add(tab.Identity.SourceId);
            directories[connection.ConnectionId] = accepted;
            directoryDrafts.Remove(connection.ConnectionId);
            // Completes the refresh only if this list answers the refresh currently waiting on
            // this connection.
            if (directoryRefreshes.TryGetValue(
                    connection.ConnectionId,
                    out var refresh) && refresh.Id == draft.RefreshRequestId)
                refresh.Result.TrySetResult();
        }
        return true;
    }
    private static readonly TimeSpan DirectoryLifetime = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Continuations run asynchronously because Result is completed under gate, and awaiting code
    /// must not run inline while the lock is held.
    /// </summary>
    private sealed record OriginalAudioRequest(Entry Entry, bool Enabled)
    {
        public Guid Id { get; } = Guid.NewGuid();
        public TaskCompletionSource<bool> Result { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// The offer created on START_STREAM. It becomes entry.Share after STREAM_CONFIG and carries
    /// the lease, close proof and stop task for the share's whole life.
    /// </summary>
    private sealed record Pending(
        ChromeBridgeConnection Connection,
        CancellationToken Token,
        ChromeTabIdentity Tab,
        string Title,
        Guid BrowserCaptureId,
        Guid StreamId,
        long Started)
    {
        /// <summary>
        /// Completed by a close proof. Faulted by DisconnectedAsync when no proof can arrive any
        /// more.
        /// </summary>
        public TaskCompletionSource Closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource AllowanceSent =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// The shared idle-close task, so each CloseProducerAsync call awaits the same close.
        /// </summary>
        public Task? Stopping;
        public bool RemoteClosed;
        public IAudioInputProducerLease? Producer;
        public bool UserInitiated;
        public string? SiteLabel;
        public Guid? CaptureOwnerId;
    }

    /// <summary>
    /// A configured share with its format, state and per-packet statistics. Fields are read and
    /// written under gate.
    /// </summary>
    private sealed class Entry
    {
        public Entry(Pending share, PcmFormat format)
        {
            Share = share;
            Format = format;
            Title = string.IsNullOrWhiteSpace(share.Title) ? "Tab Chrome" : share.Title;
            State = AudioInputSourceState.Ready;
            // -1 means no packet yet, which disables the ordering and gap checks for the first
            // packet.
            PreviousSequence = -1;
            BridgeLatency = new();
            ClockSkew = new();
        }
        public Pending Share;
        public PcmFormat Format;
        public string Title;
        /// <summary>
        /// Derived from the share's StreamId, so each new share yields a new identity that older
        /// descriptors cannot match.
        /// </summary>
        public string CaptureIdentity => "chrome-capture:" +
            Share.StreamId.ToString("N");
        public AudioInputSourceState State;
        public long Received;
        public long IdleDiscarded;
        public long Reordered;
        public long Missing;
        public long PreviousSequence, NextSample;
        public long LastReceive;
        public double PreviousBrowserTime;
        public double Jitter;
        public double Level;
        public long LastLevel;
        public long LastAudible;
        public long FirstReceive;
        public bool HeardAudio;
        public AudioInputSelection Selection => new(
            AudioInputSourceType.ChromeTab,
            Share.Tab.SourceId,
            AudioSourceProcessingProfile.Digital);
        public long ClientBuffered;
        public long ClientDropped;
        public readonly ChromeBridgeLatencyMeasurements BridgeLatency;
        public readonly ChromeClockSkewMeasurements ClockSkew;
        public double? Rtt;
        public double? Offset;
        public double? ClockSyncAge;
        public double? AudioClockOffsetDrift;
        public double? WorkletToClientEstimate;
        public double? WorkletObservationAge;
        public long? ClientHealthTimestamp;
        public long? ClientCaptured;
        public long? ClientSent;
        public string? ContextState;
        public bool? TrackLive;
        public bool? OriginalAudio;
        public bool RemoteClosed;
        public string? Failure;
    }

    /// <summary>
    /// The consumer session for one entry. It has its own StreamId and generation for the frames it
    /// publishes, and a fanout with one attached queue.
    /// </summary>
    private sealed class Capture : IAudioCaptureSession
    {
        private readonly ChromeTabAudioSourceHub hub;
        public Entry Entry;
        public AudioGeneration Generation;
        public Guid StreamId { get; } = Guid.NewGuid();
        public bool StopRequested, Finished;
        public long? FirstSequence, FirstSample;
        public AudioFanout Fanout;
        public AudioRouteQueue Frames { get; }
        public PcmFormat Format => Entry.Format;
        public TaskCompletionSource Closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task Completion => Ended.Task;
        private Task? stopping;
        /// <summary>
        /// Returns the health snapshot together with latency and clock-skew estimates, all taken
        /// under gate at the current master-clock time.
        /// </summary>
        public ChromeAudioSourceHealthSnapshot ChromeHealth
        {
            get
            {
                lock (hub.gate)
                {
                    ChromeAudioSourceHealthSnapshot value = ChromeTabAudioSourceHub
                        .HealthReport(Entry, StreamId, Generation);
                    return value with
                    {
                        BridgeLatencyEstimate = Entry.BridgeLatency.Snapshot(
                            value,
                            AudioMasterClock.Instance.GetTimestamp(),
                            AudioMasterClock.Instance.Frequency),
                        ClockSkewEstimate = Entry.ClockSkew.Snapshot(
                            value,
                            AudioMasterClock.Instance.GetTimestamp(),
                            AudioMasterClock.Instance.Frequency)
                    };
                }
            }
        }
        public Capture(ChromeTabAudioSourceHub hub, Entry entry, AudioGeneration generation, TimeSpan queueDuration)
        {
            this.hub = hub;
            Entry = entry;
            Generation = generation;
            Fanout = new(StreamId, generation);
            // The attached queue uses the hub's queueDuration and drops the oldest audio when
            // full, so a slow reader loses old frames rather than blocking AudioAsync.
            Frames = Fanout.Attach(
                Guid.NewGuid(),
                1024 * 1024,
                queueDuration,
                AudioQueueOverflowPolicy.DropOldest);
        }
        /// <summary>
        /// Every call shares one stop. The token only bounds the caller's wait.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken = default)
        {
            lock (hub.gate) return (stopping ??= hub.StopCoreAsync(this)).WaitAsync(cancellationToken);
        }
        /// <summary>
        /// Consumers are cut off first and a drained capture stops blocking new shares. The stop
        /// then returns at once if the capture already finished.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            lock (hub.gate)
            {
                Fanout.Dispose();
                if (ReferenceEquals(hub.completedCapture, this)) hub.completedCapture = null;
            }
            await StopAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// One desktop CAPTURE_TAB attempt. Result receives Chrome's status, and CancellationClosed is
    /// completed by a CANCELLED reply after a cancel.
    /// </summary>
    private sealed class TabCaptureRequest
    {
        public Guid Id = Guid.NewGuid();
        public ChromeBridgeConnection Connection;
        public ChromeDirectoryTab Tab;
        public TaskCompletionSource<string> Result =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource CancellationClosed =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool CancelRequested;
        public Task? Cancelling;
        public TabCaptureRequest(ChromeBridgeConnection connection, ChromeDirectoryTab tab)
        {
            Connection = connection;
            Tab = tab;
        }
    }

    /// <summary>
    /// A published tab list indexed by source id with ordinal comparison. ClosedSources hides tabs
    /// whose share ended with the tab closing.
    /// </summary>
    private sealed record DirectorySnapshot(
        Guid BrowserId,
        ChromeDirectoryTab[] Tabs,
        long Published)
    {
        public Dictionary<string, ChromeDirectoryTab> BySource { get; } =
            Tabs.ToDictionary(tab => tab.Identity.SourceId, StringComparer.Ordinal);
        public HashSet<string> ClosedSources { get; } =
            new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Tab list under construction. NextPage is the page number expected next, and Started is the
    /// timestamp that bounds the 5-second window.
    /// </summary>
    private sealed class DirectoryDraft(
        Guid snapshotId,
        Guid browserId,
        int count,
        long started)
    {
        public Guid SnapshotId = snapshotId;
        public Guid BrowserId = browserId;
        public int Count = count;
        public List<ChromeDirectoryTab> Tabs = [];
        public int NextPage;
        public Guid? RefreshRequestId;
        public long Started = started;
    }
    /// <summary>
    /// Id is sent as REFRESH_TAB_LIST's requestId and must return in TAB_LIST_BEGIN for the
    /// matching TAB_LIST_END to complete Result.
    /// </summary>
    private sealed class DirectoryRefresh
    {
        public Guid Id = Guid.NewGuid();
        public TaskCompletionSource Result = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
