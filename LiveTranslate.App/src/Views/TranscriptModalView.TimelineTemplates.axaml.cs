/*
 * Builds Avalonia control trees in code for the transcript modal's rows, timeline entries,
 * language labels and timeline panel. Each static method returns a fresh tree whose bindings are
 * string paths, resolved against whatever DataContext the tree later receives, so property names
 * are checked only at runtime. BuildTimelinePanel wires BuildTimelineItem in as the item template
 * for its Segments list, and each resulting item control is bound to one TranscriptSegmentItem.
 * The methods share no state and can be called in any order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

using LiveTranslate.App.Controls;
using LiveTranslate.App.ViewModels;

namespace LiveTranslate.App.Views
{
    public partial class TranscriptModalView : UserControl
    {
        /// <summary>
        /// Two-column row: a fixed 42-pixel header column and a star column that takes the
        /// remaining width, so the header never pushes the text around.
        /// </summary>
        private static Control BuildSegmentRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(42, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                },
                ColumnSpacing = 7,
                Margin = new Thickness(4.2, 2.1)
            };

            var header = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF0785FF),
                FontSize = 13
            };
            header.Bind(TextBlock.TextProperty, new Binding("Header"));
            grid.Children.Add(header);

            // A single SelectableTextBlock holding several runs lets the user select across time,
            // cue and text in one drag.
            var text = new SelectableTextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14
            };
            Grid.SetColumn(text, 1);

            // The three runs are concatenated with no separator, so any spacing between time, cue
            // and text must come from the bound strings themselves.
            var timeRun = new Run();
            timeRun.Bind(Run.TextProperty, new Binding("TimeText"));
            text.Inlines!.Add(timeRun);

            var cueRun = new Run
            {
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFF007CFF)
            };
            cueRun.Bind(Run.TextProperty, new Binding("CueText"));
            text.Inlines!.Add(cueRun);

            var segmentRun = new Run();
            segmentRun.Bind(Run.TextProperty, new Binding("Text"));
            text.Inlines!.Add(segmentRun);

            grid.Children.Add(text);
            return grid;
        }

        /// <summary>
        /// Timeline entry for one TranscriptSegmentItem: its time, the text with the search match
        /// highlighted between the parts before and after it, and a copy button for the whole text.
        /// </summary>
        private static Control BuildTimelineItem()
        {
            // Auto, star, Auto: time and copy button size to their content and the text takes
            // whatever width is left between them.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 7,
                Margin = new Thickness(4.2, 2.1)
            };

            var time = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(0xFF576D8D),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Top
            };
            time.Bind(TextBlock.TextProperty, new Binding("TimeLabel"));
            grid.Children.Add(time);

            var text = new SelectableTextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14
            };
            Grid.SetColumn(text, 1);
            // The before, match and after runs render as one continuous string, with only the
            // middle run emphasised by its bold weight and pale background.
            var beforeRun = new Run();
            beforeRun.Bind(Run.TextProperty, new Binding("BeforeMatch"));
            text.Inlines!.Add(beforeRun);
            var matchRun = new Run
            {
                FontWeight = FontWeight.Bold,
                Background = new ImmutableSolidColorBrush(0xFFFFF1B8)
            };
            matchRun.Bind(Run.TextProperty, new Binding("MatchText"));
            text.Inlines!.Add(matchRun);
            var afterRun = new Run();
            afterRun.Bind(Run.TextProperty, new Binding("AfterMatch"));
            text.Inlines!.Add(afterRun);
            grid.Children.Add(text);

            var copy = new Button
            {
                Padding = new Thickness(4),
                VerticalAlignment = VerticalAlignment.Top,
                Content = new LineIcon { Kind = "copy", Width = 14, Height = 14 }
            };
            Grid.SetColumn(copy, 2);
            // The command comes from the bound item, so each button acts on its own segment.
            copy.Bind(Button.CommandProperty, new Binding("CopyCommand"));
            // The tooltip is a fixed literal rather than a localised resource.
            ToolTip.SetTip(copy, "Sao chép đoạn");
            grid.Children.Add(copy);
            return grid;
        }

        private static Control BuildLanguageItem()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5.6
            };

            // Flag and name both bind to the same Language value, so one property drives both the
            // picture and the label.
            var flag = new LanguageFlag
            {
                Width = 18.2,
                Height = 13.3
            };
            flag.Bind(LanguageFlag.LanguageProperty, new Binding("Language"));
            panel.Children.Add(flag);

            var name = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold
            };
            name.Bind(TextBlock.TextProperty, new Binding("Language"));
            panel.Children.Add(name);

            return panel;
        }

        private static Control BuildTimelinePanel()
        {
            // Row 0 sizes to the header and row 1 gives the list all remaining height.
            var root = new Grid
            {
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(new GridLength(1, GridUnitType.Star))
                },
                Margin = new Thickness(2.8, 5.6, 2.8, 0)
            };

            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var title = new TextBlock { FontSize = 13 };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            headerGrid.Children.Add(title);

            var count = new TextBlock { FontSize = 12 };
            Grid.SetColumn(count, 1);
            // StringFormat places the count before a fixed suffix, so a SegmentCount of 12
            // displays as "12 đoạn".
            count.Bind(TextBlock.TextProperty, new Binding("SegmentCount") { StringFormat = "{0} đoạn" });
            // The caption class is a style hook, so its final look is decided by styles elsewhere.
            count.Classes.Add("caption");
            headerGrid.Children.Add(count);

            root.Children.Add(headerGrid);

            var list = new ListBox
            {
                Background = new ImmutableSolidColorBrush(0x00FFFFFF),
                BorderThickness = new Thickness(0),
                ItemTemplate = new FuncDataTemplate<TranscriptSegmentItem>((_, _) => BuildTimelineItem(), true)
            };
            list.Classes.Add("transcriptTimeline");
            // With both scroll bars disabled the list never scrolls on its own, and horizontally
            // its content is held to the list's width, which lets the wrapped text in each item
            // break lines.
            ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            Grid.SetRow(list, 1);
            // Segments is resolved against the panel's DataContext, and each element becomes the
            // DataContext of one timeline item.
            list.Bind(ItemsControl.ItemsSourceProperty, new Binding("Segments"));
            root.Children.Add(list);

            return root;
        }
    }
}
