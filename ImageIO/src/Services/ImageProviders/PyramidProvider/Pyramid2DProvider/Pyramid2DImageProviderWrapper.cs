/*
 * Passes every image-provider call straight to the wrapped source. The one exception is the
 * "Pyramids" optional-data key, which returns a 2D pyramid provider built once in the constructor.
 * Pyramid level images are reachable only through that provider, not through this wrapper's own
 * GetImage.
 */
using System.Collections.Immutable;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders.ImageBuffer;
using ImageIO.Services.ImageProviders.PyramidProvider.Pyramid2DProvider.Models;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Utilities;

namespace ImageIO.Services.ImageProviders.PyramidProvider.Pyramid2DProvider;

public class Pyramid2DImageProviderWrapper : IImageProvider
{
    private readonly IImageProvider _source;
    private readonly IPyramidProvider _pyramidProvider;

    public Pyramid2DImageProviderWrapper(IImageProvider source, IImmutableDictionary<(string, string), int> levelCounts)
    {
        _source = source;

        // Enough levels are generated for the largest requested count; Max throws on an empty
        // dictionary.
        Pyramid2DProvider pyramid2DProvider = PyramidUtils.Generate2DPyramidProvider(_source, levelCounts.Max(kvp => kvp.Value), PyramidUtils.Pyramid2DDefaultLevelFactor);
        // Each key is read as (settings profile, position) and its own count is then recorded, so
        // GetLevelCount reports each pair's count rather than the maximum.
        foreach (((string settingsProfile, string position), int levelCount) in levelCounts)
            pyramid2DProvider.SetLevelCount(settingsProfile, position, levelCount);

        _pyramidProvider = pyramid2DProvider;
    }

    #region IImageProvider implementation

    public IDatasetSize DatasetSize => _source.DatasetSize;

    public ImageMetadata? GetImageMetadata(DatasetPosition datasetPosition) =>
        _source.GetImageMetadata(datasetPosition);

    public ITask? GetImage(DatasetPosition datasetPosition) => _source.GetImage(datasetPosition);

    public bool HasImage(DatasetPosition datasetPosition) => _source.HasImage(datasetPosition);

    public object? GetOptionalData(string optionalKey)
    {
        if (optionalKey == "Pyramids")
            return _pyramidProvider;

        return _source.GetOptionalData(optionalKey);
    }

    #endregion
}
