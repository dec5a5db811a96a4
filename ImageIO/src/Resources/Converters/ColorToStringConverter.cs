/*
 * A one-way WPF converter that turns an ImageColor into the hex string returned by
 * ColorToHexValue.
 */
using ImageIO.Models;
using System;
using System.Globalization;
using System.Windows.Data;

namespace ImageIO.Resources.Converters
{
    public class ColorToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any other type gives the named color Transparent instead of a hex value, so
            // the target still gets a color string.
            if (value is not ImageColor imageColor)
                return "Transparent";

            return imageColor.ColorToHexValue();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
