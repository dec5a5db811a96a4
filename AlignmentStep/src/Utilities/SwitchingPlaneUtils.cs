using AlignmentStep.Models;
using SoftwareCommon.Models.Math;

namespace AlignmentStep.Utilities;

/// <summary>
/// Finds the depth at which view 1 should hand over to view 2 by comparing their per-slice
/// sharpness profiles.
/// </summary>
public static class SwitchingPlaneUtils
{
    private const double PlateauThreshold = 0.99; // Threshold to determine when to consider as a plateau.

    /// <summary>
    /// Both arrays are indexed by z-slice; zShift maps slice z of the first profile onto slice z +
    /// zShift of the second and may be fractional or negative.
    /// </summary>
    public static double GetSwitchingPlane(double[] sharpness1, double[] sharpness2, double zShift)
    {
        if (sharpness1.Length != sharpness2.Length)
        {
            throw new ArgumentException("Sharpness arrays must have the same length.");
        }

        // Shift and subtract around the shift value
        var subtracted = new double[sharpness1.Length];
        for (var z = 0; z < sharpness1.Length; z++)
        {
            var zShifted = z + zShift; // Calculate shifted index in the second sharpness array.

            // Calculate indices around shifted sharpness2.
            int zShiftedLower = (int)Math.Floor(zShifted);
            int zShiftedUpper = (int)Math.Ceiling(zShifted);

            // Slices whose shifted position falls outside the second profile add nothing to the
            // cumulative sum below. For example, with length 10 and zShift 2.5, slices 7 to 9 are
            // dropped.
            if (zShiftedLower < 0 || zShiftedUpper >= sharpness2.Length)
            {
                subtracted[z] = 0.0; // Ignore values where the shifted index is out of bounds.
                continue;
            }

            // Calculate linear interpolation weights
            double interpolationInner = zShifted - zShiftedLower;
            // With zShifted 3.25 this gives 0.75 * s2[3] + 0.25 * s2[4]. For an integer shift
            // Floor equals Ceiling and the value is taken as is.
            double zShiftedInterpolated =
                (1.0 - interpolationInner) * sharpness2[zShiftedLower] +
                interpolationInner * sharpness2[zShiftedUpper];

            subtracted[z] = sharpness1[z] - zShiftedInterpolated; // Subtract the interpolated shifted value.
        }

        // Calculate cumulative sum of the subtracted array.
        var cumulativeSum = new double[subtracted.Length];
        // double.MinValue is the most negative double, so the first cumulative value always
        // replaces it.
        var minCumulative = double.MaxValue;
        var maxCumulative = double.MinValue;
        for (var z = 0; z < subtracted.Length; z++)
        {
            cumulativeSum[z] = subtracted[z] + (z > 0 ? cumulativeSum[z - 1] : 0);
            minCumulative = Math.Min(minCumulative, cumulativeSum[z]);
            maxCumulative = Math.Max(maxCumulative, cumulativeSum[z]);
        }

        // Normalize cumulative sums.
        for (var z = 0; z < cumulativeSum.Length; z++)
        {
            // A flat cumulative curve would make this a division by zero, so every value is set to
            // zero instead. No slice then reaches the plateau threshold.
            if (maxCumulative - minCumulative > 0)
            {
                cumulativeSum[z] = (cumulativeSum[z] - minCumulative) / (maxCumulative - minCumulative);
            }
            else
            {
                cumulativeSum[z] = 0.0; // If all values are the same, set to zero.
            }
        }

        // Find the switching plane based on the normalized cumulative sum.
        var minSwitchingPlane = cumulativeSum.Length - 1; // Initialize to max index.
        var maxSwitchingPlane = 0;       // Initialize to min index.
        for (var z = 0; z < cumulativeSum.Length; z++)
        {
            // Only slices whose normalized sum is at least 0.99, meaning at or next to the curve's
            // maximum, form the plateau.
            if (cumulativeSum[z] < PlateauThreshold)
            {
                continue; // Skip values below the plateau threshold.
            }

            // If the cumulative sum reaches the plateau threshold, update the switching plane values.
            minSwitchingPlane = Math.Min(minSwitchingPlane, z);
            maxSwitchingPlane = Math.Max(maxSwitchingPlane, z);
        }

        // Return the average of the min and max switching planes, plus one.
        return (minSwitchingPlane + maxSwitchingPlane) / 2.0 + 1;
    }

    public static double GetSwitchingPlane(
        AlignmentResult alignmentResult,
        int timePoint,
        Vector2I tileId,
        double zShift)
    {
        // Sharpness for views 1 and 2 must both exist at this time point, or the call throws.
        if (alignmentResult.GetViewSharpness(timePoint, 1) == null ||
            alignmentResult.GetViewSharpness(timePoint, 2) == null)
        {
            throw new ArgumentException(
                "Sharpness metrics are not available in the alignment result.",
                nameof(alignmentResult));
        }
        
        // If the tile has no entry in either view, this dictionary lookup throws.
        var sharpness1 = alignmentResult.GetViewSharpness(timePoint, 1)[tileId];
        var sharpness2 = alignmentResult.GetViewSharpness(timePoint, 2)[tileId];
    
        return GetSwitchingPlane(sharpness1, sharpness2, zShift);
    }
}
