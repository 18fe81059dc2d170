/*
 * Builds simulated audio-health states for UI capture and writes diagnostic log records for
 * audio-health updates. Each fixture calls SetAudioHealthCaptureFixture(Good) first and reads the
 * resulting audioHealthSnapshot as its baseline. It then feeds one synthetic observation to a new
 * AudioHealthMonitor and pushes the outcome through ApplyAudioHealthUpdate. LogAudioHealth keeps
 * state across calls in loggedAudioHealthGeneration, lastAudioHealthLogTimestamp,
 * loggedAudioEvents and audioEventLogOrder. It uses that state to decide when a summary is due and
 * to avoid logging the same recent event twice. Source, endpoint and capture identifiers in the
 * records pass through DiagnosticDeviceHash.
 */
using System.Security.Cryptography;
using System.Text;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Simulates health for a non-microphone source: type picks the processing profile,
    /// chromeVariant picks one altered Chrome tab snapshot (or none), and a non-null contextualMode
    /// switches the translation model and adds a contextual transport snapshot in place of the
    /// baseline streams.
    /// </summary>
    internal void SetDigitalAudioHealthCaptureFixture(
        AudioInputSourceType type,
        string? contextualMode = null,
        string? chromeVariant = null)
    {
        SetAudioHealthCaptureFixture(AudioHealthState.Good);
        // The null-forgiving read depends on SetAudioHealthCaptureFixture having just stored a
        // snapshot.
        var baseline = audioHealthSnapshot!;
        // Only PhysicalInputDevice gets the LineInput profile; every other type is tagged Digital.
        var profile = type == AudioInputSourceType.PhysicalInputDevice
            ? AudioSourceProcessingProfile.LineInput
            : AudioSourceProcessingProfile.Digital;
        var descriptor = new AudioInputSourceDescriptor(
            new AudioInputSelection(type, "qa-source", profile),
            $"{type} (mô phỏng)",
            new AudioInputSourceCapabilities(true, true, false, type == AudioInputSourceType.ApplicationLoopback, null),
            "qa-native",
            null);
        // One master-clock reading is shared by the processing snapshot, the Chrome snapshot and
        // the observation, so any age computed between them starts from zero unless a variant
        // shifts it.
        var timestamp = AudioMasterClock.Instance.GetTimestamp();
        // Canonical output is 24 kHz mono float; 9600 canonical samples over 20 packets is 480
        // samples per packet, 20 ms each, so 9600 / 24000 = 0.4 s of audio.
        var format = new PcmFormat(24000, 1, PcmEncoding.Float32LittleEndian);
        var source = new AudioSourceProcessingSnapshot(
            Guid.NewGuid(),
            new AudioGeneration(700, 1),
            descriptor,
            baseline.CaptureFormat,
            format,
            NativePackets: 20,
            NativeSamples: 19200,
            CanonicalPackets: 20,
            CanonicalSamples: 9600,
            DroppedOrReorderedFrames: 0,
            Discontinuities: 0,
            ProcessingWindowSamples: 20,
            InvalidProcessingMeasurements: 0,
            ProcessingP50Ms: 0.25,
            ProcessingP95Ms: 0.8,
            ProcessingTimestamp: timestamp);
        // A Chrome source snapshot exists only for ChromeTab; for other types it stays null.
        var chromeSource = type == AudioInputSourceType.ChromeTab
            ? new ChromeAudioSourceHealthSnapshot(
                source.StreamId,
                source.Generation,
                descriptor.CaptureIdentity,
                baseline.CaptureFormat,
                AudioInputSourceState.Active,
                ReceivedFrames: 120,
                0,
                0,
                0,
                ReceiveJitterMs: 2.5,
                LastAudioReceiveTimestamp: timestamp,
                ClientHealthTimestamp: timestamp,
                0,
                0,
                130,
                120,
                AudioContextState: "running",
                TrackLive: true,
                RoundTripMs: 3,
                ClockOffsetMs: 1200,
                RemoteCaptureClosed: false,
                ClockSyncAgeMs: 25,
                BridgeLatencyEstimate: new ChromeBridgeLatencyEstimate(16, timestamp, 20, 30, 1.5, 25))
            : null;
        // Variants that use `with` copy chromeSource and therefore need type ChromeTab. "missing"
        // and "silent-missing" drop the snapshot. The "expired" cases move a timestamp back by
        // Frequency * 6 or * 5 ticks, that is 6 or 5 seconds before now. Unknown or null variants
        // keep the base snapshot.
        var unavailableVariant = chromeVariant switch
        {
            "missing" => null,
            "expired" => chromeSource! with { ClientHealthTimestamp = timestamp - AudioMasterClock.Instance.Frequency * 6 },
            "silent-missing" => null,
            "silent-expired-frame" => chromeSource! with { LastAudioReceiveTimestamp = timestamp - AudioMasterClock.Instance.Frequency * 6 },
            "silent-closed" => chromeSource! with { State = AudioInputSourceState.Unavailable, TrackLive = false, RemoteCaptureClosed = true },
            "capture-failed" => chromeSource! with { State = AudioInputSourceState.Unavailable, TrackLive = false, AudioContextState = "suspended" },
            "buffer" => chromeSource! with { ClientBufferedBytes = 200_000 },
            "sync-expired" => chromeSource! with { ClockSyncAgeMs = 15_000 },
            "sync-missing" => chromeSource! with { ClockSyncAgeMs = null },
            "latency-waiting" => chromeSource! with { BridgeLatencyEstimate = null },
            "skew" => chromeSource! with { ClockSkewEstimate = new ChromeClockSkewEstimate(8, timestamp, 35_000, -40, 0.12, 150) },
            "skew-waiting" => chromeSource!,
            "skew-expired" => chromeSource! with { ClockSkewEstimate = new ChromeClockSkewEstimate(8, timestamp - AudioMasterClock.Instance.Frequency * 5, 35_000, -40, 0.12, 150) },
            "latency-expired" => chromeSource! with { BridgeLatencyEstimate = new ChromeBridgeLatencyEstimate(16, timestamp - AudioMasterClock.Instance.Frequency * 5, 20, 30, 1.5, 25) },
            _ => chromeSource!
        };
        // From here on, chromeSource is the chosen variant, and that is what the monitor observes.
        chromeSource = unavailableVariant;
        // A private monitor with zero Warmup and WarningHold judges this single observation by
        // itself, with no earlier samples.
        var monitor = new AudioHealthMonitor(
            AudioMasterClock.Instance,
            new AudioHealthConfiguration { Warmup = TimeSpan.Zero, WarningHold = TimeSpan.Zero });
        // Variants whose name starts with "silent" report all-zero signal metrics. A null variant
        // fails the `== true` test and gets the non-zero levels.
        var health = monitor.Observe(new AudioHealthObservation(
            Timestamp: timestamp,
            Duration: TimeSpan.FromMilliseconds(20),
            InputSignal: chromeVariant?.StartsWith("silent", StringComparison.Ordinal) == true
                ? new AudioSignalMetrics(0, 0, 0, 0)
                : new AudioSignalMetrics(0.08, 0.35, 0, 0),
            MicrophoneConnected: true,
            ResidualEchoCorrelation: null,
            AecAvailable: null,
            ReferenceCoverageRatio: null,
            ResidualEchoEstimateReliable: false,
            CaptureDroppedFrames: 0,
            Outputs: baseline.Health.Outputs,
            Transport: null,
            PipelineFailed: false,
            CaptureDiscontinuities: 0,
            Source: descriptor,
            ContextualFailures: null,
            ChromeSource: chromeSource));
        // Marks the transcript area so the capture shows that this is a simulated digital source.
        SourceTranscript = "KIỂM THỬ BỐ CỤC · health nguồn digital mô phỏng, không phải native capture/provider.";
        if (contextualMode is not null)
        {
            // The flag is raised only while the model is selected and is restored in finally.
            // Single throws if no model, or more than one, has the requested id, and the earlier
            // flag value still comes back.
            var previousGuard = applyingAccountTranslationMode;
            try
            {
                applyingAccountTranslationMode = true;
                SelectedTranslationModel = TranslationModels.Single(model => model.Id == contextualMode);
            }
            finally
            {
                applyingAccountTranslationMode = previousGuard;
            }
        }
        // Generation 700 matches the AudioGeneration(700, 1) given to the source processing
        // snapshot. ChromeSource is taken from the monitor's result, not from the local variant.
        ApplyAudioHealthUpdate(new SessionAudioHealthUpdate(
            Generation: 700,
            Health: health,
            Processing: null,
            CaptureFormat: baseline.CaptureFormat,
            Streams: contextualMode is not null ? Array.Empty<SessionTransportHealthMetrics>() : baseline.Streams,
            Capture: null,
            SourceProcessing: source,
            ContextualTransport: contextualMode is not null
                ? new ContextualInputTransportSnapshot(
                    format,
                    CompletedSendCalls: 9,
                    FailedSendCalls: 0,
                    SentSamples: 4320,
                    LastSendCallMs: 2.5,
                    SendInFlightAgeMs: null,
                    Disconnected: false,
                    LocalSendCallWindow: null,
                    SocketConnected: null)
                : null,
            ChromeSource: health.ChromeSource));
    }

    /// <summary>
    /// Simulates a microphone-style source with no input signal and no AEC information; any type
    /// other than Microphone or PhysicalInputDevice is rejected before any state changes.
    /// </summary>
    internal void SetMicrophoneAecOffHealthCaptureFixture(AudioInputSourceType type)
    {
        if (type is not (
            AudioInputSourceType.Microphone or
            AudioInputSourceType.PhysicalInputDevice))
        {
            throw new ArgumentOutOfRangeException(nameof(type));
        }

        // Starts from the Good baseline so that everything except Health comes from the standard
        // fixture.
        SetAudioHealthCaptureFixture(AudioHealthState.Good);
        var baseline = audioHealthSnapshot!;
        // The profile is LineInput for both accepted types.
        var descriptor = new AudioInputSourceDescriptor(
            new AudioInputSelection(
                type,
                "qa-microphone",
                AudioSourceProcessingProfile.LineInput),
            "Microphone (mô phỏng, AEC tắt)",
            new AudioInputSourceCapabilities(true, true, false, false, null),
            "qa-microphone-capture",
            null);
        // Default configuration here, unlike the digital fixture, so warmup and hold rules stay in
        // effect. InputSignal is null, so the simulated input is treated as having no valid
        // signal.
        var monitor = new AudioHealthMonitor(
            AudioMasterClock.Instance,
            new AudioHealthConfiguration());
        // Outputs is null here, unlike the digital fixture, which passes the baseline outputs.
        var health = monitor.Observe(new AudioHealthObservation(
            Timestamp: AudioMasterClock.Instance.GetTimestamp(),
            Duration: TimeSpan.FromMilliseconds(20),
            InputSignal: null,
            MicrophoneConnected: true,
            ResidualEchoCorrelation: null,
            AecAvailable: null,
            ReferenceCoverageRatio: null,
            ResidualEchoEstimateReliable: false,
            CaptureDroppedFrames: 0,
            Outputs: null,
            Transport: null,
            PipelineFailed: false,
            CaptureDiscontinuities: 0,
            Source: descriptor,
            ContextualFailures: null,
            ChromeSource: null));
        // Only Health is replaced; streams, capture format and the other baseline fields stay as
        // the Good fixture left them.
        ApplyAudioHealthUpdate(baseline with { Health = health });
    }

    /// <summary>
    /// Re-applies the current snapshot with only the health timestamp moved to the current
    /// master-clock time.
    /// </summary>
    internal void RefreshAudioHealthCaptureFixture()
    {
        // Throws unless the process was started with "--capture-ui" and a snapshot already exists
        // to refresh.
        if (!Environment.GetCommandLineArgs().Contains("--capture-ui") || audioHealthSnapshot is not { } baseline)
        {
            throw new InvalidOperationException("Audio health fixtures require capture-ui mode.");
        }
        ApplyAudioHealthUpdate(baseline with { Health = baseline.Health with { Timestamp = AudioMasterClock.Instance.GetTimestamp() } });
    }

    /// <summary>
    /// SHA-256 of the UTF-8 identifier, as uppercase hex, cut to its first 12 characters (48 bits).
    /// Equal identifiers always give equal hashes, so records can be correlated without the raw id,
    /// and null stays null.
    /// </summary>
    private static string? DiagnosticDeviceHash(string? id) =>
        id is null ? null : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).Substring(0, 12);

    /// <summary>
    /// Each issue becomes "Category/Cause/State/hash". The entries are sorted ordinally before they
    /// are joined with ';', so two snapshots with the same issues in a different order give the
    /// same string. No issues gives an empty string.
    /// </summary>
    private static string AudioIssueSignature(AudioHealthSnapshot health) =>
        string.Join(";", health.Issues.Select(issue => $"{issue.Category}/{issue.Cause}/{issue.State}/{DiagnosticDeviceHash(issue.EndpointId)}").Order(StringComparer.Ordinal));

    /// <summary>
    /// Writes a summary record (plus per-output records) when a compared dimension changes or 30 s
    /// have passed, then logs every recent event not already logged.
    /// </summary>
    private void LogAudioHealth(
        SessionAudioHealthUpdate update,
        SessionAudioHealthUpdate? previous)
    {
        // When Debug is off, nothing is written and the generation, timestamp and event-dedup
        // state are left untouched.
        if (!diagnosticLog.IsEnabled(DiagnosticLogLevel.Debug)) return;
        var health = update.Health;
        // A new generation clears the event-dedup state, so events are logged afresh, and it
        // always counts as a change because representativeDimension needs !generationChanged.
        var generationChanged = loggedAudioHealthGeneration != update.Generation;
        if (generationChanged)
        {
            loggedAudioHealthGeneration = update.Generation;
            loggedAudioEvents.Clear();
            audioEventLogOrder.Clear();
        }
        // True only when every listed dimension matches the previous update; a null previous
        // counts as a change. For latency and skew estimates only their presence is compared, so a
        // change in their values alone produces no "changed" record.
        var representativeDimension = !generationChanged &&
            previous is not null &&
            previous.ContextualTransport?.SocketConnected == update.ContextualTransport?.SocketConnected &&
            previous.Health.State == health.State &&
            previous.Health.WarmingUp == health.WarmingUp &&
            previous.Health.Input.State == health.Input.State &&
            previous.Health.Echo.State == health.Echo.State &&
            previous.Health.Output.State == health.Output.State &&
            previous.Health.Transport.State == health.Transport.State &&
            AudioIssueSignature(previous.Health) == AudioIssueSignature(health) &&
            previous.Health.ChromeSource?.RemoteCaptureClosed == health.ChromeSource?.RemoteCaptureClosed &&
            ChromeClockEstimateDisplayable(previous.Health) == ChromeClockEstimateDisplayable(health) &&
            (ChromeLatencyEstimate(previous.Health) is not null) == (ChromeLatencyEstimate(health) is not null) &&
            (ChromeSkewEstimate(previous.Health) is not null) == (ChromeSkewEstimate(health) is not null);
        var representativeChanged = !representativeDimension;
        // Elapsed ticks divided by Frequency gives seconds; for example, with Frequency
        // 10,000,000, a 300,000,000-tick gap is exactly 30 s and is due. A timestamp earlier than
        // the last logged one never counts as periodically due.
        var periodicDue = health.Timestamp >= lastAudioHealthLogTimestamp &&
            (double)(health.Timestamp - lastAudioHealthLogTimestamp) / AudioMasterClock.Instance.Frequency >= 30;
        if (representativeChanged || periodicDue)
        {
            // Both kinds of record reset the 30 s timer.
            lastAudioHealthLogTimestamp = health.Timestamp;
            var processing = MatchedSourceProcessing(update);
            // Packet counts are logged from any matched processing snapshot, but processor timings
            // only when HasQualifiedSourceProcessingTiming accepts it.
            var sourceProcessing = HasQualifiedSourceProcessingTiming(processing) ? processing : null;
            // Critical maps to Fatal, Warning to Warning and anything else to Debug. Chrome client
            // fields are nulled unless the client report is fresh, receive jitter unless server
            // receive is fresh, and round-trip/offset unless the clock estimate is displayable.
            diagnosticLog.Write(
                health.State == AudioHealthState.Critical
                    ? DiagnosticLogLevel.Fatal
                    : health.State == AudioHealthState.Warning
                        ? DiagnosticLogLevel.Warning
                        : DiagnosticLogLevel.Debug,
                representativeChanged ? "audio.health_changed" : "audio.health_snapshot",
                new Dictionary<string, object?>
                {
                    ["generation"] = update.Generation,
                    ["measurementTimestamp"] = health.Timestamp,
                    ["state"] = health.State,
                    ["warmingUp"] = health.WarmingUp,
                    ["sourceType"] = health.Source?.Selection.Type,
                    ["sourceProfile"] = health.Source?.Selection.Profile,
                    ["sourceHash"] = DiagnosticDeviceHash(health.Source?.Selection.SourceId),
                    ["nativeRate"] = update.CaptureFormat.SampleRate,
                    ["nativeChannels"] = update.CaptureFormat.Channels,
                    ["sourcePackets"] = processing?.NativePackets,
                    ["canonicalPackets"] = processing?.CanonicalPackets,
                    ["sourceProcessorP50Ms"] = sourceProcessing?.ProcessingP50Ms,
                    ["sourceProcessorP95Ms"] = sourceProcessing?.ProcessingP95Ms,
                    ["sourceProcessorMeasurementTimestamp"] = sourceProcessing?.ProcessingTimestamp,
                    ["chromeClientReportFresh"] = health.ChromeClientReportFresh,
                    ["chromeServerReceiveFresh"] = health.ChromeServerReceiveFresh,
                    ["chromeRemoteCaptureClosed"] = health.ChromeSource?.RemoteCaptureClosed,
                    ["chromeCaptureHash"] = DiagnosticDeviceHash(health.ChromeSource?.CaptureIdentity),
                    ["chromeReceivedFrames"] = health.ChromeSource?.ReceivedFrames,
                    ["chromeIdleDiscardedFrames"] = health.ChromeSource?.IdleDiscardedFrames,
                    ["chromeMissingFrames"] = health.ChromeSource?.MissingFrames,
                    ["chromeReorderedFrames"] = health.ChromeSource?.ReorderedFrames,
                    ["chromeClientFramesCaptured"] = health.ChromeClientReportFresh ? health.ChromeSource?.ClientFramesCaptured : null,
                    ["chromeClientFramesSent"] = health.ChromeClientReportFresh ? health.ChromeSource?.ClientFramesSent : null,
                    ["chromeClientDroppedFrames"] = health.ChromeClientReportFresh ? health.ChromeSource?.ClientDroppedFrames : null,
                    ["chromeClientBufferedBytes"] = health.ChromeClientReportFresh ? health.ChromeSource?.ClientBufferedBytes : null,
                    ["chromeTrackLive"] = health.ChromeClientReportFresh ? health.ChromeSource?.TrackLive : null,
                    ["chromeContextRunning"] = health.ChromeClientReportFresh
                        ? health.ChromeSource?.AudioContextState is { } state ? state == "running" : null
                        : null,
                    ["chromeReceiveJitterMs"] = health.ChromeServerReceiveFresh ? health.ChromeSource?.ReceiveJitterMs : null,
                    ["chromeClockSyncAgeLowerBoundMs"] = ChromeClockAge(health),
                    ["chromeClockEstimateDisplayable"] = ChromeClockEstimateDisplayable(health),
                    ["chromeRoundTripEstimateMs"] = ChromeClockEstimateDisplayable(health) ? health.ChromeSource?.RoundTripMs : null,
                    ["chromeClockOffsetEstimateMs"] = ChromeClockEstimateDisplayable(health) ? health.ChromeSource?.ClockOffsetMs : null,
                    ["chromeClockSkewEstimatePpm"] = ChromeSkewEstimate(health)?.PartsPerMillion,
                    ["chromeClockSkewInferredGroups"] = ChromeSkewEstimate(health)?.Observations,
                    ["chromeClockSkewWindowMs"] = ChromeSkewEstimate(health)?.WindowMs,
                    ["chromeClockSkewFitResidualMs"] = ChromeSkewEstimate(health)?.MaximumFitResidualMs,
                    ["chromeClockSkewRttSensitivityPpm"] = ChromeSkewEstimate(health)?.RttSensitivityPpm,
                    ["chromeFirstSampleDelayEstimateP50Ms"] = ChromeLatencyEstimate(health)?.P50Ms,
                    ["chromeFirstSampleDelayEstimateP95Ms"] = ChromeLatencyEstimate(health)?.P95Ms,
                    ["chromeDelayEstimateObservations"] = ChromeLatencyEstimate(health)?.Observations,
                    ["chromeDelayEstimateTimestamp"] = ChromeLatencyEstimate(health)?.Timestamp,
                    ["chromeDelayEstimateRttHalfMs"] = ChromeLatencyEstimate(health)?.RoundTripHalfMs,
                    ["sttCompletedSendCalls"] = update.ContextualTransport?.CompletedSendCalls,
                    ["sttFailedSendCalls"] = update.ContextualTransport?.FailedSendCalls,
                    ["sttSentSamples"] = update.ContextualTransport?.SentSamples,
                    ["sttLastSendCallMs"] = update.ContextualTransport?.LastSendCallMs,
                    ["sttSendInFlightAgeMs"] = update.ContextualTransport?.SendInFlightAgeMs,
                    ["sttDisconnected"] = update.ContextualTransport?.Disconnected,
                    ["sttSocketConnected"] = update.ContextualTransport?.SocketConnected,
                    ["inputState"] = health.Input.State,
                    ["echoState"] = health.Echo.State,
                    ["outputState"] = health.Output.State,
                    ["transportState"] = health.Transport.State,
                    ["issues"] = AudioIssueSignature(health),
                    ["rmsDbfs"] = health.InputWindow?.RmsDbfs,
                    ["peakDbfs"] = health.InputWindow?.PeakDbfs,
                    ["clippingRatio"] = health.InputWindow?.ClippingRatio,
                    ["connectedOutputs"] = health.Outputs.Count(output=>output.Connected),
                    ["outputCount"] = health.Outputs.Count,
                    ["mandatoryFailure"] = health.HasMandatoryDeviceFailure,
                    ["captureDroppedFrames"] = update.Capture?.Queue.DroppedFrames,
                    ["aecAvailable"] = health.EchoMetrics?.AecAvailable,
                    ["referenceCoverageRatio"] = health.EchoMetrics?.ReferenceCoverageRatio,
                    ["residualEchoCorrelation"] = health.EchoMetrics?.ResidualEchoCorrelation,
                    ["residualEchoReliable"] = health.EchoMetrics?.ResidualEchoEstimateReliable,
                    ["transportConnected"] = health.TransportMetrics is { ConnectionKnown: true } transport ? transport.Connected : null,
                    ["transportConnectionKnown"] = health.TransportMetrics?.ConnectionKnown,
                    ["sendQueueMs"] = health.TransportMetrics?.SendQueueDuration.TotalMilliseconds,
                    ["droppedPackets"] = health.TransportMetrics?.DroppedPackets,
                    ["packetJitterMs"] = health.TransportMetrics?.PacketJitterMs
                });
            // At most the first 32 outputs each get a Debug record, carrying the summary's
            // generation and measurement timestamp so they can be joined to it.
            foreach (var output in health.Outputs.Take(32))
            {
                diagnosticLog.Write(DiagnosticLogLevel.Debug, "audio.output_snapshot", new Dictionary<string, object?>
                {
                    ["generation"] = update.Generation,
                    ["measurementTimestamp"] = health.Timestamp,
                    ["deviceHash"] = DiagnosticDeviceHash(output.EndpointId),
                    ["targetLanguage"] = output.TargetLanguage,
                    ["state"] = output.HealthState,
                    ["connected"] = output.Connected,
                    ["queueMs"] = output.QueuedDuration.TotalMilliseconds,
                    ["underruns"] = output.Underruns,
                    ["playbackLatencyMs"] = output.PlaybackLatencyMs,
                    ["clockDriftPpm"] = output.DriftPpm,
                    ["clockWarmingUp"] = output.ClockWarmingUp,
                    ["latencyVariationMs"] = output.TimingWindow?.VariationMs,
                    ["referenceAvailable"] = output.ReferenceAvailable
                });
            }
        }
        // Runs on every call, whether or not a summary was written; a null RecentEvents is treated
        // as empty, and events are logged oldest first.
        foreach (var item in (health.RecentEvents ?? []).OrderBy(item => item.Timestamp))
        {
            // An event is identified by timestamp, code and device id together; the same code at
            // another time is a different event.
            var key = (item.Timestamp, item.Code, item.DeviceId);
            // HashSet.Add returns false when the key was already logged in this generation.
            if (!loggedAudioEvents.Add(key))
            {
                continue;
            }
            audioEventLogOrder.Enqueue(key);
            // The queue holds keys in insertion order and caps memory at 128; removing the oldest
            // key from the set means an event older than that window is logged again if it is
            // still reported.
            while (audioEventLogOrder.Count > 128)
            {
                loggedAudioEvents.Remove(audioEventLogOrder.Dequeue());
            }
            // Severity maps to log level the same way the summary's state does.
            diagnosticLog.Write(
                item.Severity == AudioHealthState.Critical ? DiagnosticLogLevel.Fatal :
                item.Severity == AudioHealthState.Warning ? DiagnosticLogLevel.Warning :
                DiagnosticLogLevel.Debug,
                "audio.health_event",
                new Dictionary<string, object?>
                {
                    ["generation"] = update.Generation,
                    ["measurementTimestamp"] = item.Timestamp,
                    ["eventTimeUtc"] = item.Time,
                    ["code"] = item.Code,
                    ["category"] = item.Category,
                    ["severity"] = item.Severity,
                    ["deviceHash"] = DiagnosticDeviceHash(item.DeviceId)
                });
        }
    }
}
