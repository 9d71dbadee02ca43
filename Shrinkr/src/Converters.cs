using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Shrinkr;

/// <summary>Shows the element when the bound value is non-null and hides it when null.</summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
        => value is null ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Hides the element when the bound bool is true (used to hide pixel-dimension fields when relative sizing is chosen).</summary>
public sealed class CollapsedWhenTrueConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
