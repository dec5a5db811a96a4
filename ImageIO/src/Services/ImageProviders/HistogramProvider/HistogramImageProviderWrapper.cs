/*
 * Decorates an image provider so that it also exposes a histogram provider. Dataset size,
 * metadata, image tasks and HasImage all pass straight through to the wrapped source. Only
 * GetOptionalData changes: the "Histograms" key is answered with the supplied histogram provider.
 */
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using IImageProvider = ImageIO.Services.ImageProviders.IImageProvider;

namespace ImageIO.Services.ImageProviders.HistogramProvider;

public class HistogramImageProviderWrapper : IImageProvider
{
    private readonly IImageProvider _source;
    private readonly IHistogramProvider _histogramProvider;

    #region Constructors

    public HistogramImageProviderWrapper(
        IImageProvider source,
        IHistogramProvider histogramProvider)
    {
        _source = source;
        _histogramProvider = histogramProvider;
    }

    #endregion Constructors

    #region IImageProvider Implementation

    public IDatasetSize DatasetSize => _source.DatasetSize;

    public ImageMetadata GetImageMetadata(
        DatasetPosition datasetPosition)
        => _source.GetImageMetadata(datasetPosition);

    public SoftwareCommon.Models.Tasks.ITask GetImage(
        DatasetPosition datasetPosition)
        => _source.GetImage(datasetPosition);

    public bool HasImage(
        DatasetPosition datasetPosition)
        => _source.HasImage(datasetPosition);

    /// <summary>
    /// The "Histograms" key is answered here before the source is consulted. Any histogram provider
    /// the source itself offers under that key is therefore hidden. All other keys go to the
    /// source.
    /// </summary>
    public object? GetOptionalData(
        string optionalKey)
        => optionalKey switch
        {
            "Histograms" => _histogramProvider,
            _ => _source.GetOptionalData(optionalKey),
        };

    #endregion IImageProvider Implementation
}
