/*
 * Builds one table row for a domain entry in code: a four-column grid with the Japanese text, its
 * readings (hiragana above romaji), the Vietnamese text, and edit and delete buttons. The text
 * bindings resolve against the row's own DataContext. The button commands are looked up on the
 * DataContext of the nearest enclosing UserControl, and the entry itself is passed as the command
 * parameter.
 */
namespace LiveTranslate.App.Views;

using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using LiveTranslate.App.ViewModels;

public partial class DomainConfigurationView : UserControl
{
    /// <summary>
    /// Each call creates new controls and sets no binding source, so the row shows whatever
    /// DataContext it is given.
    /// </summary>
    private static Control BuildDomainEntryRow()
    {
        var row = new Border();
        row.Classes.Add("dataTableRow");

        // The two star columns share the leftover width equally, and the last two are fixed: with
        // 600 wide and two 8 gaps, the star columns each get (600-95-86-24)/2 = 197.5.
        var rowGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.5*,1.5*,95,86"),
            ColumnSpacing = 8d,
        };
        row.Child = rowGrid;

        var jpTextBlock = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        jpTextBlock.Bind(TextBlock.TextProperty, new Binding("Japanese"));
        // Binding the tooltip to the same text lets text cut short by the ellipsis be read in
        // full.
        jpTextBlock.Bind(ToolTip.TipProperty, new Binding("Japanese"));
        rowGrid.Children.Add(jpTextBlock);

        var readingStack = new StackPanel { Spacing = 2d };
        Grid.SetColumn(readingStack, 1);
        rowGrid.Children.Add(readingStack);

        var hiraganaTextBlock = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        hiraganaTextBlock.Bind(TextBlock.TextProperty, new Binding("Hiragana"));
        hiraganaTextBlock.Bind(ToolTip.TipProperty, new Binding("Hiragana"));
        readingStack.Children.Add(hiraganaTextBlock);

        var romajiTextBlock = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(0xFF576D8Du),
        };
        romajiTextBlock.Bind(TextBlock.TextProperty, new Binding("Romaji"));
        // The font size comes from a resource observable, so it follows the resource wherever this
        // control resolves it.
        romajiTextBlock.Bind(TextBlock.FontSizeProperty, romajiTextBlock.GetResourceObservable("UiDescriptionFontSize"));
        readingStack.Children.Add(romajiTextBlock);

        // This text wraps instead of trimming, so long text makes the row taller.
        var vieTextBlock = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(vieTextBlock, 2);
        vieTextBlock.Bind(TextBlock.TextProperty, new Binding("Vietnamese"));
        rowGrid.Children.Add(vieTextBlock);

        var actionsStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5d,
        };
        Grid.SetColumn(actionsStack, 3);
        rowGrid.Children.Add(actionsStack);

        var editButton = new Button { Content = "✎" };
        editButton.Classes.Add("domainEdit");
        ToolTip.SetTip(editButton, "Sửa câu");
        editButton.Bind(Button.CommandProperty, CreateViewCommandBinding("EditEntryCommand"));
        // An empty binding path resolves to the DataContext itself, so the command receives this
        // row's entry.
        editButton.Bind(Button.CommandParameterProperty, new Binding());
        actionsStack.Children.Add(editButton);

        var deleteButton = new Button { Content = "✕" };
        deleteButton.Classes.Add("domainDelete");
        ToolTip.SetTip(deleteButton, "Xóa câu");
        deleteButton.Bind(Button.CommandProperty, CreateViewCommandBinding("DeleteEntryCommand"));
        deleteButton.Bind(Button.CommandParameterProperty, new Binding());
        actionsStack.Children.Add(deleteButton);

        return row;
    }

    /// <summary>
    /// For example, "DeleteEntryCommand" becomes the path "DataContext.DeleteEntryCommand" on the
    /// ancestor UserControl, not on the entry.
    /// </summary>
    private static Binding CreateViewCommandBinding(string commandName)
    {
        return new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        };
    }
}
