using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LiveTranslate.App.Controls;

namespace LiveTranslate.App.Views;

public partial class ScriptConfigurationView : UserControl
{
    private static class ItemTemplates
    {
        public static Control BuildNameText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            return text;
        }

        public static Control BuildDisplayNameText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            return text;
        }

        public static Control BuildDescribedEntry()
        {
            var panel = new StackPanel();
            panel.Margin = new Thickness(0, 8, 0, 8);

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.FontWeight = FontWeight.SemiBold;
            title.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(title);

            var description = new TextBlock();
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            description.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(description);

            var details = new TextBlock();
            details.Bind(TextBlock.TextProperty, new Binding("Details"));
            details.Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF576D8D));
            panel.Children.Add(details);

            return panel;
        }

        public static Control BuildTwoLineEntry()
        {
            var panel = new StackPanel();
            panel.Margin = new Thickness(0, 8, 0, 8);

            var heading = new TextBlock();
            heading.Bind(TextBlock.TextProperty, new Binding("Heading"));
            heading.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(heading);

            var body = new TextBlock();
            body.Bind(TextBlock.TextProperty, new Binding("Body"));
            body.TextWrapping = TextWrapping.Wrap;
            panel.Children.Add(body);

            return panel;
        }

        public static Control BuildWrapItemsPanel()
        {
            var panel = new WrapPanel();
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        public static Control BuildLanguageBadge()
        {
            var border = new Border();
            border.Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFEDF3F9));
            border.CornerRadius = new CornerRadius(4, 4, 4, 4);
            border.Padding = new Thickness(5, 2, 5, 2);
            border.Margin = new Thickness(0, 0, 5, 0);

            var content = new StackPanel();
            border.Child = content;
            content.Orientation = Orientation.Horizontal;
            content.Spacing = 5;

            var flag = new LanguageFlag();
            flag.Bind(LanguageFlag.LanguageProperty, new Binding("LanguageCode"));
            flag.Width = 20;
            flag.Height = 15;
            content.Children.Add(flag);

            var label = new TextBlock();
            label.Bind(TextBlock.TextProperty, new Binding("LanguageName"));
            content.Children.Add(label);

            return border;
        }

        public static Control BuildSelectedDisplayNameText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            text.TextTrimming = TextTrimming.CharacterEllipsis;
            return text;
        }
    }
}
