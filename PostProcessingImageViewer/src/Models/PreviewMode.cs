/*
 * Enumerates the eight preview modes the viewer can show.
 */
namespace PostProcessingImageViewer.Models;

public enum PreviewMode
{
   ViewsShift,
   PairwiseTileShift,
   ShadingCorrection,
   Fusion,
   ICCDeblur,
   Crop,
   Downsample,
   Output
}
