/*
 * Builds Avalonia controls in code for the recording picker: indented detail text blocks and icon
 * menu items, all wired with reflection bindings. Colours are kept as packed ARGB numbers and
 * turned into immutable brushes per control.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LiveTranslate.App.Controls;

namespace LiveTranslate.App.Views;

/// <summary>
/// Recording picker, a plain <see cref="UserControl"/>.
/// </summary>
public partial class RecordingListContentView : UserControl
{
    /// <summary>
    /// Packed 0xAARRGGBB values; the leading FF keeps each colour fully opaque.
    /// </summary>
    private const uint MutedText = 0xFF60708D;
    private const uint DetailText = 0xFF425B88;
    private const uint CloudGreen = 0xFF078A42;
    private const uint ShareBlue = 0xFF0878F9;
    private const uint DangerRed = 0xFFB4233E;

    private static TextBlock CreateDetailText(string path, uint foreground, double fontSize, bool wrap, bool trim)
    {
        var text = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(foreground),
            FontSize = fontSize,
            Margin = new Thickness(24, 0, 0, 0)
        };
        if (wrap)
        {
            text.TextWrapping = TextWrapping.Wrap;
        }
        if (trim)
        {
            text.TextTrimming = TextTrimming.CharacterEllipsis;
        }
        // The path is resolved by reflection against the inherited DataContext at runtime, so a
        // misspelled path gives no compile error.
        text.Bind(TextBlock.TextProperty, new ReflectionBinding(path));
        return text;
    }

    private static MenuItem CreateCloudMenuItem(string commandName, string iconKind, uint stroke)
    {
        var item = new MenuItem
        {
            Icon = new LineIcon
            {
                Kind = iconKind,
                Stroke = new ImmutableSolidColorBrush(stroke),
                Width = 16,
                Height = 16
            }
        };
        // Walks up to the nearest UserControl ancestor so the command comes from that view's
        // DataContext, not the item's own.
        item.Bind(MenuItem.CommandProperty, new ReflectionBinding($"$parent[UserControl].DataContext.{commandName}"));
        // An empty path passes the item's own DataContext as the parameter.
        item.Bind(MenuItem.CommandParameterProperty, new ReflectionBinding());
        return item;
    }
}
