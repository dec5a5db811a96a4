/*
 * Builds one image of a pyramid level by downsampling the images of the level just below it. The
 * constructor works out which lower-level images cover the requested image and where each one
 * lands in the output, then takes their tasks as prerequisites. Execute receives the
 * prerequisites' results in that same order. The positions, start pixels and prerequisites lists
 * must therefore stay index-aligned.
 */
using System.Collections.Immutable;
using ImageIO.Models;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;
using SoftwareCommon.Utilities;

namespace ImageIO.Services.ImageProviders.PyramidProvider.Pyramid2DProvider;

internal class ComputeImagePyramid2DLevelTask : ITask
{
    private readonly IImageProvider _previousLevelProvider;
    private readonly ImageMetadata _imageMetadata;
    private readonly Vector2I _levelFactor;
    private readonly IImmutableList<Vector2I> _prereqStartPixels;

    public ComputeImagePyramid2DLevelTask(
        IImageProvider previousLevelProvider,
        DatasetPosition datasetPosition,
        Vector2I levelFactor,
        ImageMetadata imageMetadata)
    {
        _previousLevelProvider = previousLevelProvider;
        _imageMetadata = imageMetadata;
        _levelFactor = levelFactor;

        ImmutableArray<DatasetPosition>.Builder prereqPositionsBuilder = ImmutableArray.CreateBuilder<DatasetPosition>();
        ImmutableArray<Vector2I>.Builder prereqStartPixelsBuilder = ImmutableArray.CreateBuilder<Vector2I>();

        if (imageMetadata.HasContiguousTiles)
        {
            if (imageMetadata.ImageSize.StandardTileSize == null)
            {
                throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
            }

            // Get prereq tiles.
            Vector2I prereqTileSize = (Vector2I)(imageMetadata.ImageSize.StandardTileSize.Value, imageMetadata.ImageSize.StandardTileSize.Value) / levelFactor;
            Vector2I prereqTileCount = previousLevelProvider.DatasetSize.GetTileCount(datasetPosition.Position, datasetPosition.SettingsProfile);

            // Tile ids are 1-based, so tile (2,3) at factor (2,2) needs lower tiles (3,5) through
            // (4,6), four in all.
            Vector2I minPrereqTileId = (datasetPosition.TileId - 1) * levelFactor + 1;
            Vector2I maxPrereqTileId = datasetPosition.TileId * levelFactor;
            // Clamped to the lower level's tile grid, because edge tiles here may have fewer lower
            // tiles behind them than the factor suggests.
            maxPrereqTileId = maxPrereqTileId.Min(prereqTileCount);

            for (int prereqY = minPrereqTileId.Y; prereqY <= maxPrereqTileId.Y; prereqY++)
            {
                for (int prereqX = minPrereqTileId.X; prereqX <= maxPrereqTileId.X; prereqX++)
                {
                    Vector2I prereqTileId = (prereqX, prereqY);
                    DatasetPosition prereqDatasetPosition = datasetPosition with { TileId = prereqTileId };
                    prereqPositionsBuilder.Add(prereqDatasetPosition);
                    // The offset is relative to the first tile of the block. Continuing the
                    // example, tile (4,5) starts at (1,0)*256 = (256,0).
                    Vector2I prereqStartPixel = (prereqTileId - minPrereqTileId) * prereqTileSize;
                    prereqStartPixelsBuilder.Add(prereqStartPixel);
                }
            }
        }
        else
        {
            prereqPositionsBuilder.Add(datasetPosition);
            prereqStartPixelsBuilder.Add((0, 0));
        }

        _prereqStartPixels = prereqStartPixelsBuilder.ToImmutable();

        PrerequisiteDatasetPositions = prereqPositionsBuilder.ToImmutable();

        Prerequisites = ImmutableList.Create(PrerequisiteDatasetPositions.Select(previousLevelProvider.GetImage).ToArray());
        // Indexing Prerequisites[0] requires that at least one prerequisite was collected above.
        Id = new ComputeImagePyramid2DLevelTaskId(Prerequisites[0].Id, levelFactor);
    }

    public BaseUniqueId Id { get; }
    public IImmutableList<ITask> Prerequisites { get; }
    public IImmutableList<DatasetPosition> PrerequisiteDatasetPositions { get; }

    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount, MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        int byteCount = _imageMetadata.ImageSize.Width * _imageMetadata.ImageSize.Height * _imageMetadata.ImageSize.BytesPerPixel;
        // The buffer size is registered with the memory manager under this task's id, marked not
        // to be swapped, before the array itself is created.
        memoryManager.AllocateData(Id, byteCount, CacheBehavior.DoNotSwap);
        byte[] image2D = new byte[byteCount];
        for (int imageIndex = 0; imageIndex < prerequisitesResults.Count; imageIndex++)
        {
            // Results arrive in prerequisite order, so index i matches _prereqStartPixels[i] and
            // PrerequisiteDatasetPositions[i].
            byte[] prerequisiteData = (byte[])prerequisitesResults[imageIndex].Data;
            Vector2I prereqStartPixel = _prereqStartPixels[imageIndex];
            DatasetPosition prereqDatasetPosition = PrerequisiteDatasetPositions[imageIndex];
            ImageSize prereqImageSize = _previousLevelProvider.GetImageMetadata(prereqDatasetPosition).ImageSize;
            // Each source is reduced by the factor and written into image2D at its start pixel,
            // using this image's width as the row length.
            ImageUtils.DownsampleNearest(prerequisiteData, image2D, (prereqImageSize.Width, prereqImageSize.Height), _imageMetadata.ImageSize.BytesPerPixel, _levelFactor, _imageMetadata.ImageSize.Width, prereqStartPixel);
        }

        return TaskResult.Success(image2D);
    }
}
