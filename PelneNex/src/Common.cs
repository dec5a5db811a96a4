using System.Reflection;
using PelneNex.Common;
using PelneNex.FileFormat;
using static System.Math;

namespace PelneNex;

/// <summary>
/// Named constants for file format and general conventions.
/// </summary>
/// <remarks>
/// Some SDK classes and/or loose methods may occasionally reference these as short names, e.g. "PACK".
/// </remarks>
public static class Constants
{
    /// <summary>
    /// Number of bytes in a 64-bit, or "two words" (4 bytes each) wide number or indexable value.
    /// </summary>
    public const int Octa = 8;

    /// <summary> Current format version. </summary>
    public const ushort CurrentVersion = 4;

    /// <summary> SDK default optional header/footer usage. </summary>
    public const VersionFlags VersionFlagsDefault = VersionFlags.PackageHeader | VersionFlags.PackageFooter | VersionFlags.ContainerHeader | VersionFlags.ContainerFooter;

    /// <summary> Total size was unknown during write. </summary>
    public const long UnknownTotalBytes = -1;

    /// <summary> Store identifier predecessor. Not recommended because it conflicts with unknown total size. </summary>
    public const long TombstoneIdentifier = -1;

    /// <summary> Expected index in store sections. </summary>
    public const int StoreSection_Data = 0, StoreSection_Volumes = 1, StoreSection_Series = 2,
        StoreSection_Fixed = 3, StoreSection_Index = 4, StoreSectionCount = 5;

    /// <summary> Expected index in store tables. </summary>
    public const int StoreTable_Offsets = 0, StoreTable_ByteCounts = 1, StoreTable_StatsOffsets = 2,
        StoreTable_StatsByteCounts = 3, StoreTableCount = 4;

    /// <summary>
    /// These four-character codes are the format's markers. Each pair is written both ways, for
    /// example "pack" and "kcap".
    /// </summary>
    public static readonly FourCC
        AIVI = new("aivi"), IVIA = new("ivia"), PACK = new("pack"), KCAP = new("kcap"), ZSTD = new("zstd");

