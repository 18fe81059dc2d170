using System.Globalization;
using Avalonia.Data.Converters;

namespace LiveTranslate.App.Controls;

/// <summary>
/// Takes the open flags of the dialogs that cover the main content and gives true only while none
/// of them is open, so the content underneath accepts input again once every dialog has closed.
/// </summary>
public sealed class OverlayInteractionConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        => !values.Any(value => value is true);
}
