/*
 * Builds in code the visual row for one output route: a bordered surface holding a six-column grid
 * with a drag handle and order badge, language flag and names, a device button, a status dot and
 * text, a volume slider, and action buttons. Display values bind by reflection to the row's own
 * DataContext, the route item. Commands come from the DataContext of the nearest ancestor Window
 * and receive the route itself as their parameter. BuildRouteRow gives each row its own name scope
 * and hands it to BuildActions, which registers the order menu button there.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LiveTranslate.App.Controls;
#pragma warning disable CS1591

namespace LiveTranslate.App.Views;

public partial class OutputsView : UserControl
{
    /// <summary>
    /// Alpha zero makes this brush invisible, yet it is still a non-null background, so the handle
    /// and the menu button take pointer hits across their whole area rather than only where content
    /// is drawn.
    /// </summary>
    private static readonly IBrush TransparentBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);
    private static readonly IBrush WhiteBrush = new ImmutableSolidColorBrush(0xFFFFFFFFu);
    private static readonly IBrush DeleteBrush = new ImmutableSolidColorBrush(0xFFF52B4Du);

    /// <summary>
    /// With no source set, the path resolves against the DataContext of the control it is applied
    /// to, which is the route item shown in this row.
    /// </summary>
    private static ReflectionBinding RouteBinding(string path) => new ReflectionBinding(path);

    /// <summary>
    /// Walks up to the first Window ancestor, so paths beginning with DataContext reach the
    /// window's view model; it resolves only once the row sits under a Window.
    /// </summary>
    private static ReflectionBinding WindowBinding(string path) => new ReflectionBinding(path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
    };

    /// <summary>
    /// Assembles the row border and places each cell builder's result in the grid; the cells pick
    /// their own columns.
    /// </summary>
    private Control BuildRouteRow()
    {
        var row = new Border
        {
            Padding = new Thickness(8.82, 5.04, 8.82, 5.04),
            Margin = new Thickness(0, 0, 0, 2.8)
        };
        // A per-row scope keeps the name OutputOrderMenu unique inside each row, since registering
        // the same name twice in one shared scope throws.
        var scope = new NameScope();
        NameScope.SetNameScope(row, scope);
        row.Classes.Add("surface");
        row.Classes.Add("routeRow");
        // Adds or removes the selected style class as the route's IsSelected value changes, with
        // no converter.
        row.BindClass("selected", RouteBinding("IsSelected"), null);
        row.Bind(OpacityProperty, RouteBinding("RowOpacity"));

        // Worked example at 600 px wide: the fixed columns take 40.6 + 91 + 102.2 = 233.8 and five
        // gaps take 35, leaving 331.2 for 3.4 star units. That gives about 107.2 for language,
        // 126.6 for device and 97.4 for status.
        var layout = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("40.6,1.1*,1.3*,*,91,102.2"),
            ColumnSpacing = 7,
            MinHeight = 35
        };
        row.Child = layout;

        // The handle sets no Grid.Column and so falls into column 0; every other builder sets its
        // own column, so the order of these adds does not affect placement.
        layout.Children.Add(BuildDragHandle());
        layout.Children.Add(BuildLanguageCell());
        layout.Children.Add(BuildDeviceButton());
        layout.Children.Add(BuildStatusCell());
        layout.Children.Add(BuildVolumeCell());
        layout.Children.Add(BuildActions(scope));

        return row;
    }

    /// <summary>
    /// Builds the column-0 handle: a grip icon beside a round badge showing the route's order
    /// label, with pointer events routed to the RowDrag handlers of this class.
    /// </summary>
    private Control BuildDragHandle()
    {
        var handle = new Border
        {
            Background = TransparentBrush,
            Cursor = new Cursor(StandardCursorType.SizeAll),
            Focusable = true
        };
        // Pressed, moved, released and capture-lost are all wired so a drag can start, track,
        // finish, or be abandoned when capture is taken away.
        handle.AddHandler(PointerPressedEvent, RowDragPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        handle.AddHandler(PointerMovedEvent, RowDragMoved, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        handle.AddHandler(PointerReleasedEvent, RowDragReleased, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        handle.AddHandler(PointerCaptureLostEvent, RowDragLost, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ToolTip.SetTip(handle, "Kéo để đổi thứ tự; Esc để hủy. Menu bên phải có nút đưa lên/xuống.");
        AutomationProperties.SetName(handle, "Kéo sắp xếp đầu ra");

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("9.8,26.6"),
            ColumnSpacing = 2.8
        };
        handle.Child = content;

        content.Children.Add(new LineIcon
        {
            Kind = "grip",
            Width = 9.8,
            Height = 16.8,
            VerticalAlignment = VerticalAlignment.Center
        });

        var badge = new Border
        {
            Width = 26.6,
            Height = 26.6,
            CornerRadius = new CornerRadius(13.3),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 1);
        // The badge fill comes from AccentKey through the BadgeGradient converter. If that
        // resource is missing or is not an IValueConverter, the cast yields null and the binding
        // runs without conversion.
        var badgeBackground = RouteBinding("AccentKey");
        // The lookup runs while the row is being built, so the resource must be reachable from
        // this view at that moment.
        badgeBackground.Converter = this.FindResource("BadgeGradient") as IValueConverter;
        badge.Bind(Border.BackgroundProperty, badgeBackground);

        var badgeText = new TextBlock
        {
            Foreground = WhiteBrush,
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        badgeText.Bind(TextBlock.TextProperty, RouteBinding("OrderLabel"));
        badge.Child = badgeText;
        content.Children.Add(badge);

        return handle;
    }

    /// <summary>
    /// Builds column 1: a flag for the target language next to a stacked display name and a trimmed
    /// language summary.
    /// </summary>
    private Control BuildLanguageCell()
    {
        var cell = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("28,*"),
            ColumnSpacing = 8.4,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(cell, 1);

        var flag = new LanguageFlag { Width = 28, Height = 22.4 };
        flag.Bind(LanguageFlag.LanguageProperty, RouteBinding("TargetLanguage"));
        cell.Children.Add(flag);

        var texts = new StackPanel { Spacing = 2.8 };
        Grid.SetColumn(texts, 1);

        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        title.Bind(TextBlock.TextProperty, RouteBinding("DisplayName"));
        texts.Children.Add(title);

        var caption = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        caption.Bind(TextBlock.TextProperty, RouteBinding("LanguageSummary"));
        caption.Classes.Add("caption");
        texts.Children.Add(caption);

        cell.Children.Add(texts);
        return cell;
    }

    /// <summary>
    /// Builds column 2: a stretched button showing the device name that runs the same edit command
    /// as the edit action.
    /// </summary>
    private Control BuildDeviceButton()
    {
        var button = new Button
        {
            Padding = new Thickness(6.3, 5.04, 6.3, 5.04),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        Grid.SetColumn(button, 2);
        button.Bind(Button.CommandProperty, WindowBinding("DataContext.EditRouteCommand"));
        // An empty path binds to the DataContext itself, so the route object becomes the command
        // parameter.
        button.Bind(Button.CommandParameterProperty, new ReflectionBinding());

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("19.6,*"),
            ColumnSpacing = 5.6
        };
        button.Content = content;

        content.Children.Add(new LineIcon { Kind = "speaker", Width = 18.2, Height = 18.2 });

        var deviceText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(deviceText, 1);
        deviceText.Bind(TextBlock.TextProperty, RouteBinding("DeviceName"));
        // Applies the shared button font size only when the resource exists and holds a double;
        // otherwise the inherited size stays.
        if (this.TryFindResource("UiButtonFontSize", out var fontSize) && fontSize is double size)
        {
            deviceText.FontSize = size;
        }
        content.Children.Add(deviceText);

        return button;
    }

    /// <summary>
    /// Builds column 3: a small dot and wrapping status text, both colored by the same StatusBrush.
    /// </summary>
    private Control BuildStatusCell()
    {
        var cell = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("7,*"),
            ColumnSpacing = 5.6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(cell, 3);

        var dot = new Ellipse { Width = 7, Height = 7 };
        dot.Bind(Shape.FillProperty, RouteBinding("StatusBrush"));
        cell.Children.Add(dot);

        var statusText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14
        };
        Grid.SetColumn(statusText, 1);
        statusText.Bind(TextBlock.TextProperty, RouteBinding("StatusText"));
        statusText.Bind(TextBlock.ForegroundProperty, RouteBinding("StatusBrush"));
        cell.Children.Add(statusText);

        return cell;
    }

    /// <summary>
    /// Builds column 4: a 0 to 100 slider and a percent label, both bound to Volume.
    /// </summary>
    private Control BuildVolumeCell()
    {
        var cell = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,28"),
            ColumnSpacing = 5.6,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(cell, 4);

        var slider = new Slider { Minimum = 0, Maximum = 100 };
        slider.Bind(RangeBase.ValueProperty, RouteBinding("Volume"));
        cell.Children.Add(slider);

        var volumeText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13
        };
        Grid.SetColumn(volumeText, 1);
        var volumeBinding = RouteBinding("Volume");
        // For example, a Volume of 75 shows as 75%, and a fractional 42.5 shows as 42.5%.
        volumeBinding.StringFormat = "{0}%";
        volumeText.Bind(TextBlock.TextProperty, volumeBinding);
        volumeText.Classes.Add("caption");
        cell.Children.Add(volumeText);

        return cell;
    }

    /// <summary>
    /// Builds column 5: toggle, duplicate, edit and remove buttons, then an order menu whose flyout
    /// moves the route up or down.
    /// </summary>
    private Control BuildActions(INameScope scope)
    {
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2.8,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 5);

        var toggle = new Button { Padding = new Thickness(4.41) };
        toggle.Bind(Button.CommandProperty, WindowBinding("DataContext.ToggleRouteEnabledCommand"));
        toggle.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        // Tooltip and accessible name share ToggleEnabledLabel, so both follow the route's current
        // enabled state together with the icon.
        toggle.Bind(ToolTip.TipProperty, RouteBinding("ToggleEnabledLabel"));
        toggle.Bind(AutomationProperties.NameProperty, RouteBinding("ToggleEnabledLabel"));
        var toggleIcon = new LineIcon { Width = 12.6, Height = 12.6 };
        toggleIcon.Bind(LineIcon.KindProperty, RouteBinding("ToggleEnabledIcon"));
        toggle.Content = toggleIcon;
        actions.Children.Add(toggle);

        var duplicate = new Button { Padding = new Thickness(4.41) };
        duplicate.Bind(Button.CommandProperty, WindowBinding("DataContext.DuplicateRouteCommand"));
        duplicate.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        ToolTip.SetTip(duplicate, "Nhân bản; chọn loa riêng cho bản sao");
        // Duplicate and remove hide when CanManageOutputSlots is false; toggle and edit stay
        // visible either way.
        duplicate.Bind(IsVisibleProperty, WindowBinding("DataContext.CanManageOutputSlots"));
        duplicate.Content = new LineIcon { Kind = "copy", Width = 12.6, Height = 12.6 };
        actions.Children.Add(duplicate);

        var edit = new Button { Padding = new Thickness(4.41) };
        edit.Bind(Button.CommandProperty, WindowBinding("DataContext.EditRouteCommand"));
        edit.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        ToolTip.SetTip(edit, "Sửa đầu ra");
        edit.Content = new LineIcon { Kind = "edit", Width = 12.6, Height = 12.6 };
        actions.Children.Add(edit);

        var remove = new Button { Padding = new Thickness(4.41) };
        remove.Bind(Button.CommandProperty, WindowBinding("DataContext.RemoveRouteCommand"));
        remove.Bind(Button.CommandParameterProperty, new ReflectionBinding());
        ToolTip.SetTip(remove, "Xóa đầu ra");
        remove.Bind(IsVisibleProperty, WindowBinding("DataContext.CanManageOutputSlots"));
        remove.Content = new LineIcon
        {
            Kind = "trash",
            Stroke = DeleteBrush,
            Width = 12.6,
            Height = 12.6
        };
        actions.Children.Add(remove);

        var orderMenu = new Button
        {
            Name = "OutputOrderMenu",
            Background = TransparentBrush,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2.52)
        };
        // Registering in the row's scope lets a name lookup made within this row find this row's
        // menu button.
        scope.Register("OutputOrderMenu", orderMenu);
        // Storing the window's view model in Tag gives the flyout items a fixed place to read
        // commands from.
        orderMenu.Bind(TagProperty, WindowBinding("DataContext"));
        ToolTip.SetTip(orderMenu, "Sắp xếp đầu ra");
        AutomationProperties.SetName(orderMenu, "Sắp xếp đầu ra");

        var menuItems = new StackPanel { Spacing = 5.6 };

        var moveUp = new Button { Content = "Đưa lên trên" };
        // Binding with orderMenu as Source reaches both the commands, through Tag, and the route,
        // through the button's DataContext, without any ancestor search from inside the flyout.
        moveUp.Bind(Button.CommandProperty, new ReflectionBinding("Tag.MoveRouteUpCommand") { Source = orderMenu });
        moveUp.Bind(Button.CommandParameterProperty, new ReflectionBinding("DataContext") { Source = orderMenu });
        menuItems.Children.Add(moveUp);

        var moveDown = new Button { Content = "Đưa xuống dưới" };
        moveDown.Bind(Button.CommandProperty, new ReflectionBinding("Tag.MoveRouteDownCommand") { Source = orderMenu });
        moveDown.Bind(Button.CommandParameterProperty, new ReflectionBinding("DataContext") { Source = orderMenu });
        menuItems.Children.Add(moveDown);

        // Clicking the button opens this flyout with the two move buttons.
        orderMenu.Flyout = new Flyout { Content = menuItems };
        orderMenu.Content = new LineIcon { Kind = "more", Width = 15.4, Height = 16.8 };
        actions.Children.Add(orderMenu);

        return actions;
    }
}
