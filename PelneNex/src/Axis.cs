using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using PelneNex.Common;
using static System.Math;
using static PelneNex.Constants;
using static PelneNex.Constraints;

namespace PelneNex;

/// <summary>
/// Metadata for one axis along which a bundle is sampled. An axis may be as simple as a count, or may define
/// names, units, start, and step for the dominant sampling scheme, specific stored positions, and a named
/// reference to another axis.
/// </summary>
public class Axis
{
    /// <summary> Label used when no label or category is given. </summary>
    public const string DefaultLabel = "Default";

    /// <summary> Display name of the axis. </summary>
    public string? Label;

    /// <summary> Kind of axis. </summary>
    public AxisCategory Category;

    /// <summary> Units of <see cref="Start"/> and <see cref="Step"/>. </summary>
    public string? Units;

    /// <summary> Number of samples along the axis. </summary>
    public long Count;

    /// <summary> Position of the first sample. </summary>
    public double Start;

    /// <summary> Distance between samples. </summary>
    public double Step;

    /// <summary> Explicit sample positions, if any. </summary>
    public double[]? Positions;

    /// <summary> Names of explicit sample positions, if any. </summary>
    public string[]? PositionNames;

    /// <summary> Name of another axis this axis refers to. </summary>
    public string? Reference;

    /// <summary> True when this axis still carries its implicit default metadata. </summary>
    public bool IsDefault =>
        (string.IsNullOrWhiteSpace(Label) || Label == DefaultLabel) &&
        Category == AxisCategory.A &&
        string.IsNullOrWhiteSpace(Units) &&
        Count < 2 && Start == 0 && Step == 0 &&
        (Positions == null || Positions.Length == 0) &&
        (PositionNames == null || PositionNames.Length == 0) &&
        string.IsNullOrWhiteSpace(Reference);

    internal Axis() { }

    /// <summary> Creates a default axis. </summary>
    public Axis(long count, double start, double step) =>
        (Label, Count, Start, Step) = (DefaultLabel, count, start, step);

    /// <summary> Creates an axis from <paramref name="category"/> and the specified <paramref name="count"/>. </summary>
    public Axis(AxisCategory category, long count = 1)
    {
        Label = category == AxisCategory.A ? DefaultLabel : category.ToString();
        Category = category;
        Count = count;
    }

    /// <summary> Creates an axis from the specified <paramref name="label"/> and <paramref name="category"/>. </summary>
    public Axis(string? label, AxisCategory category, long count, string? units = null, double start = 0, double step = 0) =>
        (Label, Category, Count, Units, Start, Step) =
        (category == AxisCategory.A && label == null ? DefaultLabel : label ?? category.ToString(), category, count, units, start, step);

    /// <summary> The position at which this axis ends, i.e. <c>start + step * count</c>. </summary>
    public double Stop => Start + Step * Count;

    /// <summary> Total distance covered: step count times the length between points. </summary>
    /// <remarks> Use <see cref="Stop"/> if you are looking for the ending position relative to a nonzero start. </remarks>
    public double Length => Abs(Step * Count);

    /// <summary> Create a clone with nested values copied. </summary>
    public Axis DeepCopy()
    {
        var copy = (Axis)MemberwiseClone();
        copy.Positions = Positions?.Clone() as double[];
        copy.PositionNames = PositionNames?.Clone() as string[];
        return copy;
    }

    /// <summary> All public fields except <see cref="PositionNames"/> must match for equality. </summary>
    public bool Equals(Axis? other)
    {
        // Like the summary says, PositionNames is left out of the comparison.
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return other.Label          == Label
            && other.Category       == Category
            && other.Units          == Units
            && other.Count          == Count
            && other.Start          == Start
            && other.Step           == Step
            && (other.Positions ?? []).SequenceEqual(Positions ?? [])
            && other.Reference      == Reference;
    }

