/*
 * A one-way WPF converter that gives display names for the two ImageFormat values handled here.
 * Any other ImageFormat value throws.
 */
using ImageIO.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace ImageIO.Resources.Converters
{
    public class ImageFormatToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Values of other types, including null, show as an empty string.
            if (value is not ImageFormat imageFormat)
                return string.Empty;

            // Each new ImageFormat member needs a case here, or converting it throws
            // NotSupportedException.
            return imageFormat switch
            {
                ImageFormat.OMETiffStack => "OME-TIFF Stack",
                ImageFormat.BralelorTiff => "Bralelor TIFF",
                _ => throw new NotSupportedException($"Image format '{imageFormat}' is not supported."),
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
