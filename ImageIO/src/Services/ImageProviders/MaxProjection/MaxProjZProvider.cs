/*
 * Provides XY maximum projections across all Z planes of a source provider, with one result plane
 * per position. Projected metadata and projection tasks are computed on first request and cached
 * per DatasetPosition. A position counts as available only once the source's last plane is
 * available.
 */
using System;
using System.Collections.Concurrent;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders.MaxProjection.Models;
using ImageIO.Utilities;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;

namespace ImageIO.Services.ImageProviders.MaxProjection;

public class MaxProjZProvider : IImageProvider
{
    private readonly IImageProvider _sourceProvider;
    /// <summary>
    /// Stores the projected metadata, whose Z stack has been collapsed, keyed by the requested
    /// position.
    /// </summary>
    private readonly ConcurrentDictionary<DatasetPosition, ImageMetadata> _cachedMetadata = new();
    private readonly ConcurrentDictionary<DatasetPosition, ITask> _cachedTasks = new();

    public MaxProjZProvider(IImageProvider sourceProvider)
    {
        _sourceProvider = sourceProvider;
        // The dataset size reports a single plane and otherwise defers to the source's layout.
        DatasetSize = new MaxProjDatasetSize(sourceProvider, ImagePlaneType.XY);
    }

    public IDatasetSize DatasetSize { get; }

    public ImageMetadata? GetImageMetadata(DatasetPosition datasetPosition)
    {
        if (_cachedMetadata.TryGetValue(datasetPosition, out var cachedMetadata))
        {
            return cachedMetadata;
        }

        var sharedMetadata = _sourceProvider.GetImageMetadata(datasetPosition);
        if (sharedMetadata == null)
        {
            return null;
        }

        // Converts the source metadata into single-plane XY metadata before caching it.
        var metadata = MaxProjectionUtils.GetMaxProjectionMetadata(sharedMetadata, ImagePlaneType.XY);
        _cachedMetadata[datasetPosition] = metadata;
        return metadata;
    }

    public ITask? GetImage(DatasetPosition datasetPosition)
    {
        if (_cachedTasks.TryGetValue(datasetPosition, out var cachedTask))
        {
            return cachedTask;
        }

        // Reads the source metadata rather than the projected one, because its Planes value is the
        // last plane index the task must cover.
        var imageSize = _sourceProvider.GetImageMetadata(datasetPosition)?.ImageSize;
        if (imageSize == null)
        {
            return null;
        }

        // Projects planes 1 through Planes inclusive; for example, a 40-plane stack yields a task
        // over planes 1 to 40.
        var result = new GetMaxProjZTask(_sourceProvider, datasetPosition, 1, imageSize.Planes, imageSize);
        _cachedTasks[datasetPosition] = result;
        return result;
    }

    public bool HasImage(DatasetPosition datasetPosition)
    {
        // The plane count comes from the source dataset size, not from the projection's size,
        // which is always 1.
        var numPlanes = _sourceProvider.DatasetSize.GetPlaneCount(datasetPosition.Position, datasetPosition.SettingsProfile);
        return _sourceProvider.HasImage(datasetPosition with { Plane = numPlanes }); // Returns true if the last plane is available
    }

    public object? GetOptionalData(string optionalKey)
    {
        return null;
    }
}
