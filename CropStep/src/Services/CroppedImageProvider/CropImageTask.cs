/*
 * Builds one cropped output image for a dataset position by copying pixel regions out of each
 * source tile the crop overlaps. The constructor does all the geometry up front. It locates the
 * crop window, picks the range of source tiles it covers, and records for each tile the region to
 * copy, where it lands and the tile's width. It also adds that tile's image task as a prerequisite
 * in the same order. Execute then allocates the output buffer and copies those regions from the
 * prerequisite results, index by index.
 */
using CropStep.Models.Settings;
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Utilities.Tasks;

namespace CropStep.Services.CroppedImageProvider;

/// <summary>
/// Task identifier for crop image tasks
/// </summary>
/// <param name="CropSettings">Crop settings</param>
/// <param name="DatasetPosition">Dataset position</param>
/// <param name="FirstPrerequisiteId">First prerequisite</param>
internal record CropImageTaskId(PositionCropSettings CropSettings, DatasetPosition DatasetPosition,
    BaseUniqueId FirstPrerequisiteId) : BaseUniqueId;

/// <summary>
/// Processing task for crop image
/// </summary>
public class CropImageTask : ITask
{
    /// <summary>
    /// One entry per source tile, in prerequisite order: the first vector is where copying starts
    /// inside the source tile, the second is where that block lands in the crop, then the block
    /// size and the source tile's width in pixels.
    /// </summary>
    private readonly IImmutableList<(Vector2I TileOffset, Vector2I SourcePosition, Vector2I CropSize, int SourceWidth)>
        _croppedRegions;

    /// <summary>
    /// Width and height of the output: the whole crop, or with contiguous tiles the part of it this
    /// task produces, at most one tile wide and high.
    /// </summary>
    private readonly Vector2I _cropSize;
    /// <summary>
    /// Read from the first tile's metadata and used for every tile's strides in Execute.
    /// </summary>
    private readonly int _bytesPerPixel;

