/*
 * Converts between voxel counts, physical sizes and physical boundaries of images and tiles. A
 * boundary is a six-value box in which X falls from XFrom to XTo, Y rises from YFrom to YTo, and
 * ZFrom minus ZTo has the sign of ZStackDirection. ComputeImageSize feeds ComputeImageBoundary,
 * which centres a box on a position. Tile boundaries can then be extended to the whole image,
 * combined, intersected or cropped, or snapped to a voxel grid by the rasterize methods.
 */
namespace ImageIO.Utilities;

using System;
using System.Collections.Immutable;
using System.Linq;
using Models;
using SoftwareCommon.Models.Math;

public static class ImageGeometryUtils
{
    /// <summary>
    /// Each extent is voxel count times voxel size, and a null Z size counts as 0, so 512×512×1 at
    /// 0.5 spacing gives (256, 256, 0). The 2D depth check runs before the null is replaced; zero
    /// voxel sizes and zero depth pass.
    /// </summary>
    public static Vector3D ComputeImageSize(int width, int height, int depth, double voxelXSize, double voxelYSize,
        double? voxelZSize)
    {
        if (voxelZSize == null && depth > 1)
        {
            throw new ArgumentException("Depth must be 1 for a 2D image with null voxelZSize.", nameof(depth));
        }

        voxelZSize ??= 0;

        if (width <= 0 || height <= 0 || depth < 0)
        {
            throw new ArgumentException("Width, height, and depth must be positive integers.");
        }

        if (voxelXSize < 0 || voxelYSize < 0 || voxelZSize < 0)
        {
            throw new ArgumentException("Voxel sizes must be positive values.");
        }

        return new Vector3D(width * voxelXSize, height * voxelYSize, depth * voxelZSize.Value);
    }

    /// <summary>
    /// Uses the plane count as depth and forwards the metadata's voxel sizes to the overload above.
    /// </summary>
    public static Vector3D ComputeImageSize(this ImageMetadata metadata)
    {
        if (metadata == null)
        {
            throw new ArgumentNullException(nameof(metadata), "Metadata cannot be null.");
        }

        return ComputeImageSize(metadata.ImageSize.Width, metadata.ImageSize.Height, metadata.ImageSize.Planes,
            metadata.VoxelXSize, metadata.VoxelYSize, metadata.VoxelZSize);
    }

    /// <summary>
    /// Plane 1 lies half the stack away from the centre Coordinates.Z, and each later plane steps
    /// one voxel against ZStackDirection. With 5 planes, Z size 2, direction 1 and centre 10,
    /// planes 1, 3 and 5 lie at 14, 10 and 6. Fractional indices are accepted, and a null Z size
    /// puts every plane at the centre.
    /// </summary>
    public static double GetPlaneZPosition(ImageMetadata metadata, double planeIndex)
    {
        if (metadata == null)
        {
            throw new ArgumentNullException(nameof(metadata), "Metadata cannot be null.");
        }

        double voxelZSize = metadata.VoxelZSize ?? 0;
        if (planeIndex < 1 || planeIndex > metadata.ImageSize.Planes)
        {
            throw new ArgumentOutOfRangeException(nameof(planeIndex), "Plane index is out of range.");
        }

        return metadata.Coordinates.Z + metadata.ZStackDirection *
            ((metadata.ImageSize.Planes - 1) / 2.0 - (planeIndex - 1.0)) * voxelZSize;
    }

    /// <summary>
    /// Inverse of GetPlaneZPosition, giving a possibly fractional 1-based plane: with the same
    /// numbers, z = 14 gives diffBottom 4 and index 2 − 2 + 1 = 1. It divides by the Z size, so a
    /// null or zero size is rejected.
    /// </summary>
    public static double GetPlaneFromZ(ImageMetadata metadata, double z)
    {
        if (metadata == null)
        {
            throw new ArgumentNullException(nameof(metadata), "Metadata cannot be null.");
        }

        double voxelZSize = metadata.VoxelZSize ?? 0;
        if (voxelZSize <= 0)
        {
            throw new ArgumentException("Voxel Z size must be positive for 3D images.", nameof(metadata));
        }

        var diffBottom = metadata.ZStackDirection * (z - metadata.Coordinates.Z);
        double planeIndex = (metadata.ImageSize.Planes - 1) / 2.0 - diffBottom / voxelZSize + 1;
        if (planeIndex < 1 || planeIndex > metadata.ImageSize.Planes)
        {
            throw new ArgumentOutOfRangeException(nameof(z), "Z position is out of range.");
        }

        return planeIndex;
    }

