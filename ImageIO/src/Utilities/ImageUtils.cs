using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using SoftwareCommon.Models.Math;

namespace ImageIO.Utilities;

/// <summary>
/// Pixel kernels on row-major planes. Byte planes hold unsigned pixels of bytesPerPixel bytes (1 or
/// 2, native little-endian); float planes hold one value per pixel. Strides are in bytes, region
/// ends are exclusive unless named Max.
/// </summary>
public static class ImageUtils
{
    #region Copy and crop

    /// <summary>
    /// Copies the columns xMin..xMax-1 of the rows yMin..yMax-1 into a packed plane.
    /// </summary>
    public static void Crop(ReadOnlySpan<byte> source, Span<byte> destination, int sourceStride, int bytesPerPixel,
        int xMin, int xMax, int yMin, int yMax) =>
        CopyRegion(source, destination, xMin, yMin, 0, 0, xMax - xMin, yMax - yMin, sourceStride,
            (xMax - xMin) * bytesPerPixel, bytesPerPixel);

    /// <summary>
    /// Float version of Crop; width is the source width in pixels.
    /// </summary>
    public static void Crop(ReadOnlySpan<float> source, Span<float> destination, int width, int x1, int x2, int y1,
        int y2) =>
        Crop(MemoryMarshal.AsBytes(source), MemoryMarshal.AsBytes(destination), width * sizeof(float), sizeof(float),
            x1, x2, y1, y2);

    /// <summary>
    /// Copies a width x height pixel region from (sourceX, sourceY) to (destinationX, destinationY).
    /// </summary>
    public static void CopyRegion(ReadOnlySpan<byte> source, Span<byte> destination, int sourceX, int sourceY,
        int destinationX, int destinationY, int width, int height, int sourceStride, int destinationStride,
        int bytesPerPixel)
    {
        var rowLength = width * bytesPerPixel;
        for (var y = 0; y < height; y++)
            source.Slice((sourceY + y) * sourceStride + sourceX * bytesPerPixel, rowLength)
                .CopyTo(destination.Slice((destinationY + y) * destinationStride + destinationX * bytesPerPixel,
                    rowLength));
    }

    /// <summary>
    /// Mirrors a coordinate into 0..count-1 without repeating the edge: -1 gives 1 and count gives
    /// count - 2.
    /// </summary>
    public static int ReflectCoordinate(int coordinate, int count)
    {
        if (count == 1)
            return 0;
        var period = 2 * (count - 1);
        coordinate = Math.Abs(coordinate) % period;
        return coordinate < count ? coordinate : period - coordinate;
    }

    /// <summary>
    /// Writes the plane into a destination larger by the pads on each side, filling the pads with
    /// the mirrored plane.
    /// </summary>
    public static void ReflectPadding(ReadOnlySpan<byte> source, Span<byte> destination, int width, int height,
        int bytesPerPixel, int padLeft, int padRight, int padTop, int padBottom)
    {
        var paddedWidth = width + padLeft + padRight;
        for (var y = 0; y < height + padTop + padBottom; y++)
        {
            var sourceRow = ReflectCoordinate(y - padTop, height) * width;
            for (var x = 0; x < paddedWidth; x++)
                source.Slice((sourceRow + ReflectCoordinate(x - padLeft, width)) * bytesPerPixel, bytesPerPixel)
                    .CopyTo(destination.Slice((y * paddedWidth + x) * bytesPerPixel, bytesPerPixel));
        }
    }

    #endregion

    #region Resampling

