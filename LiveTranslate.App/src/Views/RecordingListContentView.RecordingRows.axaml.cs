/*
 * Builds, entirely in code, the control tree for one row of the recording list, with no XAML
 * template behind it. The small static helpers make brushes from hex strings, reflection bindings,
 * icons, rounded status pills, text chips and command menu items. BuildRecordingRow puts these
 * into a four-column grid and returns a new, unbound tree on each call. Data bindings resolve
 * against the row's own DataContext, the recording item. Command bindings climb to the enclosing
 * UserControl's DataContext and pass the item itself as the command parameter, so one list-level
 * command can serve every row.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LiveTranslate.App.Controls;
using System;

namespace LiveTranslate.App.Views;

public partial class RecordingListContentView : UserControl
{
    /// <summary>
    /// Each call parses the hex string with Color.Parse and wraps the result in a new immutable
    /// brush. A string Color.Parse cannot read raises an exception while the row is being built,
    /// not later when it is drawn.
    /// </summary>
    private static IBrush Hex(string color) => new ImmutableSolidColorBrush(Color.Parse(color));

    /// <summary>
    /// Reflection bindings resolve their path by name at runtime against the current DataContext.
    /// This lets the paths used below work as they are: "." binds to the DataContext object itself,
    /// and a leading "!" negates a boolean, as in "!IsSaved".
    /// </summary>
    private static ReflectionBinding Path(string path) => new ReflectionBinding(path);

    /// <summary>
    /// The "$parent[UserControl]" segment finds the nearest ancestor UserControl and reads the
    /// command from that control's DataContext instead of the row item's. For example,
    /// ParentCommand("UploadRecordingCommand") produces
    /// "$parent[UserControl].DataContext.UploadRecordingCommand".
    /// </summary>
    private static ReflectionBinding ParentCommand(string command) =>
        new ReflectionBinding("$parent[UserControl].DataContext." + command);

    /// <summary>
    /// A null stroke leaves Stroke unassigned, so the icon keeps whatever stroke it would otherwise
    /// get. The play icon on the review button relies on this.
    /// </summary>
    private static LineIcon Icon(string kind, string? stroke, double size)
    {
        var icon = new LineIcon { Kind = kind, Width = size, Height = size };
        if (stroke != null)
        {
            icon.Stroke = Hex(stroke);
        }
        return icon;
    }

    /// <summary>
    /// Corner radius is fixed at 12 and no child is set. Each caller adds its own content and, for
    /// most pills, a visibility binding.
    /// </summary>
    private static Border Pill(string background, Thickness padding)
    {
        return new Border
        {
            Background = Hex(background),
            CornerRadius = new CornerRadius(12),
            Padding = padding
        };
    }

    /// <summary>
    /// The border gets its look only from the "recordingChip" style class. The text inside is bound
    /// to the given path on the row item.
    /// </summary>
    private static Border Chip(string path)
    {
        var chip = new Border();
        chip.Classes.Add("recordingChip");
        var text = new TextBlock { Foreground = Hex("#425B88"), FontSize = 12 };
        text.Bind(TextBlock.TextProperty, Path(path));
        chip.Child = text;
        return chip;
    }

    /// <summary>
    /// The header is left for the caller to set. The command comes from the parent list, and the
    /// parameter is the row item itself, so the handler knows which recording the click targets.
    /// </summary>
    private static MenuItem CommandItem(string command, string iconKind, string iconStroke)
    {
        var item = new MenuItem();
        item.Bind(MenuItem.CommandProperty, ParentCommand(command));
        item.Bind(MenuItem.CommandParameterProperty, Path("."));
        item.Icon = Icon(iconKind, iconStroke, 16);
        return item;
    }

    /// <summary>
    /// Nothing is bound to data yet. The returned Border takes on its DataContext once it is placed
    /// under a recording item.
    /// </summary>
    private static Control BuildRecordingRow()
    {
        var row = new Border();
        row.Classes.Add("recordingRow");
        // The "selected" class is added while Ui.IsSelected is true and removed while it is false,
        // so styles can highlight the row.
        row.BindClass("selected", Path("Ui.IsSelected"), null);

        // Columns, in order: the checkbox sized to its content, a fixed 180-wide title column, a
        // star column that takes the remaining width for file details, and an auto-sized action
        // column.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,180,*,Auto"),
            ColumnSpacing = 14.4
        };
        row.Child = grid;

        var selectBox = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        // TwoWay makes ticking the box write back to Ui.IsSelected, which also drives the
        // "selected" class set above.
        selectBox.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("Ui.IsSelected") { Mode = BindingMode.TwoWay });
        AutomationProperties.SetName(selectBox, "Chọn phiên");
        grid.Children.Add(selectBox);

        // Column 1: title, name and time
        var titleColumn = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(titleColumn, 1);
        grid.Children.Add(titleColumn);

        var title = new TextBlock { FontWeight = FontWeight.Bold, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, Path("Ui.Title"));
        // The font size follows the "UiTitleFontSize" resource through an observable, so the size
        // updates if that resource changes instead of being read only once.
        title.Bind(TextBlock.FontSizeProperty, title.GetResourceObservable("UiTitleFontSize"));
        // With Ui.HasTitle false, the title takes no space, and the display name becomes the first
        // line of the column.
        title.Bind(Visual.IsVisibleProperty, Path("Ui.HasTitle"));
        titleColumn.Children.Add(title);

        var name = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 14 };
        name.Bind(TextBlock.TextProperty, Path("DisplayName"));
        titleColumn.Children.Add(name);

        var timeLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        timeLine.Children.Add(Icon("clock", "#60708D", 16));
        var time = new TextBlock { Foreground = Hex("#60708D"), FontSize = 12 };
        time.Bind(TextBlock.TextProperty, Path("CreatedAtText"));
        timeLine.Children.Add(time);
        titleColumn.Children.Add(timeLine);

        // Column 2: file, chips and id
        var fileColumn = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(fileColumn, 2);
        grid.Children.Add(fileColumn);

        var fileLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        fileLine.Children.Add(Icon("file", "#425B88", 17));
        var fileName = new TextBlock { Foreground = Hex("#425B88"), FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
        fileName.Bind(TextBlock.TextProperty, Path("FileName"));
        fileLine.Children.Add(fileName);
        fileColumn.Children.Add(fileLine);

        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // Both chips share one look and differ only in bound path. Duration and size arrive as
        // preformatted text from the item.
        chips.Children.Add(Chip("DurationText"));
        chips.Children.Add(Chip("SizeText"));
        fileColumn.Children.Add(chips);

        var idLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var recordingId = new TextBlock { Foreground = Hex("#60708D"), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        recordingId.Bind(TextBlock.TextProperty, Path("RecordingId"));
        idLine.Children.Add(recordingId);

        var copyButton = new Button
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2)
        };
        // This button runs the same command as the "copy" entry in the overflow menu further down.
        copyButton.Bind(Button.CommandProperty, ParentCommand("CopyLocalRecordingIdCommand"));
        copyButton.Bind(Button.CommandParameterProperty, Path("."));
        ToolTip.SetTip(copyButton, "Sao chép mã phiên");
        var copyIcon = new LineIcon { Width = 15, Height = 15 };
        // Unlike the other icons, this icon's kind and stroke are not fixed here; both come from
        // the item's Ui object.
        copyIcon.Bind(LineIcon.KindProperty, Path("Ui.CopyIconKind"));
        copyIcon.Bind(LineIcon.StrokeProperty, Path("Ui.CopyIconBrush"));
        copyButton.Content = copyIcon;
        idLine.Children.Add(copyButton);
        fileColumn.Children.Add(idLine);

        // Column 3: status and actions
        var actionColumn = new StackPanel { Spacing = 6, Width = 260, VerticalAlignment = VerticalAlignment.Center };
        // The auto-sized column gets its width from this panel's fixed 260. That keeps the
        // column's width the same whichever pills happen to be showing.
        Grid.SetColumn(actionColumn, 3);
        grid.Children.Add(actionColumn);

        var statusLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, HorizontalAlignment = HorizontalAlignment.Right };
        actionColumn.Children.Add(statusLine);

        var pillPadding = new Thickness(8.1, 3.6, 8.1, 3.6);

        var savedPill = Pill("#E7F2FF", pillPadding);
        // The saved pill is bound to IsSaved and the unsaved pill to !IsSaved, so exactly one of
        // the two is visible for any item.
        savedPill.Bind(Visual.IsVisibleProperty, Path("IsSaved"));
        savedPill.Child = new TextBlock { Text = "✓ Đã lưu", Foreground = Hex("#1464AD"), FontSize = 12 };
        statusLine.Children.Add(savedPill);

        var unsavedPill = Pill("#FFF1DB", pillPadding);
        unsavedPill.Bind(Visual.IsVisibleProperty, Path("!IsSaved"));
        var unsavedText = new TextBlock { Foreground = Hex("#9A5B00"), FontSize = 12 };
        unsavedText.Bind(TextBlock.TextProperty, Path("SaveStatusText"));
        unsavedPill.Child = unsavedText;
        statusLine.Children.Add(unsavedPill);

        var uploadedPill = Pill("#E4F8EC", pillPadding);
        // This pill and the uploadStatus panel below are bound to IsUploaded and !IsUploaded, so
        // the idle, progress and pending pills all disappear together once the upload is complete.
        uploadedPill.Bind(Visual.IsVisibleProperty, Path("IsUploaded"));
        uploadedPill.Child = new TextBlock { Text = "✓ Đã tải đủ", Foreground = Hex("#078A42"), FontSize = 12 };
        statusLine.Children.Add(uploadedPill);

        var sharedPill = Pill("#E7F2FF", new Thickness(7, 4, 7, 4));
        sharedPill.Bind(Visual.IsVisibleProperty, Path("Ui.IsShared"));
        ToolTip.SetTip(sharedPill, "Đang chia sẻ");
        AutomationProperties.SetName(sharedPill, "Đang chia sẻ");
        sharedPill.Child = Icon("share", "#0878F9", 14);
        statusLine.Children.Add(sharedPill);

        var uploadStatus = new StackPanel();
        uploadStatus.Bind(Visual.IsVisibleProperty, Path("!IsUploaded"));
        statusLine.Children.Add(uploadStatus);

        var idlePill = Pill("#F0F3F8", pillPadding);
        // Idle, progress and pending are bound to three separate paths. Which combination of them
        // shows is therefore decided entirely by the item's Upload values.
        idlePill.Bind(Visual.IsVisibleProperty, Path("!Upload.IsUploading"));
        var idleText = new TextBlock { Foreground = Hex("#60708D"), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        idleText.Bind(TextBlock.TextProperty, Path("UploadStatusText"));
        idlePill.Child = idleText;
        uploadStatus.Children.Add(idlePill);

        var progressPill = Pill("#E7F2FF", pillPadding);
        progressPill.Bind(Visual.IsVisibleProperty, Path("Upload.IsProgressVisible"));
        var progressStatus = new TextBlock { Foreground = Hex("#0878F9"), FontSize = 12 };
        progressStatus.Bind(TextBlock.TextProperty, Path("Upload.StatusText"));
        progressPill.Child = progressStatus;
        uploadStatus.Children.Add(progressPill);

        var pendingPill = Pill("#FFF1DB", pillPadding);
        pendingPill.Bind(Visual.IsVisibleProperty, Path("Upload.IsPending"));
        pendingPill.Child = new TextBlock { Text = "Đang chờ tải lên", Foreground = Hex("#9A5B00"), FontSize = 12 };
        uploadStatus.Children.Add(pendingPill);

        var progressBlock = new StackPanel { Spacing = 3 };
        // The percentage text and bar share the same flag as the progress pill, so they appear and
        // disappear together with it.
        progressBlock.Bind(Visual.IsVisibleProperty, Path("Upload.IsProgressVisible"));
        actionColumn.Children.Add(progressBlock);

        var progressText = new TextBlock { Foreground = Hex("#0878F9"), FontSize = 11 };
        progressText.Bind(TextBlock.TextProperty, Path("Upload.ProgressText"));
        progressBlock.Children.Add(progressText);

        // The bar spans 0 to 100, so Upload.Progress is read as a percentage. For example, a value
        // of 42 fills 42% of the bar.
        var progressBar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 5 };
        progressBar.Bind(RangeBase.ValueProperty, Path("Upload.Progress"));
        progressBlock.Children.Add(progressBar);

        var buttonLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, HorizontalAlignment = HorizontalAlignment.Right };
        actionColumn.Children.Add(buttonLine);

        var reviewButton = new Button { Width = 96 };
        reviewButton.Classes.Add("outline");
        reviewButton.Classes.Add("recordingView");
        reviewButton.Bind(Button.CommandProperty, ParentCommand("OpenRecordingReviewCommand"));
        reviewButton.Bind(Button.CommandParameterProperty, Path("."));
        AutomationProperties.SetName(reviewButton, "Xem lại bản ghi");
        var reviewContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        reviewContent.Children.Add(Icon("play", null, 13));
        var reviewText = new TextBlock { Text = "Xem lại" };
        reviewText.Bind(TextBlock.FontSizeProperty, reviewText.GetResourceObservable("UiButtonFontSize"));
        reviewContent.Children.Add(reviewText);
        reviewButton.Content = reviewContent;
        buttonLine.Children.Add(reviewButton);

        var uploadButton = new Button { Width = 108 };
        uploadButton.Classes.Add("outline");
        uploadButton.Classes.Add("recordingUpload");
        uploadButton.Bind(Button.CommandProperty, ParentCommand("UploadRecordingCommand"));
        uploadButton.Bind(Button.CommandParameterProperty, Path("."));
        // The upload button is disabled, not hidden, while an upload runs. It is hidden once
        // IsUploaded is true.
        uploadButton.Bind(InputElement.IsEnabledProperty, Path("!Upload.IsUploading"));
        uploadButton.Bind(Visual.IsVisibleProperty, Path("!IsUploaded"));
        AutomationProperties.SetName(uploadButton, "Tải bản ghi lên Firebase Storage");
        var uploadContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        uploadContent.Children.Add(Icon("upload", "#078A42", 13));
        var uploadText = new TextBlock { Text = "Tải lên" };
        uploadText.Bind(TextBlock.FontSizeProperty, uploadText.GetResourceObservable("UiButtonFontSize"));
        uploadContent.Children.Add(uploadText);
        uploadButton.Content = uploadContent;
        buttonLine.Children.Add(uploadButton);

        // The menu has one top-level "⋯" item. Every row action below is a child of that item, so
        // the actions appear as a dropdown.
        var moreMenu = new Menu();
        moreMenu.Classes.Add("recordingMore");
        buttonLine.Children.Add(moreMenu);

        var moreItem = new MenuItem { Header = "⋯" };
        AutomationProperties.SetName(moreItem, "Thao tác khác");
        moreMenu.Items.Add(moreItem);

        var renameItem = CommandItem("RenameLocalRecordingCommand", "edit", "#425B88");
        renameItem.Header = "Đổi tên phiên";
        // Rename, info, the separator and delete are hidden while uploading, and cancel is shown
        // only then. Folder and copy are not gated at all. During an upload the menu therefore
        // offers folder, copy and cancel, plus share if IsUploaded is also true.
        renameItem.Bind(Visual.IsVisibleProperty, Path("!Upload.IsUploading"));
        moreItem.Items.Add(renameItem);

        var folderItem = CommandItem("OpenRecordingFolderCommand", "folder", "#425B88");
        folderItem.Header = "Mở thư mục chứa";
        moreItem.Items.Add(folderItem);

        var copyItem = CommandItem("CopyLocalRecordingIdCommand", "copy", "#425B88");
        copyItem.Header = "Sao chép mã phiên";
        moreItem.Items.Add(copyItem);

        var infoItem = CommandItem("ShowLocalRecordingInfoCommand", "info", "#425B88");
        infoItem.Header = "Xem thông tin";
        infoItem.Bind(Visual.IsVisibleProperty, Path("!Upload.IsUploading"));
        moreItem.Items.Add(infoItem);

        var shareItem = CommandItem("ShareRecordingCommand", "share", "#0878F9");
        // The share header is bound to Ui.ShareMenuHeader instead of being set as fixed text like
        // the other entries.
        shareItem.Bind(MenuItem.HeaderProperty, Path("Ui.ShareMenuHeader"));
        shareItem.Bind(Visual.IsVisibleProperty, Path("IsUploaded"));
        moreItem.Items.Add(shareItem);

        var separator = new Separator();
        separator.Bind(Visual.IsVisibleProperty, Path("!Upload.IsUploading"));
        moreItem.Items.Add(separator);

        var cancelItem = CommandItem("CancelRecordingUploadCommand", "close", "#9A5B00");
        cancelItem.Header = "Hủy tải lên";
        cancelItem.Bind(Visual.IsVisibleProperty, Path("Upload.IsUploading"));
        moreItem.Items.Add(cancelItem);

        var deleteItem = CommandItem("RequestDeleteLocalRecordingCommand", "trash", "#B4233E");
        deleteItem.Header = "Xóa khỏi máy";
        deleteItem.Bind(Visual.IsVisibleProperty, Path("!Upload.IsUploading"));
        // Delete has two independent gates: it is hidden during an upload and disabled while
        // IsRecording is true.
        deleteItem.Bind(InputElement.IsEnabledProperty, Path("!IsRecording"));
        moreItem.Items.Add(deleteItem);

        // The Border is the root of the row. The grid and every control under it are reached
        // through this single return value.
        return row;
    }
}
