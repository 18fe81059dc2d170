/*
 * Rearranges the home view's layout each time its size changes. The source and output panels sit
 * side by side or stack in one column, the input card becomes more compact when the view is short,
 * and RouteColumns (default 2) exposes a one- or two-column count that markup can bind to.
 */
using Avalonia;
using Avalonia.Controls;

namespace LiveTranslate.App.Views;

public partial class HomeView : UserControl
{
    public static readonly StyledProperty<int> RouteColumnsProperty =
        AvaloniaProperty.Register<HomeView, int>(nameof(RouteColumns), 2);

    public int RouteColumns
    {
        get => GetValue(RouteColumnsProperty);
        set => SetValue(RouteColumnsProperty, value);
    }

    public HomeView()
    {
        InitializeComponent();
        // Saved once after the markup loads, so the compact padding can be undone when the height
        // grows again.
        var normalInputPadding = InputSourceCard.Padding;

        SizeChanged += (_, _) =>
        {
            var compactHeight = Bounds.Height < 580;
            var singleColumn = Bounds.Width < 756 || Bounds.Height < 400;
            // For example, a 700×500 view is both short and narrow, so the selectors switch to a
            // side-by-side layout in a single row.
            var compactSelectors = compactHeight && singleColumn;

            SourceOutputGrid.ColumnDefinitions = new ColumnDefinitions(singleColumn ? "*" : "0.345*,0.655*");
            SourceOutputGrid.RowSpacing = singleColumn ? 9.8 : 0;
            Grid.SetColumn(OutputPanel, singleColumn ? 0 : 1);
            Grid.SetRow(OutputPanel, singleColumn ? 1 : 0);

            // The route column count depends on width alone, independent of the single-column
            // layout.
            RouteColumns = Bounds.Width < 462 ? 1 : 2;
            AudioInputHero.IsVisible = !compactHeight;
            InputSourceStack.Spacing = compactHeight ? 8.4 : 11.34;
            InputSourceCard.Padding = compactHeight ? new Thickness(10.08) : normalInputPadding;
            InputSelectors.ColumnDefinitions = new ColumnDefinitions(compactSelectors ? "0.34*,0.66*" : "*");
            InputSelectors.ColumnSpacing = compactSelectors ? 12.6 : 0;
            InputSelectors.RowDefinitions = new RowDefinitions(compactSelectors ? "Auto" : "Auto,Auto");
            InputSelectors.RowSpacing = compactSelectors ? 0 : 11.34;
            Grid.SetColumn(SourceSelectionPanel, compactSelectors ? 1 : 0);
            Grid.SetRow(SourceSelectionPanel, compactSelectors ? 0 : 1);
        };
    }
}
