/*
 * Serves one 2D pyramid level on top of a base-level provider. Metadata comes from the base
 * level's metadata, with voxel size and image size scaled by Factor, which is the ratio to the
 * base level. Images are produced by ComputeImagePyramid2DLevelTask from the level just below, or
 * from the base level for the first level. Derived metadata and tasks are cached per dataset
 * position unless the base provider is an IImageBuffer.
 */
using System.Collections.Concurrent;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.ImageBuffer;
using ImageIO.Services.ImageProviders.PyramidProvider.Pyramid2DProvider.Models;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Utilities;

namespace ImageIO.Services.ImageProviders.PyramidProvider.Pyramid2DProvider;

public class Pyramid2DLevelProvider : IImageProvider
{
    private readonly IImageProvider _baseLevelProvider;
    /// <summary>
    /// Level just below this one, or null when the level below is the base itself. Chaining the
    /// levels lets each task read the next lower level instead of the full-resolution base.
    /// </summary>
    private readonly Pyramid2DLevelProvider? _previousLevelProvider;
    
    private readonly ConcurrentDictionary<DatasetPosition, ImageMetadata?> _cachedMetadata = [];
    private readonly ConcurrentDictionary<DatasetPosition, ITask?> _cachedTasks = [];

    public Pyramid2DLevelProvider(IImageProvider baseLevelProvider, Pyramid2DLevelProvider? previousLevelProvider, Vector2I factor)
    {
        _baseLevelProvider = baseLevelProvider;
        _previousLevelProvider = previousLevelProvider;
        Factor = factor;

        // A base without contiguous tiles keeps its own tile layout, and each image is shrunk
        // individually instead.
        if (!baseLevelProvider.DatasetSize.HasContiguousTiles)
        {
            DatasetSize = baseLevelProvider.DatasetSize;
        }
        else
        {
            DatasetSize = new Pyramid2DLevelDatasetSize(baseLevelProvider, factor);
        }
    }

    public IDatasetSize DatasetSize { get; }
    public Vector2I Factor { get; }


