/*
 * Turns one session audio-health update into the rows the diagnostics screen shows, and keeps the
 * accepted update as the current snapshot. The update is first checked against the session
 * generation and the input-level gate, and is then logged against the previous snapshot. After
 * that, each row collection is rebuilt from the update: warnings, advice, input, echo, outputs,
 * transport, recent events and the grouped advanced metrics. Readings that are missing, stale or
 * not applicable show as fixed Vietnamese text instead of numbers. All timestamps are
 * AudioMasterClock ticks, so they are divided by its Frequency to give seconds or milliseconds.
 * Once the rows are in place, the view is notified, a critical alert can be raised once per
 * generation, and the exclusion-loss stop check runs.
 */
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Order matters here: the gate and the chrome check read the previous snapshot before it is
    /// replaced, and the alert and stop check run only after every collection is rebuilt.
    /// ReplaceRows is used for each collection, so rows from an earlier snapshot never linger. Some
    /// collections get extra rows with Add after their ReplaceRows call, so those calls must come
    /// first.
    /// </summary>
    private void ApplyAudioHealthUpdate(SessionAudioHealthUpdate update)
    {
        // Updates from an earlier session generation are dropped before anything else.
        // Interlocked.Read gives an atomic read of the 64-bit counter while another thread may
        // bump it.
        if (update.Generation != Interlocked.Read(in sessionGeneration)) return;
        // The previous snapshot is held here because it is overwritten further down, yet the
        // chrome check below and the log call both need it.
        var previousUpdate = audioHealthSnapshot;
        // True only for one transition within the same generation after the session has stopped.
        // The earlier snapshot held an open Chrome tab capture, and this one reports that same
        // capture closed and valid, with an unchanged stream id, chrome generation, identity and
        // format. It must also carry a mandatory device failure and a capture format equal to the
        // chrome format. Any mismatch, or a missing previous snapshot, leaves it false.
        var chromeCaptureClosedAfterStop = !acceptsInputLevel
            && session.State == SessionState.Stopped
            && previousUpdate?.Generation == update.Generation
            && update.Health.HasMandatoryDeviceFailure
            && previousUpdate.Health.Source is { Selection.Type: AudioInputSourceType.ChromeTab } previousSource
            && update.Health.Source?.Selection == previousSource.Selection
            && previousUpdate.ChromeSource is { RemoteCaptureClosed: false } previousChrome
            && update.ChromeSource is { RemoteCaptureClosed: true, IsValid: true } chrome
            && update.Health.ChromeSource == chrome
            && chrome.CaptureIdentity == previousSource.CaptureIdentity
            && previousChrome.StreamId == chrome.StreamId
            && previousChrome.Generation == chrome.Generation
            && previousChrome.CaptureIdentity == chrome.CaptureIdentity
            && previousChrome.Format == chrome.Format
            && update.CaptureFormat == chrome.Format;
        // Once input levels are no longer accepted, the only update let through is the chrome
        // capture-closed transition, so the final state of a stopped tab capture can still reach
        // the screen.
        if (!acceptsInputLevel && !chromeCaptureClosedAfterStop)
        {
            return;
        }
        // The log call gets the snapshot that is about to be replaced, so it can compare old with
        // new; moving it below the assignment would hand it the same update twice.
        LogAudioHealth(update, audioHealthSnapshot);
        audioHealthSnapshot = update;
        // On every accepted update, the internet-connection warning is held for as long as it is
        // set.
        if (HasInternetConnectionWarning)
        {
            HoldInternetWarning();
        }

        var health = update.Health; var processing = update.Processing;
        // A source counts as digital when its selection has a non-default processing profile. This
        // shows the noise floor as not applicable and blanks the VAD and front-end rows when echo
        // is not applicable.
        var digital = health.Source?.Selection is { } selection && selection.Profile != default;
        // When a contextual transport is present, labels switch from Gemini to STT, the transport
        // rows are replaced, and a different set of scope rows is added.
        var contextual = update.ContextualTransport is not null;
        var native = processing?.NativeStatistics;
        // Native APM statistics are kept only if they are available, give no unavailable reason,
        // and have a non-negative timestamp no later than the health timestamp and at most 0.5 s
        // older. For example, at 10,000,000 ticks/s a 6,000,000-tick gap is 0.6 s, so they are
        // dropped and the APM rows show no data.
        if (native is { Available: true, UnavailableReason: null, Timestamp: >= 0 and var nativeTimestamp } && nativeTimestamp <= health.Timestamp && (health.Timestamp - nativeTimestamp) / (double)AudioMasterClock.Instance.Frequency <= 0.5) native = native; else native = null;
        var voiceActivity = processing?.NativeVoiceActivity;
        // Voice-activity results go through the same 0.5 s freshness and availability test as the
        // native statistics above. If they fail, every VAD row shows as not determined.
        if (voiceActivity is { Available: true, UnavailableReason: null, Timestamp: >= 0 and var voiceTimestamp } && voiceTimestamp <= health.Timestamp && (health.Timestamp - voiceTimestamp) / (double)AudioMasterClock.Instance.Frequency <= 0.5) voiceActivity = voiceActivity; else voiceActivity = null;

        // Critical issues are ranked 2 and all others 1, so critical messages come first.
        // OrderByDescending is stable, so issues with the same rank keep their original order.
        ReplaceRows(AudioHealthWarnings, health.Issues.OrderByDescending(issue => issue.State == AudioHealthState.Critical ? 2 : 1).Select(issue => issue.Message));
        // Advice is de-duplicated by cause and endpoint after sorting. When a cause shows up on
        // one endpoint as both critical and non-critical, the critical issue's advice row is kept.
        ReplaceRows(AudioHealthRecommendations, health.Issues.OrderByDescending(issue => issue.State == AudioHealthState.Critical ? 2 : 1).DistinctBy(issue => (issue.Cause, issue.EndpointId)).Select(issue => new AudioHealthAdviceRow(issue)));

        // The noise floor is an RMS estimate converted with 20·log10. An estimate of 0.01 gives
        // −40 dB, and values below 0.000001 are clamped so that zero shows as −120 dB instead of
        // negative infinity. A clipping ratio of 0.0025 shows as 0.25%.
        ReplaceRows(AudioInputMetrics, new[]
        {
            new AudioHealthMetricRow("Thiết bị", DiagnosticSourceDisplayName(health.Source)),
            new AudioHealthMetricRow("Nguồn âm thanh", AudioInputStateLabel),
            new AudioHealthMetricRow("Mức âm thanh", Db(health.InputWindow?.RmsDbfs)),
            new AudioHealthMetricRow("Mức đỉnh", Db(health.InputWindow?.PeakDbfs)),
            new AudioHealthMetricRow("Tỷ lệ tín hiệu chạm/vượt mức tối đa", health.InputWindow is { } clip ? $"{100d * clip.ClippingRatio:0.00}%" : "Chưa xác định"),
            new AudioHealthMetricRow("Nhiễu nền", processing?.NoiseFloorRmsEstimate is { } floor
                ? $"Ước tính {Db(20 * Math.Log10(Math.Max(floor, 0.000001)))}"
                : digital ? "Không áp dụng" : "Chưa xác định"),
            new AudioHealthMetricRow("Frame thu bị mất", update.Capture?.Queue.DroppedFrames.ToString() ?? "Chưa xác định")
        });
        // Only render endpoints that published timing count as reference timing; the publisher
        // keeps the snapshot null until the device position is valid. Null endpoints give a null
        // array, and the rows below treat null and empty the same way.
        var renderTimings = processing?.RenderEndpoints?
            .Where(endpoint => endpoint.Timing is not null)
            .Select(endpoint => endpoint.Timing!)
            .ToArray();
        // The reference-signal row reports timing data only when at least one render endpoint
        // published timing. A null array and an empty array both fall to the "not enough data"
        // text.
        ReplaceRows(AudioEchoMetrics, new[]
        {
            new AudioHealthMetricRow("AEC", processing?.AecAvailable == true ? "Đang bật" : "Không khả dụng"),
            new AudioHealthMetricRow("Tín hiệu tham chiếu", renderTimings is { Length: > 0 } ? "Có dữ liệu timing từ thiết bị phát" : "Chưa đủ dữ liệu"),
            new AudioHealthMetricRow("Độ phủ tham chiếu", health.EchoMetrics?.ReferenceCoverageRatio is { } reference ? $"{reference:P1} · cửa sổ theo dõi" : "Chưa xác định / đang ổn định"),
            new AudioHealthMetricRow("Tiếng vọng còn lại", health.EchoMetrics is { ResidualEchoEstimateReliable: true } echo ? $"Ước tính tương quan {echo.ResidualEchoCorrelation:0.00}" : "Chưa có phép đo đủ tin cậy"),
            new AudioHealthMetricRow("Độ ổn định AEC", "Chưa có phép đo đủ tin cậy")
        });
        // Alignment is reported as settled only if every published render timing has finished
        // warming up; a single endpoint still warming keeps the row at "not enough data".
        AudioEchoMetrics.Add(new AudioHealthMetricRow("Căn chỉnh tham chiếu",
            renderTimings is { Length: > 0 } && renderTimings.All(timing => !timing.WarmingUp)
                ? "Timeline thiết bị đã ổn định · chưa nghiệm thu căn chỉnh âm học"
                : "Chưa đủ dữ liệu / đang ổn định"));
        // The largest pending render duration across endpoints is shown. For example, endpoints at
        // 20 ms and 35 ms show 35 ms and are labelled as the largest output.
        AudioEchoMetrics.Add(new AudioHealthMetricRow("Độ trễ hệ thống ước tính", renderTimings is { Length: > 0 } ? Ms(renderTimings.Max(timing => timing.PendingRenderDuration.TotalMilliseconds)) + " · đầu ra lớn nhất" : "Chưa xác định"));
        AudioEchoMetrics.Add(new AudioHealthMetricRow("Độ trễ echo AEC ước tính", "Chưa có phép đo đủ tin cậy"));
        AudioEchoMetrics.Add(new AudioHealthMetricRow("Sai lệch tham chiếu", "Chưa có phép đo đủ tin cậy"));
        // This must run after the four Adds above: when echo does not apply to the source, it
        // rewrites every echo row's value to "not applicable" through a record copy, while keeping
        // the row names.
        if (health.Echo.State == AudioHealthState.NotApplicable) ReplaceRows(AudioEchoMetrics, AudioEchoMetrics.Select(row => row with { Value = "Không áp dụng" }).ToArray());
        ReplaceRows(AudioHealthOutputs, health.Outputs.Select(output => OutputHealthRow(output, health)));
        // Each stream gives six rows. The format label reads PCM16 for signed 16-bit little-endian
        // and Mono for one channel, and gives the rate in kHz, so 16000 shows 16 and 44100 shows
        // 44.1.
        ReplaceRows(AudioTransportMetrics, update.Streams.SelectMany(stream => new[]
        {
            new AudioHealthMetricRow($"{stream.TargetLanguage.ToUpperInvariant()} · Kết nối", stream.Metrics?.Send.Connected == true ? "Đang hoạt động" : "Gián đoạn"),
            new AudioHealthMetricRow("Định dạng", stream.Metrics?.Send.Format is { } format ? $"{(format.Encoding == PcmEncoding.Signed16LittleEndian ? "PCM16" : format.Encoding.ToString())} · {(format.Channels == 1 ? "Mono" : $"{format.Channels} kênh")} · {format.SampleRate / 1000d:0.#} kHz" : "Chưa có packet gửi"),
            new AudioHealthMetricRow("Packet", stream.Metrics?.Send.PacketDuration is { } packet ? Ms(packet.TotalMilliseconds) : "Chưa xác định"),
            new AudioHealthMetricRow("Packet jitter", Ms(stream.Metrics?.Send.PacketJitterMs)),
            new AudioHealthMetricRow("Hàng đợi gửi", stream.Metrics is { } metrics ? Ms(metrics.PendingAudioDuration.TotalMilliseconds) : "Chưa xác định"),
            new AudioHealthMetricRow("Packet bị mất", stream.DroppedPackets.ToString())
        }));
        // The rows from this loop are added only after all the six-row blocks, so one language's
        // rows are not next to each other. Each row carries its language prefix to tell them
        // apart.
        foreach (var stream in update.Streams)
        {
            var send = stream.Metrics?.Send; var language = stream.TargetLanguage.ToUpperInvariant();
            AudioTransportMetrics.Add(new AudioHealthMetricRow($"{language} · Khoảng gửi P50/P95",
                send?.PacketIntervalWindow is { } packetInterval
                    ? $"{packetInterval.P50Ms:0.0}/{packetInterval.P95Ms:0.0} ms"
                    : "Chưa đủ mẫu mới"));
            AudioTransportMetrics.Add(new AudioHealthMetricRow($"{language} · Packet đã gửi", send?.SentPackets.ToString() ?? "Chưa xác định"));
            // The explanatory note depends on two things. One is whether a capture-to-send figure
            // exists. The other is UsesProcessPacketClock, which decides whether the text speaks
            // of the loopback packet QPC mark or the capture mark.
            AudioTransportMetrics.Add(new AudioHealthMetricRow($"{language} · {CaptureProcessingLabel("Capture → Gemini send")}",
                Ms(send?.CaptureToGeminiSendMs),
                send?.CaptureToGeminiSendMs is null
                    ? UsesProcessPacketClock
                        ? "Chưa có mốc QPC packet loopback ảo hợp lệ để đo thời gian đến lúc gửi; không suy từ jitter hoặc RTT."
                        : "Chưa có mốc thu đủ tin cậy để đo thời gian đến lúc gửi; không suy từ jitter hoặc RTT."
                    : UsesProcessPacketClock
                        ? "Từ mốc QPC packet loopback ảo đến khi lời gọi gửi phía client hoàn tất; không phải độ trễ thu âm thanh của ứng dụng, độ trễ âm học hay xác nhận âm thanh tại server."
                        : "Đến khi lời gọi gửi phía client hoàn tất; không phải xác nhận âm thanh tại server."));
            AudioTransportMetrics.Add(new AudioHealthMetricRow($"{language} · Lỗi gửi", send?.TransportErrors.ToString() ?? "Chưa xác định"));
        }
        var contextualTransport = update.ContextualTransport;
        // With a contextual transport present, ReplaceRows throws away all per-stream transport
        // rows built above and shows only the STT send statistics.
        if (contextualTransport is not null)
        {
            // Connection reads "interrupted" when disconnected. Otherwise it reads "socket open"
            // only when SocketConnected is true, and "socket state unknown" when it is null or
            // false.
            ReplaceRows(AudioTransportMetrics, new[]
            {
                new AudioHealthMetricRow("STT · Kết nối", !contextualTransport.Disconnected
                    ? contextualTransport.SocketConnected == true ? "Socket đang mở" : "Chưa xác định trạng thái socket"
                    : "Gián đoạn"),
                new AudioHealthMetricRow("STT · Định dạng gửi", $"{contextualTransport.Format.Encoding} · {contextualTransport.Format.Channels} kênh · {contextualTransport.Format.SampleRate} Hz"),
                new AudioHealthMetricRow("STT · Lời gọi gửi hoàn tất", contextualTransport.CompletedSendCalls.ToString()),
                new AudioHealthMetricRow("STT · Lỗi gửi", contextualTransport.FailedSendCalls.ToString()),
                new AudioHealthMetricRow("STT · Mẫu đã gửi", contextualTransport.SentSamples.ToString()),
                new AudioHealthMetricRow("STT · Lời gọi gửi gần nhất", Ms(contextualTransport.LastSendCallMs)),
                new AudioHealthMetricRow("STT · Lời gọi đang chờ", Ms(contextualTransport.SendInFlightAgeMs)),
                new AudioHealthMetricRow("STT · Phạm vi", "Trạng thái socket và số đo lời gọi SendAudioAsync tại client; không xác nhận dịch vụ đang phản hồi, đã nhận âm thanh hoặc độ trễ mạng.")
            });
        }
        // Recent events are listed oldest first; a null event list is treated as empty.
        ReplaceRows(AudioRecentEvents, (health.RecentEvents ?? Array.Empty<AudioDiagnosticEvent>()).OrderBy(item => item.Timestamp).Select(AudioEventRow));
        // An empty window gets one placeholder row, so the list says no events were recorded in
        // the tracking window instead of staying blank.
        if (AudioRecentEvents.Count == 0)
        {
            AudioRecentEvents.Add(new AudioDiagnosticEventRow("—", "", "Chưa ghi nhận sự kiện trong cửa sổ theo dõi.", "#576D8D", ""));
        }

        // Stream-effects data comes from the capture processing, not from the health snapshot's
        // processing.
        var currentProcessing = update.Capture?.Processing;
        var streamEffectsMonitoring = currentProcessing?.StreamEffectsMonitoring;
        // Without monitoring, the effects snapshot taken when the stream opened is used. With
        // active monitoring, the latest reading is used. Inactive monitoring gives null, which
        // shows as undetermined.
        var streamEffects = streamEffectsMonitoring is null
            ? currentProcessing?.StreamEffectsAtInitialization
            : streamEffectsMonitoring.Active ? streamEffectsMonitoring.Current : null;
        // Only monitored readings are checked for age: a reading newer than the health timestamp,
        // or more than 3 s older, is discarded. The open-time snapshot is never aged out.
        if (streamEffectsMonitoring is not null && streamEffects is not null)
        {
            var effectsTimestamp = streamEffects.Timestamp;
            if (health.Timestamp < effectsTimestamp
                || (health.Timestamp - effectsTimestamp) / (double)AudioMasterClock.Instance.Frequency > 3)
            {
                streamEffects = null;
            }
        }
        // The scope text follows the same three cases that chose streamEffects above.
        var streamEffectScope = streamEffectsMonitoring is null
            ? "Snapshot lúc mở stream · chưa theo dõi thay đổi trong phiên"
            : streamEffectsMonitoring.Active
                ? "Đọc lại mỗi giây · không bao gồm mọi xử lý phần cứng"
                : "Theo dõi đã dừng · trạng thái hiện tại chưa xác định";
        var matchedProcessing = MatchedSourceProcessing(update);
        // The health source is preferred; the source from the matched processing is the fallback
        // when health carries none.
        var descriptor = health.Source ?? matchedProcessing?.Source;
        // The packet clock applies to system and application loopback selections. With no source
        // at all it is false, and the capture-based labels and scope texts are used.
        bool packetClock;
        if (descriptor is null)
        {
            packetClock = false;
        }
        else
        {
            var effectiveSelectionType = descriptor.Selection.Type;
            packetClock = effectiveSelectionType is AudioInputSourceType.SystemLoopback or AudioInputSourceType.ApplicationLoopback;
        }

        // Row names double as keys: the not-applicable pass below matches them by prefix, and
        // AdvancedGroup groups rows by name, so renaming a label can change both. Overlapping AEC
        // is reported only when local AEC is available, effects are known and an effect named
        // exactly "AEC" is enabled.
        var processingRows = new List<AudioHealthMetricRow>
        {
            new("Capture format", $"{update.CaptureFormat.SampleRate} Hz · {update.CaptureFormat.Channels} kênh · {update.CaptureFormat.Encoding}"),
            new(contextual ? "STT input" : "Gemini input",
                matchedProcessing is { } selectedProcessing
                    ? $"{selectedProcessing.CanonicalFormat.Encoding} · {selectedProcessing.CanonicalFormat.Channels} kênh · {selectedProcessing.CanonicalFormat.SampleRate} Hz"
                    : "Chưa xác định"),
            new(packetClock ? "QPC packet → xử lý" : "Capture → xử lý", Ms(update.Capture?.CaptureToProcessedMs)),
            new("Gián đoạn vị trí capture", CapturePositionDetails(update.Capture?.Continuity),
                "Số đo vị trí đã quan sát; thiếu vị trí hoặc chưa có cặp packet không chứng minh không có gap. Lỗi đã quan sát vẫn được giữ."),
            new("Cờ discontinuity / lỗi timestamp", update.Capture?.Continuity is { } continuity
                ? $"{continuity.DiscontinuityFlags} / {continuity.TimestampErrors} · thiếu sequence {continuity.MissingSequencePackets} packet"
                : "Chưa xác định"),
            new("Phạm vi continuity capture", "Vị trí mẫu/cờ driver và sequence đo riêng · chưa xác định nguyên nhân hoặc mức mất tiếng nghe được"),
            new($"{(packetClock ? "QPC packet → xử lý" : "Capture → xử lý")} P50/P95",
                update.Capture?.CaptureToProcessedWindow is { } captureWindow
                    ? $"{captureWindow.P50Ms:0.00}/{captureWindow.P95Ms:0.00} ms · {captureWindow.Observations} block · {captureWindow.SpanSeconds:0.0} s"
                    : "Chưa đủ timestamp/mẫu hợp lệ"),
            new("Phạm vi capture → xử lý", packetClock
                ? "Từ QPC packet WASAPI đến xử lý xong · chưa đo độ trễ engine/âm học hoặc vị trí thiết bị · không gồm provider/đầu ra"
                : "Từ QPC mẫu đầu block đến xử lý xong · gồm queue/converter bản ghi/front-end, không gồm Gemini hoặc đầu ra"),
            new("Xử lý front-end gần nhất", Ms(processing?.LastProcessingMilliseconds)),
            new("Scheduling capture", SchedulingLabel(update.Capture?.Processing?.Scheduling)),
            new("Xử lý front-end P50/P95",
                processing?.ProcessingTimingWindow is { } processingWindow
                    ? $"{processingWindow.P50Ms:0.00}/{processingWindow.P95Ms:0.00} ms · {processingWindow.Observations} lượt · {processingWindow.SpanSeconds:0.0} s"
                    : "Chưa đủ mẫu"),
            new("Phạm vi thời gian xử lý", processing?.ProcessingTimingWindow is { } productionTiming
                ? $"Audio mỗi lượt {productionTiming.MinimumInputDurationMs:0.0}–{productionTiming.MaximumInputDurationMs:0.0} ms · không gồm queue, converter bản ghi hoặc Gemini"
                : "Thời gian thực thi front-end · không phải latency đầu-cuối"),
            new("Capture gaps", (processing?.CaptureDiscontinuities ?? matchedProcessing?.Discontinuities)?.ToString() ?? "Chưa xác định"),
            new("Thống kê APM native", native is null ? "Chưa có dữ liệu" : native.WarmingUp ? "Đang tích lũy mẫu · ước lượng native" : "Có ước lượng native · chưa nghiệm thu độ tin cậy"),
            new("APM · likelihood echo còn lại", native?.ResidualEchoLikelihood is { } residual ? $"{residual:0.000} · ước lượng, không phải phép đo âm học" : "Chưa xác định"),
            new("APM · ERL/ERLE", native?.EchoReturnLoss is { } erl && native.EchoReturnLossEnhancement is { } erle ? $"{erl:0.0}/{erle:0.0} dB · thống kê native" : "Chưa xác định"),
            new("Phạm vi thống kê APM", "Cần đối chiếu reference và warm-up · likelihood 0 không chứng minh hết echo · chưa dùng để phân loại cảnh báo"),
            new("VAD WebRTC riêng", voiceActivity is null ? "Chưa có dữ liệu" : voiceActivity.WarmingUp ? "Đang tích lũy mẫu" : "Có quyết định native · chưa nghiệm thu độ tin cậy"),
            new("VAD · quyết định giọng nói", voiceActivity?.SpeechDetected is { } speechDetected ? speechDetected ? "Native trả Có · chưa xác nhận người đang nói" : "Native trả Không · không bỏ audio" : "Chưa xác định"),
            new("Phạm vi VAD", "PCM sau AEC, trước gain · có thể nhận nhầm tone/noise/echo · tách khỏi APM VoiceDetected · chưa dùng để cảnh báo"),
            new("Mẫu PCM không hợp lệ", processing?.InvalidCaptureSamples.ToString() ?? "Chưa xác định"),
            new("Reference bị thiếu", processing?.MissingReferenceSamples.ToString() ?? "Chưa xác định"),
            new("Reference không hợp lệ", processing?.InvalidReferenceBlocks.ToString() ?? "Chưa xác định"),
            new(streamEffectsMonitoring is null ? "Hiệu ứng Windows khi mở capture" : "Hiệu ứng Windows hiện tại",
                streamEffects is { } effects
                    ? effects.Effects.Count != 0
                        ? string.Join(" · ", effects.Effects.Select(effect => $"{effect.Name}: {(effect.Enabled == true ? "Bật" : effect.Enabled == false ? "Tắt" : "Chưa xác định")}"))
                        : streamEffectsMonitoring is null ? "Windows không báo hiệu ứng stream tại thời điểm mở" : "Windows không báo hiệu ứng stream ở lần đọc gần nhất"
                    : "Chưa xác định"),
            new("Phạm vi kiểm tra hiệu ứng", streamEffectScope),
            new(streamEffectsMonitoring is null ? "AEC xử lý chồng lúc mở stream" : "AEC xử lý chồng hiện tại",
                processing?.AecAvailable != true ||
                streamEffects is not { } combinedEffects ||
                !combinedEffects.Effects.Any(effect => effect.Name == "AEC" && effect.Enabled == true)
                    ? "Chưa xác nhận xử lý chồng"
                    : "Windows AEC và AEC cục bộ cùng bật · cần kiểm tra chất lượng"),
            new("WASAPI RAW capture", update.Capture?.Processing is { } audioProcessing
                ? audioProcessing.RawActive
                    ? "RAW được Windows chấp nhận"
                    : audioProcessing.RawRequested
                        ? "RAW không khả dụng · dùng chế độ thường"
                        : "Dùng chế độ thường"
                : "Chưa xác định"),
            new("Xử lý luôn bật của endpoint/driver", "Chưa xác định · RAW không loại mọi hiệu ứng phần cứng"),
            new("Master timestamp", health.Timestamp.ToString())
        };
        // When echo does not apply, the APM, Reference and overlapping-AEC rows and the two APM
        // summary rows are blanked. For digital sources the VAD and front-end timing rows are
        // blanked too. Rows are replaced in place, so the list order stays the same.
        if (health.Echo.State == AudioHealthState.NotApplicable)
        {
            for (var index = 0; index < processingRows.Count; index++)
            {
                var row = processingRows[index];
                if (row.Name.StartsWith("APM") || row.Name.StartsWith("Reference") || row.Name.StartsWith("AEC xử lý chồng") ||
                    row.Name is "Thống kê APM native" or "Phạm vi thống kê APM" ||
                    (digital && (row.Name.StartsWith("VAD") || row.Name.StartsWith("Xử lý front-end") || row.Name is "Phạm vi VAD" or "Phạm vi thời gian xử lý")))
                {
                    processingRows[index] = row with { Value = "Không áp dụng" };
                }
            }
        }

        // These rows need a processing entry matched to the current source, so they are absent
        // when none matches.
        if (matchedProcessing is { } matchedSourceProcessing)
        {
            processingRows.Add(new AudioHealthMetricRow("Processing profile", matchedSourceProcessing.Source.Selection.Profile.ToString()));
            processingRows.Add(new("Packet nguồn / canonical", $"{matchedSourceProcessing.NativePackets} / {matchedSourceProcessing.CanonicalPackets}"));
            processingRows.Add(new("Source processor P50/P95", SourceProcessingTimingLabel(matchedSourceProcessing)));
            processingRows.Add(new("Phạm vi source processor", "Lời gọi xử lý nguồn · tối đa 128 lượt, tối thiểu 16 mẫu · không gồm queue/provider/playback"));
        }
        // Rows from the source descriptor, the matched processing and the capture format are
        // appended after the fixed rows.
        processingRows.AddRange(new AudioSnapshotMetricEnumerable(health.Source, matchedProcessing, update.CaptureFormat));
        if (IsChromeAudioHealth)
        {
            processingRows.AddRange(BuildChromeHealthRows(health));
        }
        // Each output gets five rows keyed by language and endpoint. Silence duration is 1000 ×
        // frames ÷ sample rate, so 480 startup frames at 48,000 Hz show 10.0 ms.
        foreach (var output in health.Outputs)
        {
            var outputTarget = $"{output.TargetLanguage.ToUpperInvariant()} · {output.EndpointId}";
            processingRows.Add(new($"{outputTarget} · Chờ WASAPI P50/P95",
                output.TimingWindow is { } timingWindow
                    ? $"{timingWindow.P50Ms:0.0}/{timingWindow.P95Ms:0.0} ms · {timingWindow.Observations} mẫu · {timingWindow.SpanSeconds:0.0} s"
                    : "Chưa xác định"));
            processingRows.Add(new($"{outputTarget} · Scheduling render", SchedulingLabel(output.Scheduling)));
            processingRows.Add(new($"{outputTarget} · Silence bù prebuffer",
                output.InsertedSilence is { } startup
                    ? $"{startup.StartupFrames} frame · {1000d * startup.StartupFrames / startup.SampleRate:0.0} ms"
                    : "Chưa xác định"));
            processingRows.Add(new($"{outputTarget} · Silence bù đang phát",
                output.InsertedSilence is { } silence
                    ? $"{silence.StreamingFrames} frame · {1000d * silence.StreamingFrames / silence.SampleRate:0.0} ms · {silence.EmptyReads} lượt rỗng/{silence.PartialReads} lượt thiếu một phần"
                    : "Chưa xác định"));
            // The pattern needs both QueueWait and its last wait value to be non-null; otherwise
            // the row reads undetermined, even if chunk counts exist.
            processingRows.Add(new($"{outputTarget} · Chờ buffer trước lượt đọc đầu",
                output.QueueWait is { LastQueueWaitMs: { } waitMs }
                    ? $"Lần cuối {waitMs:0.00} ms · {output.QueueWait.MeasuredChunks} chunk đo được · {output.QueueWait.InvalidMeasurements} mẫu lỗi timing"
                    : "Chưa xác định"));
        }
        processingRows.Add(new("Phạm vi silence bù", "Zero-fill ở buffer phát trước resampling · không gồm PCM nguồn vốn là silence/mute · chưa chứng minh thiếu lời dịch hoặc nguyên nhân · khoảng nghỉ provider chưa có boundary tin cậy"));
        processingRows.Add(new("Định nghĩa biến thiên đầu ra", "P95 − P50 của thời gian chờ WASAPI · không phải độ trễ âm học hoặc đầu-cuối"));
        // Per-stream latency-breakdown rows are added once for each stream, whichever transport is
        // in use.
        foreach (var stream in update.Streams)
        {
            var language = stream.TargetLanguage.ToUpperInvariant(); var send = stream.Metrics?.Send;
            var callWindow = send?.SendCallWindow;
            processingRows.Add(new($"{language} · Xử lý → bắt đầu gửi P50/P95",
                DurationWindowLabel(send?.ProcessedToSendStartWindow, "packet")));
            processingRows.Add(new($"{language} · Xử lý → gửi xong P50/P95",
                DurationWindowLabel(send?.ProcessedToSendCompletedWindow, "packet")));
            processingRows.Add(new($"{language} · Lời gọi gửi P50/P95",
                DurationWindowLabel(callWindow, "packet")));
            processingRows.Add(new($"{language} · {CaptureProcessingLabel("Capture → Gemini send P50/P95")}",
                DurationWindowLabel(send?.CaptureToGeminiSendWindow, "packet")));
            processingRows.Add(new($"{language} · {CaptureProcessingLabel("Capture → xử lý đầu packet")}", Ms(send?.CaptureToProcessingMs)));
            processingRows.Add(new($"{language} · Xử lý block cuối → packetizer", Ms(send?.ProcessingToPacketizerMs)));
            processingRows.Add(new($"{language} · Thời gian tích lũy packet", Ms(send?.PacketAssemblyWaitMs)));
            processingRows.Add(new($"{language} · Packet sẵn sàng → gửi xong", Ms(send?.PacketToSendMs)));
            // The age of the last successful send is shown only after at least one packet went out
            // and when the send timestamp is not later than the health timestamp. For example, a
            // 5,000,000-tick gap at 10,000,000 ticks/s shows 500 ms ago.
            processingRows.Add(new($"{language} · Lần gửi thành công gần nhất",
                send is { SentPackets: > 0 } && health.Timestamp >= send.LastSendTimestamp
                    ? Ms(1000d * (health.Timestamp - send.LastSendTimestamp) / AudioMasterClock.Instance.Frequency) + " trước"
                    : "Chưa xác định"));
            var receiveMetrics = stream.Metrics?.Receive;
            processingRows.Add(new($"{language} · Khoảng nhận audio P50/P95",
                DurationWindowLabel(receiveMetrics?.IntervalWindow, "khoảng nhận")));
            processingRows.Add(new($"{language} · Audio nhận tại client",
                receiveMetrics is { } receive
                    ? $"{receive.Frames} chunk · khoảng cuối {(receive.LastIntervalMs is { } lastInterval ? $"{lastInterval:0.00} ms" : "Chưa xác định")} · chunk cuối {receive.LastAudioDuration.TotalMilliseconds:0.00} ms"
                    : "Chưa xác định"));
        }
        processingRows.Add(new("Phạm vi chờ buffer", "Từ enqueue từng chunk đến lượt đọc PCM đầu tiên ở buffer trước resampling · gồm prebuffer; vẫn đo khi mute · không gồm thời gian provider/network/WASAPI/DAC hoặc thời điểm nghe được · lần cuối là lịch sử"));
        // The contextual path gets one STT scope note; the direct path gets four notes about
        // receive intervals, processing-to-send, capture-to-send and packet accumulation.
        if (contextual)
        {
            processingRows.Add(new("STT · Phạm vi đo", "Lời gọi gửi local và capture/processor/render timing độc lập; các giai đoạn STT, dịch văn bản và TTS dùng số đo contextual riêng. Không có packet STS 100 ms hoặc bằng chứng socket-ready từ lời gọi gửi."));
        }
        else
        {
            processingRows.Add(new("Phạm vi khoảng nhận", "Khoảng giữa chunk audio hợp lệ tại receive worker sau provider decode · cửa sổ thiếu mẫu/hết hạn là Chưa xác định; khoảng cuối là lịch sử · gồm khoảng nghỉ/provider/network/lịch chạy client · không phải network jitter riêng hoặc latency đầu-cuối · không tự kích hoạt cảnh báo"));
            processingRows.Add(new("Phạm vi xử lý → gửi", "Từ front-end trả packet đến gọi/gửi xong tại client · gồm health/fanout/hàng đợi · các lần gửi thành công · không phải Gemini đã nhận hoặc độ trễ âm học"));
            processingRows.Add(new("Phạm vi capture → Gemini send", "Từ QPC mẫu đầu packet đến lời gọi gửi tại client hoàn tất · gồm tích lũy packet, resampling và queue · không đo thời điểm Gemini nhận"));
            processingRows.Add(new("Phạm vi tích lũy packet", "Từ xử lý xong block đầu đến xử lý xong block cuối · gồm chờ mẫu mới và xử lý các block sau; không phải thời gian thực thi DSP"));
        }
        processingRows.Add(new("AudioMasterClock", $"QPC / Stopwatch · {AudioMasterClock.Instance.Frequency} ticks/s"));
        processingRows.Add(new("Capture clock source",
            update.Capture?.Timing?.TimestampSource.ToString() ?? "Chưa xác định"));
        processingRows.Add(new("Output clock source",
            "WASAPI device clock được ánh xạ lên QPC · thiếu/stale timing hiển thị chưa xác định"));
        processingRows.Add(new("Health snapshot / phiên", $"{health.Timestamp} / {update.Generation} · correlation theo thời điểm nhận transcript, chưa có audio segment boundaries"));

        // The flat list is replaced first because the grouping on the next line reads from
        // AudioAdvancedMetrics, not from the local list.
        ReplaceRows(AudioAdvancedMetrics, processingRows);
        // Rows are grouped by the group key that AdvancedGroup derives from each name. Groups come
        // out in order of first appearance, and rows keep their list order inside each group.
        ReplaceRows(AudioAdvancedGroups, AudioAdvancedMetrics.GroupBy(row => AdvancedGroup(row.Name)).Select(group => new AudioMetricGroup(group.Key, group)).ToArray());
        NotifyAudioHealthPresentation();
        // The critical alert is raised at most once per session generation, tracked by
        // criticalAudioHealthAlertGeneration. The chrome capture-closed transition never raises
        // it, even though it carries a mandatory device failure. The alert text joins the critical
        // issue messages, one per line.
        if (!chromeCaptureClosedAfterStop && health.HasMandatoryDeviceFailure && criticalAudioHealthAlertGeneration != update.Generation)
        {
            criticalAudioHealthAlertGeneration = update.Generation;
            ShowErrorAlert(CriticalAudioHealthTitle(health), string.Join("\n",
                health.Issues.Where(issue => issue.State == AudioHealthState.Critical).Select(issue => issue.Message)));
        }
        // The exclusion-loss stop check runs last, after all rows and notifications reflect this
        // update.
        StopForSystemExclusionLoss(update);
    }

    /// <summary>
    /// Builds one output row from the snapshot. The screen route is matched by endpoint and
    /// target language (falling back to the endpoint alone) for its device name, language and
    /// recovery; the first issue on the endpoint becomes the row warning.
    /// </summary>
    private AudioHealthOutputRow OutputHealthRow(AudioOutputHealthObservation output, AudioHealthSnapshot health)
    {
        // A route matching both endpoint and provider language (compared case-insensitively) is
        // preferred. If none matches, the first route on the same endpoint is used. With no route
        // at all, the row shows the endpoint id and target language.
        var route = Routes.FirstOrDefault(item => item.EndpointId == output.EndpointId
                && ProviderLanguageCode(item.Language).Equals(output.TargetLanguage, StringComparison.OrdinalIgnoreCase))
            ?? Routes.FirstOrDefault(item => item.EndpointId == output.EndpointId);
        // The first issue for this endpoint in the snapshot's issue order becomes the warning,
        // whatever its severity; the critical-first sort used above is not applied here.
        var issue = health.Issues.FirstOrDefault(item => item.EndpointId == output.EndpointId);
        // Drift shows as undetermined while the clock warms up or no drift is reported. Without a
        // route, the id is Guid.Empty and retry recovery is off.
        return new AudioHealthOutputRow(
            route?.DeviceName ?? output.EndpointId,
            route?.Language ?? output.TargetLanguage,
            output.Connected ? StateLabel(output.HealthState) : "Mất kết nối",
            Ms(output.QueuedDuration.TotalMilliseconds),
            Ms(output.PlaybackLatencyMs),
            output.ClockWarmingUp || output.DriftPpm is not { } drift ? "Chưa xác định" : $"{drift:0.#} ppm",
            output.Underruns.ToString(),
            route?.Id ?? Guid.Empty,
            output.TimingWindow is { } timing ? $"{Ms(timing.VariationMs)} · P50 {Ms(timing.P50Ms)} · P95 {Ms(timing.P95Ms)}" : "Chưa xác định",
            output.QueueWindow is { } queue ? $"{Ms(queue.P50Ms)} / {Ms(queue.P95Ms)}" : "Chưa xác định",
            output.Reconnects.ToString(),
            output.ReferenceAvailable ? "Có tín hiệu tham chiếu" : "Chưa có tín hiệu tham chiếu",
            output.ClockWarmingUp ? "Đang ổn định" : "Đã ổn định",
            HealthColor(output.HealthState),
            route?.CanRetryRecovery == true,
            issue is null ? null : FriendlyAudioHealthMessage(issue));
    }
}