    /// <summary>
    /// XFrom is the larger X and YFrom the smaller Y. ZFrom lies on the side zDirection points to.
    /// </summary>
    public static ImageBoundary ComputeImageBoundary(this Vector3D position, Vector3D imageSize, int zDirection)
    {
        double xFrom = position.X + imageSize.X / 2.0;
        double xTo = position.X - imageSize.X / 2.0;
        double yFrom = position.Y - imageSize.Y / 2.0;
        double yTo = position.Y + imageSize.Y / 2.0;
        double zFrom = position.Z + imageSize.Z / 2.0 * zDirection;
        double zTo = position.Z - imageSize.Z / 2.0 * zDirection;

        return (xFrom, xTo, yFrom, yTo, zFrom, zTo);
    }

    public static ImageBoundary ComputeImageBoundary(ImageMetadata metadata)
    {
        if (metadata == null)
        {
            throw new ArgumentNullException(nameof(metadata), "Metadata cannot be null.");
        }

        return ComputeImageBoundary(metadata.Coordinates, ComputeImageSize(metadata), metadata.ZStackDirection);
    }

    /// <summary>
    /// Extends one tile's boundary to the whole tiled image by moving its start back over (TileId −
    /// 1) standard tiles. Tile (3, 2) with 1024-voxel tiles at 0.5 spacing raises XFrom by 1024 and
    /// lowers YFrom by 512. The far edges come from the total width and height, and Z comes from
    /// the tile unchanged.
    /// </summary>
    public static ImageBoundary ComputeTotalImageBoundary(ImageMetadata metadata)
    {
        if (metadata == null)
        {
            throw new ArgumentNullException(nameof(metadata), "Metadata cannot be null.");
        }

        var tileOffset = (xPos: 0.0, yPos: 0.0);
        if (metadata.HasContiguousTiles)
        {
            if (metadata.ImageSize.StandardTileSize == null)
            {
                throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
            }

            int standardTileSize = metadata.ImageSize.StandardTileSize.Value;
            double xPos = (metadata.TileId.X - 1) * standardTileSize * metadata.VoxelXSize;
            double yPos = (metadata.TileId.Y - 1) * standardTileSize * metadata.VoxelYSize;
            tileOffset = (xPos, yPos);
        }
        else
        {
            // Without contiguous tiles no offset can be derived, so only a single-tile layout is
            // accepted.
            var (tileColumns, tileRows) = metadata.ImageSize.Tiles;
            if (tileColumns != 1 || tileRows != 1)
            {
                throw new InvalidOperationException(
                    "Only single tile images are supported for non-contiguous tiles.");
            }
        }

        var tileBoundary = ComputeImageBoundary(metadata);
        var xFrom = tileBoundary.XFrom + tileOffset.xPos;
        double xTo = xFrom - (metadata.ImageSize.TotalWidth * metadata.VoxelXSize);
        double yFrom = tileBoundary.YFrom - tileOffset.yPos;
        double yTo = yFrom + (metadata.ImageSize.TotalHeight * metadata.VoxelYSize);

        return (xFrom, xTo, yFrom, yTo, tileBoundary.ZFrom, tileBoundary.ZTo);
    }

    /// <summary>
    /// Returns the smallest box enclosing every input. Sentinels start at values any tile beats,
    /// then XFrom grows, XTo shrinks, YFrom shrinks and YTo grows. Z is widened according to the
    /// first entry's ZStackDirection.
    /// </summary>
    public static ImageBoundary AggregateImageBoundaries(this IImmutableList<ImageBoundary> tileBoundaries)
    {
        if (tileBoundaries == null || tileBoundaries.Count == 0)
        {
            throw new ArgumentException("Tile boundaries cannot be null or empty.", nameof(tileBoundaries));
        }

        var zStackDirection = tileBoundaries[0].ZStackDirection;
        double xFrom = double.MinValue;
        double xTo = double.MaxValue;
        double yFrom = double.MaxValue;
        double yTo = double.MinValue;
        double zFrom = zStackDirection == -1 ? double.MaxValue : double.MinValue;
        double zTo = zStackDirection == -1 ? double.MinValue : double.MaxValue;

        foreach (var boundary in tileBoundaries)
        {
            xFrom = Math.Max(xFrom, boundary.XFrom);
            xTo = Math.Min(xTo, boundary.XTo);
            yFrom = Math.Min(yFrom, boundary.YFrom);
            yTo = Math.Max(yTo, boundary.YTo);
            zFrom = zStackDirection == -1 ? Math.Min(zFrom, boundary.ZFrom) : Math.Max(zFrom, boundary.ZFrom);
            zTo = zStackDirection == -1 ? Math.Max(zTo, boundary.ZTo) : Math.Min(zTo, boundary.ZTo);
        }

        return (xFrom, xTo, yFrom, yTo, zFrom, zTo);
    }

