/*
 * Wraps a source image provider and replaces the source image task with a deblur task for
 * positions whose settings profile lists their channel. All other positions get the source task
 * unchanged. For datasets with contiguous tiles, each tile is widened by a context margin,
 * deblurred, and then trimmed back to its original size. When the source offers pyramid levels or
 * a MaxZ projection, each is wrapped in its own deblur provider. Metadata and non-tiled deblur
 * tasks are cached per position in concurrent dictionaries.
 */
using System.Linq;
using System.Collections.Concurrent;
using ICCDeblurStep.Models.Settings;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.PyramidProvider;
using ImageIO.Utilities;
using PostProcessingCommon.Services.ExtendedTileImageProvider;
using PostProcessingCommon.Services.ExtendedTileImageProvider.Utilities;
using PostProcessingCommon.Services.TrimmedTileImageProvider;
using PostProcessingCommon.Utilities;
using SoftwareCommon.Models.Tasks;

namespace ICCDeblurStep.Services.ICCDeblurImageProvider;

public class ICCDeblurImageProvider : IImageProvider
{
    private readonly IImageProvider _source;
    private readonly ICCDeblurStepSettings _settings;
    private readonly int _threadCount;
    private readonly IPyramidProvider? _pyramidProvider;
    private readonly IImageProvider? _maxProjZProvider;

    private readonly ConcurrentDictionary<DatasetPosition, ImageMetadata> _cachedMetadata = new();
    private readonly ConcurrentDictionary<DatasetPosition, ITask> _cachedTasks = new();

    public ICCDeblurImageProvider(IImageProvider source, ICCDeblurStepSettings settings, int threadCount)
    {
        _source = source;
        // The settings are cloned so that later changes to the caller's settings object do not
        // alter this provider's output.
        _settings = (ICCDeblurStepSettings)settings.Clone();
        _threadCount = threadCount;
        
        // Each pyramid level provider gets its own deblur wrapper, built from the same settings.
        if (_source.GetOptionalData("Pyramids") is IPyramidProvider pyramidProvider)
            _pyramidProvider = new MappedPyramidProvider(pyramidProvider, this,
                (levelProvider, level) => new ICCDeblurImageProvider(levelProvider, settings, threadCount));

        if (_source.GetOptionalData("MaxZ") is IImageProvider maxZProvider)
            _maxProjZProvider = new ICCDeblurImageProvider(maxZProvider, settings, threadCount);
    }

    public IDatasetSize DatasetSize => _source.DatasetSize;

    public ImageMetadata? GetImageMetadata(DatasetPosition datasetPosition)
    {
        if (_cachedMetadata.TryGetValue(datasetPosition, out var metadata))
            return metadata;

        var originalMetadata = _source.GetImageMetadata(datasetPosition);
        // A null result from the source is not cached, so the source is asked again on the next
        // call.
        if (originalMetadata == null)
            return null;

        originalMetadata = originalMetadata! with { ShadingCorrectionFactors = null };
        originalMetadata = MetadataUtils.UpdateSoftwareMetadata(originalMetadata);
        _cachedMetadata[datasetPosition] = originalMetadata;
        
        return originalMetadata;
    }

    public ITask GetImage(DatasetPosition datasetPosition)
    {
        if (_cachedTasks.TryGetValue(datasetPosition, out var task))
            return task;

        // Profiles are matched by exact name, and if names repeat, the first profile in the list
        // wins.
        var settingsProfile = _settings.SettingsProfiles.FirstOrDefault(sp => sp.Name == datasetPosition.SettingsProfile);
        var sourceTask = _source.GetImage(datasetPosition);
        
        if (settingsProfile == null)
            return sourceTask;
        if (!settingsProfile.ChannelToObjectSize.TryGetValue(datasetPosition.Channel!.Value, out var objectSize))
            return sourceTask;
        
        
        var metadata = _source.GetImageMetadata(datasetPosition);

        // The margin adds neighbouring pixels around the tile so the filter has real context at
        // tile edges. The trim task then cuts the same margin away and returns an image of
        // metadata.ImageSize.
        if (_source.DatasetSize.HasContiguousTiles)
        {
            var contextMargin = GetIdealContextMargin(objectSize, metadata.VoxelXSize, _settings.AutoDownsample);
            var imageSize = ExtendedTileUtils.GetExtendedImageSizeAndCoordinates(metadata.ImageSize, metadata.Coordinates,
                metadata.VoxelXSize, datasetPosition.TileId, contextMargin).extendedImageSize;
            return new GetTrimmedTileTask(new GetICCDeblurImageTask(new GetExtendedTileTask(_source, datasetPosition,
                    contextMargin, imageSize), imageSize, metadata.VoxelXSize, objectSize, _settings.AutoDownsample,
                _threadCount), imageSize, datasetPosition, contextMargin, metadata.ImageSize);
        }

        var resultTask = new GetICCDeblurImageTask(sourceTask, metadata.ImageSize, metadata.VoxelXSize, objectSize,
            _settings.AutoDownsample, _threadCount);
        _cachedTasks[datasetPosition] = resultTask;
        return resultTask;
    }

    public bool HasImage(DatasetPosition datasetPosition) => _source.HasImage(datasetPosition);

    /// <summary>
    /// Only the pyramid, MaxZ and max-projection keys are answered. Any other key returns null,
    /// even if the source has data for it.
    /// </summary>
    public object? GetOptionalData(string optionalKey)
    {
        if (optionalKey == "Pyramids")
            return _pyramidProvider;
        if (optionalKey == "MaxZ")
            return _maxProjZProvider;

        if (MaxProjectionUtils.MaxProjectionKeys.Contains(optionalKey))
            return _source.GetOptionalData(optionalKey);

        return null;
    }

    /// <summary>
    /// The margin equals the deblur task's pad length for the same object size, voxel size and
    /// downsampling choice.
    /// </summary>
    private static int GetIdealContextMargin(double objectSize, double voxelXYSize, bool autoDownsample) => 
        GetICCDeblurImageTask.GetPadLength(objectSize, voxelXYSize, autoDownsample);
}
