/*
 * Builds one view model for the image viewer and one for each of its MaxProj and alignment
 * extensions, all from a single image viewer model, and refreshes them together.
 */
using ImageViewer.Models;
using ImageViewer.UI;
using ImageViewer.UI.Extensions.MaxProjExtension;
using PostProcessingImageViewer.UI.AlignmentExtension;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;

namespace PostProcessingImageViewer.UI
{
    public class ImageViewerContainerViewModel : BaseViewModel
    {
        public ImageViewerContainerViewModel(ImageViewer.Models.ImageViewer imageViewer, AppServices services)
        {
            ImageViewer = new ImageViewerViewModel(imageViewer, services);

            // The MaxProj extension gets the raw model, but the alignment extension gets the
            // wrapping ImageViewerViewModel, so ImageViewer must be assigned first.
            MaxProjExtension = new MaxProjExtensionViewModel(imageViewer);
            AlignmentExtension = new AlignmentExtensionViewModel(ImageViewer);
        }

        public ImageViewerViewModel ImageViewer { get; }
        public MaxProjExtensionViewModel MaxProjExtension { get; }
        public AlignmentExtensionViewModel AlignmentExtension { get; }

        /// <summary>
        /// Refreshes the viewer before its extensions, in a fixed order.
        /// </summary>
        public void Update()
        {
            ImageViewer.Update();
            MaxProjExtension.Update();
            AlignmentExtension.Update();
        }
    }
}
