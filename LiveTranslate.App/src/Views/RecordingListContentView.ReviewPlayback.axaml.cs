/*
 * Starts playback when a recording row is double-tapped and builds the small controls for each row
 * in code. Double-tapping a row hands its RecordingItem to the hosting review window for playback.
 * The static helpers create badge, detail-text and context-menu controls whose properties bind to
 * the data context they inherit.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using LiveTranslate.App.Controls;

namespace LiveTranslate.App.Views;

public partial class RecordingListContentView : UserControl
{
    private void Row_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        // Only a Border row whose data context is a RecordingItem starts playback; any other
        // sender is ignored.
        if (sender is Border row && row.DataContext is Models.RecordingItem item)
        {
            var window = TopLevel.GetTopLevel(this) as Windows.RecordingReviewWindow;
            // If the top level is not a RecordingReviewWindow, window is null and nothing happens.
            // The returned task is discarded, so the handler does not wait for playback.
            _ = window?.PlayRecordingItemAsync(item);
        }
    }

    private static Border CreateBadge(uint background, string visibleWhen, Control child)
    {
        var badge = new Border
        {
            Background = new ImmutableSolidColorBrush(background),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(6, 2),
            Child = child
        };
        // The badge shows or hides as the bound property named by visibleWhen changes.
        badge.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
        return badge;
    }

    private static TextBlock CreateDetailText(string path, uint foreground, double fontSize)
    {
        var text = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(foreground),
            FontSize = fontSize,
            Margin = new Thickness(24, 0, 0, 0)
        };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private static MenuItem CreateMenuItem(string command, string iconKind, uint iconStroke)
    {
        var item = new MenuItem
        {
            Icon = new LineIcon
            {
                Kind = iconKind,
                Stroke = new ImmutableSolidColorBrush(iconStroke),
                Width = 16,
                Height = 16
            }
        };
        item.Bind(MenuItem.CommandProperty, ViewModelBinding(command));
        // An empty Binding passes the item's own data context, such as the row's RecordingItem, as
        // the command parameter.
        item.Bind(MenuItem.CommandParameterProperty, new Binding());
        return item;
    }
}
