/*
 * Creates a histogram-computing task for each position the wrapped image provider has, and returns
 * null for positions it lacks.
 */
using ImageIO.Models;
using SoftwareCommon.Models.Tasks;

namespace ImageIO.Services.ImageProviders.HistogramProvider;

public class HistogramProvider : IHistogramProvider
{
    private readonly IImageProvider _imageProvider;

    public HistogramProvider(
        IImageProvider imageProvider)
    {
        _imageProvider = imageProvider;
    }

    public ITask GetHistogram(DatasetPosition datasetPosition)
    {
        // Returning null lets CombinedHistogramProvider fall through to its next provider.
        if (!_imageProvider.HasImage(datasetPosition))
            return null!;

        return new ComputeHistogramTask(_imageProvider, datasetPosition);
    }
}
