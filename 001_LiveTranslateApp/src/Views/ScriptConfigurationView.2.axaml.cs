using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LiveTranslate.App.Controls;
using LiveTranslate.App.Services;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views
{
    public partial class ScriptConfigurationView : UserControl
    {
        /// <summary>
        /// A single shared immutable brush serves all description text blocks.
        /// </summary>
        private static readonly IBrush DescriptionForeground = new ImmutableSolidColorBrush(0xFF576D8Du);

        /// <summary>
        /// Builds one row of the script table; every binding resolves against the row's
        /// DataContext.
        /// </summary>
        private Control BuildScriptRow()
        {
            var row = new Border();
            row.Classes.Add("dataTableRow");

            // Columns are language, badge, status and a fixed 125-pixel button column;
            // Grid.SetColumn indices below must match this order.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("1.3*,1.2*,*,125"),
                ColumnSpacing = 8
            };
            row.Child = grid;

            var languagePanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(languagePanel);

            var flag = new LanguageFlag
            {
                Width = 25,
                Height = 18
            };
            flag.Bind(LanguageFlag.LanguageProperty, new Binding("LanguageCode"));
            languagePanel.Children.Add(flag);

            var languageName = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            languageName.Bind(TextBlock.TextProperty, new Binding("LanguageName"));
            languagePanel.Children.Add(languageName);

            var badge = new Border();
            // Sits in column 1 while the language panel stays in column 0 by default.
            Grid.SetColumn(badge, 1);
            badge.Classes.Add("scriptBadge");
            // Badge background and text foreground both come from the item so each script keeps
            // its own colour pair.
            badge.Bind(Border.BackgroundProperty, new Binding("ScriptBadgeBackground"));
            grid.Children.Add(badge);

            var badgeText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            badgeText.Bind(TextBlock.TextProperty, new Binding("ScriptName"));
            badgeText.Bind(TextBlock.ForegroundProperty, new Binding("ScriptBadgeForeground"));
            badge.Child = badgeText;

            var status = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(status, 2);
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            grid.Children.Add(status);

            var editButton = new Button
            {
                Content = "Xem / chỉnh sửa"
            };
            Grid.SetColumn(editButton, 3);
            editButton.Classes.Add("outline");
            // The row's own DataContext is the script item, so the command is looked up on the
            // enclosing UserControl's DataContext instead.
            editButton.Bind(Button.CommandProperty, new Binding("DataContext.OpenScriptCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // An empty binding passes the row's item itself as the command parameter.
            editButton.Bind(Button.CommandParameterProperty, new Binding());
            // Rows whose item reports IsEditable false show the button but cannot invoke the
            // command.
            editButton.Bind(InputElement.IsEnabledProperty, new Binding("IsEditable"));
            grid.Children.Add(editButton);

            return row;
        }

        private Control BuildNameText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            return text;
        }

        private Control BuildTrimmedText()
        {
            var text = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            text.Bind(TextBlock.TextProperty, new Binding("Summary"));
            return text;
        }

        private Control BuildDescribedItem()
        {
            var panel = new StackPanel
            {
                Spacing = 2
            };

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            panel.Children.Add(title);

            var description = new TextBlock
            {
                Foreground = DescriptionForeground,
                TextWrapping = TextWrapping.Wrap
            };
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            // The font size is applied once at build time and only if the resource exists and is a
            // double; otherwise the default size stays.
            if (this.TryFindResource("UiDescriptionFontSize", out var fontSize) && fontSize is double size)
            {
                description.FontSize = size;
            }
            panel.Children.Add(description);

            return panel;
        }
    }
}
