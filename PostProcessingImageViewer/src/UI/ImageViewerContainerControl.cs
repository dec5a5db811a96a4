/*
 * Hosts the image viewer container view as a WPF user control whose markup is loaded by
 * InitializeComponent. A ViewModel dependency property lets a container view model be bound in for
 * that markup to use.
 */
using System.Windows;
using System.Windows.Controls;

namespace PostProcessingImageViewer.UI
{
    public partial class ImageViewerContainerControl : UserControl
    {
        public ImageViewerContainerControl()
        {
            InitializeComponent();
        }

        public ImageViewerContainerViewModel ViewModel
        {
            get { return (ImageViewerContainerViewModel)GetValue(ViewModelProperty); }
            set { SetValue(ViewModelProperty, value); }
        }
        public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(ImageViewerContainerViewModel), typeof(ImageViewerContainerControl));
    }
}