    /// <summary>
    /// Keeps every factor-th pixel of the source and draws the result at destinationStartPixel of a
    /// destination destinationWidth pixels wide, clipped to the destination.
    /// </summary>
    public static void DownsampleNearest(ReadOnlySpan<byte> source, Span<byte> destination,
        (int Width, int Height) sourceSize, int bytesPerPixel, Vector2I factor, int destinationWidth,
        Vector2I destinationStartPixel)
    {
        var destinationHeight = destination.Length / (destinationWidth * bytesPerPixel);
        var width = Math.Min(sourceSize.Width / factor.X, destinationWidth - destinationStartPixel.X);
        var height = Math.Min(sourceSize.Height / factor.Y, destinationHeight - destinationStartPixel.Y);
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                source.Slice(((y * factor.Y) * sourceSize.Width + x * factor.X) * bytesPerPixel, bytesPerPixel)
                    .CopyTo(destination.Slice(((destinationStartPixel.Y + y) * destinationWidth +
                                               destinationStartPixel.X + x) * bytesPerPixel, bytesPerPixel));
            }
        }
    }

    /// <summary>
    /// Each destination pixel is the mean of a factor x factor block; remainder columns and rows are
    /// dropped.
    /// </summary>
    public static void DownsampleLinear(ReadOnlySpan<byte> source, Span<byte> destination,
        (int Width, int Height) sourceSize, int bytesPerPixel, int factor, int destinationWidth)
    {
        var destinationHeight = sourceSize.Height / factor;
        for (var y = 0; y < destinationHeight; y++)
        {
            for (var x = 0; x < destinationWidth; x++)
            {
                double sum = 0;
                for (var j = 0; j < factor; j++)
                for (var i = 0; i < factor; i++)
                    sum += ReadPixel(source, (y * factor + j) * sourceSize.Width + x * factor + i, bytesPerPixel);
                WritePixel(destination, y * destinationWidth + x, bytesPerPixel, sum / (factor * factor));
            }
        }
    }

    /// <summary>
    /// Inverse of DownsampleLinear without the border: the (width - 2) x (height - 2) inner source
    /// pixels become factor x factor blocks, interpolated bilinearly between pixel centres, so the
    /// result is (width - 2) * factor wide.
    /// </summary>
    public static void UpsampleLinear(ReadOnlySpan<float> source, Span<float> destination,
        (int Width, int Height) sourceSize, int factor)
    {
        var destinationWidth = (sourceSize.Width - 2) * factor;
        var destinationHeight = (sourceSize.Height - 2) * factor;
        for (var y = 0; y < destinationHeight; y++)
        {
            // Destination pixel y lies at source coordinate (y + 0.5) / factor + 0.5.
            var v = (y + 0.5) / factor + 0.5;
            var y0 = Math.Min((int)v, sourceSize.Height - 2);
            var fy = v - y0;
            for (var x = 0; x < destinationWidth; x++)
            {
                var u = (x + 0.5) / factor + 0.5;
                var x0 = Math.Min((int)u, sourceSize.Width - 2);
                var fx = u - x0;
                var i = y0 * sourceSize.Width + x0;
                destination[y * destinationWidth + x] = (float)(
                    (1 - fy) * ((1 - fx) * source[i] + fx * source[i + 1]) +
                    fy * ((1 - fx) * source[i + sourceSize.Width] + fx * source[i + sourceSize.Width + 1]));
            }
        }
    }

    #endregion

    #region Interpolation

    /// <summary>
    /// The eight trilinear weights, index z*4+y*2+x, for sampling at the fractional parts
    /// (value - floor) of the offsets: corner 0 is the pixel itself, corner 1 its +1 neighbour.
    /// </summary>
    public static double[] CalculateInterpolationWeights(double dx, double dy, double dz)
    {
        var fx = dx - Math.Floor(dx);
        var fy = dy - Math.Floor(dy);
        var fz = dz - Math.Floor(dz);
        var weights = new double[8];
        for (var i = 0; i < 8; i++)
            weights[i] = (i % 2 == 1 ? fx : 1 - fx) * (i / 2 % 2 == 1 ? fy : 1 - fy) * (i / 4 == 1 ? fz : 1 - fz);
        return weights;
    }

    /// <summary>
    /// Source pixels xMin..xMax, yMin..yMax (inclusive) are written at their position plus the
    /// translation, each interpolated with its +1 neighbours in both planes; pixels falling outside
    /// the destination are skipped.
    /// </summary>
    public static void WriteInterpolatedPlane(ReadOnlySpan<byte> plane, ReadOnlySpan<byte> nextPlane,
        Span<byte> destination, int translationX, int translationY, int xMin, int yMin, int xMax, int yMax,
        int sourceWidth, int sourceHeight, int destinationWidth, int bytesPerPixel, double[] weights)
    {
        var destinationHeight = destination.Length / (destinationWidth * bytesPerPixel);
        for (var y = Math.Max(yMin, -translationY); y <= Math.Min(yMax, destinationHeight - 1 - translationY); y++)
        {
            for (var x = Math.Max(xMin, -translationX); x <= Math.Min(xMax, destinationWidth - 1 - translationX); x++)
            {
                var value = Interpolate(plane, nextPlane, x, y, sourceWidth, sourceHeight, bytesPerPixel, weights);
                WritePixel(destination, (y + translationY) * destinationWidth + x + translationX, bytesPerPixel, value);
            }
        }
    }

    /// <summary>
    /// Adds a width x height region, read from (sourceX, sourceY) with the trilinear weights, to the
    /// float destination at (destinationX, destinationY), each pixel scaled by its blending weight.
    /// </summary>
    public static void WriteInterpolatedPlaneWithBlend(ReadOnlySpan<byte> plane, ReadOnlySpan<byte> nextPlane,
        Span<float> destination, int destinationX, int destinationY, int sourceX, int sourceY, int width, int height,
        int sourceWidth, int sourceHeight, int destinationWidth, int bytesPerPixel, double[] weights,
        ReadOnlySpan<float> blendingWeights, int blendingWeightsWidth)
    {
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var value = Interpolate(plane, nextPlane, sourceX + x, sourceY + y, sourceWidth, sourceHeight,
                    bytesPerPixel, weights);
                destination[(destinationY + y) * destinationWidth + destinationX + x] +=
                    (float)(value * blendingWeights[y * blendingWeightsWidth + x]);
            }
        }
    }

    private static double Interpolate(ReadOnlySpan<byte> plane, ReadOnlySpan<byte> nextPlane, int x, int y,
        int width, int height, int bytesPerPixel, double[] weights)
    {
        // +1 neighbours beyond the last column or row read the edge pixel.
        var x1 = Math.Min(x + 1, width - 1);
        var y1 = Math.Min(y + 1, height - 1);
        double value = 0;
        for (var z = 0; z < 2; z++)
        {
            var data = z == 0 ? plane : nextPlane;
            value += weights[z * 4] * ReadPixel(data, y * width + x, bytesPerPixel) +
                     weights[z * 4 + 1] * ReadPixel(data, y * width + x1, bytesPerPixel) +
                     weights[z * 4 + 2] * ReadPixel(data, y1 * width + x, bytesPerPixel) +
                     weights[z * 4 + 3] * ReadPixel(data, y1 * width + x1, bytesPerPixel);
        }

        return value;
    }

    #endregion

    #region Float planes

    public static void ByteToFloat(ReadOnlySpan<byte> source, Span<float> destination, int bytesPerPixel)
    {
        for (var i = 0; i < destination.Length; i++)
            destination[i] = (float)ReadPixel(source, i, bytesPerPixel);
    }

    /// <summary>
    /// Rounds to the nearest pixel value and clamps to the range of the pixel depth.
    /// </summary>
    public static void FloatToByte(ReadOnlySpan<float> source, Span<byte> destination, int bytesPerPixel)
    {
        for (var i = 0; i < source.Length; i++)
            WritePixel(destination, i, bytesPerPixel, source[i]);
    }

    public static void Clamp(Span<float> values, float min, float max)
    {
        for (var i = 0; i < values.Length; i++)
            values[i] = Math.Clamp(values[i], min, max);
    }

    public static float FindMin(ReadOnlySpan<float> values)
    {
        var min = float.MaxValue;
        foreach (var value in values)
            min = Math.Min(min, value);
        return min;
    }

    public static float FindMax(ReadOnlySpan<float> values)
    {
        var max = float.MinValue;
        foreach (var value in values)
            max = Math.Max(max, value);
        return max;
    }

    public static void SubtractScalar(Span<float> values, float scalar)
    {
        for (var i = 0; i < values.Length; i++)
            values[i] -= scalar;
    }

    #endregion

    private static double ReadPixel(ReadOnlySpan<byte> data, int index, int bytesPerPixel) => bytesPerPixel switch
    {
        1 => data[index],
        2 => BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(index * 2, 2)),
        _ => throw new ArgumentException($"Unsupported bytes per pixel: {bytesPerPixel}", nameof(bytesPerPixel)),
    };

    private static void WritePixel(Span<byte> data, int index, int bytesPerPixel, double value)
    {
        switch (bytesPerPixel)
        {
            case 1:
                data[index] = (byte)Math.Clamp(Math.Round(value), 0, byte.MaxValue);
                break;
            case 2:
                BinaryPrimitives.WriteUInt16LittleEndian(data.Slice(index * 2, 2),
                    (ushort)Math.Clamp(Math.Round(value), 0, ushort.MaxValue));
                break;
            default:
                throw new ArgumentException($"Unsupported bytes per pixel: {bytesPerPixel}", nameof(bytesPerPixel));
        }
    }
}
