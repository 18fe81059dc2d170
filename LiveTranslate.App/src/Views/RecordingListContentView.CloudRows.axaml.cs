/*
 * Builds the row control for one cloud recording in code, and handles a press on a local recording
 * row. BuildCloudRecordingRow lays out a four-column grid. Its text, visibility and selection are
 * bound by reflection paths against the row's data item. Every button and menu entry is bound
 * through ViewModelBinding to a command on the DataContext of the nearest enclosing UserControl,
 * with the row item as the parameter. CreateChip and CreateCloudAction build the repeated chip and
 * menu-entry shapes, and the static brushes are immutable so that one instance serves every row.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Markup.Xaml;
using LiveTranslate.App.Controls;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views;

/// <summary>
/// Danh sách bản ghi — view dùng chung cho "Bản ghi" của phiên cá nhân VÀ của workspace:
/// cùng 1 view, khác ViewModel. Phía cloud hiển thị thẻ "Trên cloud", dấu đang chia sẻ
/// và menu hành động đổi tên/sao chép mã/xem thông tin/chia sẻ/tải/xóa.
/// </summary>
public partial class RecordingListContentView : UserControl
{
    /// <summary>
    /// Static and immutable, so every row the template builds shares the same brush instances.
    /// </summary>
    private static readonly IBrush MutedBrush = new ImmutableSolidColorBrush(Color.FromRgb(0x60, 0x70, 0x8D));
    private static readonly IBrush TextBrush = new ImmutableSolidColorBrush(Color.FromRgb(0x42, 0x5B, 0x88));
    private static readonly IBrush AccentBrush = new ImmutableSolidColorBrush(Color.FromRgb(0x08, 0x78, 0xF9));
    private static readonly IBrush AccentBackgroundBrush = new ImmutableSolidColorBrush(Color.FromRgb(0xE7, 0xF2, 0xFF));
    private static readonly IBrush SuccessBrush = new ImmutableSolidColorBrush(Color.FromRgb(0x07, 0x8A, 0x42));
    private static readonly IBrush SuccessBackgroundBrush = new ImmutableSolidColorBrush(Color.FromRgb(0xE4, 0xF8, 0xEC));
    private static readonly IBrush DangerBrush = new ImmutableSolidColorBrush(Color.FromRgb(0xB4, 0x23, 0x3E));

    /// <summary>Mẫu hàng cho một phiên ghi trên cloud.</summary>
    internal static readonly FuncDataTemplate<object> CloudRecordingRowTemplate =
        new((_, _) => BuildCloudRecordingRow(), supportsRecycling: true);

    /// <summary>
    /// Bấm vào hàng = mở hộp xem lại. Chỉ áp dụng ở máy (ngữ cảnh cá nhân): ở ngữ cảnh
    /// cloud đã có nút "Xem lại" riêng nên tránh trùng hành động.
    /// </summary>
    private void RecordingRow_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Returns unless the DataContext is the section view model and WorkspaceContext is null.
        // In a workspace, a press on the row therefore does nothing.
        if (DataContext is not RecordingListSectionViewModel vm
            || vm.WorkspaceContext is not null) return;
        // Plays only a Border row whose item is a RecordingEntryViewModel with status Saved, and
        // only when the command's CanExecute agrees. The event is not marked handled, so it keeps
        // routing after playback starts.
        if (sender is Border { DataContext: RecordingEntryViewModel entry } row
            && entry.Status == RecordingStatus.Saved
            && vm.PlayRecordingCommand.CanExecute(entry))
        {
            vm.PlayRecordingCommand.Execute(entry);
        }
    }

    /// <summary>
    /// Called by the template factory for each container. Because recycling is on, one built row
    /// can later show a different item, so no item data is set directly. Everything item-specific
    /// comes from bindings that re-evaluate when the row's DataContext changes.
    /// </summary>
    private static Control BuildCloudRecordingRow()
    {
        var row = new Border();
        row.Classes.Add("recordingRow");
        // Adds or removes the "selected" class as Cloud.IsSelected changes. The checkbox writes
        // that same property, so ticking the box also highlights the row.
        row.BindClass("selected", new ReflectionBinding("Cloud.IsSelected"), null!);

        // The first Auto column fits the checkbox and the name column stays at 180. The last Auto
        // column takes the action panel's fixed 260 width, so only the star detail column grows or
        // shrinks with the row.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,180,*,Auto"),
            ColumnSpacing = 14.4
        };
        row.Child = grid;

        // Cột 0: ô chọn phiên
        var select = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        // TwoWay so a click writes the new state back to Cloud.IsSelected instead of only
        // displaying it.
        select.Bind(ToggleButton.IsCheckedProperty,
            new ReflectionBinding("Cloud.IsSelected") { Mode = BindingMode.TwoWay });
        AutomationProperties.SetName(select, "Chọn phiên cloud");
        grid.Children.Add(select);

        // Cột 1: tiêu đề, tên và thời gian
        var nameColumn = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(nameColumn, 1);
        grid.Children.Add(nameColumn);

        var title = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("Cloud.Title"));
        // The font size comes from the UiTitleFontSize resource through an observable. It updates
        // when the resource resolves or changes, for example once the row joins the tree.
        title.Bind(TextBlock.FontSizeProperty, title.GetResourceObservable("UiTitleFontSize"));
        // When Cloud.HasTitle is false, the title collapses and the file name becomes the first
        // line.
        title.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Cloud.HasTitle"));
        nameColumn.Children.Add(title);

        var fileName = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 14 };
        fileName.Bind(TextBlock.TextProperty, new ReflectionBinding("FileName"));
        nameColumn.Children.Add(fileName);

        var timeRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        timeRow.Children.Add(new LineIcon { Kind = "clock", Stroke = MutedBrush, Width = 16, Height = 16 });
        var time = new TextBlock { Foreground = MutedBrush, FontSize = 12 };
        time.Bind(TextBlock.TextProperty, new ReflectionBinding("StartedAtText"));
        timeRow.Children.Add(time);
        nameColumn.Children.Add(timeRow);

        // Cột 2: trạng thái, thông số và mã phiên
        var detailColumn = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(detailColumn, 2);
        grid.Children.Add(detailColumn);

        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        var spinner = new LoadingSpinner { Width = 17, Height = 17, Stroke = AccentBrush };
        // The spinner and the file icon follow separate flags, IsBusy and IsLoaded, so each shows
        // independently of the other.
        spinner.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsBusy"));
        statusRow.Children.Add(spinner);
        var fileIcon = new LineIcon { Kind = "file", Stroke = TextBrush, Width = 17, Height = 17 };
        fileIcon.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsLoaded"));
        statusRow.Children.Add(fileIcon);
        var status = new TextBlock { Foreground = TextBrush, FontSize = 13 };
        status.Bind(TextBlock.TextProperty, new ReflectionBinding("StatusText"));
        statusRow.Children.Add(status);
        detailColumn.Children.Add(statusRow);

        var chipRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The duration and size chips stay hidden until IsLoaded is true.
        chipRow.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsLoaded"));
        chipRow.Children.Add(CreateChip("DurationText"));
        chipRow.Children.Add(CreateChip("SizeText"));
        detailColumn.Children.Add(chipRow);

        var idRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var sessionId = new TextBlock { Foreground = MutedBrush, FontSize = 12 };
        sessionId.Bind(TextBlock.TextProperty, new ReflectionBinding("SessionIdText"));
        idRow.Children.Add(sessionId);

        var copyButton = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2)
        };
        // Uses the same command as the "Sao chép mã phiên" menu entry, so both paths copy the same
        // item.
        copyButton.Bind(Button.CommandProperty, ViewModelBinding("CopyCloudRecordingIdCommand"));
        // An empty ReflectionBinding binds to the DataContext itself, which is the whole row item
        // passed as the command parameter.
        copyButton.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        ToolTip.SetTip(copyButton, "Sao chép mã phiên");
        var copyIcon = new LineIcon { Width = 15, Height = 15 };
        // Unlike the fixed icons elsewhere in the row, this icon's kind and stroke come from the
        // item, so the item decides how the copy button looks.
        copyIcon.Bind(LineIcon.KindProperty, new ReflectionBinding("Cloud.CopyIconKind"));
        copyIcon.Bind(LineIcon.StrokeProperty, new ReflectionBinding("Cloud.CopyIconBrush"));
        copyButton.Content = copyIcon;
        idRow.Children.Add(copyButton);
        detailColumn.Children.Add(idRow);

        // Cột 3: thẻ trạng thái cloud và hành động
        var actionColumn = new StackPanel
        {
            Spacing = 7,
            Width = 260,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actionColumn, 3);
        grid.Children.Add(actionColumn);

        var badgeRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // The "on cloud" badge has no visibility binding, so every row built here shows it.
        badgeRow.Children.Add(new Border
        {
            Background = SuccessBackgroundBrush,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8.1, 3.6),
            Child = new TextBlock { Text = "✓ Trên cloud", Foreground = SuccessBrush, FontSize = 12 }
        });
        var sharedBadge = new Border
        {
            Background = AccentBackgroundBrush,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(7, 4),
            Child = new LineIcon { Kind = "share", Stroke = AccentBrush, Width = 14, Height = 14 }
        };
        // The shared badge appears only while Cloud.IsShared is true.
        sharedBadge.Bind(Visual.IsVisibleProperty, new ReflectionBinding("Cloud.IsShared"));
        ToolTip.SetTip(sharedBadge, "Đang chia sẻ");
        AutomationProperties.SetName(sharedBadge, "Đang chia sẻ");
        badgeRow.Children.Add(sharedBadge);
        actionColumn.Children.Add(badgeRow);

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        actionColumn.Children.Add(buttonRow);

        // The fixed width keeps the view button the same size on every row.
        var viewButton = new Button { Width = 96 };
        viewButton.Classes.Add("outline");
        viewButton.Classes.Add("recordingView");
        viewButton.Bind(Button.CommandProperty, ViewModelBinding("ViewCloudRecordingCommand"));
        viewButton.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        AutomationProperties.SetName(viewButton, "Xem lại bản ghi trên cloud");
        var viewContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        viewContent.Children.Add(new LineIcon { Kind = "play", Stroke = AccentBrush, Width = 13, Height = 13 });
        var viewText = new TextBlock { Text = "Xem lại" };
        viewText.Bind(TextBlock.FontSizeProperty, viewText.GetResourceObservable("UiButtonFontSize"));
        viewContent.Children.Add(viewText);
        viewButton.Content = viewContent;
        buttonRow.Children.Add(viewButton);

        // A Menu holding a single "⋯" item acts as a dropdown. The actions below are that item's
        // submenu entries.
        var moreMenu = new Menu();
        moreMenu.Classes.Add("recordingMore");
        var moreItem = new MenuItem { Header = "⋯" };
        AutomationProperties.SetName(moreItem, "Thao tác khác");
        moreItem.Items.Add(CreateCloudAction("Đổi tên phiên", "RenameCloudRecordingCommand", "edit", TextBrush));
        moreItem.Items.Add(CreateCloudAction("Sao chép mã phiên", "CopyCloudRecordingIdCommand", "copy", TextBrush));
        moreItem.Items.Add(CreateCloudAction("Xem thông tin", "ShowCloudRecordingInfoCommand", "info", TextBrush));

        // Passes a null header because the header is bound from Cloud.ShareMenuHeader on the next
        // line, so the label follows the item's sharing state.
        var shareItem = CreateCloudAction(null, "ShareRecordingCommand", "share", AccentBrush);
        // HeaderProperty is the Header that MenuItem inherits from HeaderedSelectingItemsControl.
        shareItem.Bind(HeaderedSelectingItemsControl.HeaderProperty, new ReflectionBinding("Cloud.ShareMenuHeader"));
        moreItem.Items.Add(shareItem);

        var downloadItem = CreateCloudAction("Tải xuống máy", "DownloadCloudRecordingCommand", "download", SuccessBrush);
        // The leading "!" negates the bound value, so this entry disappears once IsDownloaded is
        // true.
        downloadItem.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsDownloaded"));
        moreItem.Items.Add(downloadItem);

        // The separator sets the destructive delete entry apart from the other actions.
        moreItem.Items.Add(new Separator());
        moreItem.Items.Add(CreateCloudAction("Xóa khỏi cloud", "RequestDeleteCloudRecordingCommand", "trash", DangerBrush));
        moreMenu.Items.Add(moreItem);
        buttonRow.Children.Add(moreMenu);

        return row;
    }

    /// <summary>
    /// Builds a bordered text chip bound to textPath on the row item. Its look comes from styles
    /// matching the "recordingChip" class rather than from properties set here.
    /// </summary>
    private static Border CreateChip(string textPath)
    {
        var chip = new Border();
        chip.Classes.Add("recordingChip");
        var text = new TextBlock { Foreground = TextBrush, FontSize = 12 };
        text.Bind(TextBlock.TextProperty, new ReflectionBinding(textPath));
        chip.Child = text;
        return chip;
    }

    /// <summary>
    /// The header is nullable so callers can bind it afterwards. Each entry gets a fixed 16×16
    /// icon, a command found by name on the hosting view's model, and the row item as its
    /// parameter.
    /// </summary>
    private static MenuItem CreateCloudAction(string? header, string commandName, string iconKind, IBrush iconStroke)
    {
        var item = new MenuItem
        {
            Header = header,
            Icon = new LineIcon { Kind = iconKind, Stroke = iconStroke, Width = 16, Height = 16 }
        };
        // The row's own DataContext is the item, not the list model. ViewModelBinding therefore
        // walks up to the nearest UserControl and reads DataContext.<commandName> there, for
        // example DataContext.DownloadCloudRecordingCommand.
        item.Bind(MenuItem.CommandProperty, ViewModelBinding(commandName));
        item.Bind(MenuItem.CommandParameterProperty, new ReflectionBinding());
        return item;
    }

    /// <summary>Lệnh nằm trên ViewModel của view chứa danh sách.</summary>
    private static ReflectionBinding ViewModelBinding(string commandName) =>
        new($"DataContext.{commandName}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };
}