    /// <inheritdoc/>
    public override bool Equals(object? obj) => Equals(obj as Axis);

    /// <inheritdoc/>
    public override int GetHashCode() =>
        (((((((unchecked(97777 * 97777) + (Label?.GetHashCode() ?? 0)) * 97777 + Category.GetHashCode()) * 97777
            + (Units?.GetHashCode() ?? 0)) * 97777 + Count.GetHashCode()) * 97777 + Start.GetHashCode()) * 97777
            + Step.GetHashCode()) * 97777 + (Positions?.Length.GetHashCode() ?? 0)) * 97777 + (Reference?.GetHashCode() ?? 0);

    /// <inheritdoc/>
    public override string ToString() =>
        $"{Count}x {Label ?? "axis"}{(Units != null ? $" ({Units})" : "")}" +
        $"{(Start > 0 || Step > 0 ? $" from {Start} step {Step}" : "")}" +
        $"{(Positions?.Length>0 ? " [unaligned]" : "")}";

    /// <summary>
    /// Writes the compact axis descriptor as a JSON object. The caller writes the property name.
    /// </summary>
    public void ToJson(Utf8JsonWriter jw)
    {
        jw.WriteStartObject();
        jw.WriteString("label", Label);
        if (Category != AxisCategory.A) jw.WriteString("category", Category.ToString());
        if (!string.IsNullOrWhiteSpace(Units)) jw.WriteString("units", Units);
        jw.WriteNumber("count", Count);
        // Start and Step are written only when at least one of them is nonzero.
        if (Start != 0 || Step != 0)
        {
            jw.WriteNumber("start", Start);
            jw.WriteNumber("step", Step);
        }
        if (!string.IsNullOrWhiteSpace(Reference)) jw.WriteString("reference", Reference);
        jw.WriteEndObject();
    }

    /// <summary> Normalizes a position relative to this axis. This is not rounded or truncated. </summary>
    public double GetStepPos(double val) => (val - Start) / Step;

    /// <summary> Converts a position to the truncated integer index. </summary>
    public int GetStepIndex(double val) => (int)GetStepPos(val);

    /// <summary> Multiplies counts for many axes, treating counts below 1 as 1 and returning 1 for null or empty sets. </summary>
    public static long ProductOrOne(IEnumerable<Axis>? axes)
    {
        long total = 1;
        foreach (var axis in axes ?? Array.Empty<Axis>())
            total = checked(total * Max(axis.Count, 1));
        return total;
    }
}

/// <summary> Single-pass summary statistics for one data block. </summary>
public class BlockStats
{
    /// <summary> Number of samples covered by these statistics. </summary>
    public double Count;

    /// <summary> Mean of all values. </summary>
    public double Mean;

    /// <summary> Difference between <see cref="Max"/> and <see cref="Min"/>. </summary>
    public double Range => Max - Min;

    /// <summary> Sum of all values, computed as <c>Mean * Count</c>. </summary>
    public double Sum => Mean * Count;

    /// <summary> Sum of squared deviations from the mean. This is not the mean absolute deviation. </summary>
    public double M2 => Variance * Count;

    /// <summary> Population standard deviation, or zero for fewer than two samples. </summary>
    public double StdDev => Count >= 2 ? Sqrt(Variance) : 0;

    /// <summary> Coefficient of variation: <c>StdDev / Mean</c>. Zero for fewer than two samples; infinite or NaN when mean is zero. </summary>
    public double CV => Count >= 2 ? StdDev / Mean : 0;

    /// <summary> Minimum sample value; positive infinity when empty. </summary>
    public double Min = double.PositiveInfinity;

    /// <summary> Maximum sample value; negative infinity when empty. </summary>
    public double Max = double.NegativeInfinity;

    /// <summary> Population variance: M2 / Count. </summary>
    public double Variance;

    /// <summary> Histogram bin width. </summary>
    public double BinStep = 1;

