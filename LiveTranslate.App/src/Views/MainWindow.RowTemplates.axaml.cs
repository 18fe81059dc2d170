/*
 * Builds two row templates in code for MainWindow, kept in static fields so all windows share
 * them. Each factory ignores its arguments and creates fresh controls whose bindings resolve by
 * name against the row's data context: Label, Options and SelectedOption for the choice row, Key
 * and Value for the data-table row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace LiveTranslate.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Row with a wrapping label on the left and a drop-down on the right
    /// whose selection is written back to the item.
    /// </summary>
    private static readonly FuncDataTemplate<object> ChoiceRowTemplate = new((_, _) =>
    {
        // The star column takes whatever width the Auto column leaves after fitting the drop-down,
        // which is at least 150 wide, so long labels wrap instead of shrinking it.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 3, 0, 3),
        };

        var label = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var combo = new ComboBox { MinWidth = 150 };
        Grid.SetColumn(combo, 1);
        combo.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        // TwoWay writes the user's pick back to SelectedOption on the item.
        combo.Bind(SelectingItemsControl.SelectedItemProperty,
            new Binding("SelectedOption") { Mode = BindingMode.TwoWay });
        grid.Children.Add(combo);

        return grid;
    });

    /// <summary>
    /// Data-table row: a narrow fixed-width key column and a wrapping,
    /// red-tinted value column.
    /// </summary>
    private static readonly FuncDataTemplate<object> DataTableRowTemplate = new((_, _) =>
    {
        // Keys get a fixed 38-pixel column whatever their length, and values take the rest.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("38,*"),
            ColumnSpacing = 8,
        };

        var key = new TextBlock();
        key.Bind(TextBlock.TextProperty, new Binding("Key"));
        grid.Children.Add(key);

        var value = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = new ImmutableSolidColorBrush(0xFFB03243),
        };
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        grid.Children.Add(value);

        // The Border carries the dataTableRow class so styles can target each row.
        var row = new Border { Child = grid };
        row.Classes.Add("dataTableRow");
        return row;
    });
}
