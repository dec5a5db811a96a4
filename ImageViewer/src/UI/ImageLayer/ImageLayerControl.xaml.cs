/*
 * Code-behind for a WPF user control that exposes its view model as a dependency property, so it
 * can be set through bindings.
 */
using System.Windows;
using System.Windows.Controls;

namespace ImageViewer.UI.ImageLayer;

public partial class ImageLayerControl : UserControl
{
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel),
        typeof(ImageLayerViewModel), typeof(ImageLayerControl));
    public ImageLayerControl()
    {
        // Loads the control's XAML; elements declared there exist only after this call.
        InitializeComponent();
    }

    public ImageLayerViewModel ViewModel
    {
        get => (ImageLayerViewModel) GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }
}