    /// <summary> Gets the informational version of this library and whether it matches <see cref="CurrentVersion"/>. </summary>
    public static bool TryGetBuildVersion(out string version)
    {
        version = "";
        try
        {
            // On any failure while reading the attribute, the method reports false with an empty
            // version.
            var attribute = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            version = (attribute != null ? attribute.GetType().GetProperties().FirstOrDefault()?.GetValue(attribute) : null) as string ?? "";
            // The result is true when the version text starts with the current format number, for
            // example "4".
            return version.StartsWith(CurrentVersion.ToString());
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Size limits and chunk-size heuristics for volumes.
/// </summary>
public static class Constraints
{
    /// <summary>Typical practical memory management threshold used by external applications.</summary>
    public const long AllocationWarning = int.MaxValue - 63;

    /// <summary>The widest volume sample size ever representable.</summary>
    public const long VolumeSamplesMax = long.MaxValue;

    /// <summary>The longest extent in any dimension ever representable, 2^31 - 1.</summary>
    public const long VolumeSideSamplesMax = int.MaxValue;

    /// <summary>Minimum slice size for volumes.</summary>
    public const long ChunkBytesMin = 64 << 10;

    /// <summary>Maximum slice size for volumes, 2^28.</summary>
    public const long ChunkBytesMax = 256 << 20;

    /// <summary>Generally sized 512x512x64.</summary>
    public const long ChunkSamplesTarget = 1 << 24;

    /// <summary>Volumes with an unknown number of chunks have a warning threshold.</summary>
    public const long ChunkCountWarning = 1 << 16;

    /// <summary>Known side count in flat-mode chunks that should produce a warning.</summary>
    public const long FlatModeSegmentWarning = 1 << 6;

    /// <summary>Maximum volume width for flat-mode chunks.</summary>
    public const long FlatModeWidthMax = 1 << 12;

    /// <summary>Maximum side length in block-mode chunks.</summary>
    public const long BlockModeSideMax = 1 << 10;

    /// <summary>True when every side is positive and within <see cref="VolumeSideSamplesMax"/>, and total samples fit a signed 64-bit count.</summary>
    public static bool IsVolumeValid(Xyz size) => size.IsGtZero
        && Max(size.X, Max(size.Y, size.Z)) <= VolumeSideSamplesMax
        && (double)size.X * size.Y * size.Z <= long.MaxValue;

    /// <summary>True when the chunk byte size is positive and within <see cref="AllocationWarning"/>.</summary>
    public static bool IsChunkValid(Xyz size, double sampleBytes)
    {
        // The product is computed as a double so that large sides cannot overflow a long before
        // the limit check.
        var bytes = (double)size.X * size.Y * size.Z * sampleBytes;
        return bytes > 0 && bytes <= AllocationWarning;
    }

    /// <summary>Gets the volume chunk size.</summary>
    public static Xyz FindChunk(Xyz bounds, int sampleBytes, bool allowFlatMode)
    {
        Xyz chunk = Xyz.Unit;
        // With no positive sample size, or any non-positive bound, the result is a 1x1x1 chunk.
        if (sampleBytes < 1 || !bounds.IsGtZero) return chunk;
        var planeSamples = (double)bounds.X * bounds.Y;
        var lowChunk = ChunkBytesMin / sampleBytes;
        var sizeMax = ChunkBytesMax / sampleBytes;
        // The target is raised so that the total samples split into about ChunkCountWarning
        // chunks, but it stays within the byte maximum.
        var target = (long)Clamp((planeSamples * bounds.Z) / ChunkCountWarning, Min(ChunkSamplesTarget, sizeMax), sizeMax);

        // Flat mode needs a narrow width and a whole volume that fits under the allocation limit.
        if (allowFlatMode && bounds.X <= FlatModeWidthMax
            && planeSamples * bounds.Z * sampleBytes <= AllocationWarning)
        {
            // A whole plane is used as one chunk when it fits the byte limits and is large enough,
            // or when there are few planes.
            if (planeSamples >= lowChunk && planeSamples <= sizeMax && (planeSamples >= target / 4 || bounds.Z <= FlatModeSegmentWarning))
                chunk = new(bounds.X, bounds.Y, 1); // entire plane fits
            else
            {
                // Each dimension is split using the number of samples in one step of it, so Y
                // steps over whole rows and Z over whole planes.
                chunk.X = FindSegment(bounds.X, 1, bounds.Y == 1 && bounds.Z == 1, target, lowChunk, sizeMax, FlatModeSegmentWarning);
                chunk.Y = FindSegment(bounds.Y, bounds.X, bounds.Z == 1, target, lowChunk, sizeMax, FlatModeSegmentWarning);
                chunk.Z = FindSegment(bounds.Z, bounds.XY, true, target, lowChunk, sizeMax, FlatModeSegmentWarning);
            }
        }
        else chunk = FindBlock(bounds, target, sizeMax, BlockModeSideMax);

        return chunk;
    }

    /// <summary>Finds a segment size in a dimension using the default chunk limits.</summary>
    public static long FindSegment(long extent, double stride, bool isOuter, int sampleBytes)
        => FindSegment(extent, stride, isOuter, ChunkSamplesTarget, ChunkBytesMin / sampleBytes, ChunkBytesMax / sampleBytes, FlatModeSegmentWarning);

    /// <summary>Finds or approximates an intuitive and storage-friendly size in a dimension.</summary>
    public static long FindSegment(long extent, double stride, bool isOuter, long target, long minimum, long maximum, long warn)
    {
        // The bounds are converted into counts of this dimension's steps. For example, extent 1024
        // with stride 1 and a target of 2^24 gives maximum 1024, and the target is clamped to
        // 1024.
        maximum = Clamp((long)Floor(maximum / stride), 1, extent); // limit slice sample count due to memory
        minimum = Clamp((long)Ceiling(minimum / stride), 1, maximum); // minimum is best effort
        target = Clamp((long)Round(target / stride), minimum, maximum); // target is desired, e.g. 1K or 2K
        warn = Clamp((extent + warn - 1) / warn, minimum, maximum); // warn value is smallest preferred size
        // A target above half of an extent that fits entirely is widened to the whole extent, so
        // 1024 is returned in the example above.
        if (target == 1 || (target > extent / 2 && maximum == extent)) return target == 1 ? 1 : extent; // single chunk with user sample settings
        if (extent % Max(target, warn) == 0) return Max(target, warn); // target or warn are fundamental factors
        var segment = Min(extent / (extent % 2 == 0 ? 2 : 3), maximum); // block init, 2 or 3
        var low = isOuter ? warn : 1;
        // This counts down to the largest factor of the extent at or below half (or a third for
        // odd extents), stopping at the lower limit.
        for (; segment > low && extent % segment != 0; --segment) ; // count down to target using factors, stop at low
        var singular = maximum < extent ? 1 : extent; // one chunk or all samples in the dimension
        if (extent % segment == 0 && (!isOuter || segment > 1)) // found a good factor, and not "one chunk" smaller than warn
        {
            return segment != 1 && segment >= minimum ? segment : singular; // return factor if possible, otherwise useful default
        }
        long bestSegment = -1, bestRemainder = long.MaxValue, half = extent / 4;
        segment = Min((extent + half) / 2, maximum); // begin above the midpoint and count down
        // If no exact factor is found, the first power of 2 whose remainder is at most a quarter
        // of the extent is returned. Failing that, the size with the smallest remainder is
        // returned. This is -1 only when no size down to the lower limit was tried.
        for (; segment >= low; --segment)
        {
            var remainder = extent % segment;
            // prefer power-of-2 sizes with a small remainder, otherwise the size with the smallest remainder
            if (remainder <= half && System.Numerics.BitOperations.IsPow2(segment)) return segment; // BitOperations.IsPow2: 1 is true
            if (remainder >= bestRemainder) continue;
            bestSegment = segment;
            bestRemainder = remainder;
        }
        return bestSegment;
    }

    /// <summary> Naively finds a good block split for oversized volumes. </summary>
    public static Xyz FindBlock(Xyz bounds, long target, long maximum, long sideMax)
    {
        // The work is done in log2 exponents, so a chunk side is 2 raised to its per-axis
        // exponent.
        var sizeExp = target.Log2();
        var limitExp = maximum.Log2();
        var minUsingExp = bounds.GetMin(Xyz.Unit * sideMax).GetLog2Ceiling();
        var granule = Xyz.Zero; // get bounds >= target OR <= maximum, leave lower dims 0 as margin
        for (int i = 3; i >= 1; --i) // iteratively add to lowest dims
        {
            // The remaining exponent is spread across the i lowest dimensions, rounding up, but
            // each share is capped at maximum / i.
            var scale = Min((Max(0, sizeExp - granule.Sum) + i - 1) / i, limitExp / i); // but never exceed maximum
            var goal = minUsingExp.GetMin(granule + Xyz.Unit * scale);
            // A step is accepted only if the total exponent stays within the byte maximum.
            // Otherwise earlier sides are kept.
            if (goal.Sum <= limitExp) granule = goal;
        }
        return granule.GetExp2();
    }
}
