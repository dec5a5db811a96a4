using System.Collections;
using System.Globalization;
using System.Windows.Data;

namespace SoftwareCommon.Resources.Converters;

/// <summary>
/// True when the first bound value is in the collection given by the second.
/// </summary>
public class IsInListConverter : IMultiValueConverter
{
    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        return values.Length == 2 && values[1] is IEnumerable list && list.Cast<object?>().Contains(values[0]);
    }

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