    /// <summary> Lowest represented bin edge. </summary>
    public double BinStart;

    /// <summary> Histogram tally for each represented bin. </summary>
    public long[] Histogram = [];

    /// <summary> Default lower and upper limits for the histogram bin count. </summary>
    public const int BinCountMinimum = 256, BinCountMaximum = 65536;
    
    /// <summary> True when the block is empty or valid. </summary>
    public bool IsValidOrEmpty => Count == 0 || IsValid;

    /// <summary> True when these stats are not NaN, negative or too large. </summary>
    public bool IsValid => Count > 0 && Count <= long.MaxValue
        && Max >= Min && Mean >= Min && Mean <= Max
        && Variance >= 0 && !double.IsNaN(BinStart) && BinStep > 0 && Histogram != null;

    /// <summary> True when the above applies, the count matches, and the histogram tally matches the count. </summary>
    /// <param name="expectedCount"> Count of data in the block must match what they describe. </param>
    public bool IsValidWith(double expectedCount) => IsValid && Count == expectedCount && Histogram != null
        && Histogram.All(h => h >= 0) && Histogram.Sum() == expectedCount;

    /// <summary> True if the histogram domain covers every typed integer value for <paramref name="type"/>. </summary>
    /// <remarks> Non-zero start or step can still yield a lossless histogram if it is a positionally-shifted version of the type. </remarks>
    public bool IsLossless(CommonType type) =>
        type.TryDecodeBits(out var bits, out var isFloat) && !isFloat && bits <= 16
            && BinStep == 1 && BinStart <= 0 && (BinStart + Histogram.Length) >= (1 << bits);

    /// <summary> Creates an empty block. </summary>
    public BlockStats() { }

    /// <summary> Computes Count, Min, Max, and Histogram for the block. </summary>
    /// <param name="binCount"> Total histogram bins. </param>
    /// <param name="baseStep"> Minimum bin step; 0 when unknown. </param>
    public BlockStats(ReadOnlySpan<double> data, int binCount, double baseStep)
    {
        // The histogram bounds depend on Min and Max, so the statistics pass has to run over all
        // of the data before the binning is chosen.
        IncrementStats(data);
        var bounds = GetBinning(binCount, baseStep, Min, Max);
        // The histogram is allocated before it is filled because IncrementHistogram writes into it
        // by index.
        InitHistogram(bounds);
        IncrementHistogram(data, bounds);
    }

    /// <summary> Computes Count, Min, Max, and Histogram for the block. </summary>
    /// <param name="bins"> Bin settings, as if generated by <see cref="GetBinning"/> to hold values in <paramref name="data"/>. </param>
    public BlockStats(ReadOnlySpan<double> data, Axis bins)
    {
        // Here the caller's bins are used as given. A value outside them makes IncrementHistogram
        // index past the array and throw.
        IncrementStats(data);
        InitHistogram(bins);
        IncrementHistogram(data, bins);
    }

    /// <summary> Creates a copy with a detached <see cref="Histogram"/>. </summary>
    public BlockStats Clone()
    {
        // MemberwiseClone shares the Histogram array, so it is replaced with a copy. Without this,
        // changes to the clone would also change the source.
        var copy = (BlockStats)MemberwiseClone();
        copy.Histogram = (long[])copy.Histogram.Clone();
        return copy;
    }

    /// <inheritdoc/>
    public override string ToString() => Count == 0 ? "[empty]" :
        $"{Count:N0} samples: {Min:F4}..{Max:F4}, M1={Mean:F4}, CV={CV:F4}, bins={Histogram?.Length}";

    /// <summary> Computes the index into <see cref="Histogram"/>. Values should be within <see cref="Min"/> and <see cref="Max"/>. </summary>
    public int GetIndex(double val) => (int)((val - BinStart) / BinStep);

