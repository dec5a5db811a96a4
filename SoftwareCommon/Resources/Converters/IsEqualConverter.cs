using System.Globalization;
using System.Windows.Data;

namespace SoftwareCommon.Resources.Converters;

/// <summary>
/// True when the bound value equals the converter parameter.
/// </summary>
public class IsEqualConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Equals(value, parameter);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
