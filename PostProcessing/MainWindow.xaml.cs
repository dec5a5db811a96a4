/*
 * Holds the three view models built at startup and exposes them as properties that the window's
 * XAML binds to, with the window as its own data context.
 */
using System.Windows;
using PostProcessing.UI.Experiments;
using PostProcessingImageViewer.UI;
using ProcessingController.UI;

namespace PostProcessing;

/// <summary>
/// The experiments list, the selected experiment's processing settings, the execution control and
/// the viewer.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow(ExperimentsViewModel experiments, ProcessingControllerViewModel processingController,
        ImageViewerContainerViewModel imageViewerContainer)
    {
        // These get-only properties raise no change notice, so they are set before the bindings in
        // InitializeComponent read them.
        Experiments = experiments;
        ProcessingController = processingController;
        ImageViewerContainer = imageViewerContainer;
        InitializeComponent();
        DataContext = this;
    }

    #region Properties

    public ExperimentsViewModel Experiments { get; }
    public ProcessingControllerViewModel ProcessingController { get; }
    public ImageViewerContainerViewModel ImageViewerContainer { get; }

    #endregion
}