    /// <summary> Converts the raw <paramref name="index"/> to the <see cref="double"/> midpoint of the respective bin. </summary>
    double GetBinRep(int index) => Math.Clamp(Math.FusedMultiplyAdd(index + 0.5, BinStep, BinStart), Min, Max);

    /// <summary> Gets the allocation size. </summary>
    public static int GetSerializedSize(int binCount) => (6 + binCount) * 8;

    /// <summary> Serializes <see cref="Min"/>, <see cref="Max"/>, <see cref="Mean"/>, <see cref="Variance"/>, <see cref="BinStart"/>, <see cref="BinStep"/>, and <see cref="Histogram"/>. </summary>
    public byte[] Serialize()
    {
        // The buffer is sized exactly. For 256 bins it is (6 + 256) * 8 = 2096 bytes.
        byte[] buffer = new byte[GetSerializedSize(Histogram.Length)];
        Serialize(buffer);
        return buffer;
    }

    /// <summary> Serializes <see cref="Min"/>, <see cref="Max"/>, <see cref="Mean"/>, <see cref="Variance"/>, <see cref="BinStart"/>, <see cref="BinStep"/>, and <see cref="Histogram"/>. </summary>
    public int Serialize(byte[] buffer)
    {
        // The buffer must hold at least GetSerializedSize(Histogram.Length) bytes. The stream
        // wraps the caller's array, and the writer is left open so nothing else is released with
        // it.
        BinaryWriter w = new(new MemoryStream(buffer), System.Text.Encoding.UTF8, true);
        w.Write(Min);
        w.Write(Max);
        w.Write(Mean);
        w.Write(Variance);
        w.Write(BinStart);
        w.Write(BinStep);
        // The histogram is written as raw long bytes in machine byte order. Deserialize reads it
        // back the same way.
        if (Histogram?.Length > 0) w.BaseStream.Write(MemoryMarshal.AsBytes(Histogram.AsSpan()));
        // The return value is the number of bytes written, which is 48 plus 8 per bin.
        return (int)w.BaseStream.Position;
    }

    /// <summary> Deserializes <see cref="Min"/>, <see cref="Max"/>, <see cref="Mean"/>, <see cref="Variance"/>, <see cref="BinStart"/>, <see cref="BinStep"/>, and <see cref="Histogram"/>. </summary>
    public void Deserialize(byte[] buffer, double count)
    {
        Count = count;
        // The six header doubles are read at offsets 0 to 40 in the same order Serialize writes
        // them. The count is not stored, so the caller must supply it.
        Min = BitConverter.ToDouble(buffer, 0);
        Max = BitConverter.ToDouble(buffer, 8);
        Mean = BitConverter.ToDouble(buffer, 16);
        Variance = BitConverter.ToDouble(buffer, 24);
        BinStart = BitConverter.ToDouble(buffer, 32);
        BinStep = BitConverter.ToDouble(buffer, 40);
        // The bin count comes from the buffer length. A 2096-byte buffer gives 2096 / 8 - 6 = 256
        // bins, so the length must be at least 48 and a multiple of 8.
        Histogram = new long[buffer.Length / 8 - 6];
        buffer.AsSpan(6 * 8, Histogram.Length * 8).CopyTo(MemoryMarshal.AsBytes(Histogram.AsSpan()));
    }

    /// <summary>
    /// Adds the values in <paramref name="data"/> to the running count, bounds, mean, and variance.
    /// </summary>
    public void IncrementStats(ReadOnlySpan<double> data)
    {
        // This is a running update of the mean and variance. The variance is turned back into a
        // sum of squared deviations so new values can be added to it. For data {2, 4} starting
        // empty, the mean goes 2 then 3, the sum goes 0 then 2, and Variance = 2 / 2 = 1.
        var m2 = Variance * Count;
        for (int i = 0; i < data.Length; i++)
        {
            var delta = data[i] - Mean;
            Min = Math.Min(Min, data[i]);
            Max = Math.Max(Max, data[i]);
            // The divisor counts the samples seen so far, including this one. It has to be used
            // before Count is updated below.
            Mean += delta / (Count + i + 1);
            m2 += delta * (data[i] - Mean);
        }
        Count += data.Length;
        // For an empty span on an empty block this is 0 / 0, so Variance becomes NaN.
        Variance = m2 / Count;
    }

