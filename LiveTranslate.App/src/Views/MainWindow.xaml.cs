/*
 * Builds one list row entirely in code rather than in markup: a five-column grid wrapped in a
 * bordered container. Every binding uses a relative path, so each field resolves against whatever
 * data item becomes the row's DataContext. The item is expected to expose IsSelected, Code,
 * DisplayName, StatusText, StatusForeground, StatusBackground and Detail.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace LiveTranslate.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds one list row: a toggle, two labels, a coloured status badge
    /// and a muted trailing label, separated from the next row by a bottom rule.
    /// </summary>
    private Control BuildListRow()
    {
        // Only the star column flexes. The other columns are fixed or auto, so any extra row width
        // goes to the name column.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(new GridLength(40, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(170, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(90, GridUnitType.Pixel)),
            }
        };

        // Column spacing is applied only when the resource exists and holds a double. Otherwise
        // the grid keeps its default spacing.
        if (this.TryFindResource("UiSectionSpacing", out var spacing) && spacing is double columnSpacing)
            grid.ColumnSpacing = columnSpacing;

        var toggle = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        // TwoWay makes ticking the box write back to IsSelected on the item.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
        // No column is set for the toggle, so it sits in column 0, the auto-sized column.
        grid.Children.Add(toggle);

        var code = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(code, 1);
        code.Bind(TextBlock.TextProperty, new Binding("Code"));
        grid.Children.Add(code);

        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(name, 2);
        name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        grid.Children.Add(name);

        var statusText = new TextBlock();
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        // The badge text and its background are bound separately, so both colours come from the
        // item.
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusForeground"));

        var badge = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(7.2, 3.6, 7.2, 3.6),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = statusText
        };
        Grid.SetColumn(badge, 3);
        badge.Bind(Border.BackgroundProperty, new Binding("StatusBackground"));
        grid.Children.Add(badge);

        var detail = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromUInt32(0xFF576D8D)),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(detail, 4);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        grid.Children.Add(detail);

        // A border with thickness only on the bottom draws the 1-pixel rule beneath each row.
        return new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFFDDE7F2)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            MinHeight = 41.4,
            Padding = new Thickness(7.2, 5.4, 7.2, 5.4),
            Child = grid
        };
    }
}
