/*
 * Accumulates maximum-intensity projections of a 16-bit image stack one Z plane at a time, along
 * X, Y or Z, and derives the size and metadata of the resulting 2D images. Each MaxProject method
 * is called once per plane with the same projection buffer, which keeps the running maximum
 * between calls, so the buffer's starting values act as a floor. The inner loops compare whole
 * Vector<ushort> blocks and finish the rest of a row or plane one pixel at a time.
 * GetMaxProjectionMetadata ties the size helpers together, swapping axes to match the projected
 * plane.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using SoftwareCommon.Models.Math;
using ImageIO.Models;

namespace ImageIO.Utilities;

public static class MaxProjectionUtils
{
    public const string MaxProjectionXKey = "MaxX";
    public const string MaxProjectionYKey = "MaxY";
    public const string MaxProjectionZKey = "MaxZ";

    public static readonly string[] MaxProjectionKeys = [MaxProjectionXKey, MaxProjectionYKey, MaxProjectionZKey];

    /// <summary>
    /// Collapses each image row to its maximum and stores it at row*depth + curZ, so the projection
    /// is height rows of depth values, matching the ZY plane. Pointer access is not bounds-checked,
    /// so the projection must hold height*depth*2 bytes and the image width*height*2.
    /// </summary>
    public static unsafe void MaxProjectXImage(Span<byte> maxProjection, ReadOnlySpan<byte> image, int width, int height,
        int depth, int curZ, int bytesPerPixel)
    {
        if (bytesPerPixel != 2)
        {
            throw new ArgumentException("Argument bytesPerPixel must have value of 2.");
        }

        // The lane count depends on the hardware, for example 8 with 128-bit vectors. For width 20
        // that gives 2 vector blocks covering pixels 0 to 15 and a scalar tail from 16 to 19.
        var vectorElementCount = Vector<ushort>.Count;
        var vectorCount = width / vectorElementCount;
        var normalLoopIndexBegin = vectorCount * vectorElementCount;

        var bytesPerLine = width * bytesPerPixel;

        fixed (byte* maxProjectionPtr = &maxProjection.GetPinnableReference())
        fixed (byte* imagePtr = &image.GetPinnableReference())
        {
            var maxProjectionValues = (ushort*)maxProjectionPtr;
            for (var row = 0; row < height; row++)
            {
                var i = row * bytesPerLine;
                var line = (ushort*)(imagePtr + i);
                var vectorLine = (Vector<ushort>*)line;
                // Zero is the smallest ushort, so it never exceeds a real pixel.
                var maxVector = new Vector<ushort>(0);

                for (var x = 0; x < vectorCount; x++)
                {
                    maxVector = Vector.Max(maxVector, vectorLine[x]);
                }

                var maxValueOfVector = (ushort)0;

                // Reduces the vector's lanes to a single row maximum before the tail pixels are
                // checked.
                for (var x = 0; x < vectorElementCount; x++)
                {
                    if (maxVector[x] > maxValueOfVector)
                    {
                        maxValueOfVector = maxVector[x];
                    }
                }

                for (var x = normalLoopIndexBegin; x < width; x++)
                {
                    var lineValue = line[x];
                    if (lineValue > maxValueOfVector)
                    {
                        maxValueOfVector = lineValue;
                    }
                }

                // The stored value is only raised, never lowered, so results from earlier planes
                // stay in place.
                var point = row * depth + curZ;
                if (maxValueOfVector > maxProjectionValues[point])
                {
                    maxProjectionValues[point] = maxValueOfVector;
                }
            }
        }
    }

    /// <summary>
    /// Writes into row curZ of the projection, which is depth rows of width values, matching the XZ
    /// plane. Every image row is folded into that one projection row pixel by pixel, so the
    /// projection must hold at least (curZ+1)*width*2 bytes.
    /// </summary>
    public static unsafe void MaxProjectYImage(Span<byte> maxProjection, ReadOnlySpan<byte> image, int width, int height,
        int depth, int curZ, int bytesPerPixel)
    {
        if (bytesPerPixel != 2)
        {
            throw new ArgumentException("Argument bytesPerPixel must have value of 2.");
        }

        var vectorElementCount = Vector<ushort>.Count;
        var vectorCount = width / vectorElementCount;
        var normalLoopIndexBegin = vectorCount * vectorElementCount;

        var bytesPerLine = width * bytesPerPixel;

        fixed (byte* maxProjectionPtr = &maxProjection.GetPinnableReference())
        fixed (byte* imagePtr = &image.GetPinnableReference())
        {
            // Byte offset of row curZ: for example, 3 * 100 * 2 = 600 for plane 3 of a
            // 100-pixel-wide image.
            var topIndex = curZ * width * bytesPerPixel;
            var maxProjectionLine = (ushort*)(maxProjectionPtr + topIndex);
            var maxProjectionVector = (Vector<ushort>*)maxProjectionLine;
            for (var row = 0; row < height; row++)
            {
                var i = row * bytesPerLine;
                var line = (ushort*)(imagePtr + i);
                var vectorLine = (Vector<ushort>*)line;

                for (var x = 0; x < vectorCount; x++)
                {
                    maxProjectionVector[x] = Vector.Max(maxProjectionVector[x], vectorLine[x]);
                }

                for (var x = normalLoopIndexBegin; x < width; x++)
                {
                    var lineValue = line[x];
                    if (lineValue > maxProjectionLine[x])
                    {
                        maxProjectionLine[x] = lineValue;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Takes the pixel-wise maximum of a whole plane into a projection of the same width*height
    /// pixels.
    /// </summary>
    public static unsafe void MaxProjectZImage(Span<byte> maxProjection, ReadOnlySpan<byte> image, int width, int height, int bytesPerPixel)
    {
        if (bytesPerPixel != 2)
        {
            throw new ArgumentException("Argument bytesPerPixel must have value of 2.");
        }
        
        var pixelCountPerPlane = width * height;
        var vectorElementCount = Vector<ushort>.Count;
        var vectorCount = pixelCountPerPlane / vectorElementCount;
        var processedElementCountInVector = vectorCount * vectorElementCount;
        var processedBytesInVector = processedElementCountInVector * bytesPerPixel;
        
        // Slicing to the vector-covered part lets Cast yield only whole vectors, and a span
        // shorter than that throws here. For example, 100×100 = 10000 pixels with 16 lanes is 625
        // vectors and no tail.
        var projectionVector = MemoryMarshal.Cast<byte, Vector<ushort>>(maxProjection[..processedBytesInVector]);
        var imageVector = MemoryMarshal.Cast<byte, Vector<ushort>>(image[..processedBytesInVector]);
        
        for (var i = 0; i < vectorCount; i++)
        {
            projectionVector[i] = Vector.Max(projectionVector[i], imageVector[i]);
        }

        fixed (byte* projectionPtr = &maxProjection.GetPinnableReference())
        fixed (byte* imagePtr = &image.GetPinnableReference())
        {
            var projection = (ushort*)projectionPtr;
            var imageU16 = (ushort*)imagePtr;

            // Handles the pixels past the last full vector, which the slices above left out.
            for (var i = processedElementCountInVector; i < pixelCountPerPlane; i++)
            {
                if (imageU16[i] > projection[i])
                {
                    projection[i] = imageU16[i];
                }
            }
        }
    }

    /// <summary>
    /// Maps a stored key to the plane the projection image lies in: collapsing X gives ZY, Y gives
    /// XZ and Z gives XY; unknown keys throw.
    /// </summary>
    public static ImagePlaneType GetPlaneType(string key) => key switch
    {
        MaxProjectionXKey => ImagePlaneType.ZY,
        MaxProjectionYKey => ImagePlaneType.XZ,
        MaxProjectionZKey => ImagePlaneType.XY,
        _ => throw new InvalidOperationException("Unsupported maximum projection key: " + key)
    };

    /// <summary>
    /// Drops the collapsed axis and sets depth to 1: volume (2048, 1024, 300) projected to XZ gives
    /// (2048, 300, 1).
    /// </summary>
    public static Vector3I GetMaxProjectionVolume(Vector3I imageVolume, ImagePlaneType planeType)
        => planeType switch
        {
            ImagePlaneType.XY => (imageVolume.X, imageVolume.Y, 1),
            ImagePlaneType.XZ => (imageVolume.X, imageVolume.Z, 1),
            ImagePlaneType.ZY => (imageVolume.Z, imageVolume.Y, 1),
            _ => throw new InvalidOperationException($"Unsupported plane type: {planeType}")
        };

    public static ImageSize GetMaxProjectionImageSize(ImageSize imageSize, bool hasContiguousTiles,
        ImagePlaneType planeType)
    {
        var maxProjectionVolume = GetMaxProjectionVolume(imageSize.Volume, planeType);

        int width;
        int height;
        // Fails early when tiles are contiguous but no tile size is known, because the clamping
        // and the Z tile count below need it.
        if (hasContiguousTiles)
        {
            if (!imageSize.StandardTileSize.HasValue)
            {
                throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
            }
        }

        (width, height) = maxProjectionVolume.XY;

        if (hasContiguousTiles)
        {
            // For tiles projections must be done per tile in Z direction
            width = Math.Min(width, imageSize.StandardTileSize!.Value);
            height = Math.Min(height, imageSize.StandardTileSize!.Value);
        }


        // The projection is always one plane. With contiguous tiles, Width and Height describe one
        // tile and the totals set below describe the whole mosaic.
        var newSize = imageSize with
        {
            Width = width,
            Height = height,
            Planes = 1
        };

        if (hasContiguousTiles)
        {
            // Z is split into tiles of the standard size, rounding up: 300 planes with tile size
            // 256 gives ceil(1.17) = 2 tiles.
            var zTileCount = (int)Math.Ceiling(imageSize.Planes / (double)imageSize.StandardTileSize!.Value);

            // The plane count and Z tile count take the place of the collapsed axis: XZ uses them
            // as height and ZY uses them as width.
            var (totalWidth, totalHeight, tiles) = planeType switch
            {
                ImagePlaneType.XY => (imageSize.TotalWidth, imageSize.TotalHeight, imageSize.Tiles),
                ImagePlaneType.XZ => (imageSize.TotalWidth, imageSize.Planes, (Vector2I)(imageSize.Tiles.X, zTileCount)),
                ImagePlaneType.ZY => (imageSize.Planes, imageSize.TotalHeight, (Vector2I)(zTileCount, imageSize.Tiles.Y)),
                _ => throw new InvalidOperationException($"Unsupported plane type: {planeType}")
            };

            newSize = newSize with
            {
                TotalWidth = totalWidth,
                TotalHeight = totalHeight,
                Tiles = tiles,
            };
        }

        return newSize;
    }

    public static ImageMetadata GetMaxProjectionMetadata(ImageMetadata sourceMetadata, ImagePlaneType planeType)
    {
        // Voxel sizes follow the same axis swap as the volume, and a missing Z voxel size becomes
        // its type's default.
        var voxelXSize = planeType switch
        {
            ImagePlaneType.XY => sourceMetadata.VoxelXSize,
            ImagePlaneType.XZ => sourceMetadata.VoxelXSize,
            ImagePlaneType.ZY => sourceMetadata.VoxelZSize.GetValueOrDefault(),
            _ => throw new InvalidOperationException($"Unsupported plane type: {planeType}")
        };

        var voxelYSize = planeType switch
        {
            ImagePlaneType.XY => sourceMetadata.VoxelYSize,
            ImagePlaneType.XZ => sourceMetadata.VoxelZSize.GetValueOrDefault(),
            ImagePlaneType.ZY => sourceMetadata.VoxelYSize,
            _ => throw new InvalidOperationException($"Unsupported plane type: {planeType}")
        };

        // The Z voxel size is cleared because the result holds one plane, and PlaneType records
        // which projection it is.
        return sourceMetadata with
        {
            ImageSize = GetMaxProjectionImageSize(sourceMetadata.ImageSize, sourceMetadata.HasContiguousTiles, planeType),
            VoxelXSize = voxelXSize,
            VoxelYSize = voxelYSize,
            VoxelZSize = null,
            PlaneType = planeType,
        };
    }
}