    /// <summary>
    /// Pulls each side in to the innermost edge among the tiles on that side of the grid. XFrom
    /// uses the lowest tile column, XTo the highest, YFrom the lowest row and YTo the highest,
    /// while Z is intersected over all tiles. The result is the region every edge tile reaches, and
    /// an empty dictionary throws from Min.
    /// </summary>
    public static ImageBoundary ComputeMinimalTileBoundaries(
        this IImmutableDictionary<Vector2I, ImageBoundary> tileBoundaries)
    {
        var minTileX = tileBoundaries.Keys.Min(t => t.X);
        var maxTileX = tileBoundaries.Keys.Max(t => t.X);
        var minTileY = tileBoundaries.Keys.Min(t => t.Y);
        var maxTileY = tileBoundaries.Keys.Max(t => t.Y);
        var zStackDirection = tileBoundaries.Values.First().ZStackDirection;
        double xFrom = double.MaxValue;
        double xTo = double.MinValue;
        double yFrom = double.MinValue;
        double yTo = double.MaxValue;
        double zFrom = zStackDirection == -1 ? double.MinValue : double.MaxValue;
        double zTo = zStackDirection == -1 ? double.MaxValue : double.MinValue;
        foreach (var (tileId, boundary) in tileBoundaries)
        {
            if (tileId.X == minTileX)
            {
                xFrom = Math.Min(xFrom, boundary.XFrom);
            }

            if (tileId.X == maxTileX)
            {
                xTo = Math.Max(xTo, boundary.XTo);
            }

            if (tileId.Y == minTileY)
            {
                yFrom = Math.Max(yFrom, boundary.YFrom);
            }

            if (tileId.Y == maxTileY)
            {
                yTo = Math.Min(yTo, boundary.YTo);
            }

            zFrom = zStackDirection == -1 ? Math.Max(zFrom, boundary.ZFrom) : Math.Min(zFrom, boundary.ZFrom);
            zTo = zStackDirection == -1 ? Math.Min(zTo, boundary.ZTo) : Math.Max(zTo, boundary.ZTo);
        }

        return (xFrom, xTo, yFrom, yTo, zFrom, zTo);
    }

    /// <summary>
    /// Divides each extent by its voxel size, floors it and rebuilds the box around the original
    /// centre. A 10.3-wide boundary with 0.5 voxels becomes 20 voxels and 10 units, trimmed 0.15
    /// per side. A null Z size gives one plane and zero Z extent.
    /// </summary>
    public static (ImageBoundary ImageBoundary, Vector3I ImageSize) RasterizeBoundary(this ImageBoundary boundary,
        double voxelXSize, double voxelYSize, double? voxelZSize)
    {
        if (voxelXSize <= 0 || voxelYSize <= 0 || voxelZSize is <= 0)
        {
            throw new ArgumentException("Voxel sizes must be positive values.", nameof(voxelXSize));
        }

        var imageSize = new Vector3D(boundary.Width / voxelXSize, boundary.Height / voxelYSize,
            voxelZSize != null ? boundary.Depth / voxelZSize.Value : 1.0).Floor();
        var computedImageSize = ComputeImageSize(imageSize.X, imageSize.Y, imageSize.Z, voxelXSize,
            voxelYSize, voxelZSize);
        return (ComputeImageBoundary(boundary.Center, computedImageSize, boundary.ZStackDirection), imageSize);
    }

