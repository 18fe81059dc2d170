/*
 * Turns audio health data into user-facing Vietnamese text and keeps bound row collections in sync
 * with new data. Two switch tables map an AudioHealthCause to text: the short-message table reads
 * the cause from an AudioHealthIssue and falls back to that issue's own text, while the advice
 * table falls back to a fixed generic sentence. SchedulingLabel condenses a nullable audio-thread
 * scheduling snapshot into one status line. ReplaceRows updates an ObservableCollection in place
 * to match a new sequence, changing only the positions that differ. The four members are all
 * static and share no state.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LiveTranslate.Core;

namespace LiveTranslate.App.ViewModels;

public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Maps each cause to Vietnamese advice shown to the user. Causes joined by "or" share one
    /// text, and any cause not listed gets the generic last arm, so a new enum member still gets
    /// advice, just not specific advice. The grouping differs from FriendlyAudioHealthMessage: here
    /// InvalidCapturePcm shares text with AudioPipelineFailed, not with
    /// InvalidCaptureFormat. Keep that in mind when editing either table.
    /// </summary>
    internal static string AdviceForAudioHealthCause(AudioHealthCause cause) => cause switch
    {
        AudioHealthCause.InputTooLow => "Đưa microphone gần người nói hơn và kiểm tra mức thu; tăng từng ít một để tránh méo tiếng.",
        AudioHealthCause.InputClipping => "Tín hiệu microphone vừa chạm hoặc vượt mức tối đa; giọng nói có thể bị méo và khiến nhận dạng sai.\n1. Nói xa microphone hơn một chút, tránh nói lớn hoặc hướng loa vào mic.\n2. Trong cài đặt âm thanh Windows hoặc phần mềm microphone, giảm mức thu microphone; nếu có Microphone Boost (tăng cường mic), giảm từng mức. Thanh âm lượng loa trong App không điều chỉnh mức thu mic.\n3. Đọc lại một câu ở giọng bình thường và theo dõi vài giây. Nếu cảnh báo vẫn xuất hiện, thử microphone khác.\nCảnh báo xét tín hiệu trong vài giây vừa qua, nên có thể còn hiện dù mức hiện tại đã thấp.",
        AudioHealthCause.InputNoise => "Giảm tiếng ồn quanh microphone, đưa mic gần người nói và tránh hướng mic về quạt hoặc người nói chuyện phía sau.",
        AudioHealthCause.ResidualEcho => "Giảm âm lượng loa, tăng khoảng cách mic và loa hoặc thử tai nghe; kiểm tra lại khi audio dịch đang phát.",
        AudioHealthCause.AecUnavailable => "Ưu tiên tai nghe hoặc giảm âm lượng loa để tránh tiếng dịch quay lại microphone; nếu lỗi còn tiếp diễn, dừng rồi mở lại phiên.",
        AudioHealthCause.MissingRenderReference => "Kiểm tra đúng loa đã chọn và thử lại sau khi thiết bị ổn định; có thể dùng tai nghe trong lúc khử vọng chưa đủ dữ liệu.",
        AudioHealthCause.SystemAecOverlap => "So sánh chất lượng với hiệu ứng microphone của Windows hoặc phần mềm thiết bị được tắt, rồi giữ cấu hình nghe rõ hơn.",
        AudioHealthCause.CaptureStopped or AudioHealthCause.MicrophoneDisconnected => "Kiểm tra cáp và kết nối microphone, chọn lại thiết bị đang hoạt động rồi bắt đầu phiên mới khi thiết bị đã sẵn sàng.",
        AudioHealthCause.InvalidCaptureFormat => "Chọn microphone có định dạng được hỗ trợ; kiểm tra cấu hình âm thanh của thiết bị trong Windows rồi thử lại.",
        AudioHealthCause.InvalidCapturePcm or AudioHealthCause.AudioPipelineFailed => "Dừng phiên, kiểm tra microphone và thiết bị phát rồi mở lại; nếu lỗi lặp lại, dùng thông tin kỹ thuật để kiểm tra thiết bị.",
        AudioHealthCause.CaptureDroppedFrames or AudioHealthCause.CaptureDiscontinuity => "Giảm tải các ứng dụng đang chạy, kiểm tra cáp/cổng microphone và tránh hub USB không ổn định, rồi kiểm tra lại.",
        AudioHealthCause.OutputDisconnected => "Kiểm tra cáp và nguồn của loa bị ngắt, chọn lại thiết bị phát đang hoạt động; các đầu ra còn hoạt động có thể tiếp tục.",
        AudioHealthCause.OutputQueue or AudioHealthCause.OutputQueueGrowing => "Kiểm tra loa có phát bình thường không và giảm tải máy; nếu hàng đợi tiếp tục tăng, dừng phiên và kiểm tra lại thiết bị bị cảnh báo.",
        AudioHealthCause.OutputLatencyUnstable => "Kiểm tra kết nối loa, tránh hub USB không ổn định và giảm tải máy. Theo dõi lại sau vài giây; đây là thời gian chờ thiết bị, chưa phải độ trễ âm thanh nghe được.",
        AudioHealthCause.OutputUnderrun => "Kiểm tra kết nối loa và tải máy, rồi thử lại khi đang có audio dịch; xem đầu ra nào bị thiếu dữ liệu trong Chi tiết.",
        AudioHealthCause.OutputClockDrift => "Theo dõi Clock drift cùng biến thiên độ trễ và tình trạng thiếu dữ liệu phát. Độ lệch clock riêng lẻ chưa chứng minh loa hoặc kết nối bị lỗi. Sao chép chẩn đoán nếu âm thanh bị ngắt hoặc tiếng vọng lặp lại.",
        AudioHealthCause.GeminiDisconnected => "Kiểm tra kết nối Internet và trạng thái phiên; kết nối lại hoặc bắt đầu phiên mới khi mạng đã hoạt động.",
        AudioHealthCause.InvalidGeminiPacket => "Dừng rồi bắt đầu phiên mới. Nếu cảnh báo còn lặp lại, sao chép chẩn đoán để kiểm tra định dạng âm thanh của ứng dụng.",
        AudioHealthCause.GeminiSendQueue or AudioHealthCause.GeminiSendStalled => "Kiểm tra mạng và tạm giảm tác vụ dùng nhiều băng thông; nếu việc gửi vẫn bị nghẽn, dừng rồi mở lại phiên khi mạng ổn định.",
        AudioHealthCause.GeminiPacketJitter or AudioHealthCause.GeminiDroppedPackets => "Kiểm tra mạng và tải máy, ưu tiên kết nối ổn định rồi theo dõi lại thời gian gửi và packet bị mất.",
        _ => "Kiểm tra nguyên nhân và thiết bị được nêu trong cảnh báo trước khi thử lại."
    };

    /// <summary>
    /// Produces the short message for an issue by switching on its Cause. Unlike
    /// AdviceForAudioHealthCause, the discard arm returns issue.Message. A cause with no arm here
    /// therefore shows whatever text the issue itself carries, not a generic sentence.
    /// </summary>
    private static string FriendlyAudioHealthMessage(AudioHealthIssue issue) => issue.Cause switch
    {
        AudioHealthCause.InputClipping => "Âm thanh microphone quá lớn, có thể gây méo tiếng và nhận dạng sai. Hãy nói xa mic hơn hoặc giảm mức thu microphone.",
        AudioHealthCause.InputTooLow => "Giọng nói thu vào quá nhỏ, có thể khiến App nghe thiếu từ. Hãy đưa mic gần hơn và kiểm tra mức thu.",
        AudioHealthCause.InputNoise => "Tiếng ồn nền lớn có thể làm lời nói khó nghe. Hãy giảm tiếng ồn quanh mic hoặc chuyển đến chỗ yên tĩnh hơn.",
        AudioHealthCause.ResidualEcho => "Microphone có thể đang thu lại tiếng từ loa. Hãy giảm âm lượng loa, đặt loa xa mic hoặc dùng tai nghe.",
        AudioHealthCause.AecUnavailable => "Chưa thể khử tiếng vọng từ loa. Hãy dùng tai nghe hoặc giảm âm lượng loa để tránh App nghe lại bản dịch.",
        AudioHealthCause.MissingRenderReference => "Chưa đủ dữ liệu từ loa để khử tiếng vọng ổn định. Hãy kiểm tra loa đã chọn; có thể dùng tai nghe trong lúc này.",
        AudioHealthCause.SystemAecOverlap => "Windows và App cùng khử tiếng vọng, có thể làm giọng nói kém tự nhiên. Xem Chi tiết để kiểm tra hiệu ứng microphone.",
        AudioHealthCause.CaptureStopped or AudioHealthCause.MicrophoneDisconnected => "App không nhận được âm thanh microphone. Hãy kiểm tra kết nối và chọn lại mic đang hoạt động.",
        AudioHealthCause.InvalidCaptureFormat or AudioHealthCause.InvalidCapturePcm => "Âm thanh từ microphone không đọc được đúng cách. Hãy kiểm tra thiết bị hoặc chọn microphone khác.",
        AudioHealthCause.AudioPipelineFailed => "Quá trình xử lý âm thanh bị gián đoạn. Hãy dừng phiên, kiểm tra mic và loa rồi bắt đầu lại.",
        AudioHealthCause.CaptureDroppedFrames or AudioHealthCause.CaptureDiscontinuity => "Âm thanh microphone bị gián đoạn, có thể mất một phần lời nói. Hãy kiểm tra kết nối và giảm tải máy.",
        AudioHealthCause.OutputDisconnected => "Loa đã mất kết nối. Hãy kiểm tra cáp, nguồn hoặc chọn lại thiết bị phát.",
        AudioHealthCause.OutputQueue or AudioHealthCause.OutputQueueGrowing => "Bản dịch đang chờ phát lâu hơn bình thường. Hãy kiểm tra loa và giảm tải máy.",
        AudioHealthCause.OutputLatencyUnstable => "Độ trễ của loa đang dao động, có thể ảnh hưởng đến khử vọng. Hãy kiểm tra kết nối loa và giảm tải máy.",
        AudioHealthCause.OutputUnderrun => "Loa có lúc thiếu dữ liệu âm thanh, có thể gây ngắt tiếng. Hãy kiểm tra kết nối loa và tải máy.",
        AudioHealthCause.OutputClockDrift => "Ghi nhận độ lệch đồng hồ phát; chưa xác định ảnh hưởng đến âm thanh.",
        AudioHealthCause.GeminiDisconnected => "Kết nối dịch bị gián đoạn. Hãy kiểm tra Internet và kết nối lại phiên.",
        AudioHealthCause.InvalidGeminiPacket => "Âm thanh gửi đi chưa đúng định dạng yêu cầu, có thể ảnh hưởng dịch. Hãy thử lại trên phiên mới.",
        AudioHealthCause.GeminiSendQueue or AudioHealthCause.GeminiSendStalled => "Âm thanh đang gửi đến dịch vụ dịch chậm hơn bình thường. Hãy kiểm tra Internet và giảm tác vụ dùng mạng.",
        AudioHealthCause.GeminiPacketJitter or AudioHealthCause.GeminiDroppedPackets => "Luồng âm thanh gửi đi chưa ổn định, có thể gây chậm hoặc thiếu lời nói. Hãy kiểm tra mạng và tải máy.",
        _ => issue.Message
    };

    /// <summary>
    /// Builds a one-line scheduling status. Arms are tried top to bottom and the first match wins.
    /// Null is handled first, so the property patterns never see a null snapshot. Reverted is
    /// tested before Active or PriorityConfigured, so the revert state takes precedence over
    /// registration details. Error fields are interpolated as they are, and a null value renders as
    /// empty text after the error label.
    /// </summary>
    private static string SchedulingLabel(AudioThreadSchedulingSnapshot? value) => value switch
    {
        null => "Chưa có dữ liệu scheduling",
        { Reverted: true } => "Đã trả scheduling về Windows",
        { Reverted: false } => $"Chưa xác nhận cleanup MMCSS · lỗi {value.RevertError}",
        { Active: true, PriorityConfigured: true } => "MMCSS " + value.Task + " · High",
        { Active: false } => $"MMCSS không khả dụng · dùng scheduling mặc định · lỗi {value.RegistrationError} {value.CapabilityFailure}",
        _ => $"MMCSS {value.Task} · High không khả dụng · lỗi {value.PriorityError}"
    };
    /// <summary>
    /// Makes target hold the same items as rows, in the same order. It uses per-position edits
    /// instead of clearing and refilling, so the collection raises change notifications only for
    /// positions that actually differ. Example: target [A,B,C,D] and rows [A,X,C] give one replace
    /// at index 1 and one removal of D; the unchanged A and C raise nothing.
    /// </summary>
    private static void ReplaceRows<T>(
        ObservableCollection<T> target,
        IEnumerable<T> rows)
    {
        // Materialises rows once, so its length is fixed and it is enumerated a single time. If
        // rows were a lazy query over target itself, enumerating it while the loop edits target
        // would throw, so this snapshot must come first. A null rows throws here, before target is
        // modified.
        var ordered = rows.ToArray();
        for (var index = 0; index < ordered.Length; index++)
        {
            // Positions past target's current end are appended, which happens when the new
            // sequence is longer. Example: target [A] and rows [A,B,C] keep A, then add B and then
            // C. Appending in index order keeps each item at its own index.
            if (index >= target.Count)
            {
                target.Add(ordered[index]);
                continue;
            }
            // EqualityComparer<T>.Default uses the type's own equality: IEquatable<T> or an Equals
            // override, otherwise reference identity. Items that compare equal are left in place
            // and raise no replace notification. Only a differing item is assigned over the old
            // one.
            if (!EqualityComparer<T>.Default.Equals(target[index], ordered[index]))
                target[index] = ordered[index];
        }
        // Trims leftover items when the new sequence is shorter. Removing from the end means no
        // later items shift, and each removal raises one notification. With an empty rows, this
        // loop empties target one item at a time.
        while (target.Count > ordered.Length)
            target.RemoveAt(target.Count - 1);
    }
}