    public virtual ImageMetadata? GetImageMetadata(DatasetPosition datasetPosition)
    {
        if (_cachedMetadata.TryGetValue(datasetPosition, out ImageMetadata? imageMetadata))
            return imageMetadata;

        if (!DatasetSize.IsDatasetPositionValidForMetadata(datasetPosition))
            return null;

        Vector2I baseProviderTileId = datasetPosition.TileId;
        if (DatasetSize.HasContiguousTiles)
        {
            // For tiled data the base metadata is read from the base's first tile, since the
            // tile-specific size and position are recomputed below.
            baseProviderTileId = _baseLevelProvider.DatasetSize.GetTileIds(datasetPosition.Position, datasetPosition.SettingsProfile).First();
        }

        DatasetPosition baseProviderDatasetPosition = datasetPosition with { TileId = baseProviderTileId };
        ImageMetadata? baseImageMetadata = _baseLevelProvider.GetImageMetadata(baseProviderDatasetPosition);
        if (baseImageMetadata == null)
            return null;

        // Voxels grow by the factor: 0.5 units at factor 4 become 2.0.
        double voxelXSize = baseImageMetadata.VoxelXSize * Factor.X;
        double voxelYSize = baseImageMetadata.VoxelYSize * Factor.Y;

        ImageSize imageSize;
        Vector3D coordinates;

        if (!DatasetSize.HasContiguousTiles)
        {
            // Floor division with a minimum of 1 pixel: a width of 1001 at factor 2 gives 500,
            // with 1 pixel left over.
            imageSize = baseImageMetadata.ImageSize with
            {
                Width = Math.Max(1, (baseImageMetadata.ImageSize.Width / Factor.X)),
                Height = Math.Max(1, (baseImageMetadata.ImageSize.Height / Factor.Y))
            };
            int widthRest = baseImageMetadata.ImageSize.Width % Factor.X;
            int heightRest = baseImageMetadata.ImageSize.Height % Factor.Y;
            // Half the dropped remainder, in base voxels, is added to X and subtracted from Y. In
            // the example, X moves by 0.5 base voxels.
            coordinates = new Vector3D(baseImageMetadata.Coordinates.X + widthRest / 2.0 * baseImageMetadata.VoxelXSize, baseImageMetadata.Coordinates.Y - heightRest / 2.0 * baseImageMetadata.VoxelYSize, baseImageMetadata.Coordinates.Z);
        }
        else
        {
            if (baseImageMetadata.ImageSize.StandardTileSize == null)
            {
                throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
            }

            int fileTileSize = baseImageMetadata.ImageSize.StandardTileSize.Value;

            // The level's total size is floored as in the non-tiled case, but without a lower
            // bound of 1.
            int totalWidth = baseImageMetadata.ImageSize.TotalWidth / Factor.X;
            int totalHeight = baseImageMetadata.ImageSize.TotalHeight / Factor.Y;

            Vector2I tileSize = ImageGeometryUtils.ComputeTileSize(datasetPosition.TileId, fileTileSize, (totalWidth, totalHeight));

            // Calculate the tile center and image size in world coordinates.
            Vector2D voxelSize = (voxelXSize, voxelYSize);
            ImageBoundary totalImageBoundary = ImageGeometryUtils.ComputeTotalImageBoundary(baseImageMetadata);
            ImageBoundary tileBoundary = ImageGeometryUtils.ComputeTileBoundary(datasetPosition.TileId, voxelSize * fileTileSize, tileSize * voxelSize, totalImageBoundary);

            imageSize = baseImageMetadata.ImageSize with
            {
                TotalWidth = totalWidth,
                TotalHeight = totalHeight,
                Width = tileSize.X,
                Height = tileSize.Y,
                Tiles = DatasetSize.GetTileCount(datasetPosition.Position,
                    datasetPosition.SettingsProfile)
            };
            coordinates = new Vector3D(tileBoundary.Center.X, tileBoundary.Center.Y, baseImageMetadata.Coordinates.Z);
        }

        imageMetadata = baseImageMetadata with
        {
            TileId = datasetPosition.TileId,
            VoxelXSize = voxelXSize,
            VoxelYSize = voxelYSize,
            ImageSize = imageSize,
            Coordinates = coordinates
        };

        // With an IImageBuffer base nothing is cached, so each call recomputes from the base's
        // current metadata.
        if (_baseLevelProvider is not IImageBuffer)
            _cachedMetadata[datasetPosition] = imageMetadata;
        return imageMetadata;
    }

    public virtual ITask? GetImage(DatasetPosition datasetPosition)
    {
        if (_cachedTasks.TryGetValue(datasetPosition, out ITask? task))
            return task;

        ImageMetadata? imageMetadata = GetImageMetadata(datasetPosition);
        if (imageMetadata == null)
            return null;
        IImageProvider previousProvider = _previousLevelProvider ?? _baseLevelProvider;
        // The task needs the step from the level below, not the total factor: a level at (8,8)
        // over a level at (4,4) downsamples by (2,2).
        Vector2I previousFactor = _previousLevelProvider != null ? Factor / _previousLevelProvider.Factor : Factor;
        ComputeImagePyramid2DLevelTask computeTask = new(previousProvider, datasetPosition, previousFactor, imageMetadata);

        if (_baseLevelProvider is not IImageBuffer)
            _cachedTasks[datasetPosition] = computeTask;
        return computeTask;
    }

    public virtual bool HasImage(DatasetPosition datasetPosition)
    {
        // An image counts as present only if its task exists and every lower-level image it reads
        // is present, which in turn checks the levels below.
        ComputeImagePyramid2DLevelTask? computeTask = GetImage(datasetPosition) as ComputeImagePyramid2DLevelTask;
        if (computeTask == null)
            return false;

        IImageProvider previousProvider = _previousLevelProvider ?? _baseLevelProvider;
        return computeTask.PrerequisiteDatasetPositions.All(previousProvider.HasImage);
    }

    public object? GetOptionalData(string optionalKey) => null;
}
