/*
 * Runs the commands of the audio health diagnostics panel and fills it with simulated data for UI
 * capture. The recovery commands act on the route held in audioRecoveryRoute. Both of them hide
 * the confirmation and clear that route. The tone commands pass the request to the session and set
 * a status message only when the session accepts it. The two fixture methods work only when the
 * process was started with --capture-ui. The first builds a simulated session by feeding five
 * samples through an AudioHealthMonitor and applying the result. The second edits the snapshot
 * already applied so that it shows or hides a transport warning.
 */
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    [RelayCommand]
    private void CancelAudioOutputRecovery()
    {
        // Forgets the route chosen for recovery, so the dialog closes without acting on any
        // output.
        audioRecoveryRoute = null;
        IsAudioRecoveryConfirmationVisible = false;
        AudioDiagnosticsActionStatus = "";
    }

    [RelayCommand]
    private void ConfirmAudioOutputRecovery()
    {
        // If no route matches, row is null and the null-conditional test fails, so session is
        // never dereferenced and the failure message is shown.
        var row = Routes.FirstOrDefault(route => route.Id == audioRecoveryRoute);
        if (row?.CanRetryRecovery == true && session!.RetryRoute(row.Id))
        {
            // The status is set only after the session accepts the retry; a refused retry leaves
            // the row's status as it was.
            row.Status = "Recovering";
            AudioDiagnosticsActionStatus = "Đang kết nối lại đầu ra bị lỗi.";
        }
        else
        {
            AudioDiagnosticsActionStatus = "Đầu ra chưa thể khởi tạo lại. Kiểm tra thiết bị rồi thử lại trên phiên mới.";
        }
        // Both branches reach this line, so the pending route and the dialog never outlive one
        // confirmation.
        audioRecoveryRoute = null;
        IsAudioRecoveryConfirmationVisible = false;
    }

    [RelayCommand]
    private void PlayAudioHealthTone(AudioHealthOutputRow row)
    {
        // The session is called only when CanPlayAudioHealthTone holds, and a false return from it
        // leaves StatusMessage unchanged.
        if (CanPlayAudioHealthTone && session!.PlayAudioTestTone(row.RouteId))
            StatusMessage = $"Đang phát tone thử nhỏ trên {row.Device}. Hãy xác nhận âm thanh ở đúng loa.";
    }

    [RelayCommand]
    private void StopAudioHealthTone(AudioHealthOutputRow row)
    {
        // Stopping depends on IsAiTestActive, not on CanPlayAudioHealthTone. The message says that
        // audio already handed to the device still plays out of its buffer.
        if (IsAiTestActive && session!.StopAudioTestTone(row.RouteId))
            StatusMessage = $"Đã dừng âm thử đang chờ trên {row.Device}. Phần đã gửi tới thiết bị sẽ phát hết bộ đệm.";
    }

    /// <summary>
    /// CanExecute is bound to CanStartAfterAudioTest, so the command is disabled while that
    /// property is false.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartAfterAudioTest))]
    private async Task StartAfterAudioTest()
    {
        // The user id is read before the await so that a change of user during the test shutdown
        // can be detected afterwards.
        var userId = currentAuthentication?.UserId;
        IsAudioDiagnosticsOpen = false;
        await EndAiTestInternalAsync("stopped");
        // These checks run after the await because state can change while the test shuts down.
        // Starting is dropped unless all of these hold: the same user is signed in, quick mode is
        // selected, the test has ended, no restart or closure is pending, no error alert is open
        // and the result panel is still open.
        if (currentAuthentication?.UserId != userId || TranslationMode != "quick" ||
            IsAiTestActive || SessionNeedsRestart || HasPendingTranslationClosure ||
            IsErrorAlertOpen || !IsAiTestResultOpen)
            return;
        // Closes the result panel first, then runs the normal Start command with no parameter.
        CloseAiTestResult();
        await StartCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Throws unless the process arguments contain --capture-ui. test selects the "ai-active"
    /// capture state instead of "paid". mockup adds a third route and recent events. clockOffset
    /// replaces the per-output values 10 and -20 with 1100. state decides which health level the
    /// samples and native statistics produce.
    /// </summary>
    internal void SetAudioHealthCaptureFixture(AudioHealthState state, bool test = false,
        bool mockup = false, bool clockOffset = false)
    {
        if (!Environment.GetCommandLineArgs().Contains("--capture-ui"))
            throw new InvalidOperationException("Audio health fixtures require capture-ui mode.");
        audioSourcePresentationCaptureType = null;
        SetCommercialUiCaptureState(test ? "ai-active" : "paid");
        // Single throws unless exactly one model has the id "quick".
        SelectedTranslationModel = TranslationModels.Single(model => model.Id == "quick");
        IsRunning = true;
        IsPaused = false;
        IsAudioDiagnosticsOpen = false;
        IsErrorAlertOpen = false;
        // The same 700 is passed as the generation of the update applied at the end of this
        // method.
        sessionGeneration = 700;
        acceptsInputLevel = true;
        criticalAudioHealthAlertGeneration = -1;
        SessionStateLabel = "MÔ PHỎNG GIAO DIỆN";
        SourceTranscript = "KIỂM THỬ BỐ CỤC · metric mô phỏng, không phải kết quả microphone/Gemini.";
        SessionMicrophoneName = "USB Microphone (mô phỏng)";
        // Only one route is added, so a list that held a single route ends up with two.
        if (mockup && Routes.Count < 3)
            Routes.Add(new OutputRouteViewModel("Đầu ra tiếng Trung (mô phỏng)", "ZH", "Tiếng Trung",
                "Chưa chọn thiết bị", "Unconfigured", 75, null));
        for (var index = 0; index < Routes.Count; index++)
        {
            // Enables the first three routes in mockup mode and the first two otherwise. Routes
            // beyond that are disabled but keep their endpoint and device values.
            Routes[index].Enabled = index < (mockup ? 3 : 2);
            if (Routes[index].Enabled)
            {
                Routes[index].EndpointId = $"qa-speaker-{index}";
                // Indexes 0, 1 and 2 give "USB Speaker A", "USB Speaker B" and "USB Speaker C".
                Routes[index].DeviceName = $"USB Speaker {(char)('A' + index)}";
                Routes[index].Status = "Listening";
            }
        }
        // Warning sets the second value to 1 and the third to SpeechPeakThreshold; every other
        // state uses 0.35 and 0.
        var signal = new AudioSignalMetrics(0.08,
            state == AudioHealthState.Warning ? 1 : 0.35,
            state == AudioHealthState.Warning ? SpeechPeakThreshold : 0, 0);
        // Languages follow the order of the enabled routes: en, then ja, then zh for the rest.
        // Only the first output carries silence and queue-wait snapshots.
        var outputs = Routes.Where(route => route.Enabled)
            .Select((route, index) => new AudioOutputHealthObservation(
                route.EndpointId, index == 0 ? "en" : index == 1 ? "ja" : "zh",
                true, TimeSpan.FromMilliseconds(180), 4, false, index == 0 ? 45 : 80,
                clockOffset ? 1100 : index == 0 ? 10 : -20,
                false, Guid.NewGuid(), null, null,
                new AudioThreadSchedulingSnapshot("Audio", true, true, null, null, null, null, null),
                index == 0
                    ? new PlaybackSilenceSnapshot(24_000, 4_800, 2_400, 3, 1)
                    : null,
                index == 0
                    ? new PlaybackQueueWaitSnapshot(42, 0, 1_500, 20)
                    : null,
                AudioHealthState.Unknown, null, 0, false, true, false)).ToArray();
        // With both holds at zero, the monitor reports Warning and Critical at once. A 3 s warmup
        // keeps the Unknown (warming) state visible, since the samples below only reach 1.5 s.
        var monitor = new AudioHealthMonitor(new HealthCaptureClock(), new AudioHealthConfiguration
        {
            WarningHold = TimeSpan.Zero,
            CriticalHold = TimeSpan.Zero,
            Warmup = state == AudioHealthState.Unknown ? TimeSpan.FromSeconds(3) : TimeSpan.FromSeconds(1),
            OutputTimingWarmup = TimeSpan.FromSeconds(1)
        });
        // The fourth argument is false only for the Critical state.
        var sample = new AudioHealthObservation(0, TimeSpan.FromMilliseconds(100), signal,
            state != AudioHealthState.Critical, false, false,
            null, false, true, false, null, null, false, 0, 0, outputs,
            new AudioTransportHealthObservation(true, TimeSpan.FromMilliseconds(100), 0, 2, null,
                false, null, true, false, false, false),
            false, false, true, 0, 0, 0, null, null, null, false, null, null, null, null, null);
        AudioHealthSnapshot? snapshot = null;
        // Five samples at 0, 375, 750, 1,125 and 1,500 ms, and snapshot keeps only the last one.
        // Each output is rebuilt from the base array, so the latency additions don't accumulate.
        // In mockup, a ja output starting at 80 ends at 80 + 4 × 24 = 176, while the others add 4.
        for (var index = 0; index < 5; index++)
            snapshot = monitor.Observe(sample with
            {
                Timestamp = index * 375,
                Outputs = outputs.Select(output => output with
                {
                    PlaybackTimingTimestamp = index * 375,
                    PlaybackLatencyMs = output.PlaybackLatencyMs +
                        (mockup && output.TargetLanguage == "ja" ? index * 24 : index)
                }).ToArray()
            });
        if (mockup)
        {
            // snapshot is non-null here because the loop above always runs five times.
            snapshot = snapshot! with
            {
                // Event times are set relative to DateTimeOffset.Now, so each capture shows the
                // same ages from 20 s down to 2 s.
                RecentEvents =
                [
                    new AudioDiagnosticEvent(
                        1_100, DateTimeOffset.Now.AddSeconds(-20),
                        AudioDiagnosticCategory.Capture, AudioHealthState.Warning, "CaptureGap",
                        "Phát hiện gián đoạn audio capture", null, null),
                    new AudioDiagnosticEvent(
                        1_200, DateTimeOffset.Now.AddSeconds(-19),
                        AudioDiagnosticCategory.Capture, AudioHealthState.Good, "CaptureRecovered",
                        "Capture đã phục hồi", null, null),
                    new AudioDiagnosticEvent(
                        1_300, DateTimeOffset.Now.AddSeconds(-12),
                        AudioDiagnosticCategory.Output, AudioHealthState.Warning, "Latency",
                        "USB Speaker B có latency tăng bất thường", null, null),
                    new AudioDiagnosticEvent(
                        1_400, DateTimeOffset.Now.AddSeconds(-8),
                        AudioDiagnosticCategory.Transport, AudioHealthState.Good, "TransportStable",
                        "Stream đến Gemini ổn định", null, null),
                    new AudioDiagnosticEvent(
                        1_500, DateTimeOffset.Now.AddSeconds(-2),
                        AudioDiagnosticCategory.AEC, AudioHealthState.Unknown, "AecWarming",
                        "AEC đang thu thập dữ liệu đánh giá", null, null)
                ]
            };
        }
        // Its PcmFormat is 16 kHz mono, while the processing snapshot below declares 48 kHz
        // stereo.
        var transport = new TranslationSendMetrics(true, 42, TimeSpan.FromMilliseconds(100), 102, 2,
            1_400, TimeSpan.Zero, 0, 0.3, 1, 1.3,
            new ProcessingLatencyWindowMetrics(20, 2, 1_400, 1, 3, 5, 100, 100),
            new ProcessingLatencyWindowMetrics(20, 2, 1_400, 1.3, 4, 7, 100, 100),
            new ProcessingLatencyWindowMetrics(20, 2, 1_400, 0.3, 1, 2, 100, 100),
            new ProcessingLatencyWindowMetrics(20, 2, 1_400, 100, 103, 105, 98, 103),
            62, new ProcessingLatencyWindowMetrics(20, 2, 1_400, 62, 66, 70, 60, 66),
            null, null, null, null, 0, new PcmFormat(16_000, 1, PcmEncoding.Signed16LittleEndian));
        // One queue snapshot serves as both the transport input queue and the capture queue, and
        // its Duration is also passed on its own.
        var inputQueue = new AudioQueueSnapshot(AudioQueueState.Active, 1, 3_200,
            TimeSpan.FromMilliseconds(100), 0, 0);
        // In the Critical state, native APM statistics and voice activity report that their
        // extensions are unavailable, and receive metrics are null. Warning sets their values to
        // 150 of 1,500 with the flags raised, and every other state uses 1,500 of 1,500.
        ApplyAudioHealthUpdate(new SessionAudioHealthUpdate(700, snapshot, new QuickAudioProcessingSnapshot(
                true, null,
                150, 0, 0, 200, 0, 0.25, "Unknown", signal, signal,
                null, 0, false, 0, false, null,
                null,
                0, 0, 0,
                new ProcessingLatencyWindowMetrics(150, 1.5, 1_500, 0.25, 0.8, 2, 10, 20),
                state == AudioHealthState.Critical
                    ? new NativeApmStatistics(false, "NativeStatisticsExtensionUnavailable", 1,
                        null, 0, false, null, null, null, null, null, null, null, null, null)
                    : new NativeApmStatistics(true, null, 1, 1_500,
                        state == AudioHealthState.Warning ? 150 : 1_500,
                        state == AudioHealthState.Warning, 10, 20,
                        null, 0.5,
                        null, null, null, null, null),
                state == AudioHealthState.Critical
                    ? new NativeVoiceActivity(false, "NativeVadExtensionUnavailable", 1,
                        null, 0, false, null, 2)
                    : new NativeVoiceActivity(true, null, 1, 1_500,
                        state == AudioHealthState.Warning ? 150 : 1_500,
                        state == AudioHealthState.Warning,
                        state == AudioHealthState.Warning, 2),
                true), new PcmFormat(48_000, 2, PcmEncoding.Signed16LittleEndian),
            [new SessionTransportHealthMetrics(Guid.NewGuid(), "en",
                new TranslationTransportMetrics(transport, inputQueue, inputQueue.Duration,
                    null,
                    state == AudioHealthState.Critical ? null : new TranslationReceiveMetrics(42, 1_400,
                        TimeSpan.FromMilliseconds(100), 102,
                        new ProcessingLatencyWindowMetrics(20, 2, 1_400, 100, 120, 140, 80, 120)),
                    false, false, false),
                0, null, null, null)],
            new SessionCaptureHealthMetrics(inputQueue, 1_400, 1_500, 12,
                new AudioCaptureObservation(AudioTimestampSource.DeviceQpc, 0, false, false, null),
                new AudioCaptureProcessingInfo(true, true, "RawAccepted",
                    null, "Unknown", null, null,
                    new AudioThreadSchedulingSnapshot("Audio", true, true, null, null,
                        null, null, null)),
                new ProcessingLatencyWindowMetrics(150, 1.5, 1_500, 12, 20, 30, 10, 20),
                new CaptureContinuitySnapshot(150, 150, 1, 0, 0, 0, 0, 0, 0, 0, 72_000, false)),
            null, null, null));
    }

    internal void SetInternetWarningCaptureFixture(bool warning)
    {
        // The same capture-ui guard as the full fixture.
        if (!Environment.GetCommandLineArgs().Contains("--capture-ui"))
            throw new InvalidOperationException("Audio health fixtures require capture-ui mode.");
        // Needs audioHealthSnapshot to be set; when it is null, reading Health throws
        // NullReferenceException.
        var health = audioHealthSnapshot!.Health;
        // Setting warning to false clears all issues and marks both the overall state and
        // transport as Good.
        var transportIssues = warning
            ? new[] { new AudioHealthIssue(AudioHealthCause.ProviderResponseDelayed, AudioHealthCategory.Transport,
                AudioHealthState.Warning, "Phản hồi máy chủ bị chậm (mô phỏng).", null, false) }
            : Array.Empty<AudioHealthIssue>();
        // Only State, Issues and Transport are replaced, so other categories keep their values.
        // The overall Issues list becomes the transport list and drops any earlier issues.
        ApplyAudioHealthUpdate(audioHealthSnapshot with
        {
            Health = health with
            {
                State = warning ? AudioHealthState.Warning : AudioHealthState.Good,
                Issues = transportIssues,
                Transport = new AudioHealthCategorySnapshot(
                    warning ? AudioHealthState.Warning : AudioHealthState.Good,
                    true, transportIssues)
            }
        });
    }
}
