/*
 * Turns the latest audio health snapshot into the labels, colors, icons and flags shown by the
 * audio diagnostics and quick-status UI. Many members read audioHealthSnapshot, use Unknown or a
 * placeholder text when it is null, and map states through StateLabel, HealthColor and
 * BadgeBackground. The send summary rows switch between contextual STT-call counters and
 * quick-mode transport metrics through IsContextualAudioHealth. HoldInternetWarning keeps an
 * internet warning visible for eight seconds, and a 250 ms DispatcherTimer calls
 * RefreshInternetWarningHold until the hold expires and the live warning properties are
 * re-announced.
 */
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Takes the first transport metric row whose name ends with the capture-to-send label built by
    /// CaptureProcessingLabel. The match is ordinal, so case differences give no match, and then
    /// the placeholder text is returned.
    /// </summary>
    public string AudioQuickSend => AudioTransportMetrics
        .FirstOrDefault(row => row.Name.EndsWith(CaptureProcessingLabel("Capture → Gemini send"), StringComparison.Ordinal))?.Value
        ?? "Chưa xác định";

    /// <summary>
    /// A snapshot that carries a ContextualTransport block always selects contextual mode. Without
    /// one, the mode follows the session: for example, an active AI test in "quick" mode gives
    /// false, and quick-mode metrics are shown.
    /// </summary>
    private bool IsContextualAudioHealth =>
        audioHealthSnapshot?.ContextualTransport is not null || (!IsAiTestActive && TranslationMode != "quick");

    /// <summary>
    /// The three label/value pairs below test the same flag, so a label is never shown next to a
    /// value from the other mode.
    /// </summary>
    public string AudioSendSummaryLabel => IsContextualAudioHealth
        ? "Lời gọi gửi STT"
        : CaptureProcessingLabel("Capture → Server");

    /// <summary>
    /// In contextual mode, a missing snapshot or transport block reaches Ms as null and shows the
    /// placeholder.
    /// </summary>
    public string AudioSendSummaryValue => IsContextualAudioHealth
        ? Ms(audioHealthSnapshot?.ContextualTransport?.LastSendCallMs)
        : AudioQuickSend;

    public string AudioSendCadenceSummaryLabel => IsContextualAudioHealth ? "STT đã gửi" : "Jitter";

    /// <summary>
    /// When ContextualTransport is null, the null-conditional chain skips ToString and yields null,
    /// so the ?? placeholder applies.
    /// </summary>
    public string AudioSendCadenceSummaryValue => IsContextualAudioHealth
        ? audioHealthSnapshot?.ContextualTransport?.CompletedSendCalls.ToString() ?? "Chưa xác định"
        : AudioQuickJitter;

    public string AudioSendFailureSummaryLabel => IsContextualAudioHealth ? "STT lỗi gửi" : "Packet bị mất";

    public string AudioSendFailureSummaryValue => IsContextualAudioHealth
        ? audioHealthSnapshot?.ContextualTransport?.FailedSendCalls.ToString() ?? "Chưa xác định"
        : AudioQuickLostPackets;

    /// <summary>
    /// Only the first output in AudioHealthOutputs is shown, even when several outputs exist.
    /// </summary>
    public string AudioQuickOutput => AudioHealthOutputs.FirstOrDefault()?.Latency ?? "Chưa xác định";

    /// <summary>
    /// Unlike AudioQuickSend, this row is found by an exact name match.
    /// </summary>
    public string AudioQuickDropped => AudioInputMetrics
        .FirstOrDefault(row => row.Name == "Frame thu bị mất")?.Value ?? "Chưa xác định";

    public string AudioCurrentWarningsSummary => HasAudioHealthWarnings
        ? AudioHealthWarningText
        : "Không có cảnh báo đang hoạt động.";

    /// <summary>
    /// The filter runs again each time the sequence is enumerated. "warning" keeps rows whose
    /// severity uses StateLabel's Warning or Critical text, "device" keeps the device, capture,
    /// output and echo categories, and any other key, including null, keeps every row.
    /// </summary>
    public IEnumerable<AudioDiagnosticEventRow> AudioFilteredEvents => AudioRecentEvents.Where(row =>
        audioEventFilter switch
        {
            "warning" => row.Severity is "Cần kiểm tra" or "Có vấn đề",
            "device" => row.Category is "Thiết bị" or "Thu âm" or "Đầu ra" or "Khử tiếng vọng",
            "transport" => row.Category == "Gửi âm thanh",
            _ => true
        });

    /// <summary>
    /// The filter key is stored without checking it, so an unknown key shows all events.
    /// </summary>
    internal void SetAudioEventFilter(string filter)
    {
        audioEventFilter = filter;
        // AudioFilteredEvents is computed and stores nothing, so this notification is what makes
        // bound lists read it again with the new filter.
        OnPropertyChanged(nameof(AudioFilteredEvents));
    }

    /// <summary>
    /// A measured-silent Chrome tab overrides the plain state label. Without a snapshot, the state
    /// falls back to Unknown.
    /// </summary>
    public string AudioInputStateLabel => ChromeInputIsMeasuredSilent(audioHealthSnapshot?.Health)
        ? "Đang im lặng"
        : StateLabel(audioHealthSnapshot?.Health.Input.State ?? AudioHealthState.Unknown);

    /// <summary>
    /// Every condition must hold: a Chrome tab source, Good input with data, zero RMS and peak with
    /// no invalid samples, fresh client and server reports, a Ready or Active source with a live
    /// track and a running audio context, an open remote capture, and at least one received frame.
    /// Zero levels are then reported as silence only when the rest of the tab pipeline looks
    /// healthy.
    /// </summary>
    private static bool ChromeInputIsMeasuredSilent(AudioHealthSnapshot? health) =>
        health?.Source?.Selection.Type == AudioInputSourceType.ChromeTab
        && health.Input is { State: AudioHealthState.Good, HasData: true }
        && health.InputWindow is { Rms: 0, Peak: 0, InvalidSamples: 0 }
        && health.ChromeClientReportFresh
        && health.ChromeServerReceiveFresh
        && health.ChromeSource is { State: AudioInputSourceState.Ready or AudioInputSourceState.Active } chromeSource
        && chromeSource.TrackLive is true
        && chromeSource.AudioContextState == "running"
        && !chromeSource.RemoteCaptureClosed
        && chromeSource.ReceivedFrames > 0;

    /// <summary>
    /// Before the first snapshot arrives, the echo stage is treated as not applicable when the
    /// pending source profile is Digital or LineInput. The reserved session selection
    /// takes precedence over the currently selected source.
    /// </summary>
    private bool PendingDiagnosticsWithoutAec =>
        audioHealthSnapshot is null
        && (sessionInputReservation?.Selection.Source.Selection.Profile
            ?? SelectedAudioInputSource?.Profile) is AudioSourceProcessingProfile.Digital or AudioSourceProcessingProfile.LineInput;

    /// <summary>
    /// With no snapshot, echo is NotApplicable for those profiles and Unknown otherwise. Once a
    /// snapshot exists, its echo state is always used.
    /// </summary>
    private AudioHealthState DiagnosticEchoState =>
        audioHealthSnapshot is null
            ? (PendingDiagnosticsWithoutAec ? AudioHealthState.NotApplicable : AudioHealthState.Unknown)
            : audioHealthSnapshot.Health.Echo.State;

    /// <summary>
    /// The not-applicable check comes first, so the pending-without-AEC case never shows the
    /// waiting text. An Unknown echo state is split into warming up versus not yet confirmed, and only
    /// other states go through StateLabel.
    /// </summary>
    public string AudioEchoStateLabel =>
        PendingDiagnosticsWithoutAec
            ? "Không áp dụng"
            : audioHealthSnapshot is not { } health
                ? "Đang chờ dữ liệu"
                : health.Health.Echo.State == AudioHealthState.Unknown
                    ? (health.Health.WarmingUp ? "Đang khởi tạo" : "Chưa xác nhận")
                    : StateLabel(health.Health.Echo.State);

    /// <summary>
    /// With no snapshot this shows the Unknown text, unlike the echo label, which has its own
    /// waiting text.
    /// </summary>
    public string AudioTransportStateLabel =>
        StateLabel(audioHealthSnapshot?.Health.Transport.State ?? AudioHealthState.Unknown);

    public string AudioInputStateColor => HealthColor(audioHealthSnapshot?.Health.Input.State ?? AudioHealthState.Unknown);

    /// <summary>
    /// Uses DiagnosticEchoState, so a pending Digital or LineInput source gets NotApplicable, which
    /// HealthColor shows in the same gray as Unknown.
    /// </summary>
    public string AudioEchoStateColor => HealthColor(DiagnosticEchoState);

    public string AudioTransportStateColor => HealthColor(audioHealthSnapshot?.Health.Transport.State ?? AudioHealthState.Unknown);

    public string AudioOutputStateColor => HealthColor(audioHealthSnapshot?.Health.Output.State ?? AudioHealthState.Unknown);

    /// <summary>
    /// The tab color merges the input and echo states through AudioHealthAggregator.Combine. The
    /// output tab below does the same with output and transport.
    /// </summary>
    public string AudioInputTabColor => HealthColor(AudioHealthAggregator.Combine([
        audioHealthSnapshot?.Health.Input.State ?? AudioHealthState.Unknown,
        DiagnosticEchoState]));

    public string AudioOutputTabColor => HealthColor(AudioHealthAggregator.Combine([
        audioHealthSnapshot?.Health.Output.State ?? AudioHealthState.Unknown,
        audioHealthSnapshot?.Health.Transport.State ?? AudioHealthState.Unknown]));

    /// <summary>
    /// The nullable parameter lets a missing snapshot fall to the default light background, the
    /// same one used for Unknown and NotApplicable.
    /// </summary>
    public string AudioInputBadgeBackground => BadgeBackground(audioHealthSnapshot?.Health.Input.State);

    public string AudioEchoBadgeBackground => BadgeBackground(DiagnosticEchoState);

    public string AudioTransportBadgeBackground => BadgeBackground(audioHealthSnapshot?.Health.Transport.State);

    public string AudioOutputBadgeBackground => BadgeBackground(audioHealthSnapshot?.Health.Output.State);

    private static string BadgeBackground(AudioHealthState? state) => state switch
    {
        AudioHealthState.Good => "#DDF9EF",
        AudioHealthState.Warning => "#FFF3DC",
        AudioHealthState.Critical => "#FFE6EC",
        _ => "#F0F6FB"
    };

    public string AudioHealthSummary
    {
        get
        {
            if (IsPaused) return "Phiên đã tạm dừng; các số đo bên dưới là dữ liệu trước khi tạm dừng.";
            // A paused session is checked first and overrides every health state. Warning and Critical
            // append at most the first two warnings.
            return audioHealthSnapshot?.Health.State switch
            {
                AudioHealthState.Good => "Không phát hiện vấn đề âm thanh đáng kể.",
                AudioHealthState.Warning => "Phát hiện yếu tố có thể ảnh hưởng độ chính xác khi dịch. " + string.Join(" ", AudioHealthWarnings.Take(2)),
                AudioHealthState.Critical => "Âm thanh hoặc một thiết bị quan trọng đang gặp lỗi. " + string.Join(" ", AudioHealthWarnings.Take(2)),
                _ => AudioModalSummary
            };
        }
    }

    /// <summary>
    /// Quick status is shown for a running session or an active AI test.
    /// </summary>
    public bool IsQuickAudioHealthVisible => IsRunning || IsAiTestActive;

    public bool HasAudioHealthWarnings => AudioHealthWarnings.Count > 0;

    /// <summary>
    /// A held internet warning keeps the warning panel visible even after the snapshot stops
    /// reporting warnings.
    /// </summary>
    public bool IsQuickAudioWarningVisible => IsQuickAudioHealthVisible
        && (HasAudioHealthWarnings || internetWarningHeld);

    /// <summary>
    /// Only these three transport causes count as internet problems. "is true" turns a missing
    /// snapshot (null) into false.
    /// </summary>
    public bool HasInternetConnectionWarning => audioHealthSnapshot?.Health.Transport.Issues.Any(issue =>
        issue.Cause is AudioHealthCause.GeminiDisconnected or AudioHealthCause.ProviderResponseDelayed
        or AudioHealthCause.GeminiSendStalled) is true;

    public string AudioHealthWarningTitle => HasInternetConnectionWarning
        ? "Kết nối Internet cần kiểm tra"
        : "Chất lượng âm thanh cần kiểm tra";

    /// <summary>
    /// While the hold lasts, the title stays on the internet problem even if the current snapshot
    /// no longer reports it.
    /// </summary>
    public string LiveAudioHealthWarningTitle => internetWarningHeld
        ? "Kết nối Internet cần kiểm tra"
        : AudioHealthWarningTitle;

    /// <summary>
    /// When the hold outlives the snapshot's internet issue, the held message is shown, followed by
    /// any current warnings on a new line. Otherwise AudioHealthWarningText already leads with the
    /// internet line.
    /// </summary>
    public string LiveAudioHealthWarningText => internetWarningHeld && !HasInternetConnectionWarning
        ? "Vừa ghi nhận kết nối Internet có thể yếu hoặc không ổn định. App đang tiếp tục theo dõi kết nối."
            + (HasAudioHealthWarnings ? "\n" + AudioHealthWarningText : "")
        : AudioHealthWarningText;

    /// <summary>
    /// Each call moves the deadline to eight seconds after now in AudioMasterClock ticks. For
    /// example, with a Frequency of 10,000,000, it adds 80,000,000 ticks.
    /// </summary>
    private void HoldInternetWarning()
    {
        internetWarningHeld = true;
        internetWarningHoldUntil = AudioMasterClock.Instance.GetTimestamp()
            + 8L * AudioMasterClock.Instance.Frequency;
        // The timer is created once and reused, so repeated holds do not attach extra Tick
        // handlers.
        if (internetWarningHoldTimer is null)
        {
            internetWarningHoldTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            internetWarningHoldTimer.Tick += (_, _) =>
                RefreshInternetWarningHold(AudioMasterClock.Instance.GetTimestamp());
        }
        internetWarningHoldTimer.Start();
    }

    /// <summary>
    /// The timestamp is a parameter, so the expiry can be driven with any clock value. With a
    /// deadline of 100, a timestamp of 99 returns early and 100 clears the hold.
    /// </summary>
    internal void RefreshInternetWarningHold(long timestamp)
    {
        if (!internetWarningHeld || timestamp < internetWarningHoldUntil) return;
        internetWarningHeld = false;
        // Stopping the timer ends the polling until the next HoldInternetWarning call restarts it.
        internetWarningHoldTimer?.Stop();
        OnPropertyChanged(nameof(IsQuickAudioWarningVisible));
        OnPropertyChanged(nameof(LiveAudioHealthWarningTitle));
        OnPropertyChanged(nameof(LiveAudioHealthWarningText));
    }

    public string AudioHealthStateLabel
    {
        get
        {
            if (IsPaused) return "Đã tạm dừng";
            if (audioHealthSnapshot is null) return "Chưa có dữ liệu";
            // Unknown during warm-up means data is still being gathered. Unknown after warm-up means
            // the assessment is incomplete.
            if (audioHealthSnapshot.Health.WarmingUp && audioHealthSnapshot.Health.State is AudioHealthState.Unknown)
                return "Đang thu thập dữ liệu…";
            return audioHealthSnapshot.Health.State is AudioHealthState.Unknown
                ? "Chưa đánh giá đầy đủ"
                : StateLabel(audioHealthSnapshot.Health.State);
        }
    }

    /// <summary>
    /// Uses the same palette as HealthColor, but pause is not checked here, so a paused session
    /// keeps its last state color.
    /// </summary>
    public string AudioHealthStateColor => audioHealthSnapshot?.Health.State switch
    {
        AudioHealthState.Critical => "#D92344",
        AudioHealthState.Warning => "#A56808",
        AudioHealthState.Good => "#087F7A",
        _ => "#576D8D"
    };

    /// <summary>
    /// A paused session and a missing snapshot both give "info". Unknown or NotApplicable during
    /// warm-up gives the dotted circle.
    /// </summary>
    public string AudioHealthStatusIcon
    {
        get
        {
            if (IsPaused || audioHealthSnapshot is null) return "info";
            return audioHealthSnapshot.Health.State switch
            {
                AudioHealthState.Critical => "alertCircle",
                AudioHealthState.Warning => "warning",
                AudioHealthState.Good => "checkCircle",
                _ => audioHealthSnapshot.Health.WarmingUp ? "dottedCircle" : "info"
            };
        }
    }

    public string AudioHealthStatusTooltip
    {
        get
        {
            // Reuses AudioHealthStateLabel, so the pause and warm-up wording matches the status
            // label.
            string state = AudioHealthStateLabel;
            string detail = IsPaused
                ? "Phiên đang tạm dừng; các phép đo sẽ cập nhật khi tiếp tục."
                : audioHealthSnapshot is null
                    ? "Chưa nhận được dữ liệu chẩn đoán."
                    : audioHealthSnapshot.Health.State switch
                    {
                        AudioHealthState.Good => "Không phát hiện vấn đề đáng kể trong các chỉ số đã đo.",
                        AudioHealthState.Warning or AudioHealthState.Critical => AudioHealthWarningText,
                        _ => audioHealthSnapshot.Health.WarmingUp
                            ? "Đang thu thập các phép đo ban đầu."
                            : "Một số chỉ số chưa có đủ dữ liệu đáng tin cậy để đánh giá."
                    };
            return $"Chất lượng âm thanh: {state}. {detail}\nBấm để mở chẩn đoán âm thanh chi tiết.";
        }
    }

    public string AudioHealthMicrophoneLabel
    {
        get
        {
            if (IsPaused) return "Đã tạm dừng";
            // Muting is checked after pause but before the snapshot, and the text depends on
            // whether the presented source is a microphone.
            if (IsSessionMicrophoneMuted) return PresentedSessionIsMicrophone ? "Đã tắt mic" : "Đã tắt đầu vào";
            if (audioHealthSnapshot is null) return "Chưa có dữ liệu";
            // Only a mandatory device failure combined with Critical input flags the microphone. Other
            // input states still read as working.
            return audioHealthSnapshot.Health.HasMandatoryDeviceFailure && audioHealthSnapshot.Health.Input.State == AudioHealthState.Critical
                ? "Cần kiểm tra"
                : "Đang hoạt động";
        }
    }

    public string AudioHealthOutputLabel
    {
        get
        {
            if (IsPaused) return "Đã tạm dừng";
            // Before the first snapshot, this counts enabled routes. After it, the text reads
            // connected outputs over total outputs, for example "2/3".
            return audioHealthSnapshot is null
                ? $"{Routes.Count(route => route.Enabled)} đầu ra đã chọn"
                : $"{audioHealthSnapshot.Health.Outputs.Count(output => output.Connected)}/{audioHealthSnapshot.Health.Outputs.Count} thiết bị hoạt động";
        }
    }

    /// <summary>
    /// Shows at most three warnings, plus a leading internet line, while AudioHealthSummary appends
    /// only two.
    /// </summary>
    public string AudioHealthWarningText => (HasInternetConnectionWarning
            ? "Kết nối Internet có thể yếu hoặc không ổn định; bản dịch có thể bị chậm.\n"
            : "")
        + string.Join("\n", AudioHealthWarnings.Take(3));

    public string AudioHealthTestReadiness
    {
        get
        {
            // "== true" treats a missing snapshot as no failure, so the null check that follows
            // still runs.
            if (audioHealthSnapshot?.Health.HasMandatoryDeviceFailure == true) return "Cần khắc phục lỗi thiết bị trước khi bắt đầu";
            if (audioHealthSnapshot is null) return "Đang chờ dữ liệu kiểm tra";
            // Good during warm-up is still reported as in progress. Any non-Good state, including
            // Unknown, recommends checking.
            return audioHealthSnapshot.Health.State == AudioHealthState.Good
                ? (audioHealthSnapshot.Health.WarmingUp ? "Đang kiểm tra âm thanh" : "Không phát hiện cảnh báo trong các metric đã đo")
                : "Nên kiểm tra trước khi bắt đầu";
        }
    }

    public string AudioHealthStartLabel => HasAudioHealthWarnings ? "Vẫn bắt đầu" : "Bắt đầu dịch";

    /// <summary>
    /// Starting after a test is offered only for a quick-mode AI test, and a missing snapshot does
    /// not block it, because "!= true" passes null.
    /// </summary>
    public bool CanStartAfterAudioTest => IsAiTestActive
        && TranslationMode == "quick"
        && audioHealthSnapshot?.Health.HasMandatoryDeviceFailure != true
        && !SessionNeedsRestart;

    /// <summary>
    /// A recheck needs a snapshot to exist, which quick status alone does not guarantee.
    /// </summary>
    public bool CanRecheckAudioHealth => IsQuickAudioHealthVisible && audioHealthSnapshot is not null && !IsPaused;

    public bool CanPlayAudioHealthTone => IsAiTestActive && !IsPaused;

    /// <summary>
    /// NotApplicable gets its own text here. Unknown and any other value get the insufficient-data
    /// text.
    /// </summary>
    private static string StateLabel(AudioHealthState state) => state switch
    {
        AudioHealthState.Critical => "Có vấn đề",
        AudioHealthState.Warning => "Cần kiểm tra",
        AudioHealthState.Good => "Tốt",
        AudioHealthState.NotApplicable => "Không áp dụng",
        _ => "Chưa đủ dữ liệu"
    };

    /// <summary>
    /// NotApplicable has no color of its own and falls to the same gray as Unknown.
    /// </summary>
    private static string HealthColor(AudioHealthState state) => state switch
    {
        AudioHealthState.Good => "#087F7A",
        AudioHealthState.Warning => "#A56808",
        AudioHealthState.Critical => "#D92344",
        _ => "#576D8D"
    };

    /// <summary>
    /// Null, NaN and infinities give the placeholder. Other values get one decimal in the current
    /// culture, for example -12.345 becomes "-12.3 dBFS".
    /// </summary>
    private static string Db(double? value) => value is not { } v || !double.IsFinite(v)
        ? "Chưa xác định"
        : $"{v:0.0} dBFS";

    /// <summary>
    /// Same rules as Db, so 42.06 becomes "42.1 ms".
    /// </summary>
    private static string Ms(double? value) => value is not { } v || !double.IsFinite(v)
        ? "Chưa xác định"
        : $"{v:0.0} ms";
}
