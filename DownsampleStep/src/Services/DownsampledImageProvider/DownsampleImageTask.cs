/*
 * Turns one position of a downsampled image into a task that depends on the block of source images
 * it covers. The constructor scales the 1-based tile id and plane to the first source position of
 * that block. When tiles are contiguous, it gathers a grid of up to XY by XY source tiles.
 * Otherwise it keeps the tile id and only groups planes. For each source tile it records the
 * indices of its per-plane tasks in Prerequisites and the rectangle it fills in the output.
 * Prerequisites and PrerequisitePositions are filled in step, so index i of one matches index i of
 * the other.
 */
using System;
using System.Collections.Immutable;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;

namespace DownsampleStep.Services.DownsampledImageProvider;

/// <summary>
/// Record equality makes two ids equal when they have the same factors and the same first
/// prerequisite id, so equal source blocks downsampled the same way share an id.
/// </summary>
internal record class DownsampleImageTaskId(Vector3I DownsamplingFactors, BaseUniqueId FirstPrerequisiteTaskId) : BaseUniqueId;

/// <summary>
/// Creates a downsampled image from a source image provider.
/// </summary>
internal partial class DownsampleImageTask : ITask
{
    #region Constructors
    /// <summary>
    /// imageMetadata describes the output image, while sourceProvider answers for the source
    /// positions the output is built from.
    /// </summary>
    public DownsampleImageTask(ImageMetadata imageMetadata, IImageProvider sourceProvider, Vector3I downsamplingFactors, DatasetPosition datasetPosition)
    {
        _downsamplingFactors = downsamplingFactors;
        _imageSize = (imageMetadata.ImageSize.Width, imageMetadata.ImageSize.Height);
        _bytesPerPixel = imageMetadata.ImageSize.BytesPerPixel;

        // Create the task ID based on the dataset position and downsampling factors.
        // We add 1 because both TileId and Plane starts at 1.
        var datasetPositionFirstPrerequisite = datasetPosition with
        {
            TileId = ((datasetPosition.TileId - 1) * _downsamplingFactors.XY) + 1,
            Plane = ((datasetPosition.Plane - 1) * _downsamplingFactors.Z) + 1
        };
        if (!imageMetadata.HasContiguousTiles)
        {
            // Non-contiguous tiles map one-to-one to output tiles, so only the plane is scaled;
            // for example, output tile 2 stays source tile 2.
            datasetPositionFirstPrerequisite = datasetPositionFirstPrerequisite with { TileId = datasetPosition.TileId };
        }
        var firstPrerequisiteMetadata = sourceProvider.GetImageMetadata(datasetPositionFirstPrerequisite);
        // The first source position must exist, because its size drives every later step.
        if (firstPrerequisiteMetadata == null)
        {
            throw new ArgumentException("Source image metadata is null", nameof(sourceProvider));
        }
        // The last plane in the Z block; for example, output plane 3 with Z factor 2 starts at
        // source plane (3-1)*2+1 = 5, and this gives 6.
        var lastZPos = datasetPositionFirstPrerequisite.Plane + _downsamplingFactors.Z - 1;

        // Get all the prerequisites tasks.
        var taskBuilder = ImmutableArray.CreateBuilder<ITask>();
        var prerequisitePositionsBuilder = ImmutableArray.CreateBuilder<DatasetPosition>();

        if (!imageMetadata.HasContiguousTiles)
        {
            Prerequisites = [sourceProvider.GetImage(datasetPositionFirstPrerequisite)];

            // The output extent is the source tile size divided by the XY factor; a 1000 by 800
            // tile with factor 2 gives 500 by 400, filled from (0,0).
            var lastPos = new Vector2I(firstPrerequisiteMetadata.ImageSize.Width, firstPrerequisiteMetadata.ImageSize.Height) / _downsamplingFactors.XY;

            var indicesBuilder = ImmutableArray.CreateBuilder<int>();
            // Every plane's task index is recorded so the planes can be merged later.
            for (int plane = datasetPositionFirstPrerequisite.Plane; plane <= lastZPos; plane++)
            {
                var prerequisitePosition = datasetPositionFirstPrerequisite with { Plane = plane };
                // The index is taken before the Add, so it is the task's position in
                // Prerequisites.
                indicesBuilder.Add(taskBuilder.Count);
                taskBuilder.Add(sourceProvider.GetImage(prerequisitePosition));
                prerequisitePositionsBuilder.Add(prerequisitePosition);
            }
            // A single entry, because the whole output comes from one source tile.
            _planesInfo = [(indicesBuilder.ToImmutable(), (0, 0), lastPos, firstPrerequisiteMetadata.ImageSize.Width)];
        }
        else
        {
            // The standard tile size is needed to place each source tile inside the output image.
            if (!firstPrerequisiteMetadata.ImageSize.StandardTileSize.HasValue)
            {
                throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
            }

            // Takes the minimum with ImageSize.Tiles so that a block at the edge of the grid stops
            // at the last tile that exists.
            var lastId = firstPrerequisiteMetadata.ImageSize.Tiles.Min(datasetPositionFirstPrerequisite.TileId + _downsamplingFactors.XY - 1);
            // Output size of a standard tile; for example, 512 with factor 2 gives 256.
            var stdFinalSize = new Vector2I(firstPrerequisiteMetadata.ImageSize.StandardTileSize.Value, firstPrerequisiteMetadata.ImageSize.StandardTileSize.Value) / _downsamplingFactors.XY;

            var planeInfoBuilder = ImmutableArray.CreateBuilder<(IImmutableList<int> prerequisiteIndices, Vector2I start, Vector2I end, int sourceWidth)>();
            for (int tileY = datasetPositionFirstPrerequisite.TileId.Y; tileY <= lastId.Y; tileY++)
            {
                for (int tileX = datasetPositionFirstPrerequisite.TileId.X; tileX <= lastId.X; tileX++)
                {
                    // Plane 1 is used to read the tile's size; the plane loop below replaces it.
                    var prerequisitePosition = datasetPositionFirstPrerequisite with { TileId = (tileX, tileY), Plane = 1 };

                    // Offset of this tile in the output; tile (4,3) in a block starting at (3,3)
                    // with a 256 step gives (256,0).
                    var start = ((tileX, tileY) - datasetPositionFirstPrerequisite.TileId) * stdFinalSize;
                    var sourceTileSize = sourceProvider.GetImageMetadata(prerequisitePosition).ImageSize;
                    // Uses this tile's own size, so a narrower edge tile of width 300 ends at
                    // 256+150 = 406 rather than 512.
                    var end = (start + new Vector2I(sourceTileSize.Width, sourceTileSize.Height) / _downsamplingFactors.XY);

                    var indicesBuilder = ImmutableArray.CreateBuilder<int>();
                    for (int plane = datasetPositionFirstPrerequisite.Plane; plane <= lastZPos; plane++)
                    {
                        prerequisitePosition = prerequisitePosition with { Plane = plane };
                        indicesBuilder.Add(taskBuilder.Count); ;
                        taskBuilder.Add(sourceProvider.GetImage(prerequisitePosition));
                        prerequisitePositionsBuilder.Add(prerequisitePosition);
                    }
                    planeInfoBuilder.Add((indicesBuilder.ToImmutable(), start, end, sourceTileSize.Width));
                }
            }
            _planesInfo = planeInfoBuilder.ToImmutable();
        }

        Prerequisites = taskBuilder.ToImmutable();
        PrerequisitePositions = prerequisitePositionsBuilder.ToImmutable();

        // The id depends on the first prerequisite, which is the block's first tile at its first
        // plane.
        Id = new DownsampleImageTaskId(_downsamplingFactors, Prerequisites[0].Id);
    }
    #endregion Constructors


    #region Fields
    private readonly Vector3I _downsamplingFactors;
    private readonly Vector2I _imageSize;
    private readonly int _bytesPerPixel;
    /// <summary>
    /// One entry per source tile: the indices of its per-plane tasks in Prerequisites, the output
    /// rectangle from start to end, and the source tile width.
    /// </summary>
    private readonly IImmutableList<(IImmutableList<int> prerequisiteIndices, Vector2I start, Vector2I end, int sourceWidth)> _planesInfo;
    #endregion Fields


    #region Properties
    public BaseUniqueId Id { get; }

    public IImmutableList<ITask> Prerequisites { get; }

    public IImmutableList<DatasetPosition> PrerequisitePositions { get; }
    #endregion Properties
}
