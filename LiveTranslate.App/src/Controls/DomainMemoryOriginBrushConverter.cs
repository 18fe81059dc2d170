/*
 * Turns a memory entry's origin string into a brush. Foreground chooses between the text colour
 * and the background colour of each pair. Any other value, including null or a non-string, gets
 * the final fallback pair.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace LiveTranslate.App.Controls;

public sealed class DomainMemoryOriginBrushConverter : IValueConverter
{
    public bool Foreground { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        Brush.Parse((value as string, Foreground) switch
        {
            ("import", false) => "#DDF6E9",
            ("import", true) => "#087A45",
            ("approved", false) => "#E7F2FF",
            ("approved", true) => "#0866D1",
            ("script", false) => "#EFE9FF",
            ("script", true) => "#6742C3",
            (_, false) => "#FFF2D8",
            _ => "#9A6211"
        });

    /// <summary>
    /// The converter is one-way only; bindings that write back fail with NotSupportedException.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
