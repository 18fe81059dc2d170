/*
 * Builds, in code rather than markup, the control trees for two item templates of the domain
 * configuration view: a pagination entry and a proper-name table row. Each call returns a new tree
 * whose plain bindings read from the item's DataContext. Button commands are instead read through
 * CreateAncestorCommandBinding from the nearest UserControl's DataContext. Neither builder reads
 * its serviceProvider argument.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace LiveTranslate.App.Views
{
    public partial class DomainConfigurationView : UserControl
    {
        private partial class ItemTemplates
        {
            public static object BuildPageItem(IServiceProvider serviceProvider)
            {
                // The button and the ellipsis share one grid cell, and their visibility bindings
                // are opposite, so an entry shows either a clickable page label or a gap marker.
                var grid = new Grid();

                var pageButton = new Button();
                grid.Children.Add(pageButton);
                pageButton.Classes.Add("outline");
                pageButton.Classes.Add("domainPage");
                // The "active" class is toggled by IsCurrent so styles can highlight the current
                // page.
                pageButton.BindClass("active", new Binding("IsCurrent"), null);
                pageButton.Bind(ContentControl.ContentProperty, new Binding("Label"));
                pageButton.Bind(Button.CommandProperty, CreateAncestorCommandBinding("GoToDomainGlossaryPageCommand"));
                // The page Number becomes the command parameter, so the shared command learns
                // which page to open.
                pageButton.Bind(Button.CommandParameterProperty, new Binding("Number"));
                // The leading "!" in the path negates the bound value, so the button hides exactly
                // when the ellipsis shows.
                pageButton.Bind(Visual.IsVisibleProperty, new Binding("!IsEllipsis"));

                var ellipsis = new TextBlock();
                grid.Children.Add(ellipsis);
                ellipsis.Text = "…";
                ellipsis.Bind(Visual.IsVisibleProperty, new Binding("IsEllipsis"));
                // A fixed width gives the gap marker a steady slot beside the page buttons.
                ellipsis.Width = 24;
                ellipsis.HorizontalAlignment = HorizontalAlignment.Center;
                ellipsis.VerticalAlignment = VerticalAlignment.Center;
                ellipsis.TextAlignment = TextAlignment.Center;

                return grid;
            }

            public static object BuildProperNameRow(IServiceProvider serviceProvider)
            {
                var border = new Border();
                border.Classes.Add("dataTableRow");

                var grid = new Grid();
                border.Child = grid;
                // The Auto column takes what the two buttons need, then the three star columns
                // split the rest equally. For example, at 700 px with 60 px of buttons and three
                // 10 px gaps, each text column gets (700 − 60 − 30) / 3 ≈ 203 px.
                grid.ColumnDefinitions = new ColumnDefinitions("2*,2*,2*,Auto");
                grid.ColumnSpacing = 10;

                // No Grid.SetColumn call is made here, so the name stays in column 0.
                var nameText = new TextBlock();
                grid.Children.Add(nameText);
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                nameText.TextWrapping = TextWrapping.Wrap;
                nameText.VerticalAlignment = VerticalAlignment.Center;

                var ruleText = new TextBlock();
                grid.Children.Add(ruleText);
                Grid.SetColumn(ruleText, 1);
                ruleText.Bind(TextBlock.TextProperty, new Binding("ValidationRule"));
                ruleText.TextWrapping = TextWrapping.Wrap;
                ruleText.VerticalAlignment = VerticalAlignment.Center;

                var spellingText = new TextBlock();
                grid.Children.Add(spellingText);
                Grid.SetColumn(spellingText, 2);
                spellingText.Bind(TextBlock.TextProperty, new Binding("CorrectSpelling"));
                spellingText.Foreground = new ImmutableSolidColorBrush(0xFF576D8D);
                spellingText.TextWrapping = TextWrapping.Wrap;
                spellingText.VerticalAlignment = VerticalAlignment.Center;

                var actions = new StackPanel();
                grid.Children.Add(actions);
                Grid.SetColumn(actions, 3);
                actions.Orientation = Orientation.Horizontal;
                actions.Spacing = 5;

                var editButton = new Button();
                actions.Children.Add(editButton);
                editButton.Classes.Add("domainEdit");
                editButton.Content = "✎";
                ToolTip.SetTip(editButton, "Sửa tên riêng");
                editButton.Bind(Button.CommandProperty, CreateAncestorCommandBinding("EditCommand"));
                // A Binding with no path passes the row's own data item, so EditCommand receives
                // the whole proper-name entry rather than one field of it.
                editButton.Bind(Button.CommandParameterProperty, new Binding());

                var deleteButton = new Button();
                actions.Children.Add(deleteButton);
                deleteButton.Classes.Add("domainDelete");
                deleteButton.Content = "✕";
                ToolTip.SetTip(deleteButton, "Xóa tên riêng");
                deleteButton.Bind(Button.CommandProperty, CreateAncestorCommandBinding("DeleteCommand"));
                // As with edit, the whole row item is handed to DeleteCommand.
                deleteButton.Bind(Button.CommandParameterProperty, new Binding());

                return border;
            }

            /// <summary>
            /// Inside a template the DataContext is the row item, so commands on the view's model
            /// are not reachable by a plain path. This binding walks up the visual tree to the
            /// nearest UserControl and reads the named property from that control's DataContext.
            /// </summary>
            private static Binding CreateAncestorCommandBinding(string commandName)
            {
                return new Binding("DataContext." + commandName)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                };
            }
        }
    }
}
