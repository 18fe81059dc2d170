/*
 * Turns an audio health snapshot into display rows describing the browser capture source. The
 * iterator reads health.ChromeSource plus freshness flags and falls back to one shared placeholder
 * whenever the source is null or the needed report is stale. Client-reported figures depend on
 * ChromeClientReportFresh and jitter depends on ChromeServerReceiveFresh. Clock and latency rows
 * come from the class's ChromeClockEstimateDisplayable, ChromeClockAge, ChromeSkewEstimate and
 * ChromeLatencyEstimate. Rows are produced lazily, so the snapshot is read again on each
 * enumeration.
 */
using System.Collections.Generic;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// There is no early exit, so every enumeration yields the same 24 rows in the same order and
    /// the list layout stays stable; only the values change with the snapshot.
    /// </summary>
    private static IEnumerable<AudioHealthMetricRow> BuildChromeHealthRows(AudioHealthSnapshot health)
    {
        // This is the single placeholder text used by every row whose data is missing or stale.
        const string unknown = "Chưa xác định";

        var source = health.ChromeSource;
        var clientFresh = health.ChromeClientReportFresh;

        yield return new AudioHealthMetricRow(
            "Chrome · Extension version",
            source?.ExtensionVersion ?? unknown,
            "Phiên bản từ handshake đã xác thực của đúng connection sở hữu capture; không lấy từ connection khác.");

        yield return new AudioHealthMetricRow(
            "Chrome · Protocol version",
            source?.ProtocolVersion?.ToString() ?? unknown,
            null);

        yield return new AudioHealthMetricRow(
            "Chrome · Bridge state",
            source?.State.ToString() ?? unknown,
            "Trạng thái capture trong snapshot; báo cáo cũ không chứng minh connection đang hoạt động.");

        // There are three outcomes. A null timestamp (or a null source) means the row is still
        // waiting for HEALTH. A timestamp with a fresh report shows "fresh". A timestamp whose
        // report is not fresh shows "invalid or expired".
        yield return new AudioHealthMetricRow(
            "Chrome · Báo cáo producer",
            source?.ClientHealthTimestamp is null
                ? "Đang chờ HEALTH"
                : clientFresh ? "Báo cáo còn mới" : "Báo cáo chưa hợp lệ hoặc quá hạn",
            null);

        string trackValue;
        // A stale report hides the track state even when the source still holds values. TrackLive
        // is tri-state: true, false, or null for unknown. For example, TrackLive false with a null
        // AudioContextState gives "Client báo đã dừng / Chưa xác định".
        if (!clientFresh || source is null)
        {
            trackValue = unknown;
        }
        else
        {
            var trackState = source.TrackLive == true
                ? "Client báo live"
                : source.TrackLive == false ? "Client báo đã dừng" : unknown;
            trackValue = string.Concat(trackState, " / ", source.AudioContextState ?? unknown);
        }
        yield return new AudioHealthMetricRow("Chrome · Track / AudioContext", trackValue, null);

        yield return new AudioHealthMetricRow(
            "Chrome · Frame capture / sent",
            clientFresh && source?.ClientFramesCaptured is long captured && source.ClientFramesSent is long sent
                ? $"{captured} / {sent} · client báo cáo"
                : unknown,
            null);

        // These are bridge-side counters. Unlike the client-reported rows, they ignore freshness
        // and show the placeholder only when there is no source.
        yield return new AudioHealthMetricRow(
            "Chrome · Frame bridge nhận",
            source?.ReceivedFrames.ToString() ?? unknown,
            null);

        yield return new AudioHealthMetricRow(
            "Chrome · Bỏ khi chưa có consumer",
            source?.IdleDiscardedFrames.ToString() ?? unknown,
            null);

        yield return new AudioHealthMetricRow(
            "Chrome · Bỏ từ producer",
            clientFresh ? source?.ClientDroppedFrames.ToString() ?? unknown : unknown,
            null);

        yield return new AudioHealthMetricRow(
            "Chrome · Sequence thiếu / trễ",
            source is null ? unknown : $"{source.MissingFrames} / {source.ReorderedFrames}",
            null);

        yield return new AudioHealthMetricRow(
            "Chrome · WebSocket buffer",
            clientFresh ? (source is null ? unknown : $"{source.ClientBufferedBytes} byte") : unknown,
            null);

        yield return new AudioHealthMetricRow(
            "Chrome · Receive jitter",
            health.ChromeServerReceiveFresh && source?.ReceiveJitterMs is double jitter
                ? $"{jitter:0.00} ms · tại desktop"
                : unknown,
            null);

        yield return new AudioHealthMetricRow(
            "Chrome · RTT / clock offset",
            ChromeClockEstimateDisplayable(health) && source?.RoundTripMs is double roundTrip && source.ClockOffsetMs is double offset
                ? $"{roundTrip:0.00} / {offset:0.00} ms · ước tính"
                : unknown,
            null);

        yield return new AudioHealthMetricRow(
            "Chrome · Tuổi phép sync tối thiểu",
            ChromeClockAge(health) is double age
                ? $"≥ {age:0.00} ms · client báo cáo + thời gian tại desktop"
                : unknown,
            null);

        // The skew is computed once, so the four skew rows below describe the same estimate. When
        // it is null, the window row shows the requirement text instead.
        var skew = ChromeSkewEstimate(health);
        yield return new AudioHealthMetricRow(
            "Chrome · Clock skew",
            skew is not null ? $"{skew.PartsPerMillion:+0.00;-0.00;0.00} ppm · ước tính" : unknown,
            null);

        yield return new AudioHealthMetricRow(
            "Chrome · Cửa sổ clock skew",
            skew is not null
                ? $"{skew.Observations} nhóm sync suy ra / {skew.WindowMs / 1000d:0.0} s"
                : "Chưa có cửa sổ hợp lệ · cần ≥ 8 nhóm / 30 s · tối đa 32 / 120 s",
            null);

        yield return new AudioHealthMetricRow(
            "Chrome · Sai lệch khớp clock",
            skew is not null ? $"{skew.MaximumFitResidualMs:0.000} ms · lớn nhất" : unknown,
            null);

        yield return new AudioHealthMetricRow(
            "Chrome · Độ nhạy RTT của skew",
            skew is not null ? $"{skew.RttSensitivityPpm:0.00} ppm · không phải cận sai số toàn bộ" : unknown,
            null);

        yield return new AudioHealthMetricRow(
            "Chrome · Phạm vi clock skew",
            "Xu hướng offset desktop QPC − browser performance; dấu dương là offset tăng theo thời gian desktop. Nhóm sync suy ra từ tuổi HEALTH; thời gian truyền HEALTH và sai số thời điểm chưa đo. Độ nhạy RTT giả định RTT/2 cho từng offset, không phải khoảng tin cậy. Không đo clock AudioContext, không đồng bộ sample và không chỉnh PCM.",
            null);

        // The latency estimate is computed once and shared by the next three rows.
        var latency = ChromeLatencyEstimate(health);
        yield return new AudioHealthMetricRow(
            "Chrome · Mẫu đầu tiên → desktop P50/P95",
            latency is not null ? $"{latency.P50Ms:0.00}/{latency.P95Ms:0.00} ms · ước tính" : unknown,
            null);

        yield return new AudioHealthMetricRow(
            "Chrome · Cửa sổ ước tính",
            latency is not null
                ? $"{latency.Observations} mẫu · tối đa 128 / 5 s"
                : "Chưa có cửa sổ hợp lệ · cần ≥ 16 mẫu",
            null);

        yield return new AudioHealthMetricRow(
            "Chrome · RTT/2 tham khảo",
            latency is not null ? $"{latency.RoundTripHalfMs:0.00} ms · không phải cận sai số toàn bộ" : unknown,
            null);

        yield return new AudioHealthMetricRow(
            "Chrome · Phạm vi ước tính",
            "Mẫu đầu tiên trong frame → desktop nhận đủ gói · gồm gom frame, lịch worklet/offscreen và truyền local · dựa clock client · drift và thời gian truyền HEALTH chưa đo · không phải độ trễ mạng một chiều đã xác minh",
            null);

        // This row and the other scope rows are fixed explanatory text, shown whatever the
        // snapshot state.
        yield return new AudioHealthMetricRow(
            "Chrome · Phạm vi đo",
            "Client HEALTH và bridge local · bộ đếm theo producer, gồm thời gian chưa dịch · RTT/offset là ước tính; ẩn khi thiếu tuổi sync hoặc tuổi tối thiểu ≥ 10 s · tuổi sync chưa tính thời gian truyền HEALTH, không chứng minh đồng bộ hiện tại · không phải latency một chiều, packet provider hoặc chất lượng âm học",
            null);
    }
}
