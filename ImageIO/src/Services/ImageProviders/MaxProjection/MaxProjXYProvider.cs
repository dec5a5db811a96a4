/*
 * Serves maximum projections of a source provider's images along the plane type given at
 * construction. Metadata comes from the source metadata via MaxProjectionUtils. With contiguous
 * tiles, each projected tile covers one StandardTileSize chunk of Z, so its size is clipped to the
 * planes that remain. Metadata and tasks are cached per DatasetPosition. GetImage goes through
 * GetImageMetadata and passes the resulting size to GetMaxProjXYTask.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders.MaxProjection.Models;
using ImageIO.Utilities;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;

namespace ImageIO.Services.ImageProviders.MaxProjection;

public class MaxProjXYProvider : IImageProvider
{
    private readonly IImageProvider _sourceProvider;
    /// <summary>
    /// Filled on first request and never cleared here, so each position's metadata is computed at
    /// most once unless two threads race on it.
    /// </summary>
    private readonly ConcurrentDictionary<DatasetPosition, ImageMetadata> _cachedMetadata = new();
    /// <summary>
    /// Holds the task objects returned by GetImage, so repeated requests for a position return the
    /// same task.
    /// </summary>
    private readonly ConcurrentDictionary<DatasetPosition, ITask> _cachedTasks = new();

    private readonly ImagePlaneType _planeType;

    public MaxProjXYProvider(IImageProvider sourceProvider, ImagePlaneType planeType)
    {
        _sourceProvider = sourceProvider;
        // The dataset size wraps the source's size, reports one plane, and recomputes the tile
        // grid for the projection.
        DatasetSize = new MaxProjDatasetSize(sourceProvider, planeType);
        _planeType = planeType;
    }

    public IDatasetSize DatasetSize { get; }

    public ImageMetadata? GetImageMetadata(DatasetPosition datasetPosition)
    {
        if (_cachedMetadata.TryGetValue(datasetPosition, out var cachedMetadata))
        {
            return cachedMetadata;
        }

        // When we have contiguous tiles, we need to find the first tile for the requested Z plane
        var tileId = GetSourceTileId(datasetPosition.TileId);

        // Reads metadata from the source tile that holds the start of the stack, not from the
        // projected tile id.
        var sharedMetadata = _sourceProvider.GetImageMetadata(datasetPosition with { TileId = tileId });
        if (sharedMetadata == null)
        {
            return null;
        }

        // Make a copy and undo the Z stack
        var metadata = MaxProjectionUtils.GetMaxProjectionMetadata(sharedMetadata, _planeType);
        // With contiguous tiles, only the XZ and ZY cases are handled; any other plane type
        // throws.
        if (DatasetSize.HasContiguousTiles)
        {
            // But we need to resize the actual image sizes
            if (!metadata.ImageSize.StandardTileSize.HasValue)
            {
                // The Z chunk size comes from StandardTileSize, so contiguous tiles cannot be
                // sized without it.
                throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
            }
            int width;
            int height;
            switch (_planeType)
            {
                case ImagePlaneType.XZ:
                    width = metadata.ImageSize.Width;
                    // For example, with StandardTileSize 512 and 1200 planes, tile Y = 3 gives
                    // firstZ 1024 and height min(512, 176) = 176.
                    var firstZ = metadata.ImageSize.StandardTileSize.Value * (datasetPosition.TileId.Y - 1); // Y is Z in these dataset sizes
                    height = Math.Min(metadata.ImageSize.StandardTileSize.Value, sharedMetadata.ImageSize.Planes - firstZ);
                    break;

                case ImagePlaneType.ZY:
                    var firstX = metadata.ImageSize.StandardTileSize.Value * (datasetPosition.TileId.X - 1); // X is Z in these dataset sizes
                    // This mirrors the XZ case with Z on the horizontal axis, so the last tile
                    // column can be narrower than StandardTileSize.
                    width = Math.Min(metadata.ImageSize.StandardTileSize.Value, sharedMetadata.ImageSize.Planes - firstX);
                    height = metadata.ImageSize.Height;
                    break;

                default:
                    throw new InvalidOperationException($"Unsupported plane type: {_planeType}");
            }

            metadata = metadata with
            {
                TileId = datasetPosition.TileId, // We shouldn't do this a second time
                ImageSize = metadata.ImageSize with { Width = width, Height = height }
            };
        }

        // Only successful results are cached; a null source result is retried on the next call.
        _cachedMetadata[datasetPosition] = metadata;
        return metadata;
    }

    public ITask? GetImage(DatasetPosition datasetPosition)
    {
        if (_cachedTasks.TryGetValue(datasetPosition, out var cachedTask))
        {
            return cachedTask;
        }

        // Uses this provider's metadata, so the task gets the clipped tile size when tiles are
        // contiguous.
        var imageSize = GetImageMetadata(datasetPosition)?.ImageSize;
        if (imageSize == null)
        {
            return null;
        }

        var result = new GetMaxProjXYTask(_sourceProvider, datasetPosition, imageSize, _planeType);
        _cachedTasks[datasetPosition] = result;
        return result;
    }

    public bool HasImage(DatasetPosition datasetPosition)
    {
        // The source's plane count gives the index of the last plane, which HasImage then queries.
        var numPlanes = _sourceProvider.DatasetSize.GetPlaneCount(datasetPosition.Position, datasetPosition.SettingsProfile);
        return _sourceProvider.HasImage(datasetPosition with { Plane = numPlanes, TileId = GetSourceTileId(datasetPosition.TileId) }); // Returns true if the last plane is available
    }

    private Vector2I GetSourceTileId(Vector2I tileId)
    {
        // Without contiguous tiles, projected and source tiles share ids.
        if (!DatasetSize.HasContiguousTiles)
            return tileId;

        switch (_planeType)
        {
            case ImagePlaneType.XZ:
                // For XZ the projected Y index walks through Z chunks, so the source lookup keeps
                // X and uses the first row.
                return tileId with { Y = 1 };

            case ImagePlaneType.ZY:
                // For ZY the projected X index walks through Z chunks, so the source lookup keeps
                // Y and uses the first column.
                return tileId with { X = 1 };

            default:
                throw new InvalidOperationException($"Unsupported plane type: {_planeType}");
        }
    }

    public object? GetOptionalData(string optionalKey)
    {
        return null;
    }
}
