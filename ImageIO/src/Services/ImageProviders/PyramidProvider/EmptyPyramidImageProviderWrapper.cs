/*
 * Passes every call through to the wrapped provider except the Pyramids key. That key returns a
 * single-level pyramid whose only level is the wrapped provider itself, while other optional data,
 * including max projections, still comes from the source.
 */
using SoftwareCommon.Models.Math;
using ImageIO.Models.DatasetSize;
using ImageIO.Models;
using SoftwareCommon.Models.Tasks;

namespace ImageIO.Services.ImageProviders.PyramidProvider;

public class EmptyPyramidImageProviderWrapper : IImageProvider
{
    private readonly IImageProvider _source;
    private readonly IPyramidProvider _pyramidProvider;
    
    public EmptyPyramidImageProviderWrapper(IImageProvider source)
    {
        _source = source;
        _pyramidProvider = new EmptyPyramidProvider(source);
    }
    
    public IDatasetSize DatasetSize => _source.DatasetSize;

    public ImageMetadata? GetImageMetadata(DatasetPosition datasetPosition)
    {
        return _source.GetImageMetadata(datasetPosition);
    }

    public ITask? GetImage(DatasetPosition datasetPosition)
    {
        return _source.GetImage(datasetPosition);
    }

    public bool HasImage(DatasetPosition datasetPosition)
    {
        return _source.HasImage(datasetPosition);
    }

    public object? GetOptionalData(string optionalKey)
    {
        // Pyramids is answered here even when the source has its own pyramid, which is hidden as a
        // result.
        if (optionalKey == "Pyramids")
        {
            return _pyramidProvider;
        }
        return _source.GetOptionalData(optionalKey);
    }
}
