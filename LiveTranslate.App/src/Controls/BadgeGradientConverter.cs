/*
 * Turns a colour string into a diagonal gradient brush that runs from a lightened tint at the
 * top-left to the colour itself at the bottom-right; converting back is not supported.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System.Globalization;

namespace LiveTranslate.App.Controls;

public sealed class BadgeGradientConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Moves a channel a quarter of the way toward 255, so 100 becomes 138 after truncation;
        // alpha stays unchanged.
        static byte Highlight(byte channel) => (byte)(channel + (255 - channel) * 0.25);
        // Any value that is not a string uses the fallback colour.
        var color = Color.Parse(value as string ?? "#229DFF");
        return new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(color.A, Highlight(color.R), Highlight(color.G), Highlight(color.B)), 0),
                new GradientStop(color, 1)
            }
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
