/*
 * A one-way WPF converter that maps each CompressionMethod value to a display label. The three
 * Zstandard levels share one name, with the level shown in parentheses.
 */
using ImageIO.Models;
using System;
using System.Globalization;
using System.Windows.Data;

namespace ImageIO.Resources.Converters
{
    public class CompressionMethodToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or a value that is not a CompressionMethod gives an empty string.
            if (value is not CompressionMethod compressionMethod)
                return string.Empty;

            // Any enum value not listed here throws, including a new member or an undefined
            // integer cast to the enum. Add each new member as a case here.
            return compressionMethod switch
            {
                CompressionMethod.None => "None",
                CompressionMethod.LZW => "LZW",
                CompressionMethod.Jetraw => "Jetraw",
                CompressionMethod.ZSTD_LOW => "Zstandard (low)",
                CompressionMethod.ZSTD_MEDIUM => "Zstandard (medium)",
                CompressionMethod.ZSTD_HIGH => "Zstandard (high)",
                _ => throw new NotSupportedException($"Compression method '{compressionMethod}' is not supported."),
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
