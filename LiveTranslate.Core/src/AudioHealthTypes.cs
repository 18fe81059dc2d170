/*
 * Defines the tunable thresholds for audio health checks, and a short diagnostic capture that
 * reports the peak level of each frame from a selected input. AudioHealthConfiguration holds the
 * default values in init-only properties, and its Validate method rejects any value that is out of
 * range or inconsistent with the others. AudioInputPreview reserves the selection through the
 * router and opens a capture under a fresh generation. It checks that every frame belongs to that
 * capture and passes each frame's peak to the caller until the time limit, cancellation or an
 * error. Cleanup disposes the capture and releases the reservation, unless the router requires a
 * restart.
 */
namespace LiveTranslate.Core;

public sealed record AudioHealthConfiguration
{
    public TimeSpan Window { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan Warmup { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan AecWarmup { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan OutputTimingWarmup { get; init; } = TimeSpan.FromSeconds(3);
    public TimeSpan PublicationInterval { get; init; } = TimeSpan.FromMilliseconds(200);
    public double OutputLatencyVariationWarningMs { get; init; } = 30;
    public double QueueGrowthWarningMs { get; init; } = 150;
    public TimeSpan WarningHold { get; init; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan CriticalHold { get; init; } = TimeSpan.FromMilliseconds(250);
    public TimeSpan RecoveryHold { get; init; } = TimeSpan.FromSeconds(2);
    public int MaximumObservations { get; init; } = 512;
    public int MaximumOutputs { get; init; } = 32;
    public double ClippingWarningRatio { get; init; } = 0.005;
    public double ClippingCriticalRatio { get; init; } = 0.05;
    public double LowInputDbfs { get; init; } = -42;
    public double NoiseWarningDbfs { get; init; } = -35;
    public double MinimumReferenceCoverage { get; init; } = 0.9;
    public double EchoWarningCorrelation { get; init; } = 0.6;
    public double EchoCriticalCorrelation { get; init; } = 0.85;
    public double DriftWarningPpm { get; init; } = 150;
    public double DriftCriticalPpm { get; init; } = 1000;
    public TimeSpan OutputQueueWarning { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan OutputQueueCritical { get; init; } = TimeSpan.FromSeconds(4);
    public TimeSpan SendQueueWarning { get; init; } = TimeSpan.FromMilliseconds(300);
    public TimeSpan SendQueueCritical { get; init; } = TimeSpan.FromMilliseconds(800);
    public TimeSpan SendStallWarning { get; init; } = TimeSpan.FromMilliseconds(500);
    public TimeSpan SendStallCritical { get; init; } = TimeSpan.FromSeconds(2);
    public double PacketJitterWarningMs { get; init; } = 30;
    public TimeSpan ChromeReportMaximumAge { get; init; } = TimeSpan.FromSeconds(5);
    public long ChromeBufferedBytesWarning { get; init; } = 128 * 1024;
    public double ChromeReceiveJitterWarningMs { get; init; } = 30;

    /// <summary>
    /// Checks every property in a single condition, so the thrown exception does not say which
    /// value failed. Warning and critical pairs must be strictly ordered, and the warmups may not
    /// exceed Window. For example, the defaults of Window 5s and Warmup 3s pass, while a Warmup of
    /// 6s fails. The hold durations may be zero.
    /// </summary>
    public void Validate()
    {
        if (Window <= TimeSpan.Zero || Window > TimeSpan.FromSeconds(10) ||
            Warmup < TimeSpan.Zero || Warmup > Window ||
            PublicationInterval < TimeSpan.Zero || PublicationInterval > TimeSpan.FromSeconds(1) ||
            AecWarmup < TimeSpan.Zero || AecWarmup > Window ||
            OutputTimingWarmup < TimeSpan.Zero || OutputTimingWarmup > Window ||
            !double.IsFinite(OutputLatencyVariationWarningMs) ||
            OutputLatencyVariationWarningMs <= 0 ||
            !double.IsFinite(QueueGrowthWarningMs) ||
            QueueGrowthWarningMs <= 0 ||
            WarningHold < TimeSpan.Zero ||
            CriticalHold < TimeSpan.Zero ||
            RecoveryHold < TimeSpan.Zero ||
            MaximumObservations is < 16 or > 4096 ||
            MaximumOutputs is < 1 or > 128 ||
            !double.IsFinite(ClippingWarningRatio) ||
            !double.IsFinite(ClippingCriticalRatio) ||
            ClippingWarningRatio <= 0 ||
            ClippingWarningRatio >= 1 ||
            ClippingCriticalRatio <= ClippingWarningRatio ||
            ClippingCriticalRatio > 1 ||
            !double.IsFinite(LowInputDbfs) ||
            LowInputDbfs is < -100 or > -20 ||
            !double.IsFinite(NoiseWarningDbfs) ||
            NoiseWarningDbfs is < -80 or > -10 ||
            !double.IsFinite(MinimumReferenceCoverage) ||
            MinimumReferenceCoverage <= 0 ||
            MinimumReferenceCoverage > 1 ||
            !double.IsFinite(EchoWarningCorrelation) ||
            !double.IsFinite(EchoCriticalCorrelation) ||
            EchoWarningCorrelation < 0 ||
            EchoWarningCorrelation >= 1 ||
            EchoCriticalCorrelation <= EchoWarningCorrelation ||
            EchoCriticalCorrelation > 1 ||
            !double.IsFinite(DriftWarningPpm) ||
            !double.IsFinite(DriftCriticalPpm) ||
            DriftWarningPpm <= 0 ||
            DriftCriticalPpm <= DriftWarningPpm ||
            OutputQueueWarning <= TimeSpan.Zero ||
            OutputQueueCritical <= OutputQueueWarning ||
            SendQueueWarning <= TimeSpan.Zero ||
            SendQueueCritical <= SendQueueWarning ||
            SendStallWarning <= TimeSpan.Zero ||
            SendStallCritical <= SendStallWarning ||
            !double.IsFinite(PacketJitterWarningMs) ||
            PacketJitterWarningMs <= 0 ||
            ChromeReportMaximumAge < TimeSpan.FromSeconds(1) ||
            ChromeReportMaximumAge > TimeSpan.FromSeconds(30) ||
            ChromeBufferedBytesWarning is <= 0 or > 8 * 1024 * 1024 ||
            !double.IsFinite(ChromeReceiveJitterWarningMs) ||
            ChromeReceiveJitterWarningMs <= 0)
            {
            // The parameter name is Window whichever property actually failed.
            throw new ArgumentOutOfRangeException(nameof(Window));
        }
    }
}

public sealed class AudioInputPreview
{
    private readonly AudioInputRouter router;
    /// <summary>
    /// The counter is incremented atomically on each run, so the first run uses 1 and concurrent
    /// runs on the same instance get distinct values.
    /// </summary>
    private long generation;

    public AudioInputPreview(AudioInputRouter router) => this.router = router;

    /// <summary>Captures at most the requested diagnostic duration through the same process route.</summary>
    public async Task RunAsync(
        AudioInputSelectionSnapshot selection,
        Action<float> peak,
        CancellationToken cancellationToken = default,
        TimeSpan? maximumDuration = null)
    {
        // A null duration means 10 seconds, which is also the upper limit. Zero, negative or
        // longer values throw before anything is reserved.
        var duration = maximumDuration ?? TimeSpan.FromSeconds(10);
        if (duration <= TimeSpan.Zero || duration > TimeSpan.FromSeconds(10))
            throw new ArgumentOutOfRangeException(nameof(maximumDuration));
        // Checking here means a call that is already cancelled never reserves the input.
        cancellationToken.ThrowIfCancellationRequested();
        var reservation = router.Reserve(selection);
        IAudioInputCaptureLease? capture = null;
        // The deadline source cancels itself after the duration. It is linked with the caller's
        // token so that either one ends the open, the reads and the completion wait.
        using var deadline = new CancellationTokenSource(duration);
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
            deadline.Token, cancellationToken);
        try
        {
            // A failure or cancellation here leaves capture null, which the cleanup below relies
            // on.
            capture = await reservation.OpenCaptureAsync(new AudioGeneration(
                Interlocked.Increment(ref generation), 0), lifetime.Token).ConfigureAwait(false);
            while (await capture.Frames.ReadAsync(lifetime.Token).ConfigureAwait(false) is { } frame)
            {
                // Any frame whose stream, generation or format differs from the capture's ends the
                // preview with an IOException.
                if (frame.StreamId != capture.StreamId ||
                    frame.Generation != capture.Generation ||
                    frame.Format != capture.Format)
                    throw new IOException("Frame kiểm tra không thuộc nguồn âm thanh đã chọn.");
                // Metadata is compared only when a frame carries it, so frames without metadata
                // pass this check.
                if (frame.SourceMetadata is { } metadata && (
                    metadata.SourceId != capture.SourceMetadata.SourceId ||
                    metadata.SourceType != capture.SourceMetadata.SourceType ||
                    metadata.CaptureIdentity != capture.SourceMetadata.CaptureIdentity ||
                    metadata.ProcessingProfile != capture.SourceMetadata.ProcessingProfile))
                    throw new IOException("Metadata kiểm tra không thuộc nguồn âm thanh đã chọn.");
                // The callback runs synchronously inside the read loop, so a slow callback delays
                // the next read.
                peak((float)frame.MeasurePeak());
            }
            // This is reached when ReadAsync yields null, meaning the frame stream ended.
            await capture.Completion.WaitAsync(lifetime.Token).ConfigureAwait(false);
            // If the deadline fired during the completion wait, this throws, and the catch filter
            // treats it as a normal finish. Cancellation by the caller still propagates.
            lifetime.Token.ThrowIfCancellationRequested();
            // A source that ends on its own before the time limit counts as a failed diagnostic.
            throw new IOException("Nguồn âm thanh đã kết thúc trước khi hoàn tất kiểm tra.");
        }
        catch (OperationCanceledException) when (
            deadline.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Reaching the elapsed limit is a complete non-destructive diagnostic.
        }
        finally
        {
            try
            {
                // The capture is disposed before the reservation is released, even when the
                // preview failed or was cancelled.
                if (capture is not null)
                    await capture.DisposeAsync().ConfigureAwait(false);
            }
            catch
            {
                // A disposal failure is reported to the reservation and then rethrown. Because
                // this happens in a finally block, the rethrown exception replaces any exception
                // that was already propagating.
                reservation.ReportCleanupFailure();
                throw;
            }
            finally
            {
                // When the router requires a restart, the reservation is left undisposed here.
                if (!router.RequiresRestart)
                    reservation.Dispose();
            }
        }
    }
}
