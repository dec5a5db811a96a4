using ImageIO.Models;
using SoftwareCommon.Models.Math;

namespace PostProcessingCommon.Services.ExtendedTileImageProvider.Utilities;

/// <summary>
/// Provides utilities for creating extended tiles.
/// </summary>
public static class ExtendedTileUtils
{
    /// <summary>
    /// Gets the extended ImageSize and Coordinates for a given tile with additional margins.
    /// </summary>
    /// <param name="sourceImageSize">The original image size.</param>
    /// <param name="sourceCoordinates">The original tile coordinates.</param>
    /// <param name="voxelXYSize">The voxel size in the X and Y dimensions.</param>
    /// <param name="tileId">The ID of the tile to extend.</param>
    /// <param name="distance">The total distance to extend (added to all sides).</param>
    /// <returns>The extended ImageSize and new Coordinates.</returns>
    public static (ImageSize extendedImageSize, Vector3D extendedCoordinates) GetExtendedImageSizeAndCoordinates(
        ImageSize sourceImageSize,
        Vector3D sourceCoordinates,
        double voxelXYSize,
        Vector2I tileId,
        int distance)
    {
        // Extension is measured against a regular grid, so a tile size is needed to locate the
        // tile; a result of this method cannot be fed back in, because it clears that size.
        if (sourceImageSize.StandardTileSize == null)
        {
            throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
        }

        // Tile ids are 1-based, so tile (1,1) starts at pixel 0; with a standard size of 512, tile
        // (3,2) starts at (1024, 512).
        var tileOffset = (tileId - 1) * sourceImageSize.StandardTileSize.Value;

        var extendedWidth = sourceImageSize.Width;
        var extendedHeight = sourceImageSize.Height;
        var extendedX = sourceCoordinates.X;
        var extendedY = sourceCoordinates.Y;
        var lastDistanceX = distance;
        var lastDistanceY = distance;

        // Only tiles after the first column grow to the left, so the first tile never reads before
        // pixel 0.
        if (tileId.X > 1)
        {
            tileOffset -= new Vector2I(distance, 0);
            extendedWidth += distance;
            // The position moves by half the added width; X and Y shift in opposite directions.
            extendedX += distance * voxelXYSize / 2; // Adjust by the distance in units
        }

        if (tileId.Y > 1)
        {
            tileOffset -= new Vector2I(0, distance);
            extendedHeight += distance;
            extendedY -= distance * voxelXYSize / 2; // Adjust by the distance in units
        }

        // The last column gets no right margin, and its later position correction is zero.
        if (tileId.X < sourceImageSize.Tiles.X)
        {
            extendedWidth += distance;
        }
        else
        {
            lastDistanceX = 0;
        }

        if (tileId.Y < sourceImageSize.Tiles.Y)
        {
            extendedHeight += distance;
        }
        else
        {
            lastDistanceY = 0;
        }

        // Clip at the dataset edge. With total 1000, offset 890, width 100 and distance 10 on both
        // sides, the width of 120 overflows by 10, so the right margin becomes 0 and the width
        // 110.
        if (tileOffset.X + extendedWidth > sourceImageSize.TotalWidth)
        {
            lastDistanceX = distance - (tileOffset.X + extendedWidth - sourceImageSize.TotalWidth);
            extendedWidth = sourceImageSize.TotalWidth - tileOffset.X; // Read only what is available
        }

        if (tileOffset.Y + extendedHeight > sourceImageSize.TotalHeight)
        {
            lastDistanceY = distance - (tileOffset.Y + extendedHeight - sourceImageSize.TotalHeight);
            extendedHeight = sourceImageSize.TotalHeight - tileOffset.Y; // Read only what is available
        }

        // Clearing the standard tile size marks the result as a single non-grid image.
        var modifiedImageSize = sourceImageSize with
        {
            TotalWidth = extendedWidth,
            TotalHeight = extendedHeight,
            Width = extendedWidth,
            Height = extendedHeight,
            StandardTileSize = null
        };

        // Undoes half of the far-side growth, so a tile grown equally on both sides keeps its
        // original position. With distance 10 and voxel 0.5, each half-shift is 2.5 units.
        extendedX -= lastDistanceX * voxelXYSize / 2; // Adjust by half of the distance in units
        extendedY += lastDistanceY * voxelXYSize / 2; // Adjust by half of the distance in units

        var modifiedCoordinates = sourceCoordinates with
        {
            X = extendedX,
            Y = extendedY
        };

        return (modifiedImageSize, modifiedCoordinates);
    }
}