    public CropImageTask(IImageProvider source, PositionCropSettings cropSettings, DatasetPosition datasetPosition)
    {
        // The first tile's metadata also decides the tiling layout for the whole task.
        var firstTileId = source.DatasetSize.GetTileIds(datasetPosition.Position, datasetPosition.SettingsProfile).First();
        var datasetPositionFirstTile = datasetPosition with { TileId = firstTileId };

        var metadata = source.GetImageMetadata(datasetPositionFirstTile);
        _bytesPerPixel = metadata.ImageSize.BytesPerPixel;

        // Top-left corner of the crop window; with integer division, center 10 and width 5 give
        // start 8 and exclusive end 13.
        var cropStart = new Vector2I(cropSettings.CenterX - cropSettings.Width / 2,
            cropSettings.CenterY - cropSettings.Height / 2);

        // Calculate tile range and crop size
        Vector2I firstTile;
        Vector2I lastTile;
        int tileSize = 1;
        int exclusiveEndX;
        int exclusiveEndY;

        if (metadata.HasContiguousTiles)
        {
            if (!metadata.ImageSize.StandardTileSize.HasValue)
                throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
            tileSize = metadata.ImageSize.StandardTileSize.Value;

            // With contiguous tiles the requested TileId selects which tile-sized piece of the
            // crop is produced; IDs are 1-based, so tile (2,1) with tile size 100 shifts the
            // window by (100,0).
            var tileOffset = (datasetPosition.TileId - 1) * tileSize;

            cropStart += tileOffset;
            // The rest of the crop beyond this offset, capped at one tile, so pieces at the far
            // edges come out smaller.
            _cropSize = new Vector2I(cropSettings.Width, cropSettings.Height) - tileOffset;
            _cropSize = _cropSize.Min(new Vector2I(tileSize, tileSize));

            // Source tiles touched by the window, 1-based and inclusive; with tile size 100, start
            // 50 and size 100, the first tile is 1 and the last is ceil(150/100) = 2.
            firstTile = (cropStart / (double)tileSize + 1d).Floor();
            lastTile = ((cropStart + _cropSize) / (double)tileSize).Ceiling();
        }
        else
        {
            // Without contiguous tiles only tile (1,1) is read and the full requested size is
            // produced.
            firstTile = (1, 1);
            lastTile = (1, 1);
            _cropSize = new Vector2I(cropSettings.Width, cropSettings.Height);
        }

        exclusiveEndX = cropStart.X + _cropSize.X;
        exclusiveEndY = cropStart.Y + _cropSize.Y;

        // Precompute positions and crops
        var croppedRegionsBuilder = ImmutableArray.CreateBuilder<(Vector2I, Vector2I, Vector2I, int)>();
        var imageTaskBuilder = ImmutableArray.CreateBuilder<ITask>();
        var sourceDatasetPositionsBuilder = ImmutableArray.CreateBuilder<DatasetPosition>();

        // Planes are shifted so that StartPlane 1 keeps the position's own plane.
        var startPlaneRelative = cropSettings.StartPlane - 1;

        for (var tileY = firstTile.Y; tileY <= lastTile.Y; tileY++)
        {
            for (var tileX = firstTile.X; tileX <= lastTile.X; tileX++)
            {
                var tileId = new Vector2I(tileX, tileY);

                var datasetPositionTile =
                    datasetPosition with { TileId = tileId, Plane = datasetPosition.Plane + startPlaneRelative };

                // Each tile's own size bounds the overlap, not the standard tile size.
                var imageSize = source.GetImageMetadata(datasetPositionTile).ImageSize;

                var tileOffset = (tileId - 1) * tileSize;

                // Overlap of the window with this tile in tile-local pixels; in the example above,
                // tile 1 gives x 50..100 landing at 0, and tile 2 gives x 0..50 landing at 50.
                var startX = Math.Max(cropStart.X - tileOffset.X, 0);
                var startY = Math.Max(cropStart.Y - tileOffset.Y, 0);

                var endX = Math.Min(exclusiveEndX - tileOffset.X, imageSize.Width);
                var endY = Math.Min(exclusiveEndY - tileOffset.Y, imageSize.Height);

                var width = endX - startX;
                var height = endY - startY;

                var resultX = tileOffset.X + startX - cropStart.X;
                var resultY = tileOffset.Y + startY - cropStart.Y;

                // precompute these results
                croppedRegionsBuilder.Add((new Vector2I(startX, startY), new Vector2I(resultX, resultY),
                    new Vector2I(width, height), imageSize.Width));
                // The image task becomes a prerequisite at the same index as its region, which
                // Execute relies on.
                imageTaskBuilder.Add(source.GetImage(datasetPositionTile));
                sourceDatasetPositionsBuilder.Add(datasetPositionTile);
            }
        }

        _croppedRegions = croppedRegionsBuilder.ToImmutable();
        Prerequisites = imageTaskBuilder.ToImmutable();
        SourceDatasetPositions = sourceDatasetPositionsBuilder.ToImmutable();

        // Ties the ID to the first source tile's task ID as well as to the settings and position.
        Id = new CropImageTaskId(cropSettings, datasetPosition, Prerequisites[0].Id);
    }


    public BaseUniqueId Id { get; }

    public IImmutableList<ITask> Prerequisites { get; }

    /// <summary>
    /// Source positions, tile by tile, in the same order as Prerequisites.
    /// </summary>
    public IImmutableList<DatasetPosition> SourceDatasetPositions { get; }

    /// <summary>
    /// Copies each precomputed region of its source tile into the crop; prerequisite i belongs to
    /// region i.
    /// </summary>
    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount,
        MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        var dataLength = _cropSize.X * _cropSize.Y * _bytesPerPixel;
        // Registers the output size under this task's ID, using the maximum cache behavior among
        // the prerequisite results.
        memoryManager.AllocateData(Id, dataLength, TaskResultsUtils.GetMaxCacheBehavior(prerequisitesResults));
        // Pixels that no region covers stay zero, as new arrays are zero-filled.
        var croppedImage = new byte[dataLength];

        for (var i = 0; i < _croppedRegions.Count; i++)
        {
            // Cancellation is checked between regions, so a copy already begun finishes first.
            if (cancellationToken.IsCancellationRequested)
                return TaskResult.Failure("Task was cancelled.");

            var (start, destination, size, sourceWidth) = _croppedRegions[i];
            // Strides are row widths in bytes: the source tile's width and the crop width, each
            // times bytes per pixel.
            ImageUtils.CopyRegion(
                (byte[])prerequisitesResults[i].Data!, croppedImage,
                start.X, start.Y,
                destination.X, destination.Y,
                size.X, size.Y,
                sourceWidth * _bytesPerPixel,
                _cropSize.X * _bytesPerPixel,
                _bytesPerPixel);
        }

        return TaskResult.Success(croppedImage);
    }
}
