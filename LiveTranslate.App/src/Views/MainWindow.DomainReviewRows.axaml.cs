/*
 * Builds, in code rather than XAML, the Avalonia control tree for one row of the domain profile
 * review list. Each displayed value and state comes from a binding by property name against the
 * row's DataContext. The checkbox, definition menu, value box and source picker write their
 * changes back through two-way bindings. The context button instead takes its command from the
 * window's DataContext and passes the row's item as the parameter. Boolean flags on the item
 * decide which optional parts are visible.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LiveTranslate.App.Controls;

namespace LiveTranslate.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a new, unattached Border on every call and caches nothing, so each row gets its own
    /// controls.
    /// </summary>
    private Control BuildDomainProfileReviewRow()
    {
        // Parsed once and shared by all the secondary text blocks in the row.
        var mutedBrush = Brush.Parse("#576D8D");

        var row = new Border
        {
            BorderBrush = Brush.Parse("#D6E3F3"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7),
            Margin = new Thickness(0, 0, 0, 8)
        };
        row.Classes.Add("dataTableRow");
        // The "selected" style class follows the same Approved property as the checkbox, so
        // ticking the box also restyles the whole row.
        row.BindClass("selected", new Binding("Approved"), null);
        // The padding is read from the UiCardPadding resource once, when the row is built, and is
        // not bound, so later resource changes won't reach an existing row.
        row.SetValue(Decorator.PaddingProperty, this.FindResource("UiCardPadding"));

        var panel = new StackPanel { Spacing = 7 };
        row.Child = panel;

        // With "Auto,*,Auto" the checkbox and the badge size to their content, and the source text
        // takes the remaining width and wraps inside it.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 8
        };
        var approve = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            [!ToggleButton.IsCheckedProperty] = new Binding("Approved") { Mode = BindingMode.TwoWay }
        };
        AutomationProperties.SetName(approve, "Chọn gợi ý");
        header.Children.Add(approve);

        var sourceText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("SourceText")
        };
        Grid.SetColumn(sourceText, 1);
        header.Children.Add(sourceText);

        var typeBadge = new Border
        {
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { [!TextBlock.TextProperty] = new Binding("ItemKind") }
        };
        typeBadge.Classes.Add("domainReviewType");
        // Each of the three class bindings toggles on its own, so style selectors on
        // domainReviewType combined with name, unchanged or vocabulary choose the badge look.
        typeBadge.BindClass("name", new Binding("IsNameKind"), null);
        typeBadge.BindClass("unchanged", new Binding("IsUnchangedKind"), null);
        typeBadge.BindClass("vocabulary", new Binding("IsVocabularyKind"), null);
        Grid.SetColumn(typeBadge, 2);
        header.Children.Add(typeBadge);
        panel.Children.Add(header);

        panel.Children.Add(new TextBlock
        {
            Foreground = mutedBrush,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("CurrentDisplayText")
        });

        var contextGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        // The row's DataContext is the item, so the command binding climbs to the Window with
        // $parent[Window] to reach its DataContext; the empty Binding() passes the item itself as
        // CommandParameter.
        var contextButton = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            [!Visual.IsVisibleProperty] = new Binding("HasContext"),
            [!Button.CommandProperty] = new Binding("$parent[Window].DataContext.ShowDomainReviewContextCommand"),
            [!Button.CommandParameterProperty] = new Binding(),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children =
                {
                    new LineIcon
                    {
                        Kind = "quote",
                        Width = 13,
                        Height = 13,
                        Stroke = new ImmutableSolidColorBrush(Color.Parse("#0878F9")),
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock { Text = "Xem ngữ cảnh", VerticalAlignment = VerticalAlignment.Center }
                }
            }
        };
        contextButton.Classes.Add("domainReviewContextLink");
        // The button's content is an icon plus a text panel, so the accessible name is set
        // explicitly to match the visible label.
        AutomationProperties.SetName(contextButton, "Xem ngữ cảnh");
        contextGrid.Children.Add(contextButton);

        var scoreText = new TextBlock
        {
            Foreground = mutedBrush,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("ScoreText")
        };
        Grid.SetColumn(scoreText, 1);
        contextGrid.Children.Add(scoreText);
        panel.Children.Add(contextGrid);

        var definitionGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 8
        };
        var menuColumn = new StackPanel { Spacing = 2 };
        menuColumn.Children.Add(new TextBlock { Text = "Thêm vào", Foreground = mutedBrush });
        // The menu's items and selection both come from the item, and a user's pick is written
        // back to SelectedDefinitionMenuItem.
        var menuBox = new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("DefinitionMenuItems"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedDefinitionMenuItem") { Mode = BindingMode.TwoWay }
        };
        // As with the padding, the minimum height is a one-time resource lookup and is not tracked
        // afterwards.
        menuBox.SetValue(Layoutable.MinHeightProperty, this.FindResource("UiControlHeight"));
        menuColumn.Children.Add(menuBox);
        definitionGrid.Children.Add(menuColumn);

        var valueColumn = new StackPanel { Spacing = 2 };
        Grid.SetColumn(valueColumn, 1);
        valueColumn.Children.Add(new TextBlock
        {
            Foreground = mutedBrush,
            [!TextBlock.TextProperty] = new Binding("DefinitionFieldLabel")
        });
        // Only the box is hidden when CanAddCustomDefinition is false. Its label above stays
        // visible and keeps showing DefinitionFieldLabel.
        var valueBox = new TextBox
        {
            [!TextBox.TextProperty] = new Binding("DefinitionFieldText") { Mode = BindingMode.TwoWay },
            [!Visual.IsVisibleProperty] = new Binding("CanAddCustomDefinition")
        };
        valueBox.SetValue(Layoutable.MinHeightProperty, this.FindResource("UiControlHeight"));
        valueColumn.Children.Add(valueBox);
        definitionGrid.Children.Add(valueColumn);
        panel.Children.Add(definitionGrid);

        panel.Children.Add(new TextBlock
        {
            Foreground = mutedBrush,
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("DefinitionHintText"),
            [!Visual.IsVisibleProperty] = new Binding("HasDefinitionHint")
        });

        // Left alignment with MinWidth 170 keeps this picker from stretching across the row while
        // giving it a usable width; the chosen value is written back to DefinitionSourceText.
        panel.Children.Add(new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 170,
            [!ItemsControl.ItemsSourceProperty] = new Binding("DefinitionSourceValues"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("DefinitionSourceText") { Mode = BindingMode.TwoWay },
            [!Visual.IsVisibleProperty] = new Binding("CanAddSuggestedCategory")
        });

        // The status text uses a red brush and is shown only while HasDefinitionStatus is true.
        panel.Children.Add(new TextBlock
        {
            Foreground = Brush.Parse("#A92235"),
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.TextProperty] = new Binding("DefinitionStatusText"),
            [!Visual.IsVisibleProperty] = new Binding("HasDefinitionStatus")
        });

        // No DataContext is set here, so the bindings resolve only once one is assigned to the row
        // or inherited by it.
        return row;
    }
}
