using Avalonia.Controls;

namespace LiveTranslate.App.Views;

/// <summary>
/// Modal "Kết quả kiểm tra thiết bị".
///
/// Layout:
///   - Header card: icon flask + "Test thiết bị" / subtitle + nút X
///   - Divider
///   - Body block: icon check xanh + "Đã kết thúc Test thiết bị"
///     + "Bạn có thể test lại sau" + khối text đếm ngược.
///   - Hint block: info icon + text hướng dẫn
///   - Actions: nút "Về Trang chủ" (normal) + nút test lại (primary)
/// </summary>
public partial class DeviceTestResultView : UserControl
{
    /// <summary>
    /// Visibility and both buttons bind to TestResultModalViewModel, so DataContext must be that
    /// view model; X and "Về Trang chủ" share CloseCommand.
    /// </summary>
    public DeviceTestResultView()
    {
        InitializeComponent();
    }
}
