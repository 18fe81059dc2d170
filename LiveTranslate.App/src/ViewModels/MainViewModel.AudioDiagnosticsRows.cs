/*
 * Builds the rows, section titles, summary texts and icons for the audio diagnostics views from
 * the latest session health snapshot and the metric collections, recomputing them on every read.
 * Most row properties choose a fixed list of names from the diagnostic source type, the contextual
 * mode and whether the conversion layout applies, then pass each name to Present with one of the
 * metric collections. No result is cached, so NotifyAudioDiagnosticsLayout raises change
 * notifications for these properties by name, which makes bound views read them again after the
 * snapshot or layout flags change.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Rows are yielded lazily, so each enumeration reads the source type, the snapshot and the
    /// flags as they are at that moment. The overview flag cuts the fixed metric list from six
    /// names to four and drops the speech/noise row and the extra bridge metrics. For example, an
    /// overview of a microphone source with the bridge flag off yields just the four Present rows.
    /// </summary>
    private IEnumerable<AudioHealthMetricRow> InputPresentation(bool overview)
    {
        // Every source type except the microphone gets the capture format row first, including
        // loopback.
        if (DiagnosticSourceType != AudioInputSourceType.Microphone)
        {
            yield return new AudioHealthMetricRow("Định dạng nguồn", SourceCaptureFormatLabel, "Định dạng capture của nguồn trong snapshot phiên, trước chuyển đổi để gửi provider; không suy ra từ định dạng đầu vào provider.");
        }
        if (DiagnosticSourceType == AudioInputSourceType.SystemLoopback)
        {
            // Before a session reports, the snapshot or its source can be null; the
            // null-conditional chain then leaves selection null, and the row shows the waiting
            // value.
            AudioInputSourceDescriptor source = audioHealthSnapshot?.Health.Source;
            string label = "Loại âm thanh GalrerelInterAI";
            string value;
            AudioInputSelection selection = source?.Selection;
            // The descriptor's own selection must also be loopback. A snapshot whose source type
            // differs from the diagnostic type therefore shows the waiting value and is not read
            // for exclusion.
            if (selection != null && selection.Type == AudioInputSourceType.SystemLoopback)
            {
                value = source.Capabilities.SelfOutputExcluded ? "Đã cấu hình loại trừ" : "Không bảo đảm loại trừ";
            }
            else
            {
                value = "Đang chờ dữ liệu phiên";
            }
            yield return new AudioHealthMetricRow(label, value, "Theo cấu hình của nguồn hệ thống trong snapshot phiên; không phải phép đo độc lập về feedback hoặc âm thanh nghe được.");
        }
        // Rows appear in array order. The overview list leaves out the peak level and
        // dropped-frame rows.
        foreach (string name in !overview ? new[] { "Thiết bị", "Mức âm thanh", "Mức đỉnh", "Tỷ lệ tín hiệu chạm/vượt mức tối đa", "Nhiễu nền", "Frame thu bị mất" } : new[] { "Thiết bị", "Mức âm thanh", "Tỷ lệ tín hiệu chạm/vượt mức tối đa", "Nhiễu nền" })
        {
            // The displayed name and the second name passed to Present differ only for the
            // clipping row and the dropped-frame row. Every other name is passed unchanged.
            yield return Present(AudioInputMetrics, name, (name == "Tỷ lệ tín hiệu chạm/vượt mức tối đa") ? "Clipping" : ((name == "Frame thu bị mất") ? "Frame bị mất" : name));
        }
        if (!overview)
        {
            // This row is fixed text and reads no metric, so it shows the same value in every
            // session.
            yield return new AudioHealthMetricRow("Tỷ lệ giọng nói / nhiễu", "Chưa có phép đo", "Chưa có phép đo SNR đủ tin cậy; không suy diễn từ VAD hoặc mức âm thanh.");
        }
        if (IsChromeAudioHealth)
        {
            // The three rows here appear in both layouts. The detailed layout alone adds the five
            // below.
            yield return Present(AudioAdvancedMetrics, "Chrome · Báo cáo producer", "Báo cáo Chrome");
            yield return Present(AudioAdvancedMetrics, "Chrome · Track / AudioContext", "Track / context");
            yield return Present(AudioAdvancedMetrics, "Chrome · Frame bridge nhận", "Frame bridge nhận");
            if (!overview)
            {
                foreach (string metric in new[] { "Chrome · Frame capture / sent", "Chrome · Bỏ từ producer", "Chrome · Sequence thiếu / trễ", "Chrome · WebSocket buffer", "Chrome · Receive jitter" })
                {
                    // Substring(9) removes the nine-character prefix that every name in this list
                    // shares: six letters, a space, a middle dot and a space. The second name is
                    // whatever follows, e.g. "WebSocket buffer".
                    yield return Present(AudioAdvancedMetrics, metric, metric.Substring(9));
                }
            }
        }
    }

    /// <summary>
    /// This is the short input list used by the overview panel.
    /// </summary>
    public IEnumerable<AudioHealthMetricRow> AudioOverviewMicrophone => InputPresentation(overview: true);

    /// <summary>
    /// This is the full input list used by the detailed microphone panel.
    /// </summary>
    public IEnumerable<AudioHealthMetricRow> AudioMicrophonePresentation => InputPresentation(overview: false);

    /// <summary>
    /// Four echo rows, each given to Present under its own name, in the order listed.
    /// </summary>
    public IEnumerable<AudioHealthMetricRow> AudioOverviewEcho => new[] { "AEC", "Tín hiệu tham chiếu", "Căn chỉnh tham chiếu", "Tiếng vọng còn lại" }.Select(name => Present(AudioEchoMetrics, name));

    /// <summary>
    /// The left echo column has five rows. Compared with the overview it adds reference coverage
    /// and the estimated system delay, and it leaves out residual echo.
    /// </summary>
    public IEnumerable<AudioHealthMetricRow> AudioEchoLeft => new[] { "AEC", "Tín hiệu tham chiếu", "Độ phủ tham chiếu", "Căn chỉnh tham chiếu", "Độ trễ hệ thống ước tính" }.Select(name => Present(AudioEchoMetrics, name));

    public IEnumerable<AudioHealthMetricRow> AudioEchoRight
    {
        get
        {
            // The right column builds five rows in order: two delay rows, the variation row, then
            // residual echo and AEC stability.
            IEnumerable<AudioHealthMetricRow> delayRows = new[] { "Độ trễ echo AEC ước tính", "Sai lệch tham chiếu" }.Select(name => Present(AudioEchoMetrics, name));
            string details;
            if (DiagnosticEchoState != AudioHealthState.NotApplicable)
            {
                // Uses the first output row's latency variation text up to the first " · "
                // separator, so "a · b" becomes "a". With no output rows the null-conditional
                // gives the undetermined text.
                details = AudioHealthOutputs.FirstOrDefault()?.LatencyVariation.Split(" · ", StringSplitOptions.None)[0] ?? "Chưa xác định";
            }
            else
            {
                // When echo does not apply to the source, this value replaces the output-derived
                // variation text.
                details = "Không áp dụng";
            }

            AudioHealthMetricRow[] variationRow = new[]
            {
                new AudioHealthMetricRow("Biến thiên", details, "Biến thiên thời gian chờ từ thiết bị phát, không phải phép đo echo âm học.")
            };
            return delayRows.Concat(variationRow).Concat(new[] { "Tiếng vọng còn lại", "Độ ổn định AEC" }.Select(name => Present(AudioEchoMetrics, name)));
        }
    }

    /// <summary>
    /// Emits one row per output (language paired with device), then the main latency row and a
    /// variation row. The variation row takes its value the same way as in AudioEchoRight but does
    /// not check the echo state first.
    /// </summary>
    public IEnumerable<AudioHealthMetricRow> AudioOverviewOutputs => AudioHealthOutputs.Select(row => new AudioHealthMetricRow(row.Language, row.Device)).Concat(new[]
    {
        new AudioHealthMetricRow("Độ trễ chính", AudioQuickOutput),
        new AudioHealthMetricRow("Biến thiên", AudioHealthOutputs.FirstOrDefault()?.LatencyVariation.Split(" · ", StringSplitOptions.None)[0] ?? "Chưa xác định")
    });

    /// <summary>
    /// Contextual mode swaps the packet-based transport rows for send-call rows. In each pair, Name
    /// is displayed and Source is the second name passed to Present.
    /// </summary>
    public IEnumerable<AudioHealthMetricRow> AudioOverviewGemini => (IsContextualAudioHealth ? new (string Name, string Source)[]
    {
        ("Định dạng gửi", "Định dạng STT"),
        ("Lời gọi gửi hoàn tất", "Lời gọi gửi hoàn tất"),
        ("Lời gọi đang chờ", "Lời gọi đang chờ"),
        ("Kết nối", "Kết nối STT")
    } : new (string Name, string Source)[]
    {
        ("Định dạng", "Định dạng"),
        ("Packet", "Kích thước packet"),
        ("Packet jitter", "Jitter"),
        ("Kết nối", "Kết nối")
    }).Select(pair => Present(AudioTransportMetrics, pair.Name, pair.Source));

    /// <summary>
    /// Both names in each pair go through CaptureProcessingLabel before Present. The contextual
    /// list has eight rows and the packet list has nine.
    /// </summary>
    public IEnumerable<AudioHealthMetricRow> AudioGeminiPresentation => (IsContextualAudioHealth ? new (string Name, string Source)[]
    {
        ("Định dạng gửi", "Định dạng STT"),
        ("Lời gọi gửi hoàn tất", "Lời gọi gửi hoàn tất"),
        ("Mẫu đã gửi", "Mẫu đã gửi"),
        ("Lỗi gửi", "Lỗi gửi"),
        ("Lời gọi gửi gần nhất", "Lời gọi gửi gần nhất"),
        ("Lời gọi đang chờ", "Lời gọi đang chờ"),
        ("Kết nối", "Kết nối STT"),
        ("Phạm vi", "Phạm vi STT")
    } : new (string Name, string Source)[]
    {
        ("Định dạng", "Định dạng"),
        ("Packet", "Kích thước packet"),
        ("Khoảng gửi P50/P95", "Khoảng gửi P50/P95"),
        ("Packet jitter", "Jitter"),
        ("Packet đã gửi", "Packet đã gửi"),
        ("Packet bị mất", "Packet bị mất"),
        ("Hàng đợi gửi", "Hàng đợi gửi"),
        ("Capture → Gemini send", "Capture → Gemini send"),
        ("Kết nối", "Kết nối")
    }).Select(pair => Present(AudioTransportMetrics, CaptureProcessingLabel(pair.Name), CaptureProcessingLabel(pair.Source)));

    private bool UsesSourceConversionPresentation
    {
        get
        {
            // The pending flag is checked first, so the conversion layout can apply before any
            // snapshot exists. When it is true, the profile is never read.
            bool usesConversion = PendingDiagnosticsWithoutAec;
            if (!usesConversion)
            {
                AudioSourceProcessingProfile? profile = audioHealthSnapshot?.Health.Source?.Selection.Profile;

                // Only the two profiles without AEC (Digital, LineInput) switch to the conversion
                // layout, as the pending state above does; a null or Microphone profile keeps the
                // capture quality layout.
                switch (profile)
                {
                    case AudioSourceProcessingProfile.Digital:
                    case AudioSourceProcessingProfile.LineInput:
                        usesConversion = true;
                        break;
                    default:
                        usesConversion = false;
                        break;
                }
            }
            return usesConversion;
        }
    }

    /// <summary>
    /// The title and description below follow the same layout decision as the conversion rows in
    /// AudioCapturePresentation.
    /// </summary>
    public string AudioCaptureSectionTitle => UsesSourceConversionPresentation ? "Thu và xử lý nguồn" : "Chất lượng capture";

    public string AudioCaptureSectionDescription => UsesSourceConversionPresentation ? "Độ liên tục và chuyển đổi âm thanh nguồn" : "Đánh giá chất lượng thu âm";

    /// <summary>
    /// The gap count shows if any gap event was seen, or if positions are complete and the counter
    /// did not saturate; otherwise the value is undetermined. Example: 5 observed packets, all 5
    /// with positions, 0 gaps, not saturated, gives "0". With only 4 packets carrying positions,
    /// the value is undetermined. Conversion rows are added only in that layout, and three
    /// processing rows always close the list.
    /// </summary>
    public IEnumerable<AudioHealthMetricRow> AudioCapturePresentation => new[]
    {
        new AudioHealthMetricRow("Capture gaps", (audioHealthSnapshot?.Capture?.Continuity != null && (audioHealthSnapshot.Capture.Continuity.PositionGapEvents > 0 || (HasCompleteCapturePositions(audioHealthSnapshot.Capture.Continuity) && !audioHealthSnapshot.Capture.Continuity.CounterSaturated))) ? audioHealthSnapshot.Capture.Continuity.PositionGapEvents.ToString() : "Chưa xác định", "Số khoảng trống vị trí đã quan sát. Chỉ hiển thị 0 khi mọi packet có vị trí hợp lệ và có ít nhất hai packet để so sánh; không chứng nhận âm thanh nghe được."),
        new AudioHealthMetricRow("Độ liên tục", AudioCaptureContinuityLabel, "Kết luận theo bộ đếm capture trong phiên, không chứng nhận âm thanh nghe được: gap, rewind, missing sequence, timestamp error và driver discontinuity.")
    }.Concat(UsesSourceConversionPresentation ? new[]
    {
        Present(AudioAdvancedMetrics, "Downmix"),
        Present(AudioAdvancedMetrics, "Resample"),
        Present(AudioAdvancedMetrics, "Source processor P50/P95", "Xử lý nguồn P50/P95")
    } : Array.Empty<AudioHealthMetricRow>()).Concat(new[] { "Capture → xử lý", "Capture → xử lý P50/P95", "Scheduling capture" }.Select(name => Present(AudioAdvancedMetrics, CaptureProcessingLabel(name), (name == "Scheduling capture") ? "Scheduling" : CaptureProcessingLabel(name))));

    /// <summary>
    /// Complete means at least two packets were observed and every one of them had a position. One
    /// packet, or 3 positions out of 4 packets, is not complete.
    /// </summary>
    private static bool HasCompleteCapturePositions(CaptureContinuitySnapshot continuity) => continuity.ObservedPackets >= 2 && continuity.PositionObservedPackets == continuity.ObservedPackets;

    private static string CapturePositionDetails(CaptureContinuitySnapshot continuity)
    {
        // A null snapshot and a snapshot with no positioned packets give the same text.
        if (continuity == null || continuity.PositionObservedPackets <= 0) return "Chưa có vị trí thiết bị";
        bool complete = HasCompleteCapturePositions(continuity);
        // If nothing was counted but the counter saturated or the positions are incomplete, zeros
        // cannot be trusted. Saturation is checked first and gives the undetermined text;
        // otherwise the text says there is not enough position data.
        if (continuity.PositionGapEvents <= 0 && continuity.PositionGapSamples <= 0 && continuity.PositionRewinds <= 0 && (continuity.CounterSaturated || !complete)) return continuity.CounterSaturated ? "Chưa xác định" : "Chưa đủ dữ liệu vị trí";
        // When the counter saturated, the sample count gets a "≥" prefix. When gap events or
        // rewinds were counted, the counts are shown even if positions are incomplete.
        string observed = $"{continuity.PositionGapEvents} khoảng trống · {(continuity.CounterSaturated ? "≥" : "")}{continuity.PositionGapSamples} mẫu · {continuity.PositionRewinds} lần lùi vị trí";
        // Incomplete positions add a suffix rather than hiding the observed counts.
        return complete ? observed : observed + " · đã quan sát, chưa đủ dữ liệu vị trí";
    }

    /// <summary>
    /// The checks run in a fixed order. A null snapshot means waiting. Any nonzero problem counter
    /// means a discontinuity was recorded, even if the counter saturated. Saturation alone means
    /// undetermined. Zero packets means waiting. Incomplete positions split on whether any packet
    /// had a position, and only full data with no problems reports no interruption.
    /// </summary>
    private string AudioCaptureContinuityLabel
    {
        get
        {
            CaptureContinuitySnapshot continuity = audioHealthSnapshot?.Capture?.Continuity;
            if (continuity != null)
            {
                // Seven counters are tested. A single one above zero is enough to report a
                // discontinuity.
                if (!(new long[] { continuity.DiscontinuityFlags, continuity.PositionGapEvents, continuity.PositionRewinds, continuity.MissingSequencePackets, continuity.SequenceRewinds, continuity.TimestampErrors, continuity.InvalidPositions }.Any(count => count > 0L)))
                {
                    if (!continuity.CounterSaturated)
                    {
                        if (continuity.ObservedPackets != 0L)
                        {
                            // Example: 1 observed packet with 1 position fails the two-packet
                            // rule, so the result is "not enough position data" and not the
                            // no-device-position text.
                            if (!HasCompleteCapturePositions(continuity))
                            {
                                if (continuity.PositionObservedPackets <= 0)
                                {
                                    return "Chưa có vị trí thiết bị";
                                }
                                return "Chưa đủ dữ liệu vị trí";
                            }
                            return "Không ghi nhận gián đoạn";
                        }
                        return "Đang chờ dữ liệu";
                    }
                    return "Chưa xác định";
                }
                return "Đã ghi nhận gián đoạn";
            }
            return "Đang chờ dữ liệu";
        }
    }

    /// <summary>
    /// The two seven-name lists differ only in rows five and six: source processor rows versus
    /// front-end processing rows. Next come the optional packet-clock range row, then any advanced
    /// rows whose names are in SourceDiagnosticMetricNames, in collection order, and then the
    /// bridge rows.
    /// </summary>
    public IEnumerable<AudioHealthMetricRow> AudioTechnicalProcessing => (UsesSourceConversionPresentation ? new[]
    {
        "Capture format",
        (!IsContextualAudioHealth) ? "Gemini input" : "STT input",
        "Capture → xử lý",
        "Capture → xử lý P50/P95",
        "Source processor P50/P95",
        "Phạm vi source processor",
        "Scheduling capture"
    } : new[]
    {
        "Capture format",
        (!IsContextualAudioHealth) ? "Gemini input" : "STT input",
        "Capture → xử lý",
        "Capture → xử lý P50/P95",
        "Xử lý front-end gần nhất",
        "Xử lý front-end P50/P95",
        "Scheduling capture"
    }).Select(name => Present(AudioAdvancedMetrics, CaptureProcessingLabel(name))).Concat(UsesProcessPacketClock ? new[] { Present(AudioAdvancedMetrics, "Phạm vi capture → xử lý") } : Array.Empty<AudioHealthMetricRow>()).Concat(AudioAdvancedMetrics.Where(row => SourceDiagnosticMetricNames.Contains(row.Name))).Concat(IsChromeAudioHealth ? ChromeTechnicalMetricNames.Select(name => Present(AudioAdvancedMetrics, name)) : Array.Empty<AudioHealthMetricRow>());

    /// <summary>
    /// The second row is the capture gaps row, the first element of AudioCapturePresentation, so
    /// both views show the same value. The third row depends on contextual mode.
    /// </summary>
    public IEnumerable<AudioHealthMetricRow> AudioTechnicalStability => new[]
    {
        Present(AudioAdvancedMetrics, "Cờ discontinuity / lỗi timestamp"),
        AudioCapturePresentation.First(),
        (!IsContextualAudioHealth) ? Present(AudioTransportMetrics, "Khoảng gửi P50/P95", "Packet interval P50/P95") : Present(AudioTransportMetrics, "Lời gọi gửi gần nhất", "Lời gọi STT gần nhất"),
        Present(AudioAdvancedMetrics, "Chờ WASAPI P50/P95", "Device latency P50/P95")
    };

    /// <summary>
    /// Three APM rows. In each pair, Name is displayed and Source is the second name passed to
    /// Present.
    /// </summary>
    public IEnumerable<AudioHealthMetricRow> AudioTechnicalApm => new (string Name, string Source)[]
    {
        ("Thống kê APM native", "APM native"),
        ("APM · likelihood echo còn lại", "APM likelihood echo còn lại"),
        ("APM · ERL/ERLE", "APM ERL/ERLE")
    }.Select(pair => Present(AudioAdvancedMetrics, pair.Name, pair.Source));

    public string AudioModalSummary
    {
        get
        {
            string summary;
            if (IsPaused)
            {
                summary = "Phiên dịch đã tạm dừng.";
            }
            else
            {
                // Pause takes priority over any health state. Unknown, NotApplicable and a null
                // snapshot all fall through to the default branch.
                switch (audioHealthSnapshot?.Health.State)
                {
                    case AudioHealthState.Good:
                        summary = "Không phát hiện vấn đề âm thanh đáng kể.";
                        break;
                    case AudioHealthState.Warning:
                        summary = "Phát hiện vấn đề âm thanh cần kiểm tra.";
                        break;
                    case AudioHealthState.Critical:
                        summary = "Có vấn đề âm thanh ảnh hưởng đến phiên dịch.";
                        break;
                    default:
                        SessionAudioHealthUpdate snapshot = audioHealthSnapshot;
                        // In the default branch, a missing snapshot or a warming-up snapshot shows
                        // the waiting text. An Unknown echo state with input, output and transport
                        // all Good gets the echo-specific text. Any other mix gets the general
                        // partial-data text.
                        summary = ((snapshot == null || snapshot.Health.WarmingUp) ? "Đang chờ dữ liệu để đánh giá âm thanh." : ((snapshot.Health.Echo.State == AudioHealthState.Unknown && snapshot.Health.Input.State == AudioHealthState.Good && snapshot.Health.Output.State == AudioHealthState.Good && snapshot.Health.Transport.State == AudioHealthState.Good) ? "Chưa có phép đo đủ tin cậy để đánh giá chất lượng khử vọng." : "Một số phần chưa có dữ liệu hoặc phép đo đủ tin cậy để đánh giá."));
                        break;
                }
            }
            return summary;
        }
    }

    public string AudioOutputStabilitySummary
    {
        get
        {
            SessionAudioHealthUpdate snapshot = audioHealthSnapshot;
            // Counts only Good outputs against all outputs, e.g. 2 Good out of 3 shows "2/3". Zero
            // outputs shows "0/0".
            return (snapshot == null) ? "Chưa đủ dữ liệu thiết bị" : $"{snapshot.Health.Outputs.Count(output => output.HealthState == AudioHealthState.Good)}/{snapshot.Health.Outputs.Count} thiết bị ổn định";
        }
    }

    public string AudioOutputSummaryIcon
    {
        get
        {
            SessionAudioHealthUpdate snapshot = audioHealthSnapshot;
            bool hasHealthyOutput;
            if (snapshot == null)
            {
                hasHealthyOutput = false;
            }
            else
            {
                hasHealthyOutput = snapshot.Health.Outputs.Any(output => output.HealthState == AudioHealthState.Good);
            }

            // The check icon appears when at least one output is Good, even if the others are
            // failing. A missing snapshot or no Good output shows the info icon.
            return !hasHealthyOutput ? "info" : "check";
        }
    }

    public string AudioOutputStabilityDetail
    {
        get
        {
            SessionAudioHealthUpdate snapshot = audioHealthSnapshot;
            if (snapshot == null)
            {
                return "Đang chờ dữ liệu đo của từng đầu ra.";
            }
            // Warning and Critical are counted together as needing a check, Unknown is counted
            // separately, and other states are left out, so the counts may not add up to the
            // total.
            string detail = $"{snapshot.Health.Outputs.Count(output => output.HealthState == AudioHealthState.Good)} thiết bị hoạt động tốt. {snapshot.Health.Outputs.Count(output => output.HealthState == AudioHealthState.Warning || output.HealthState == AudioHealthState.Critical)} thiết bị cần kiểm tra.";
            // Unknown outputs are reported as not yet having enough data. That sentence is added
            // only when their count is above zero.
            int warmingDevices = snapshot.Health.Outputs.Count(output => output.HealthState == AudioHealthState.Unknown);
            return detail + ((warmingDevices > 0) ? $" {warmingDevices} thiết bị chưa đủ dữ liệu." : "");
        }
    }

    /// <summary>
    /// This reads only the Value text of the jitter row that Present returns.
    /// </summary>
    public string AudioQuickJitter => Present(AudioTransportMetrics, "Packet jitter").Value;

    /// <summary>
    /// This reads only the Value text of the packet-loss row that Present returns.
    /// </summary>
    public string AudioQuickLostPackets => Present(AudioTransportMetrics, "Packet bị mất").Value;

    /// <summary>
    /// Warnings take precedence over the health state; only an overall Good state with no
    /// warnings shows the check icon.
    /// </summary>
    public string AudioWarningsIcon => HasAudioHealthWarnings ? "warning" : ((audioHealthSnapshot?.Health.State == AudioHealthState.Good) ? "check" : "info");

    /// <summary>
    /// Uses the warning colour whenever warnings exist, whatever the overall health state.
    /// </summary>
    public string AudioWarningsBackground => HasAudioHealthWarnings ? "#FFF3DC" : "#F0FBF8";

    /// <summary>
    /// The notifications use literal strings, so each one must match a property name exactly. If a
    /// property is renamed without updating its string here, views bound to it stop refreshing.
    /// </summary>
    private void NotifyAudioDiagnosticsLayout()
    {
        OnPropertyChanged("AudioHealthSourceIcon");
        OnPropertyChanged("AudioHealthSourceTypeLabel");
        OnPropertyChanged("AudioCaptureSectionTitle");
        OnPropertyChanged("AudioCaptureSectionDescription");
        foreach (string propertyName in new[]
        {
            "AudioOverviewMicrophone",
            "AudioMicrophonePresentation",
            "AudioOverviewEcho",
            "AudioEchoLeft",
            "AudioEchoRight",
            "AudioOverviewOutputs",
            "AudioOverviewGemini",
            "AudioGeminiPresentation",
            "AudioCapturePresentation",
            "AudioTechnicalProcessing",
            "AudioTechnicalStability",
            "AudioTechnicalApm",
            "AudioOutputStabilitySummary",
            "AudioOutputSummaryIcon",
            "AudioOutputStabilityDetail",
            "AudioQuickJitter",
            "AudioQuickLostPackets",
            "AudioWarningsIcon",
            "AudioWarningsBackground",
            "AudioModalSummary"
        })
        {
            OnPropertyChanged(propertyName);
        }
        // The send summary properties are notified in the same pass, so their views refresh along
        // with these rows.
        foreach (string propertyName in new[]
        {
            "AudioSendSummaryLabel",
            "AudioSendSummaryValue",
            "AudioSendCadenceSummaryLabel",
            "AudioSendCadenceSummaryValue",
            "AudioSendFailureSummaryLabel",
            "AudioSendFailureSummaryValue"
        })
        {
            OnPropertyChanged(propertyName);
        }
    }

    /// <summary>
    /// These collections are get-only, so each keeps the instance set during construction. Bound
    /// views see changes only when the contents of that instance are changed.
    /// </summary>
    public ObservableCollection<AudioHealthMetricRow> AudioInputMetrics { get; }

    public ObservableCollection<AudioHealthMetricRow> AudioEchoMetrics { get; }

    public ObservableCollection<AudioHealthMetricRow> AudioTransportMetrics { get; }

    public ObservableCollection<AudioHealthMetricRow> AudioAdvancedMetrics { get; }

    public ObservableCollection<AudioHealthOutputRow> AudioHealthOutputs { get; }

    public ObservableCollection<string> AudioHealthWarnings { get; }

    public ObservableCollection<AudioHealthAdviceRow> AudioHealthRecommendations { get; }

    public ObservableCollection<AudioDiagnosticEventRow> AudioRecentEvents { get; }

    public ObservableCollection<AudioMetricGroup> AudioAdvancedGroups { get; }

    /// <summary>
    /// Whitespace-only status text counts as no status.
    /// </summary>
    public bool HasAudioDiagnosticsActionStatus => !string.IsNullOrWhiteSpace(AudioDiagnosticsActionStatus);

    /// <summary>
    /// Filters the collection directly by four names, keeping collection order, unlike
    /// AudioOverviewMicrophone, which goes through Present.
    /// </summary>
    public IEnumerable<AudioHealthMetricRow> AudioOverviewInputMetrics => AudioInputMetrics.Where(row => row.Name == "Thiết bị" || row.Name == "Mức âm thanh" || row.Name == "Tỷ lệ tín hiệu chạm/vượt mức tối đa" || row.Name == "Nhiễu nền");

    public IEnumerable<AudioHealthMetricRow> AudioOverviewEchoMetrics => AudioEchoMetrics.Where(row => row.Name == "AEC" || row.Name == "Tín hiệu tham chiếu" || row.Name == "Căn chỉnh tham chiếu" || row.Name == "Tiếng vọng còn lại");

    /// <summary>
    /// Takes the first four transport rows by position, so this overview depends on the order of
    /// the collection.
    /// </summary>
    public IEnumerable<AudioHealthMetricRow> AudioOverviewTransportMetrics => AudioTransportMetrics.Take(4);

    /// <summary>
    /// Keeps rows whose name matches any of six names, in collection order. A name missing from the
    /// collection simply yields no row.
    /// </summary>
    public IEnumerable<AudioHealthMetricRow> AudioCaptureQualityMetrics => AudioAdvancedMetrics.Where(row => row.Name == "Gián đoạn vị trí capture" || row.Name == "Capture → xử lý" || row.Name == "Capture → xử lý P50/P95" || row.Name == "QPC packet → xử lý" || row.Name == "QPC packet → xử lý P50/P95" || row.Name == "Scheduling capture");
}
