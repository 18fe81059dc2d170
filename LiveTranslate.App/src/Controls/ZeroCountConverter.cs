/*
 * Binding converter that returns true only for the int value zero and false for any other value or
 * type. Converting back throws.
 */
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace LiveTranslate.App.Controls;

public sealed class ZeroCountConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int count && count == 0;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
