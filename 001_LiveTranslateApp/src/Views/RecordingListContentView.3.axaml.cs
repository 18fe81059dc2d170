using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LiveTranslate.App.Controls;

namespace LiveTranslate.App.Views;

public partial class RecordingListContentView : UserControl
{
    public RecordingListContentView() => AvaloniaXamlLoader.Load(this);

    private void Row_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // The handler only reacts to a Border whose DataContext is a RecordingItem. Double taps
        // that bubble up from other elements are ignored.
        if (sender is Border row && row.DataContext is Models.RecordingItem item)
        {
            // Playback only happens when this view is hosted directly in a RecordingReviewWindow.
            // In any other top level the cast yields null and the double tap does nothing.
            var window = TopLevel.GetTopLevel(this) as Windows.RecordingReviewWindow;
            // The playback task is discarded because an event handler cannot await it. Exceptions
            // thrown by PlayRecordingItemAsync are therefore not observed here.
            _ = window?.PlayRecordingItemAsync(item);
        }
    }

    /// <summary>
    /// Row templates are built in code, so their DataContext is the RecordingItem. To reach
    /// commands on the view model, this walks up to the nearest enclosing UserControl and binds
    /// through its DataContext. If the row is hosted inside another UserControl, that nearer
    /// ancestor is the one found.
    /// </summary>
    private static Binding ViewModelBinding(string path) =>
        new($"DataContext.{path}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };

    /// <summary>
    /// The visibility path is a binding path against the row item, so a leading "!" negates it. For
    /// example, "!IsUploaded" shows the badge only while the item is not yet uploaded.
    /// </summary>
    private static Border CreateBadge(uint background, string visibleWhen, Control child)
    {
        var badge = new Border
        {
            Background = new ImmutableSolidColorBrush(background),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(6, 2),
            Child = child
        };
        badge.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
        return badge;
    }

    private static TextBlock CreateDetailText(string path, uint foreground, double fontSize)
    {
        var text = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(foreground),
            FontSize = fontSize,
            Margin = new Thickness(24, 0, 0, 0)
        };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static MenuItem CreateMenuItem(string command, string iconKind, uint iconStroke)
    {
        var item = new MenuItem
        {
            Icon = new LineIcon
            {
                Kind = iconKind,
                Stroke = new ImmutableSolidColorBrush(iconStroke),
                Width = 16,
                Height = 16
            }
        };
        item.Bind(MenuItem.CommandProperty, ViewModelBinding(command));
        // An empty Binding passes the row's own DataContext, the RecordingItem, as the command
        // parameter. This lets one shared view-model command act on whichever row's menu was used.
        item.Bind(MenuItem.CommandParameterProperty, new Binding());
        return item;
    }

    private static Control BuildRecordingRow()
    {
        var row = new Border();
        row.Classes.Add("recordingRow");
        // The "selected" class follows the same Display.IsSelected value that the checkbox edits
        // two-way. Ticking the box restyles the row without any extra code.
        row.BindClass("selected", new Binding("Display.IsSelected"), null);

        var content = new StackPanel { Spacing = 5 };
        row.Child = content;

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8
        };
        content.Children.Add(header);

        var selectBox = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        selectBox.Bind(CheckBox.IsCheckedProperty, new Binding("Display.IsSelected", BindingMode.TwoWay));
        AutomationProperties.SetName(selectBox, "Chọn phiên");
        header.Children.Add(selectBox);

        var titles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        Grid.SetColumn(titles, 1);
        header.Children.Add(titles);

        var title = new TextBlock { FontWeight = FontWeight.Bold };
        title.Bind(TextBlock.TextProperty, new Binding("Display.Title"));
        title.Bind(Visual.IsVisibleProperty, new Binding("Display.HasTitle"));
        titles.Children.Add(title);

        var name = new TextBlock { FontWeight = FontWeight.Bold };
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        titles.Children.Add(name);

        var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        Grid.SetColumn(badges, 2);
        header.Children.Add(badges);

        var statusText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF60708D),
            FontSize = 10
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("UploadStatusText"));
        // The status badge and the "uploaded" badge bind to IsUploaded and its negation. Exactly
        // one of them is visible at a time.
        badges.Children.Add(CreateBadge(0xFFF0F3F8, "!IsUploaded", statusText));

        badges.Children.Add(CreateBadge(0xFFE4F8EC, "IsUploaded", new TextBlock
        {
            Text = "✓ Đã tải đủ",
            Foreground = new ImmutableSolidColorBrush(0xFF078A42),
            FontSize = 10
        }));

        var sharedBadge = CreateBadge(0xFFE7F2FF, "Display.IsShared", new LineIcon
        {
            Kind = "share",
            Stroke = new ImmutableSolidColorBrush(0xFF0878F9),
            Width = 13,
            Height = 13
        });
        ToolTip.SetTip(sharedBadge, "Đang chia sẻ");
        AutomationProperties.SetName(sharedBadge, "Đang chia sẻ");
        badges.Children.Add(sharedBadge);

        content.Children.Add(CreateDetailText("CreatedAtText", 0xFF60708D, 11));

        var summary = CreateDetailText("SummaryText", 0xFF425B88, 11);
        summary.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(summary);

        var detail = CreateDetailText("DetailText", 0xFF425B88, 11);
        detail.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(detail);

        var filePath = CreateDetailText("FilePath", 0xFF60708D, 10);
        filePath.TextTrimming = TextTrimming.CharacterEllipsis;
        content.Children.Add(filePath);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        content.Children.Add(actions);

        var reviewButton = new Button { Content = "▶ Xem lại" };
        reviewButton.Classes.Add("outline");
        reviewButton.Classes.Add("recordingView");
        reviewButton.Bind(Button.CommandProperty, ViewModelBinding("OpenRecordingReviewCommand"));
        reviewButton.Bind(Button.CommandParameterProperty, new Binding());
        AutomationProperties.SetName(reviewButton, "Xem lại bản ghi");
        actions.Children.Add(reviewButton);

        var uploadButton = new Button { Content = "⇧ Tải lên" };
        uploadButton.Classes.Add("outline");
        uploadButton.Classes.Add("recordingUpload");
        // The upload button is hidden once the item is uploaded and disabled while an upload runs.
        // This prevents starting a second upload for the same item.
        uploadButton.Bind(Visual.IsVisibleProperty, new Binding("!IsUploaded"));
        uploadButton.Bind(InputElement.IsEnabledProperty, new Binding("!Upload.IsUploading"));
        uploadButton.Bind(Button.CommandProperty, ViewModelBinding("UploadRecordingCommand"));
        uploadButton.Bind(Button.CommandParameterProperty, new Binding());
        actions.Children.Add(uploadButton);

        var moreMenu = new Menu();
        moreMenu.Classes.Add("recordingMore");
        actions.Children.Add(moreMenu);

        var moreItem = new MenuItem { Header = "⋯" };
        moreMenu.Items.Add(moreItem);

        var renameItem = CreateMenuItem("RenameLocalRecordingCommand", "edit", 0xFF425B88);
        renameItem.Header = "Đổi tên phiên";
        // Rename, info and delete are hidden during an upload, and cancel is shown only then. The
        // menu never offers changing or removing a recording that is still being sent.
        renameItem.Bind(Visual.IsVisibleProperty, new Binding("!Upload.IsUploading"));
        moreItem.Items.Add(renameItem);

        var folderItem = CreateMenuItem("OpenRecordingFolderCommand", "folder", 0xFF425B88);
        folderItem.Header = "Mở thư mục chứa";
        moreItem.Items.Add(folderItem);

        var copyItem = CreateMenuItem("CopyLocalRecordingIdCommand", "copy", 0xFF425B88);
        copyItem.Header = "Sao chép mã phiên";
        moreItem.Items.Add(copyItem);

        var infoItem = CreateMenuItem("ShowLocalRecordingInfoCommand", "info", 0xFF425B88);
        infoItem.Header = "Xem thông tin";
        infoItem.Bind(Visual.IsVisibleProperty, new Binding("!Upload.IsUploading"));
        moreItem.Items.Add(infoItem);

        var shareItem = CreateMenuItem("ShareRecordingCommand", "share", 0xFF0878F9);
        shareItem.Bind(MenuItem.HeaderProperty, new Binding("Display.ShareMenuHeader"));
        // Sharing is offered only after the upload has completed. Its header text comes from the
        // item, so the same entry can read differently depending on share state.
        shareItem.Bind(Visual.IsVisibleProperty, new Binding("IsUploaded"));
        moreItem.Items.Add(shareItem);

        var cancelItem = CreateMenuItem("CancelRecordingUploadCommand", "close", 0xFF9A5B00);
        cancelItem.Header = "Hủy tải lên";
        cancelItem.Bind(Visual.IsVisibleProperty, new Binding("Upload.IsUploading"));
        moreItem.Items.Add(cancelItem);

        var deleteItem = CreateMenuItem("RequestDeleteLocalRecordingCommand", "trash", 0xFFB4233E);
        deleteItem.Header = "Xóa khỏi máy";
        deleteItem.Bind(Visual.IsVisibleProperty, new Binding("!Upload.IsUploading"));
        // Delete is also disabled while the item reports IsBusy, on top of being hidden during an
        // upload.
        deleteItem.Bind(InputElement.IsEnabledProperty, new Binding("!IsBusy"));
        moreItem.Items.Add(deleteItem);

        var progressPanel = new StackPanel { Spacing = 3 };
        progressPanel.Bind(Visual.IsVisibleProperty, new Binding("Upload.IsProgressVisible"));
        content.Children.Add(progressPanel);

        var progressText = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF0878F9),
            FontSize = 11
        };
        progressText.Bind(TextBlock.TextProperty, new Binding("Upload.ProgressText"));
        progressPanel.Children.Add(progressText);

        // The bar spans 0 to 100, so Upload.ProgressPercent is expected as a percentage. For
        // example, 42 fills 42% of the bar, not 0.42.
        var progressBar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 5 };
        progressBar.Bind(ProgressBar.ValueProperty, new Binding("Upload.ProgressPercent"));
        progressPanel.Children.Add(progressBar);

        return row;
    }
}
