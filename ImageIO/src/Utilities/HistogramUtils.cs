/*
 * Builds and merges pixel-value histograms stored as arrays of long counts, with one bucket for
 * each possible pixel value. GetHistogramLength sizes the buffer. ComputeHistogram adds one
 * image's pixels into it, and CombineHistogram sums a second histogram into the first.
 */
namespace ImageIO.Utilities;

using System;
using System.Numerics;
using System.Runtime.InteropServices;

public static class HistogramUtils
{
    public const string HistogramKey = "Histograms";

    /// <summary>
    /// Number of buckets needed for every value a pixel of this width can hold: 2 bytes gives 1
    /// &lt;&lt; 16 = 65536.
    /// </summary>
    public static int GetHistogramLength(int bytesPerPixel)
    {
        return 1 << (8 * bytesPerPixel);
    }

    /// <summary>
    /// Adds counts to whatever the histogram already holds. An unsupported pixel size is reported
    /// as a returned message rather than an exception, and null means success.
    /// </summary>
    public static unsafe string? ComputeHistogram(ReadOnlySpan<byte> image, int pixelCount, int bytesPerPixel,
        Span<long> histogram)
    {
        if (bytesPerPixel != 2)
        {
            return "Only 2 bytes per pixel are supported in this method.";
        }

        fixed (byte* imageBase = &image.GetPinnableReference())
        {
            fixed (long* histogramBase = &histogram.GetPinnableReference())
            {
                // Pixels are read as 16-bit values in the machine's byte order, so each value
                // indexes its own bucket directly.
                ushort* imagePtr = (ushort*)imageBase;
                for (int i = 0; i < pixelCount; i++)
                {
                    ushort pixelValue = imagePtr[i];
                    long* bucket = histogramBase + pixelValue;
                    *bucket += 1;
                }
            }
        }

        return null;
    }

    public static void CombineHistogram(Span<long> histogram1, ReadOnlySpan<long> histogram2)
    {
        if (histogram1.Length != histogram2.Length)
        {
            throw new ArgumentException("Histograms must have the same length to be combined.");
        }

        int vectorSize = Vector<long>.Count;
        int vectorLength = histogram1.Length / vectorSize;
        // Index where the vector part ends. For example, with 10 longs and 4 per vector, indices
        // 0–7 are summed by two vector adds and indices 8–9 by the scalar loop below.
        int remainder = vectorLength * vectorSize;
        var histogram1Vecs = MemoryMarshal.Cast<long, Vector<long>>(histogram1);
        var histogram2Vecs = MemoryMarshal.Cast<long, Vector<long>>(histogram2);
        for (int i = 0; i < vectorLength; i++)
        {
            histogram1Vecs[i] += histogram2Vecs[i];
        }

        for (int i = remainder; i < histogram1.Length; i++)
        {
            histogram1[i] += histogram2[i];
        }
    }
}
