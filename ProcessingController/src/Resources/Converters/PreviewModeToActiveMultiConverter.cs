using System.Globalization;
using System.Windows.Data;
using PostProcessingImageViewer.Models;

namespace ProcessingController.Resources.Converters;

/// <summary>
/// Converter that indicates whether a preview item should reacts to the preview mode selection.
/// </summary>
public class PreviewModeToActiveMultiConverter : IMultiValueConverter
{
    /// <summary>
    /// Returns whether a component with a corresponding preview mode should be active.
    /// </summary>
    /// <param name="values">A null value or a string with the preview mode and a valid preview mode.</param>
    /// <param name="targetType">The type of the binding target.</param>
    /// <param name="parameter">Irrelevant</param>
    /// <param name="culture">Irrelevant</param>
    public object? Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Bindings must supply exactly the item's preview mode and the current preview mode, in
        // that order.
        if (values.Length != 2)
            throw new ArgumentException("Invalid number of arguments");

        // An item without a preview mode is always active, regardless of the current mode.
        if (values[0] == null)
            return true;

        // A value that is not a string or not a PreviewMode name makes the item inactive rather
        // than throwing.
        if (!Enum.TryParse(values[0] as string, out PreviewMode itemPreviewMode))
            return false;
        if (!Enum.TryParse(values[1] as string, out PreviewMode previewMode))
            return false;

        // Relies on enum declaration order: an item is active for its own mode and every mode
        // declared after it.
        return itemPreviewMode <= previewMode;
    }

    /// <summary>
    /// Not supported
    /// </summary>
    public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
