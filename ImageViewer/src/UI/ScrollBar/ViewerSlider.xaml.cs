/*
 * Wraps a slider template, exposing the usual range values (Minimum, Maximum, Value, SmallChange,
 * LargeChange) as dependency properties so the control's XAML and callers can bind them. The class
 * has no logic of its own beyond registering those properties.
 */
using System.Windows;

namespace ImageViewer.UI.ScrollBar;

/// <summary>
///     Interaction logic for ViewerSlider.xaml
/// </summary>
public partial class ViewerSlider
{
    #region Dependency Properties

    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(ViewerSlider));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(ViewerSlider));

    /// <summary>
    /// No change callback or coercion is registered, so this class never clamps Value between
    /// Minimum and Maximum.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(ViewerSlider));

    /// <summary>
    /// SmallChange is the only property given an explicit default, 1.0. Minimum, Maximum, Value and
    /// LargeChange start at 0, the default for double.
    /// </summary>
    public static readonly DependencyProperty SmallChangeProperty =
        DependencyProperty.Register(nameof(SmallChange), typeof(double), typeof(ViewerSlider),
                                    new FrameworkPropertyMetadata(1.0));

    public static readonly DependencyProperty LargeChangeProperty =
        DependencyProperty.Register(nameof(LargeChange), typeof(double), typeof(ViewerSlider));

    #endregion

    #region Properties

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double SmallChange
    {
        get => (double)GetValue(SmallChangeProperty);
        set => SetValue(SmallChangeProperty, value);
    }

    public double LargeChange
    {
        get => (double)GetValue(LargeChangeProperty);
        set => SetValue(LargeChangeProperty, value);
    }

    #endregion

    public ViewerSlider()
    {
        InitializeComponent();
    }
}