    /// <summary>
    /// Moves the start edges so the voxel grid lines up with the tile's grid, then rebuilds the far
    /// edges from floored voxel counts. Offset is the tile's whole-voxel position in the result.
    /// </summary>
    public static (ImageBoundary ImageBoundary, Vector3I ImageSize, Vector3I Offset) ConstrainedRasterizeBoundary(
        ImageBoundary imageBoundary, ImageBoundary tileBoundary, double voxelXSize, double voxelYSize,
        double? voxelZSize)
    {
        if (voxelXSize <= 0 || voxelYSize <= 0 || voxelZSize is <= 0)
        {
            throw new ArgumentException("Voxel sizes must be positive values.", nameof(voxelXSize));
        }

        var xFrom = imageBoundary.XFrom;
        var yFrom = imageBoundary.YFrom;
        var zFrom = imageBoundary.ZFrom;
        var tilePosition = GetTilePositionInRaster(imageBoundary, tileBoundary, voxelXSize, voxelYSize, voxelZSize);
        var offset = tilePosition.Floor();
        // Removing the fractional part makes the tile a whole number of voxels in. For example,
        // image XFrom 10, tile XFrom 8.7 and size 0.5 give 2.6, so XFrom becomes 9.7 and the tile
        // sits exactly 2 voxels in.
        xFrom -= (tilePosition.X - offset.X) * voxelXSize;
        yFrom += (tilePosition.Y - offset.Y) * voxelYSize;
        // With a null Z size the product is null, so the shift falls back to 0.
        zFrom -= ((tilePosition.Z - offset.Z) * voxelZSize ?? 0) * imageBoundary.ZStackDirection;

        var clippedBoundary = imageBoundary;
        clippedBoundary.XFrom = xFrom;
        clippedBoundary.YFrom = yFrom;
        clippedBoundary.ZFrom = zFrom;
        // Counts run from the shifted start to the original far edges.
        var imageSize = new Vector3D(clippedBoundary.Width / voxelXSize, clippedBoundary.Height / voxelYSize,
            voxelZSize != null ? clippedBoundary.Depth / voxelZSize.Value : 1.0).Floor();

        var computedImageSize = ComputeImageSize(imageSize.X, imageSize.Y, imageSize.Z, voxelXSize,
            voxelYSize, voxelZSize);
        var xTo = xFrom - computedImageSize.X;
        var yTo = yFrom + computedImageSize.Y;
        var zTo = zFrom - computedImageSize.Z * imageBoundary.ZStackDirection;

        clippedBoundary.XTo = xTo;
        clippedBoundary.YTo = yTo;
        clippedBoundary.ZTo = zTo;

        return (clippedBoundary, imageSize, offset);
    }

    /// <summary>
    /// Gives the tile's start edges in voxel units from the image's start edges, signed so a tile
    /// inside the image is positive on each axis. Z stays 0 without a Z size.
    /// </summary>
    public static Vector3D GetTilePositionInRaster(ImageBoundary imageBoundary, ImageBoundary tileBoundary,
        double voxelXSize, double voxelYSize, double? voxelZSize)
    {
        if (voxelXSize <= 0 || voxelYSize <= 0 || voxelZSize is <= 0)
        {
            throw new ArgumentException("Voxel sizes must be positive values.", nameof(voxelXSize));
        }

        double x = -(tileBoundary.XFrom - imageBoundary.XFrom) / voxelXSize;
        double y = (tileBoundary.YFrom - imageBoundary.YFrom) / voxelYSize;
        double z = 0.0;
        if (voxelZSize is { } zSize)
        {
            z = -(tileBoundary.ZFrom - imageBoundary.ZFrom) / zSize * imageBoundary.ZStackDirection;
        }

        return (x, y, z);
    }

    /// <summary>
    /// Takes the inner edge on each axis. Boxes touching at one edge still yield a zero-width
    /// overlap, because only a reversed range returns null. Z uses the first box's direction for
    /// both.
    /// </summary>
    public static ImageBoundary? GetOverlapBoundary(this ImageBoundary boundary1, ImageBoundary boundary2)
    {
        var xFrom = Math.Min(boundary1.XFrom, boundary2.XFrom);
        var xTo = Math.Max(boundary1.XTo, boundary2.XTo);
        if (xFrom < xTo)
        {
            return null;
        }

        var yFrom = Math.Max(boundary1.YFrom, boundary2.YFrom);
        var yTo = Math.Min(boundary1.YTo, boundary2.YTo);
        if (yFrom > yTo)
        {
            return null;
        }

        var zFrom = boundary1.ZStackDirection == -1
            ? Math.Max(boundary1.ZFrom, boundary2.ZFrom)
            : Math.Min(boundary1.ZFrom, boundary2.ZFrom);
        var zTo = boundary1.ZStackDirection == -1
            ? Math.Min(boundary1.ZTo, boundary2.ZTo)
            : Math.Max(boundary1.ZTo, boundary2.ZTo);
        if ((boundary1.ZStackDirection == -1 && zFrom > zTo) ||
            (boundary1.ZStackDirection == 1 && zFrom < zTo))
        {
            return null;
        }

        return (xFrom, xTo, yFrom, yTo, zFrom, zTo);
    }

