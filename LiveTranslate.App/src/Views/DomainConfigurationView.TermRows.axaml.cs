/*
 * Builds the rows of two term lists in code, each a bordered grid with the item's text on the left
 * and edit and delete buttons on the right. The two entry points differ only in the tooltips and
 * command names they pass to the shared builder. Each button takes its command from the nearest
 * UserControl's DataContext and passes the row's own item.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;

namespace LiveTranslate.App.Views;

public partial class DomainConfigurationView : UserControl
{
    internal static Control BuildExcludedTermRow()
    {
        return BuildTermRow("Sửa từ không dịch", "Xóa từ không dịch", "EditExcludedTermCommand", "DeleteExcludedTermCommand");
    }

    internal static Control BuildVocabularyRow()
    {
        return BuildTermRow("Sửa từ vựng", "Xóa từ vựng", "EditVocabularyCommand", "DeleteVocabularyCommand");
    }

    private static Control BuildTermRow(string editTip, string deleteTip, string editCommand, string deleteCommand)
    {
        var row = new Border();
        row.Classes.Add("dataTableRow");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10
        };
        row.Child = grid;

        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        // A path-less binding displays the row's DataContext, which is the list item itself.
        text.Bind(TextBlock.TextProperty, new Binding());
        grid.Children.Add(text);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5
        };
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);

        actions.Children.Add(CreateActionButton("domainEdit", "✎", editTip, editCommand));
        actions.Children.Add(CreateActionButton("domainDelete", "✕", deleteTip, deleteCommand));

        return row;
    }

    private static Button CreateActionButton(string styleClass, string content, string tip, string commandName)
    {
        var button = new Button
        {
            Content = content
        };
        button.Classes.Add(styleClass);
        ToolTip.SetTip(button, tip);
        // The row's DataContext is the item, so the command is looked up on the enclosing
        // UserControl's DataContext instead, for example "DataContext.EditVocabularyCommand".
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // Passing the item tells the command which term to edit or delete.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }
}
