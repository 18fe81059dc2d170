using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LiveTranslate.App.Controls;
using LiveTranslate.Core.Recording;
using LiveTranslate.Infrastructure.Logging;

namespace LiveTranslate.App.Views;

/// <summary>
/// Recording picker, a plain <see cref="UserControl"/>.
/// </summary>
public partial class RecordingListContentView : UserControl
{
    private const uint MutedText = 0xFF60708D;
    private const uint DetailText = 0xFF425B88;
    private const uint CloudGreen = 0xFF078A42;
    private const uint ShareBlue = 0xFF0878F9;
    private const uint DangerRed = 0xFFB4233E;

    /// <summary>
    /// Builds one row of the cloud recording list.
    /// </summary>
    private static Control BuildCloudRecordingRow()
    {
        var row = new Border();
        row.Classes.Add("recordingRow");
        // The row's "selected" style class and the check box both track State.IsSelected. The
        // check box binds TwoWay, so ticking it writes back and restyles the row.
        row.BindClass("selected", new ReflectionBinding("State.IsSelected"), null);

        var content = new StackPanel { Spacing = 5 };
        row.Child = content;

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8
        };
        content.Children.Add(header);

        var select = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        // TwoWay is required here. Under the default mode, clicking would not update
        // State.IsSelected.
        select.Bind(ToggleButton.IsCheckedProperty, new ReflectionBinding("State.IsSelected") { Mode = BindingMode.TwoWay });
        header.Children.Add(select);

        var titles = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        Grid.SetColumn(titles, 1);
        header.Children.Add(titles);

        // The custom name sits before the title and is hidden when State.HasCustomName is false,
        // so the title stands alone then.
        var customName = new TextBlock { FontWeight = FontWeight.Bold };
        customName.Bind(TextBlock.TextProperty, new ReflectionBinding("State.CustomName"));
        customName.Bind(Visual.IsVisibleProperty, new ReflectionBinding("State.HasCustomName"));
        titles.Children.Add(customName);

        var title = new TextBlock { FontWeight = FontWeight.Bold };
        title.Bind(TextBlock.TextProperty, new ReflectionBinding("Title"));
        titles.Children.Add(title);

        var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        Grid.SetColumn(badges, 2);
        header.Children.Add(badges);

        // The cloud badge has no visibility binding, so it is always shown; this builder is only
        // for cloud rows.
        badges.Children.Add(new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFE4F8EC),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(6, 2),
            Child = new TextBlock
            {
                Text = "✓ Trên cloud",
                Foreground = new ImmutableSolidColorBrush(CloudGreen),
                FontSize = 10
            }
        });

        var sharedBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFE7F2FF),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(6, 2),
            Child = new LineIcon
            {
                Kind = "share",
                Stroke = new ImmutableSolidColorBrush(ShareBlue),
                Width = 13,
                Height = 13
            }
        };
        // The sharing badge carries only an icon. The tooltip and automation name give it readable
        // text.
        sharedBadge.Bind(Visual.IsVisibleProperty, new ReflectionBinding("State.IsShared"));
        ToolTip.SetTip(sharedBadge, "Đang chia sẻ");
        AutomationProperties.SetName(sharedBadge, "Đang chia sẻ");
        badges.Children.Add(sharedBadge);

        content.Children.Add(CreateDetailText("CreatedAtText", MutedText, 11, wrap: false, trim: false));
        content.Children.Add(CreateDetailText("LanguagesText", DetailText, 11, wrap: true, trim: false));
        content.Children.Add(CreateDetailText("SummaryText", DetailText, 11, wrap: true, trim: false));
        // The session id is the only detail line trimmed with an ellipsis instead of wrapped, so
        // it stays on one line.
        content.Children.Add(CreateDetailText("SessionId", MutedText, 10, wrap: false, trim: true));

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        content.Children.Add(actions);

        var view = new Button { Content = "▶ Xem lại" };
        view.Classes.Add("outline");
        view.Classes.Add("recordingView");
        // Commands live on the enclosing UserControl's DataContext, not on the row item. The
        // $parent lookup climbs the visual tree, so it only resolves once the row is attached
        // beneath that UserControl.
        view.Bind(Button.CommandProperty, new ReflectionBinding("$parent[UserControl].DataContext.ViewCloudRecordingCommand"));
        // An empty binding passes the row's whole DataContext as the parameter, so each command
        // receives the item it was invoked from.
        view.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        AutomationProperties.SetName(view, "Xem lại bản ghi trên cloud");
        actions.Children.Add(view);

        var more = new Menu();
        more.Classes.Add("recordingMore");
        actions.Children.Add(more);

        var moreItem = new MenuItem { Header = "⋯" };
        more.Items.Add(moreItem);

        var rename = CreateCloudMenuItem("RenameCloudRecordingCommand", "edit", DetailText);
        rename.Header = "Đổi tên phiên";
        moreItem.Items.Add(rename);

        var copyId = CreateCloudMenuItem("CopyCloudRecordingIdCommand", "copy", DetailText);
        copyId.Header = "Sao chép mã phiên";
        moreItem.Items.Add(copyId);

        var info = CreateCloudMenuItem("ShowCloudRecordingInfoCommand", "info", DetailText);
        info.Header = "Xem thông tin";
        moreItem.Items.Add(info);

        var share = CreateCloudMenuItem("ShareRecordingCommand", "share", ShareBlue);
        // The share header is bound rather than fixed, so its text can follow State.
        share.Bind(MenuItem.HeaderProperty, new ReflectionBinding("State.ShareMenuHeader"));
        moreItem.Items.Add(share);

        var download = CreateCloudMenuItem("DownloadCloudRecordingCommand", "download", CloudGreen);
        download.Header = "Tải xuống máy";
        // The leading "!" negates IsDownloaded, so the item shows only while the recording is not
        // yet local.
        download.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsDownloaded"));
        moreItem.Items.Add(download);

        var delete = CreateCloudMenuItem("RequestDeleteCloudRecordingCommand", "trash", DangerRed);
        delete.Header = "Xóa khỏi cloud";
        moreItem.Items.Add(delete);

        return row;
    }

    private static TextBlock CreateDetailText(string path, uint foreground, double fontSize, bool wrap, bool trim)
    {
        var text = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(foreground),
            FontSize = fontSize,
            Margin = new Thickness(24, 0, 0, 0)
        };
        if (wrap)
        {
            text.TextWrapping = TextWrapping.Wrap;
        }
        if (trim)
        {
            text.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        text.Bind(TextBlock.TextProperty, new ReflectionBinding(path));
        return text;
    }

    private static MenuItem CreateCloudMenuItem(string commandName, string iconKind, uint stroke)
    {
        var item = new MenuItem
        {
            Icon = new LineIcon
            {
                Kind = iconKind,
                Stroke = new ImmutableSolidColorBrush(stroke),
                Width = 16,
                Height = 16
            }
        };
        // Menu items share the view's command lookup. commandName is spliced into the path
        // unchecked, so a misspelt name leaves the item with no command instead of failing at
        // build.
        item.Bind(MenuItem.CommandProperty, new ReflectionBinding($"$parent[UserControl].DataContext.{commandName}"));
        item.Bind(MenuItem.CommandParameterProperty, new ReflectionBinding());
        return item;
    }
}
