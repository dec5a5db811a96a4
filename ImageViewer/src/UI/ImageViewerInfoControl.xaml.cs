/*
 * A user control with one ImageDisplay dependency property, registered without metadata, so it
 * defaults to null and has no change callback; its XAML binds against it.
 */
using System.Windows;
using System.Windows.Controls;

namespace ImageViewer.UI;

/// <summary>
/// Interaction logic for ImageViewerInfoControl.xaml
/// </summary>
public partial class ImageViewerInfoControl : UserControl {
    public static readonly DependencyProperty ImageDisplayProperty = DependencyProperty.Register(
            nameof(ImageDisplay),
        typeof(ImageDisplayViewModel),
            typeof(ImageViewerInfoControl));

    public ImageViewerInfoControl() : base() {
        InitializeComponent();
    }

    public ImageDisplayViewModel ImageDisplay {
        get {
            return (ImageDisplayViewModel)GetValue(ImageDisplayProperty);
        }
        set {
            SetValue(ImageDisplayProperty, value);
        }
    }
}