    /// <summary>Creates an empty histogram using the bounds as pre-determined dimensions.</summary>
    public void InitHistogram(Axis bins)
    {
        Histogram = new long[bins.Count];
        BinStart = bins.Start;
        BinStep = bins.Step;
    }

    /// <summary>Adds data values to a previously-created histogram.</summary>
    public void IncrementHistogram(ReadOnlySpan<double> data, Axis bins)
    {
        // An empty histogram means binning was skipped, for example when there were no bins or the
        // bounds were not finite. In that case no tallies are kept.
        if (Histogram.Length > 0)
        {
            for (int i = 0; i < data.Length; i++)
                ++Histogram[bins.GetStepIndex(data[i])];
        }
    }

    /// <summary> Gets bounds that align data attributes relative to powers of 2, in signed values, 0, etc. </summary>
    /// <param name="baseStep"> Minimum bin step; 0 when unknown. </param>
    public static Axis GetBinning(int binCount, double baseStep, double min, double max)
    {
        // A bin count of zero or less, or bounds that are not finite (as in an empty block), gives
        // an empty default axis. Callers then get a zero-length histogram.
        if (binCount <= 0 || !double.IsFinite(min) || !double.IsFinite(max)) return new();
        var range = Math.Max(Abs(min), Abs(max));
        var step = (max - min) / binCount;
        // The step is raised to the largest of three floors: the caller's base step, a millionth
        // of the largest magnitude, and 1 / binCount². This keeps bins from becoming too fine to
        // be useful.
        if (step < baseStep) step = baseStep;
        if (step < range / 1_000_000) step = range / 1_000_000;
        if (step < 1d / (binCount * binCount)) step = 1d / (binCount * binCount);
        // Steps below 1 become one over a power of 2, and steps of 1 or more become a power of 2.
        // Bin edges then fall on exact binary fractions.
        step = step < 1
            ? 1 / ((long)Floor(1 / step)).RoundDownToPowerOf2()
            : ((long)Ceiling(step)).RoundUpToPowerOf2();
        // If max lands exactly on a bin edge, it is pushed up one step so that max gets its own
        // bin instead of indexing one past the end. For 256 bins over 0..1000, the step is 4, 1000
        // / 4 = 250 exactly, and max becomes 1004.
        if (double.IsInteger(max / step)) max += step;

        // Data rarely aligns with power-of-2 boundaries. Keep the power-of-2 bin size,
        // but move the start toward the observed range when the fixed bin count leaves space.
        var start = Floor(min / step) * step;
        var stop = Ceiling(max / step) * step;
        // This is the spare width the fixed bin count leaves beyond the aligned range. In the
        // 0..1000 example it is 256 * 4 - 1004 = 20.
        var adjust = binCount * step - (stop - start);

        // If the aligned range does not fit in binCount bins, the step is doubled once and the
        // edges are realigned.
        if (adjust < 0)
        {
            step *= 2;
            start = Floor(min / step) * step;
            stop = Ceiling(max / step) * step;
            adjust = binCount * step - (stop - start);
        }

        // When the range crosses zero, the spare width goes to the shorter side first. This makes
        // the bins closer to symmetric around zero, and any remainder is split in half.
        if (start < 0 && stop > 0)
        {
            range = Math.Max(-start, stop);
            var endgap = range - Math.Min(-start, stop);
            if (stop == range) start -= Math.Min(adjust, endgap);
            if (adjust > endgap) start -= Floor(0.5 * (adjust - endgap) / step) * step;
        }
        else if (start >= 0)
        {
            var endgap = ((long)stop).RoundUpToPowerOf2() - stop;
            if (endgap > 0 && endgap <= adjust) adjust -= endgap;
            // For non-negative data the start moves down by the spare width but never below zero.
            start -= Math.Min(adjust, start);
        }
        else if (adjust > -stop)
        {
            // For all-negative data the start shifts down so the bins end near zero.
            start -= adjust + stop;
        }

        return new(null, AxisCategory.A, binCount, null, start, step);
    }

