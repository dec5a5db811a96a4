/*
 * Turns an ImageColorLUT into a hex color string by chaining ToColor and ColorToHexValue, for
 * one-way WPF binding only.
 */
using ImageIO.Models;
using ImageViewer.Models;
using System;
using System.Windows.Data;

namespace ImageViewer.Resources.Converters
{
    public class ColorLUTToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is not ImageColorLUT colorLUT)
            {
                // Any value that is not a LUT, null included, falls back to the string Transparent
                // instead of throwing.
                return "Transparent";
            }

            return colorLUT.ToColor().ColorToHexValue();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
