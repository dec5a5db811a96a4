using ImageIO.Models;
using SoftwareCommon.Models.Tasks;

namespace ImageIO.Services.ImageProviders.HistogramProvider;

public interface IHistogramProvider
{
    /// <summary>
    /// A task whose result data is a long[] with one bin per pixel value; null when the provider
    /// lacks the image.
    /// </summary>
    ITask GetHistogram(DatasetPosition datasetPosition);
}
