/*
 * Builds one diagnostics event row in code as a top-bordered four-column grid holding a time, an
 * icon, a wrapping message and a rounded badge. Every shown value comes from a binding by property
 * name against the row's data context, so the same tree fits any item exposing those names.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LiveTranslate.App.Controls;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views;

public partial class AudioDiagnosticsView : UserControl
{
    /// <summary>
    /// Static and holds no state, so each call returns a fresh, independent row whose bindings
    /// resolve once a data context is assigned.
    /// </summary>
    private static Control BuildEventRow()
    {
        var row = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0xFFE4EDFF),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 2, 0, 2)
        };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("80,20,*,Auto"),
            ColumnSpacing = 10
        };
        row.Child = grid;

        var time = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF576D8D)
        };
        time.Bind(TextBlock.TextProperty, new Binding("Time"));
        // No column is set here, so the time stays in the default column 0.
        grid.Children.Add(time);

        var icon = new LineIcon
        {
            Width = 18,
            Height = 18
        };
        Grid.SetColumn(icon, 1);
        icon.Bind(LineIcon.KindProperty, new Binding("IconKind"));
        icon.Bind(LineIcon.StrokeProperty, new Binding("AccentBrush"));
        grid.Children.Add(icon);

        var message = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetColumn(message, 2);
        message.Bind(TextBlock.TextProperty, new Binding("Message"));
        grid.Children.Add(message);

        var badge = new Border
        {
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(10, 3, 10, 3)
        };
        Grid.SetColumn(badge, 3);
        badge.Bind(Border.BackgroundProperty, new Binding("BadgeBackground"));

        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        // Sharing AccentBrush with the icon stroke keeps the badge text and icon the same color.
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("AccentBrush"));
        badge.Child = badgeText;
        grid.Children.Add(badge);

        return row;
    }
}