    /// <summary>
    /// A zero-width overlap from touching edges also counts.
    /// </summary>
    public static bool DoBoundariesIntersect(ImageBoundary boundary1, ImageBoundary boundary2)
    {
        return GetOverlapBoundary(boundary1, boundary2).HasValue;
    }

    /// <summary>
    /// Square standard tiles are cut short on the last row or column: with total 2500 and standard
    /// 1024, tile X 3 starts at 2048 and gets min(1024, 452) = 452.
    /// </summary>
    public static Vector2I ComputeTileSize(Vector2I tileId, int standardTileSize, Vector2I totalImageSize)
    {
        var tileStart = (tileId - 1) * standardTileSize;
        var tileSize = new Vector2I(standardTileSize, standardTileSize);
        tileSize = tileSize.Min(totalImageSize - tileStart);
        return tileSize;
    }

    /// <summary>
    /// Sizes here are physical lengths. The tile starts (TileId − 1) standard tiles from the total
    /// start, with X downward and Y upward, and ends one tile size beyond. It shares Z with the
    /// whole image.
    /// </summary>
    public static ImageBoundary ComputeTileBoundary(Vector2I tileId, Vector2D standardTileSize,
        Vector2D tileSize, ImageBoundary totalImageBoundary)
    {
        double tileXStart = totalImageBoundary.XFrom - ((tileId.X - 1) * standardTileSize.X);
        double tileXEnd = tileXStart - tileSize.X;

        double tileYStart = totalImageBoundary.YFrom + ((tileId.Y - 1) * standardTileSize.Y);
        double tileYEnd = tileYStart + tileSize.Y;

        return (tileXStart, tileXEnd, tileYStart, tileYEnd,
            totalImageBoundary.ZFrom, totalImageBoundary.ZTo);
    }

    /// <summary>
    /// Moves each face inward by its voxel count times voxel size, following each axis's direction.
    /// A null Z size leaves Z uncropped.
    /// </summary>
    public static ImageBoundary CropBoundary(this ImageBoundary boundary, int cropSizeXStart, int cropSizeYStart,
        int cropSizeZStart, int cropSizeXEnd, int cropSizeYEnd, int cropSizeZEnd,
        double voxelXSize, double voxelYSize, double? voxelZSize)
    {
        voxelZSize ??= 0;
        if (cropSizeXStart < 0 || cropSizeYStart < 0 || cropSizeZStart < 0 ||
            cropSizeXEnd < 0 || cropSizeYEnd < 0 || cropSizeZEnd < 0)
        {
            throw new ArgumentException("Crop sizes must be non-negative.", nameof(cropSizeXStart));
        }

        if (voxelXSize <= 0 || voxelYSize <= 0 || voxelZSize < 0)
        {
            throw new ArgumentException("Voxel sizes must be positive values.", nameof(voxelXSize));
        }

        var xFrom = boundary.XFrom - cropSizeXStart * voxelXSize;
        var xTo = boundary.XTo + cropSizeXEnd * voxelXSize;
        var yFrom = boundary.YFrom + cropSizeYStart * voxelYSize;
        var yTo = boundary.YTo - cropSizeYEnd * voxelYSize;
        var zFrom = boundary.ZFrom - cropSizeZStart * voxelZSize.Value * boundary.ZStackDirection;
        var zTo = boundary.ZTo + cropSizeZEnd * voxelZSize.Value * boundary.ZStackDirection;

        // Zero or negative X or Y extent is rejected, but Z may shrink to zero thickness.
        if (xFrom <= xTo || yFrom >= yTo ||
            (boundary.ZStackDirection == -1 && zFrom > zTo) ||
            (boundary.ZStackDirection == 1 && zFrom < zTo))
        {
            throw new ArgumentException("Crop sizes result in an invalid boundary.");
        }

        return (xFrom, xTo, yFrom, yTo, zFrom, zTo);
    }
}
