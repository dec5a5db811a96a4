/*
 * Turns an ImageColorLUT value into display text for one-way WPF binding. Anything that is not an
 * ImageColorLUT, null included, becomes an empty string, and ConvertBack throws.
 */
using ImageViewer.Models;
using System;
using System.Windows.Data;

namespace ImageViewer.Resources.Converters
{
    public class ColorLUTToLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is not ImageColorLUT colorLUT)
            {
                return string.Empty;
            }

            // WhiteWithSaturation gets a shorter label, and every other member shows its enum name
            // as written.
            if (colorLUT == ImageColorLUT.WhiteWithSaturation)
            {
                return "Saturation";
            }

            return colorLUT.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
