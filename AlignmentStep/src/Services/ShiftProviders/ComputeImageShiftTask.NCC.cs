using SoftwareCommon.Models.Math;

namespace AlignmentStep.Services.ShiftProviders;

/// <summary>
/// Scoring of the candidate shifts found in the phase correlation matrix.
/// </summary>
public partial class ComputeImageShiftTask
{
    /// <summary>
    /// Computes the normalised cross-correlation (-1 to 1) of the two overlap volumes over their common region at the
    /// given shift. The PCM peak d means overlap1(p + d) matches overlap2(p), so overlap 1 is sampled at p + shift
    /// against overlap 2 at p. When the correlation is interpolated, overlap 1 is sampled trilinearly at the sub-pixel
    /// shift; otherwise the shift is rounded to whole voxels. A region without voxels or without contrast scores 0.
    /// </summary>
    private unsafe double ComputeNCC(ReadOnlySpan<byte> overlap1, ReadOnlySpan<byte> overlap2, int width, int height,
        int planes, int bytesPerPixel, Vector3D shift, ParallelOptions parallelOptions)
    {
        if (bytesPerPixel != 2)
            throw new ArgumentException($"Unsupported bytes per pixel: {bytesPerPixel}");

        // Whole-voxel part of the shift, and the fractional part left for the interpolation weights.
        var (sx, fx) = SplitShift(shift.X);
        var (sy, fy) = SplitShift(shift.Y);
        var (sz, fz) = SplitShift(shift.Z);

        // Voxels p of overlap 2 whose partner p + shift, and its next voxel when there is a fractional part, lies
        // inside overlap 1.
        var xFrom = Math.Max(0, -sx);
        var xTo = Math.Min(width, width - sx - (fx > 0 ? 1 : 0));
        var yFrom = Math.Max(0, -sy);
        var yTo = Math.Min(height, height - sy - (fy > 0 ? 1 : 0));
        var zFrom = Math.Max(0, -sz);
        var zTo = Math.Min(planes, planes - sz - (fz > 0 ? 1 : 0));
        if (xFrom >= xTo || yFrom >= yTo || zFrom >= zTo)
            return 0;

        // Trilinear weights, indexed dz * 4 + dy * 2 + dx as InterpolatedValue reads them. They are the same for
        // every voxel since the shift is.
        var interpWeights = new double[8];
        for (var dz = 0; dz <= 1; dz++)
            for (var dy = 0; dy <= 1; dy++)
                for (var dx = 0; dx <= 1; dx++)
                    interpWeights[dz * 4 + dy * 2 + dx] =
                        (dx == 1 ? fx : 1 - fx) * (dy == 1 ? fy : 1 - fy) * (dz == 1 ? fz : 1 - fz);

        var objectLock = new object();
        double sum1 = 0, sum2 = 0, sum11 = 0, sum22 = 0, sum12 = 0;
        fixed (byte* pOverlap1 = overlap1, pOverlap2 = overlap2)
        fixed (double* pWeights = interpWeights)
        {
            var pImage1 = (ushort*)pOverlap1;
            var pImage2 = (ushort*)pOverlap2;
            var pWeightsLocal = pWeights;
            Parallel.For(zFrom, zTo, parallelOptions, () => (s1: 0.0, s2: 0.0, s11: 0.0, s22: 0.0, s12: 0.0),
                (z, _, local) =>
                {
                    for (var y = yFrom; y < yTo; y++)
                    {
                        for (var x = xFrom; x < xTo; x++)
                        {
                            double value1 = _interpolateCorrelation
                                ? InterpolatedValue(pImage1, width, height, x + sx, y + sy, z + sz, pWeightsLocal)
                                : pImage1[((z + sz) * height + y + sy) * width + x + sx];
                            double value2 = pImage2[(z * height + y) * width + x];

                            local.s1 += value1;
                            local.s2 += value2;
                            local.s11 += value1 * value1;
                            local.s22 += value2 * value2;
                            local.s12 += value1 * value2;
                        }
                    }

                    return local;
                }, local =>
                {
                    lock (objectLock)
                    {
                        sum1 += local.s1;
                        sum2 += local.s2;
                        sum11 += local.s11;
                        sum22 += local.s22;
                        sum12 += local.s12;
                    }
                });
        }

        double count = (long)(xTo - xFrom) * (yTo - yFrom) * (zTo - zFrom);
        var covariance = sum12 - sum1 * sum2 / count;
        var variance1 = sum11 - sum1 * sum1 / count;
        var variance2 = sum22 - sum2 * sum2 / count;
        if (variance1 <= 0 || variance2 <= 0)
            return 0;

        return covariance / Math.Sqrt(variance1 * variance2);
    }

    /// <summary>
    /// Splits one axis of the shift into the whole voxels to move by and the fractional rest, which is 0 unless the
    /// correlation is interpolated.
    /// </summary>
    private (int Whole, double Fraction) SplitShift(double shift)
    {
        if (!_interpolateCorrelation)
            return ((int)Math.Round(shift), 0);

        var whole = (int)Math.Floor(shift);
        return (whole, shift - whole);
    }
}
