/*
 * Shows an element only when a Vector2I tile grid spans more than one tile on either axis, for
 * one-way binding.
 */
using SoftwareCommon.Models.Math;
using System;
using System.Windows;
using System.Windows.Data;

namespace ImageViewer.Resources.Converters
{
    public class MultiTileToVisibleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is not Vector2I dimensions)
            {
                // Any other value, null included, throws instead of producing a default
                // visibility.
                throw new ArgumentException("Value must be a Vector2I tuple.");
            }

            // Example: 1x1 gives Collapsed, while 2x1 or 1x3 gives Visible; zero or negative sizes
            // also collapse.
            return dimensions.X > 1 || dimensions.Y > 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
