/*
 * Builds the controls that show list entries in the script configuration view, each bound by
 * property path to whatever data context the control receives. Three builders cover a plain name,
 * a one-line summary cut off with an ellipsis, and a title with a wrapped, recoloured description
 * beneath it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LiveTranslate.App.Controls;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views
{
    public partial class ScriptConfigurationView : UserControl
    {
        /// <summary>
        /// One immutable brush shared by every description block, so building an item does not
        /// allocate a new one.
        /// </summary>
        private static readonly IBrush DescriptionForeground = new ImmutableSolidColorBrush(0xFF576D8Du);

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
            // The resource is read once, when the item is built, and is not tracked afterwards; if
            // it is missing or is not a double, the default font size stays.
            if (this.TryFindResource("UiDescriptionFontSize", out var fontSize) && fontSize is double size)
            {
                description.FontSize = size;
            }
            panel.Children.Add(description);

            return panel;
        }
    }
}
