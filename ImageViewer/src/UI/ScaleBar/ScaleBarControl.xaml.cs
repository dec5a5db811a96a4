/*
 * Keeps a ScaleBarViewModel matching the ImageDisplay dependency property, for the control's XAML
 * to bind to through ViewModel. Each time ImageDisplay is set to a non-null value, a new view
 * model is built from it. Setting it to null leaves the previous view model in place.
 */
using System.Windows;

namespace ImageViewer.UI.ScaleBar;

public partial class ScaleBarControl
{
    #region Dependency Properties

    public static readonly DependencyProperty ImageDisplayProperty =
        DependencyProperty.Register(nameof(ImageDisplay), typeof(ImageDisplayViewModel), typeof(ScaleBarControl),
                                    new PropertyMetadata(OnImageDisplayChanged));

    public static readonly DependencyProperty ViewModelProperty =
        DependencyProperty.Register(nameof(ViewModel), typeof(ScaleBarViewModel), typeof(ScaleBarControl));

    #endregion

    #region Properties

    public ImageDisplayViewModel? ImageDisplay
    {
        get => (ImageDisplayViewModel?)GetValue(ImageDisplayProperty);
        set => SetValue(ImageDisplayProperty, value);
    }

    public ScaleBarViewModel? ViewModel
    {
        get => (ScaleBarViewModel?)GetValue(ViewModelProperty);
        // Only the change callback below assigns this, so outside code can read the view model but
        // never replace it.
        private set => SetValue(ViewModelProperty, value);
    }

    #endregion

    public ScaleBarControl()
    {
        InitializeComponent();
    }

    private static void OnImageDisplayChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScaleBarControl control || control.ImageDisplay == null)
        {
            return;
        }

        // Each change builds a fresh view model, which computes its bar once in its constructor
        // and then follows the new display's events.
        control.ViewModel = new(control.ImageDisplay);
    }
}
