/*
 * Coordinates one audio input at a time, with all shared state guarded by `gate`. The normal path
 * is Select (a revision-numbered snapshot), then Reserve or ReserveSession, optionally
 * PrepareProcessing, then OpenCaptureAsync, which yields a CaptureLease whose CreateOutput builds
 * the processing stream. Disposing the lease releases the capture, and disposing the reservation
 * handles releases the source. A Chrome producer reservation can hold a source from outside, and
 * every other selection is then reported as unable to capture. Once any cleanup fails,
 * `cleanupUncertain` is set and nothing here clears it, so selection, reservation and capture keep
 * refusing.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace LiveTranslate.Core;

public sealed class AudioInputRouter
{
    public const int MaxActiveAudioInputs = 1;
    private readonly object gate = new();
    private readonly IAudioInputSourceCatalog[] catalogs;
    /// <summary>
    /// Snapshots are compared by equality throughout, and each new snapshot carries a higher
    /// revision, so replacing this one makes every older snapshot stale.
    /// </summary>
    private AudioInputSelectionSnapshot selected;
    /// <summary>
    /// Incremented by Select and by a Chrome reshare whose capture identity changed; never reset.
    /// </summary>
    private long revision;
    /// <summary>
    /// True from the moment OpenCaptureCoreAsync claims the source until Release; if a cleanup
    /// fails it stays true.
    /// </summary>
    private bool owned;
    /// <summary>
    /// Sticky: set by MarkCleanupUncertain, RetainUnprocessedFrontEnd and
    /// ProducerReservation.ReportCleanupFailure, and never cleared.
    /// </summary>
    private bool cleanupUncertain;
    /// <summary>
    /// Set while PrepareProcessing builds a front end, so capture startup, producer reservation and
    /// reservation disposal wait their turn.
    /// </summary>
    private bool preparingProcessing;
    /// <summary>
    /// The lease that CreateOutput checks callers against by reference; set only after startup
    /// fully succeeds.
    /// </summary>
    private CaptureLease activeCapture;
    /// <summary>
    /// Keeps a front end whose Dispose threw, so it is still referenced; only one such front end
    /// can be held.
    /// </summary>
    private IQuickAudioFrontEnd retainedUnprocessedFrontEnd;
    /// <summary>
    /// The root Reservation; session consumers point at it through Root.
    /// </summary>
    private Reservation reservation;
    /// <summary>
    /// An external Chrome producer; while set, capture of any other selection is refused.
    /// </summary>
    private ProducerReservation producer;

    public bool HasExternalProducer { get { lock (gate) return producer is not null; } }

    /// <summary>
    /// Returns null rather than throwing when the router is busy. Because the conditional binds
    /// looser than ||, an idle router (no reservation) succeeds only if allowIdle is set. With a
    /// reservation, it needs allowPaused, a claimed session whose paused Chrome capture was
    /// confirmed closed, and the same selection.
    /// </summary>
    public ProducerReservation TryReserveChromeProducer(AudioInputSelection selection, bool allowIdle, bool allowPaused)
    {
        selection.Validate();
        if (selection.Type != AudioInputSourceType.ChromeTab)
            throw new ArgumentException("Producer bên ngoài phải là nguồn Chrome.");
        lock (gate)
        {
            if (cleanupUncertain || owned || preparingProcessing || producer is not null) return null;
            if (reservation is null ? !allowIdle : !allowPaused
                || !reservation.IsChromeReshareAllowed || reservation.Selection.Source.Selection != selection)
                return null;
            return producer = new(this, selection);
        }
    }

    /// <summary>
    /// Callers hold `gate`; this refuses a selection that differs from the one the Chrome producer
    /// holds.
    /// </summary>
    private void ValidateProducerSelection(AudioInputSelection selection)
    {
        if (producer is not null && producer.Selection != selection)
            throw new InvalidOperationException("Chrome đang giữ nguồn âm thanh. Dừng chia sẻ trước khi dùng nguồn khác.");
    }

    /// <summary>
    /// Requires at least one catalog and at most one catalog per source type, so Catalog's
    /// SingleOrDefault finds a unique match whenever Supports answers consistently.
    /// </summary>
    public AudioInputRouter(IEnumerable<IAudioInputSourceCatalog> catalogs)
    {
        this.catalogs = catalogs.ToArray();
        if (this.catalogs.Length == 0) throw new ArgumentException("Cần ít nhất một catalog nguồn âm thanh.");
        foreach (var type in Enum.GetValues<AudioInputSourceType>())
        {
            var count = this.catalogs.Count(catalog => catalog.Supports(type));
            if (count > 1) throw new ArgumentException("Mỗi loại nguồn chỉ được có một catalog.");
        }
    }
    public AudioInputSelectionSnapshot SelectedSource { get { lock (gate) return selected; } }
    public bool HasCaptureOwner { get { lock (gate) return owned; } }
    public CanonicalAudioStream Output { get { lock (gate) return activeCapture?.Output; } }
    /// <summary>
    /// Only the router's current lease is accepted, matched by reference, and only while a capture
    /// is owned and cleanup is certain. The output is built outside `gate`, under the lease's own
    /// lock.
    /// </summary>
    public CanonicalAudioStream CreateOutput(IAudioInputCaptureLease capture,
        IAudioFrameConverterFactory converters, PcmFormat format, IQuickAudioFrontEnd microphoneFrontEnd = null,
        IAudioMasterClock processingClock = null)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(converters);
        CaptureLease selectedCapture;
        lock (gate)
        {
            if (cleanupUncertain || !owned || activeCapture is null || !ReferenceEquals(activeCapture, capture))
                throw new InvalidOperationException("Capture không thuộc nguồn đang hoạt động của router.");
            selectedCapture = activeCapture;
        }
        return selectedCapture.CreateOutput(converters, format, microphoneFrontEnd, processingClock);
    }
    public bool HasSelectionReservation { get { lock (gate) return reservation is not null; } }
    public bool RequiresRestart { get { lock (gate) return cleanupUncertain; } }

    /// <summary>
    /// Gives milliseconds from the native capture timestamp to processing completion, or null when
    /// the timestamp is not trusted. Trusted means no timestamp error, and either a device QPC
    /// source or a process-loopback QPC stamp on an application or system loopback source. Example:
    /// frequency 10,000,000, timestamps 1,000,000 and 1,250,000 give 1000 × 250,000 / 10,000,000 =
    /// 25 ms.
    /// </summary>
    public double? MeasureCaptureLatency(
        AudioInputSourceDescriptor source,
        AudioInputObservation native,
        long processingCompletedTimestamp,
        long frequency)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frequency);
        var capture = native?.CaptureObservation;
        var current = capture is { TimestampError: false }
            && (capture.TimestampSource is AudioTimestampSource.DeviceQpc
                || (capture.TimestampSource is AudioTimestampSource.ProcessLoopbackQpc
                    && source?.Selection.Type is AudioInputSourceType.ApplicationLoopback
                        or AudioInputSourceType.SystemLoopback));
        // A null observation leaves current false, so the short-circuit returns null before native
        // is dereferenced. A negative timestamp, or a completion before capture, also yields null
        // rather than a negative latency.
        if (!current || native.MonotonicTimestamp < 0
            || processingCompletedTimestamp < native.MonotonicTimestamp)
            return null;
        return 1000.0 * (processingCompletedTimestamp - native.MonotonicTimestamp)
            / frequency;
    }
    public AudioInputSelectionSnapshot SelectLegacyDeviceInput(string endpointId)
        => Select(AudioInputSelection.Microphone(endpointId));

    /// <summary>
    /// The snapshot must still be current and cleanup certain. Only the Microphone profile sets the
    /// policy flag that PrepareProcessing reads as SupportsNoiseGate.
    /// </summary>
    public AudioInputProcessingPolicy GetProcessingPolicy(AudioInputSelectionSnapshot snapshot)
    {
        lock (gate)
        {
            if (selected != snapshot || cleanupUncertain)
                throw new InvalidOperationException("Nguồn âm thanh đã thay đổi hoặc chưa đóng chắc chắn.");
            return new(snapshot.Source.Selection.Profile == AudioSourceProcessingProfile.Microphone);
        }
    }

    /// <summary>
    /// Builds the optional microphone front end before capture opens, for a reservation that still
    /// owns the source. A null factory yields no front end and a default health configuration.
    /// </summary>
    public AudioInputProcessingPreparation PrepareProcessing(Reservation owner, long generation,
        IReadOnlyList<string> endpoints, IAudioPlaybackService playback, PcmFormat format,
        IQuickAudioFrontEndFactory factory)
    {
        ArgumentNullException.ThrowIfNull(owner);
        if (generation < 0)
            throw new ArgumentOutOfRangeException(nameof(generation));
        lock (gate)
        {
            // Rejects the call once a capture is owned or another preparation is running.
            // OpenCaptureCoreAsync and Reservation.Dispose refuse in turn while the flag is set.
            if (!OwnsReservation(owner) || owned || preparingProcessing)
                throw new InvalidOperationException(
                    "Chỉ chuẩn bị xử lý cho nguồn đang giữ trước khi capture mở.");
            // Serialize potentially expensive front-end construction with capture startup.
            preparingProcessing = true;
        }
        try
        {
            // Called outside the lock; it re-takes `gate` and throws if the selection changed or
            // cleanup became uncertain meanwhile.
            var policy = GetProcessingPolicy(owner.Selection);

            IQuickAudioFrontEnd frontEnd = policy.SupportsNoiseGate
                ? factory?.Create(generation, endpoints, playback, format) : null;
            try
            {
                var health = factory?.HealthConfiguration
                    ?? new AudioHealthConfiguration();
                return new(frontEnd, health);
            }
            catch
            {
                // If reading the health configuration fails, the new front end is disposed. If
                // that dispose also throws, the front end is retained and the router marked
                // uncertain, and the original error is rethrown.
                if (frontEnd is not null)
                    try { frontEnd.Dispose(); } catch { RetainUnprocessedFrontEnd(frontEnd); }
                throw;
            }
        }
        finally
        {
            // Cleared on every exit path, so a failed preparation does not block later capture
            // startup.
            lock (gate) preparingProcessing = false;
        }
    }
    public bool Supports(AudioInputSourceType type) => catalogs.Any(catalog => catalog.Supports(type));
    /// <summary>
    /// Unsupported types report unavailable with a reason instead of throwing, unlike Catalog.
    /// </summary>
    public AudioInputSourceTypeAvailability GetTypeAvailability(AudioInputSourceType type)
        => Supports(type)
            ? Catalog(type).GetTypeAvailability(type)
            : new(false, "Loại nguồn âm thanh này chưa được hỗ trợ.");
    /// <summary>
    /// Throws NotSupportedException for a type no catalog supports. A catalog without discovery
    /// yields an empty list, and every returned descriptor must validate and carry the requested
    /// type.
    /// </summary>
    public IReadOnlyList<AudioInputSourceDescriptor> Discover(AudioInputSourceType type)
    {
        var list = Catalog(type) is IAudioInputSourceDiscovery discovery
            ? discovery.Discover(type) : Array.Empty<AudioInputSourceDescriptor>();
        foreach (var source in list)
        {
            source.Validate();
            if (source.Selection.Type != type)
                throw new InvalidOperationException("Catalog discovery trả về loại nguồn khác.");
        }
        return list;
    }
    /// <summary>
    /// Microphones and input devices are the capture endpoints of the given device list, each
    /// described by its catalog; any other type is listed by its catalog's discovery. A type no
    /// catalog supports has no sources.
    /// </summary>
    public IReadOnlyList<AudioInputSourceDescriptor> Discover(AudioInputSourceType type, IReadOnlyList<AudioEndpoint> endpoints)
        => !Supports(type) ? []
            : type is AudioInputSourceType.Microphone or AudioInputSourceType.PhysicalInputDevice
            ? endpoints.Where(endpoint => endpoint.IsCapture).Select(endpoint => Describe(new AudioInputSelection(type, endpoint.Id,
                type == AudioInputSourceType.Microphone ? AudioSourceProcessingProfile.Microphone : AudioSourceProcessingProfile.LineInput))).ToArray()
            : Discover(type);
    /// <summary>
    /// True only when no capture is open or being prepared, cleanup is certain, and the held
    /// reservation is a paused ChromeTab session allowed to reshare this exact selection.
    /// </summary>
    public bool CanResharePausedChrome(AudioInputSelection selection)
    {
        lock (gate) return !owned && !preparingProcessing && !cleanupUncertain
            && reservation is { IsChromeReshareAllowed: true } paused
            && paused.Selection.Source.Selection.Type == AudioInputSourceType.ChromeTab
            && paused.Selection.Source.Selection == selection;
    }
    private IAudioInputSourceCatalog Catalog(AudioInputSourceType type)
        => catalogs.SingleOrDefault(catalog => catalog.Supports(type))
            ?? throw new NotSupportedException("Loại nguồn âm thanh này chưa được hỗ trợ.");
    /// <summary>
    /// Validates both the selection and the catalog's descriptor, and requires the catalog to echo
    /// the same selection. While a producer holds a different selection, a copy is returned with
    /// CanCapture false and a reason, so listing still works but starting does not.
    /// </summary>
    public AudioInputSourceDescriptor Describe(AudioInputSelection selection)
    {
        selection.Validate();
        var source = Catalog(selection.Type).Describe(selection);
        source.Validate();
        if (source.Selection != selection)
            throw new InvalidOperationException("Catalog trả về nguồn khác với lựa chọn.");
        lock (gate) if (producer is not null && producer.Selection != selection)
        {
            source = source with { Capabilities = source.Capabilities with
            {
                CanCapture = false, UnavailableReason =
                "Chrome đang giữ nguồn âm thanh. Dừng chia sẻ trước khi dùng nguồn khác."
            }};
        }
        return source;
    }
    /// <summary>
    /// Describe runs outside the lock because it calls the catalog. Example: at revision 4 this
    /// stores revision 5, so IsCurrent on the revision-4 snapshot then returns false.
    /// </summary>
    public AudioInputSelectionSnapshot Select(AudioInputSelection selection)
    {
        var source = Describe(selection);
        lock (gate)
        {
            ValidateProducerSelection(selection);
            if (owned || reservation is not null || cleanupUncertain)
                throw new InvalidOperationException("Dừng phiên dịch để thay đổi nguồn âm thanh.");
            return selected = new(++revision, source);
        }
    }

    public bool IsCurrent(AudioInputSelectionSnapshot snapshot)
    {
        lock (gate) return selected == snapshot && !cleanupUncertain;
    }

    /// <summary>
    /// Also called from code already holding `gate`, which works because Monitor locks are
    /// reentrant. Any handle of the held root counts, provided that handle is not disposed and the
    /// root's selection is still current.
    /// </summary>
    public bool OwnsReservation(Reservation candidate)
    {
        lock (gate) return ReferenceEquals(reservation, candidate.Root) && !candidate.Disposed
            && !cleanupUncertain && selected == candidate.Selection;
    }

    /// <summary>
    /// With an admission, an existing check reservation is reused and a session is claimed from it.
    /// Otherwise a fresh root is reserved and a session claimed. Disposing the temporary root
    /// handle then drops references from 2 to 1, so the returned consumer alone keeps the router
    /// reserved.
    /// </summary>
    public Reservation ReserveSession(
        AudioInputSelectionSnapshot snapshot,
        Reservation admission = null)
    {
        if (admission is not null)
        {
            if (!OwnsReservation(admission) || admission.Selection != snapshot)
                throw new InvalidOperationException(
                    "Admission không thuộc router hoặc lựa chọn nguồn hiện tại.");
            admission.ValidateReady();
            return admission.ClaimSession();
        }
        using var admitted = Reserve(snapshot);
        return admitted.ClaimSession();
    }

    /// <summary>
    /// Readiness is checked before taking the lock because it calls the catalog; the snapshot is
    /// re-checked against `selected` under the lock.
    /// </summary>
    public Reservation Reserve(AudioInputSelectionSnapshot snapshot)
    {
        ValidateReady(snapshot);
        lock (gate)
        {
            ValidateProducerSelection(snapshot.Source.Selection);
            if (cleanupUncertain || owned || reservation is not null)
                throw new InvalidOperationException(
                    "Một phiên hoặc kiểm tra đang giữ nguồn âm thanh.");
            if (selected != snapshot)
                throw new InvalidOperationException("Lựa chọn nguồn âm thanh đã thay đổi.");
            return reservation = new(this, snapshot);
        }
    }

    /// <summary>
    /// Re-describes the source and requires the same capture identity and a startable capability
    /// set. During capture startup, failures become AudioInputUnsupportedException for an
    /// unavailable loopback type and IOException otherwise. Outside startup they stay
    /// InvalidOperationException.
    /// </summary>
    private AudioInputSourceDescriptor ValidateReady(
        AudioInputSelectionSnapshot snapshot,
        bool captureStartup = false)
    {
        Exception ReadinessFailure(string message)
        {
            var inner = new InvalidOperationException(message);
            if (!captureStartup)
                return inner;
            return snapshot.Source.Selection.Type is AudioInputSourceType.ApplicationLoopback
                    or AudioInputSourceType.SystemLoopback
                && !GetTypeAvailability(snapshot.Source.Selection.Type).Available
                    ? new AudioInputUnsupportedException(
                        snapshot.Source.Selection.Type, message, inner)
                    : new IOException(message, inner);
        }
        var source = Describe(snapshot.Source.Selection);
        if (source.CaptureIdentity != snapshot.Source.CaptureIdentity)
            throw ReadinessFailure("Capture session của nguồn đã thay đổi; hãy chọn lại nguồn âm thanh.");
        if (!source.Capabilities.CanStart(source.Selection.Type))
            throw ReadinessFailure("Nguồn âm thanh chưa sẵn sàng."
                + (source.Capabilities.UnavailableReason is null ? "" : " " + source.Capabilities.UnavailableReason));
        return source;
    }

    /// <summary>
    /// With no owner, this succeeds only while no reservation is held.
    /// </summary>
    public Task<IAudioInputCaptureLease> OpenCaptureAsync(AudioInputSelectionSnapshot snapshot,
        AudioGeneration generation, CancellationToken cancellationToken = default)
        => OpenCaptureCoreAsync(snapshot, generation, cancellationToken, null);

    private async Task<IAudioInputCaptureLease> OpenCaptureCoreAsync(AudioInputSelectionSnapshot snapshot,
        AudioGeneration generation, CancellationToken cancellationToken, Reservation owner)
    {
        if (generation.Session < 0 || generation.Stream < 0)
            throw new ArgumentOutOfRangeException(nameof(generation));
        cancellationToken.ThrowIfCancellationRequested();
        lock (gate)
        {
            ValidateProducerSelection(snapshot.Source.Selection);
            if (cleanupUncertain)
                throw new InvalidOperationException("Chưa xác nhận đóng nguồn âm thanh; hãy khởi động lại ứng dụng.");
            if (selected != snapshot)
                throw new InvalidOperationException("Nguồn âm thanh đã thay đổi; hãy kiểm tra lại trước khi bắt đầu.");
            // Without an owner, any held reservation blocks; with an owner, that owner must still
            // hold the source.
            if (owner is null
                ? reservation is not null
                : !OwnsReservation(owner))
                throw new InvalidOperationException(
                    "Nguồn âm thanh đang được phiên khác giữ hoặc reservation đã đóng.");
            if (owned || preparingProcessing)
                throw new InvalidOperationException("Một nguồn âm thanh đang được sử dụng hoặc chuẩn bị xử lý.");
            // Resuming revokes Chrome reshare permission before `owned` claims the source, so
            // producers and reshares are refused from here on.
            owner?.BeginResume();
            owned = true;
        }

        IAudioCaptureSession capture = null;
        try
        {
            // Readiness is re-checked after claiming, since the source may have changed between
            // Reserve and this call.
            var source = ValidateReady(snapshot, captureStartup: true);
            var descriptor = Catalog(source.Selection.Type).Create(source);
            if (descriptor.Descriptor != source)
                throw new InvalidOperationException("Source factory trả về nguồn khác.");
            capture = await descriptor.StartAsync(generation, cancellationToken).ConfigureAwait(false);
            try { capture.Format.Validate(); }
            catch (ArgumentException error) { throw new AudioInputFormatUnsupportedException(error); }
            if (capture.StreamId == Guid.Empty) throw new InvalidOperationException("Capture thiếu Stream ID.");
            // Cancellation observed after the session started falls to the catch below, which
            // closes the session before rethrowing.
            cancellationToken.ThrowIfCancellationRequested();
            var lease = new CaptureLease(this, snapshot with { Source = source }, capture, generation);
            lock (gate) activeCapture = lease;
            return lease;
        }
        catch (Exception error) when (error is AudioInputCleanupUncertainException
            || error is AudioInputStartupException
                { SessionCleanupUncertain: true })
        {
            MarkCleanupUncertain();
            throw;
        }
        catch (Exception error)
        {
            // A started session must close cleanly before the claim is released. If closing fails,
            // the router becomes uncertain and both errors are reported together.
            if (capture is not null)
            {
                try { await CloseCaptureAsync(capture).ConfigureAwait(false); }
                catch (Exception cleanupError)
                {
                    MarkCleanupUncertain();
                    throw new AudioInputCleanupUncertainException(
                        "Không xác nhận đóng nguồn âm thanh sau lỗi khởi tạo.",
                        new AggregateException(error, cleanupError));
                }
            }
            Release();
            // Cancellation is rethrown unchanged only when the caller's token asked for it; any
            // other failure is wrapped with the source type and display name.
            if (error is OperationCanceledException && cancellationToken.IsCancellationRequested) throw;
            throw new AudioInputStartupException(
                snapshot.Source.Selection.Type, snapshot.Source.DisplayName, error, false);
        }
    }
    /// <summary>
    /// Called on startup failure after cleanup, and by the lease once its disposal succeeds.
    /// </summary>
    private void Release()
    {
        lock (gate)
        {
            owned = false;
            activeCapture = null;
        }
    }
    private void MarkCleanupUncertain() { lock (gate) cleanupUncertain = true; }
    /// <summary>
    /// Marks cleanup uncertain before the check, so even a second, different front end leaves the
    /// router needing restart.
    /// </summary>
    internal void RetainUnprocessedFrontEnd(IQuickAudioFrontEnd frontEnd)
    {
        lock (gate)
        {
            cleanupUncertain = true;
            if (retainedUnprocessedFrontEnd is not null
                && !ReferenceEquals(retainedUnprocessedFrontEnd, frontEnd))
                throw new InvalidOperationException(
                    "Router đã giữ front-end của nguồn chưa đóng.");
            retainedUnprocessedFrontEnd = frontEnd;
        }
    }
    /// <summary>
    /// True when the error is the very exception object the session's faulted Completion already
    /// reported and a native cleanup task exists. Such an error is the source's own failure, not a
    /// failed close.
    /// </summary>
    private static bool IsReportedSourceFailure(IAudioCaptureSession capture, Exception error)
        => capture.NativeCleanupCompletion is not null
            && capture.Completion.IsFaulted
            && capture.Completion.Exception.InnerExceptions.Any(failure
                => ReferenceEquals(failure, error));
    /// <summary>
    /// Dispose, then Completion; a reported source failure from either is absorbed once native
    /// cleanup finishes. Any other exception, including cancellation, propagates so callers mark
    /// cleanup uncertain.
    /// </summary>
    private static async Task CloseCaptureAsync(IAudioCaptureSession capture)
    {
        try { await capture.DisposeAsync().ConfigureAwait(false); }
        catch (Exception error) when (IsReportedSourceFailure(capture, error))
        {
            await capture.NativeCleanupCompletion.ConfigureAwait(false);
        }
        // Close success requires native cleanup completion.
        try { await capture.Completion.ConfigureAwait(false); }
        catch (Exception error) when (IsReportedSourceFailure(capture, error))
        {
            await capture.NativeCleanupCompletion.ConfigureAwait(false);
        }
        // Native cleanup is awaited even when both steps succeeded, because close counts as done
        // only after it.
        var nativeCleanup = capture.NativeCleanupCompletion;
        if (nativeCleanup is not null)
            await nativeCleanup.ConfigureAwait(false);
    }

    /// <summary>
    /// Lifecycle: after reservation, CancelBeforeAllowance releases the source until
    /// CommitAllowance runs. After commit, only ConfirmClosed releases it, and ReportCleanupFailure
    /// pins it and makes the router uncertain for good.
    /// </summary>
    public sealed class ProducerReservation : IAudioInputProducerLease
    {
        private readonly AudioInputRouter router;
        private bool committed;
        private bool uncertain;
        public AudioInputSelection Selection { get; }
        internal ProducerReservation(AudioInputRouter router, AudioInputSelection selection)
        { this.router = router; Selection = selection; }
        public void CommitAllowance()
        {
            lock (router.gate)
            {
                if (!ReferenceEquals(router.producer, this)) throw new InvalidOperationException("Producer reservation đã đóng.");
                committed = true;
            }
        }
        /// <summary>
        /// Does nothing if this producer was already released; once committed or uncertain,
        /// cancelling is refused.
        /// </summary>
        public void CancelBeforeAllowance()
        {
            lock (router.gate)
            {
                if (!ReferenceEquals(router.producer, this)) return;
                if (committed || uncertain) throw new InvalidOperationException("Đã cấp quyền capture; cần xác nhận đóng producer.");
                router.producer = null;
            }
        }
        /// <summary>
        /// Ignored after ReportCleanupFailure, so an uncertain producer keeps blocking other
        /// sources.
        /// </summary>
        public void ConfirmClosed() { lock (router.gate) if (ReferenceEquals(router.producer, this) && !uncertain) router.producer = null; }
        public void ReportCleanupFailure() { lock (router.gate) if (ReferenceEquals(router.producer, this)) { uncertain = true; router.cleanupUncertain = true; } }
    }

    /// <summary>
    /// A root handle plus at most one session-consumer handle share state stored on Root.
    /// `references` counts the live handles, and the router's reservation is cleared when it
    /// reaches zero.
    /// </summary>
    public sealed class Reservation : IDisposable
    {
        private readonly AudioInputRouter router;
        /// <summary>
        /// Meaningful only on the root: the root itself plus each claimed session consumer.
        /// </summary>
        private int references = 1;
        private bool sessionClaimed;
        /// <summary>
        /// Set only by ConfirmPausedCaptureClosed for a ChromeTab session. Cleared by BeginResume,
        /// ClaimSession and consumer disposal.
        /// </summary>
        private bool chromeReshareAllowed;
        /// <summary>
        /// Only the root's copy is used; Selection always reads through Root.
        /// </summary>
        private AudioInputSelectionSnapshot currentSelection;
        private readonly bool sessionConsumer;
        internal Reservation Root { get; }
        internal bool Disposed { get; private set; }
        internal bool IsChromeReshareAllowed => Root.chromeReshareAllowed && Root.sessionClaimed;
        public AudioInputSelectionSnapshot Selection { get { lock (router.gate) return Root.currentSelection; } }

        internal Reservation(AudioInputRouter router, AudioInputSelectionSnapshot selection)
        {
            this.router = router;
            currentSelection = selection;
            Root = this;
        }

        private Reservation(Reservation root)
        {
            router = root.router;
            Root = root;
            sessionConsumer = true;
        }

        /// <summary>
        /// Only the session consumer may confirm, while it still owns the source and no capture is
        /// open. Reshare is allowed only for ChromeTab; other types clear it.
        /// </summary>
        public void ConfirmPausedCaptureClosed()
        {
            lock (router.gate)
            {
                if (!sessionConsumer || !router.OwnsReservation(this) || router.owned)
                    throw new InvalidOperationException(
                        "Chưa xác nhận graph đã tạm dừng và đóng capture.");
                Root.chromeReshareAllowed = Selection.Source.Selection.Type
                    == AudioInputSourceType.ChromeTab;
            }
        }

        internal void BeginResume()
        {
            lock (router.gate) Root.chromeReshareAllowed = false;
        }

        /// <summary>
        /// Checks state under the lock, describes the tab without it, then re-checks that nothing
        /// changed. If the reshared tab has a new capture identity, a new revision is installed in
        /// both the router and the root. Example: revision 7 becomes 8, so a later OpenCaptureAsync
        /// with this Selection still matches `selected`.
        /// </summary>
        public AudioInputSelectionSnapshot RefreshChromeCaptureForResume()
        {
            AudioInputSelectionSnapshot snapshot;
            lock (router.gate)
            {
                if (!router.OwnsReservation(this) || router.owned
                    || !Root.chromeReshareAllowed || !Root.sessionClaimed
                    || Selection.Source.Selection.Type != AudioInputSourceType.ChromeTab)
                    throw new InvalidOperationException(
                        "Chỉ chia sẻ lại đúng tab sau khi phiên Chrome đã tạm dừng và đóng capture.");
                snapshot = Selection;
            }
            // Describe the source without holding the router lock.
            var refreshed = router.Describe(snapshot.Source.Selection);
            lock (router.gate)
            {
                if (!router.OwnsReservation(this) || router.owned
                    || !Root.chromeReshareAllowed || !Root.sessionClaimed
                    || Selection != snapshot)
                    throw new InvalidOperationException(
                        "Trạng thái phiên đã thay đổi trong lúc chia sẻ lại Chrome.");
                router.ValidateProducerSelection(snapshot.Source.Selection);
                if (!refreshed.Capabilities.CanStart(AudioInputSourceType.ChromeTab))
                    throw new InvalidOperationException(
                        "Hãy chia sẻ lại đúng tab Chrome trước khi tiếp tục.");
                if (refreshed.CaptureIdentity != Selection.Source.CaptureIdentity)
                    Root.currentSelection = router.selected
                        = new(++router.revision, refreshed);
                return Selection;
            }
        }

        /// <summary>
        /// Non-Chrome sources need no refresh and keep their snapshot.
        /// </summary>
        public AudioInputSelectionSnapshot RefreshCaptureForResume()
        {
            if (Selection.Source.Selection.Type != AudioInputSourceType.ChromeTab)
                return Selection;
            return RefreshChromeCaptureForResume();
        }

        /// <summary>
        /// Allows a single session per root; the new consumer is counted in references and starts
        /// without reshare permission.
        /// </summary>
        internal Reservation ClaimSession()
        {
            lock (router.gate)
            {
                if (!router.OwnsReservation(this) || router.owned || Root.sessionClaimed)
                    throw new InvalidOperationException(
                        "Nguồn âm thanh đã được một phiên hoặc kiểm tra giữ.");
                Root.sessionClaimed = true;
                Root.chromeReshareAllowed = false;
                Root.references++;
                return new(Root);
            }
        }
        public Task<IAudioInputCaptureLease> OpenCaptureAsync(AudioGeneration generation, CancellationToken token = default)
            => router.OpenCaptureCoreAsync(Selection, generation, token, this);
        /// <summary>
        /// Ownership is checked under the lock; readiness then runs outside it because it calls the
        /// catalog.
        /// </summary>
        public void ValidateReady()
        {
            lock (router.gate)
                if (!router.OwnsReservation(this))
                    throw new InvalidOperationException("Reservation đã đóng hoặc nguồn chưa được dọn xong.");
            router.ValidateReady(Selection);
        }
        public void ReportCleanupFailure() => router.MarkCleanupUncertain();
        /// <summary>
        /// Idempotent per handle. While a capture is open or being prepared, the consumer and the
        /// last remaining handle are refused. Example: during capture with references 2, the root
        /// handle can drop to 1, but the consumer must wait until the lease is disposed.
        /// </summary>
        public void Dispose()
        {
            lock (router.gate)
            {
                if (Disposed) return;
                if (!ReferenceEquals(router.reservation, Root))
                    throw new InvalidOperationException("Reservation không còn thuộc router.");
                if (router.cleanupUncertain || ((router.owned || router.preparingProcessing)
                    && (sessionConsumer || Root.references == 1)))
                    throw new InvalidOperationException("Chưa xác nhận đóng nguồn âm thanh; không thể nhả reservation.");
                Disposed = true;
                if (sessionConsumer)
                {
                    Root.sessionClaimed = false;
                    Root.chromeReshareAllowed = false;
                }
                if (--Root.references == 0) router.reservation = null;
            }
        }
    }

    /// <summary>
    /// Wraps the started session and forwards its members. It allows one output or processor, and
    /// disposes once through a shared task. Only a clean close releases the router's claim.
    /// </summary>
    private sealed class CaptureLease : IAudioInputCaptureLease, IAudioCaptureSession, IAsyncDisposable
    {
        private readonly AudioInputRouter router;
        private readonly IAudioCaptureSession capture;
        private readonly object disposeGate = new();
        private Task disposal;
        private IAudioSourceProcessor processor;
        private CanonicalAudioStream output;

        public CanonicalAudioStream Output => Volatile.Read(ref output);
        public AudioInputSelectionSnapshot Selection { get; }
        public AudioSourceFrameMetadata SourceMetadata { get; }
        public AudioGeneration Generation { get; }
        public Guid StreamId => capture.StreamId;
        public PcmFormat Format => capture.Format;
        public AudioRouteQueue Frames => capture.Frames;
        public Task Completion => capture.Completion;
        public Task NativeCleanupCompletion => capture.NativeCleanupCompletion;
        public AudioCaptureProcessingInfo CaptureProcessing => capture.CaptureProcessing;
        public ChromeAudioSourceHealthSnapshot ChromeHealth => capture.ChromeHealth;

        public CaptureLease(AudioInputRouter router, AudioInputSelectionSnapshot selection,
            IAudioCaptureSession capture, AudioGeneration generation)
        {
            this.router = router;
            this.capture = capture;
            Selection = selection;
            Generation = generation;
            var descriptor = selection.Source;
            SourceMetadata = new(descriptor.Selection.SourceId, descriptor.Selection.Type,
                descriptor.Selection.Profile, descriptor.CaptureIdentity);
        }
        public Task StopAsync(CancellationToken cancellationToken = default) => capture.StopAsync(cancellationToken);
        public void ReportCleanupFailure() => router.MarkCleanupUncertain();

        /// <summary>
        /// Microphone-profile sources get the microphone processor, with the front end if one is
        /// given. Other sources get the digital processor and must not be given a front end.
        /// </summary>
        public CanonicalAudioStream CreateOutput(IAudioFrameConverterFactory converters, PcmFormat format,
            IQuickAudioFrontEnd microphoneFrontEnd, IAudioMasterClock processingClock)
        {
            lock (disposeGate)
            {
                if (disposal is not null || processor is not null) throw new InvalidOperationException(
                    "Capture lease đã đóng hoặc đã có processor.");
                format.Validate();
                if (processingClock is { Frequency: <= 0 })
                    throw new ArgumentOutOfRangeException(nameof(processingClock));
                var processed = Selection.Source.Selection.Profile
                    == AudioSourceProcessingProfile.Microphone;
                if (!processed && microphoneFrontEnd is not null)
                    throw new ArgumentException(
                        "Nguồn digital không dùng microphone front-end.",
                        nameof(microphoneFrontEnd));
                IAudioSourceProcessor created;
                try
                {
                    created = processed
                        ? new MicrophoneAudioSourceProcessor(converters, Format, format,
                            microphoneFrontEnd)
                        : new DigitalAudioSourceProcessor(converters, Format, format, 100);
                }
                catch (AudioInputFormatUnsupportedException error)
                {
                    throw new AudioInputStartupException(Selection.Source.Selection.Type,
                        Selection.Source.DisplayName, error, false);
                }
                var result = new CanonicalAudioStream(this, created, processingClock);
                // Published with a volatile write so Output readers outside this lock see the
                // fully built stream.
                Volatile.Write(ref output, result);
                return result;
            }
        }

        /// <summary>
        /// The attached processor is disposed after the capture closes.
        /// </summary>
        public void AttachProcessor(IAudioSourceProcessor value)
        {
            ArgumentNullException.ThrowIfNull(value);
            lock (disposeGate)
            {
                if (disposal is not null || processor is not null) throw new InvalidOperationException(
                    "Capture lease đã đóng hoặc đã có processor.");
                processor = value;
            }
        }
        /// <summary>
        /// Later calls receive the same task, including its fault, so closing runs once.
        /// </summary>
        public ValueTask DisposeAsync() { lock (disposeGate) return new(disposal ??= DisposeCoreAsync()); }
        /// <summary>
        /// On any failure the router is marked uncertain and Release is skipped, so `owned` stays
        /// set. Only a fully successful close frees the router.
        /// </summary>
        private async Task DisposeCoreAsync()
        {
            try
            {
                await CloseCaptureAsync(capture).ConfigureAwait(false);
                processor?.Dispose();
            }
            catch
            {
                router.MarkCleanupUncertain();
                throw;
            }
            router.Release();
        }
    }
}
