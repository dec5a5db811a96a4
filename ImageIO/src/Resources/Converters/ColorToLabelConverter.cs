/*
 * A one-way WPF binding converter that shows an ImageColor as its ToString text.
 */
using ImageIO.Models;
using System;
using System.Globalization;
using System.Windows.Data;

namespace ImageIO.Resources.Converters
{
    public class ColorToLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any value that is not an ImageColor gives an empty label instead of an
            // error.
            if (value is not ImageColor imageColor)
                return string.Empty;

            return imageColor.ToString()!;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Conversion works in one direction only, so binding back throws.
            throw new NotSupportedException();
        }
    }
}