    /// <summary>
    /// Gets the histogram bin count for an already-represented integer sample size.
    /// </summary>
    public static int GetBinCount(long bits, int minBinCount, int maxBinCount)
        => int.Clamp(1 << int.Clamp((int)bits, 1, 16), minBinCount, maxBinCount);

    /// <summary>Join two statistics sets (i.e. useful for joining chunked slice data), reflowing bin data.</summary>
    public static BlockStats Combine(BlockStats a, BlockStats b)
    {
        // If either side is empty, the result is a copy of the other, or a new empty block if both
        // are empty. The shared formulas below would divide by counts that include zero.
        if (a.Count < 1 || b.Count < 1)
        {
            if (!(a.Count > 0)) return !(b.Count > 0) ? new() : b.Clone();
            return a.Clone();
        }

        var count = a.Count + b.Count;
        var diffM1 = b.Mean - a.Mean;
        var outSet = new BlockStats
        {
            Count = count,
            Min = Math.Min(a.Min, b.Min),
            Max = Math.Max(a.Max, b.Max),
            Mean = (a.Sum + b.Sum) / count,
            Variance = (a.M2 + b.M2 + diffM1 * diffM1 * a.Count * b.Count / count) / count
        };

        // The merged histogram uses the smaller bin count and the coarser step, so it is no finer
        // than either input.
        var bins = GetBinning(Math.Min(a.Histogram.Length, b.Histogram.Length), Math.Max(a.BinStep, b.BinStep), outSet.Min, outSet.Max);
        outSet.BinStart = bins.Start;
        outSet.BinStep = bins.Step;
        outSet.Histogram = new long[bins.Count];
        if (outSet.Histogram.Length == 0) return outSet;

        var aStart = a.GetIndex(a.Min);
        var aEnd = a.GetIndex(a.Max) + 1;
        // Each source bin is moved to the output bin that holds its midpoint, clamped to that
        // source's Min and Max. Only bins between the source's Min and Max are visited.
        for (int i = aStart; i < aEnd; i++) outSet.Histogram[outSet.GetIndex(Math.Clamp(a.GetBinRep(i), a.Min, a.Max))] += a.Histogram[i];

        var bStart = b.GetIndex(b.Min);
        var bEnd = b.GetIndex(b.Max) + 1;
        for (int i = bStart; i < bEnd; i++) outSet.Histogram[outSet.GetIndex(Math.Clamp(b.GetBinRep(i), b.Min, b.Max))] += b.Histogram[i];
        return outSet;
    }

    public static BlockStats GetConstant(double value, double count, int binCount, double baseStep)
    {
        var outSet = new BlockStats { Count = count, Min = value, Max = value, Mean = value, Variance = 0, Histogram = new long[binCount] };
        // A non-negative integer constant below the bin count is counted in its own unit-width bin
        // starting at 0.
        if (value >= 0 && value < binCount && double.IsInteger(value))
        {
            outSet.BinStart = 0;
            outSet.BinStep = 1;
            outSet.Histogram[(int)value] = (long)count;
        }
        else
        {
            // Other constants use the general binning with min equal to max. The max-on-edge bump
            // in GetBinning keeps the value inside the bins.
            var bins = GetBinning(binCount, baseStep, value, value);
            outSet.BinStart = bins.Start;
            outSet.BinStep = bins.Step;
            outSet.Histogram[bins.GetStepIndex(value)] = (long)count;
        }

        return outSet;
    }
}
