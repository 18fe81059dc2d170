/*
 * Builds in code the visual for one source-type option: a 28-pixel icon beside a title and a
 * detail line, all bound to the item's data context. Font sizes come from window resources when
 * they are found.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using LiveTranslate.App.Controls;
#nullable enable
namespace LiveTranslate.App.Views;

public partial class MainWindow : Window
{
    private Control BuildSourceTypeOptionItem()
    {
        // The fixed first column matches the icon width, and the star column gives the text all
        // remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(28.0, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
            },
            ColumnSpacing = 12.0
        };

        var lineIcon = new LineIcon
        {
            Width = 28.0,
            Height = 28.0,
            VerticalAlignment = VerticalAlignment.Center
        };
        // These bindings name no source, so they resolve against whatever DataContext the built
        // item receives.
        lineIcon.Bind(LineIcon.KindProperty, new Binding("IconKind"));
        grid.Children.Add(lineIcon);

        var stackPanel = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(stackPanel, 1);
        grid.Children.Add(stackPanel);

        var titleText = new TextBlock();
        titleText.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
        ApplyFontSizeResource(titleText, "UiCompactBodyFontSize");
        stackPanel.Children.Add(titleText);

        var detailText = new TextBlock();
        detailText.Bind(TextBlock.TextProperty, new Binding("Detail"));
        ApplyFontSizeResource(detailText, "UiDescriptionFontSize");
        detailText.Classes.Add("caption");
        detailText.Classes.Add("sourceTypeDetail");
        // Sets the noDetail class whenever HasDetail is false, letting styles treat an empty
        // detail line differently.
        detailText.BindClass("noDetail", new Binding("!HasDetail"), null);
        stackPanel.Children.Add(detailText);

        return grid;
    }

    private void ApplyFontSizeResource(TextBlock textBlock, string resourceKey)
    {
        // A missing key or a non-double value leaves the TextBlock's FontSize unchanged. The value
        // is copied once, so later resource changes are not picked up.
        if (this.TryFindResource(resourceKey, out object? value) && value is double fontSize)
        {
            textBlock.FontSize = fontSize;
        }
    }
}
