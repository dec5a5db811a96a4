using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using SoftwareCommon.Models.Tasks;

namespace ImageIO.Services.ImageProviders;

/// <summary>
/// A read-only source of image planes addressed by dataset position, plus optional side data.
/// </summary>
public interface IImageProvider
{
    IDatasetSize DatasetSize { get; }

    /// <summary>
    /// Null when the provider holds no image at the position's time point, profile, position and tile.
    /// </summary>
    ImageMetadata? GetImageMetadata(DatasetPosition datasetPosition);

    /// <summary>
    /// A lazy task whose result data is the plane as a byte[] of Width x Height x BytesPerPixel.
    /// </summary>
    ITask? GetImage(DatasetPosition datasetPosition);

    bool HasImage(DatasetPosition datasetPosition);

    /// <summary>
    /// Keys: "Pyramids" (IPyramidProvider), "Histograms" (IHistogramProvider) and the max
    /// projections "MaxX", "MaxY", "MaxZ" (IImageProvider). Null when the provider has none.
    /// </summary>
    object? GetOptionalData(string optionalKey);
}
