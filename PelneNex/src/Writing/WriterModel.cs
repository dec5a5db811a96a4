using System.Buffers;
using System.Linq;
using System.Runtime.CompilerServices;
using PelneNex.Common;

namespace PelneNex.Writing;

/// <summary>
/// A user provided attacheched content item. The key must be unique and may match a correspoinding preview property.
/// </summary>
public class WriterAttachedItem
{
    /// <summary>
    /// Construct a WriterAttachedItem from string content.
    /// </summary>
    /// <param name="key">Gets the key of the whole item.</param>
    /// <param name="content">Gets the inline, string content of the item.</param>
    /// <exception cref="ArgumentException">Thrown if the key was whitespace.</exception>
    public WriterAttachedItem(string key, string content)
    {
        // Both constructors reject null, empty or whitespace keys, because the key identifies the
        // item.
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Invalid key.", nameof(key));
        // The content itself is not checked, so null is accepted and then neither content member
        // is set.
        Key = key;
        InlineContent = content;
    }

    /// <summary>
    /// Construct a WriterAttachedItem from packaged content.
    /// </summary>
    /// <param name="key">Gets the key of the whole item.</param>
    /// <param name="type">Gets the common content type name of the item.</param>
    /// <param name="callback">Gets the callback that is run to handle streaming the inline content. The first parameter is
    /// the name of the file, and the second is the stream used to write its contents.</param>
    /// <exception cref="ArgumentException">Thrown if the key was whitespace.</exception>
    public WriterAttachedItem(string key, CommonType type, Action<string, Stream> callback)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Invalid key.", nameof(key));
        // The type and callback are not checked; a null callback leaves the item with neither kind
        // of content.
        Key = key;
        PackagedContentType = type;
        PackagedContentCallback = callback;
    }

    /// <summary>
    /// Gets the key of the whole item.
    /// </summary>
    public readonly string Key;

    /// <summary>
    /// Gets or sets an optional human-readable description to show about the item.
    /// </summary>
    public string? Description;

    /// <summary>
    /// Gets the inline, string content of the item. Only one of InlineContent or PackagedContentCallback should be non-null.
    /// </summary>
    public readonly string? InlineContent;

    /// <summary>
    /// Gets the common content type description to save as package content with. These will be available as links in the item.
    /// </summary>
    public readonly CommonType PackagedContentType;

    /// <summary>
    /// Gets the callback that is run to handle streaming the inline content. The first parameter is
    /// the name of the file, and the second is the stream used to write its contents.
    /// </summary>
    public readonly Action<string, Stream>? PackagedContentCallback;

    /// <summary>
    /// Gets a simple string describing the attached item and its key.
    /// </summary>
    public override string ToString() => $"{nameof(WriterAttachedItem)}: \"{Key}\"";
}

/// <summary>
/// A channel is represented by at least one series. Multiple series present in a channel indicate that the data has multiple
/// representations of the same signal. Each may have different resolutions, bit depths, etc. Channel properties will apply to all
/// representations.
/// </summary>
public class WriterChannel
{
    /// <summary>
    /// Gets the channel's display name. All channels should have a unique name.
    /// </summary>
    public string? Name;

    /// <summary>
    /// Gets the channel's display order when adding viewers later. All channels should have a unique order.
    /// </summary>
    public long Order;

    /// <summary>
    /// Gets the channel's base color as an RGBA hex string.
    /// In xRRGGBB or RRGGBBxx format ('x' is ignored, maximum opacity). Example00: FF000000 is red. Example01: 00FF0000 is red.
    /// </summary>
    public string? Color;

    /// <summary>
    /// Gets the channel's custom display color table: when present will contain 256 entries in RGBA format to use as a lookup table if Color
    /// is not present or is not saturated.
    /// </summary>
    public ulong[]? ColorTable;

    /// <summary>
    /// Gets the channel's windowing minimum range. All series in a channel should use the same units and range.
    /// </summary>
    public double WindowMin;

    /// <summary>
    /// Gets the channel's windowing maximum range. All series in a channel should use the same units and range.
    /// </summary>
    public double WindowMax;

    /// <summary>
    /// Gets the windowing intensity curve nodes as an array of X values. 
    /// Normalized to the range of WindowMin and WindowMax. Defaults to linear interpolation.
    /// </summary>
    public double[]? WindowCurveX;

    /// <summary>
    /// Gets the windowing intensity curve nodes as an array of Y values. 
    /// Must be the same element count as WindowCurveX. X and Y are sorted in increasing X.
    /// Values are normalized in the range [-1.0, 1.0] where 1.0 is maximum saturation, -1.0 is colormap-invert, 0.0 is no contribution.
    /// </summary>
    public double[]? WindowCurveY;

    /// <summary>
    /// Gets the display series for when it is collapsed and thus is showing thumbnails.
    /// </summary>
    public WriterSeries FirstSeries => Levels.FirstOrDefault() ?? new();

    /// <summary>
    /// Gets the Bralelor sample type name for all series.
    /// </summary>
    public CommonType SampleType => FirstSeries.SampleType;

    /// <summary>
    /// Gets the channel's volume dimensions for all series.
    /// </summary>
    public Xyz VolumeBounds => FirstSeries.VolumeBounds;

    /// <summary>
    /// Level details of where each resolution exists in the same global volume: name, voxel size, sample unit, [time point], block size.
    /// The first should be highest-resolution, while later ones are lower-resolution. The level series might have different sample types, 
    /// but should at least have compatible resolutions and be the same overall volume shape.
    /// The first level is shown by default. Use the viewer to select differently.
    /// </summary>
    public WriterSeries[] Levels = Array.Empty<WriterSeries>();

    /// <summary>Creates a new copy of this instance.</summary>
    public WriterChannel DeepCopy()
    {
        // MemberwiseClone copies the field references, so every array is replaced below to keep
        // the copy from sharing state with this instance.
        var result = (WriterChannel)MemberwiseClone();
        result.ColorTable = ColorTable?.Clone() as ulong[];
        result.WindowCurveX = WindowCurveX?.Clone() as double[];
        result.WindowCurveY = WindowCurveY?.Clone() as double[];
        // Each level is copied through WriterSeries.DeepCopy, which replaces only the axis arrays,
        // so a level's Extras array is still shared.
        result.Levels = Levels.Select(i => i.DeepCopy()).ToArray();
        // Extras is declared after this method but is copied here so it is not shared either.
        result.Extras = Extras?.Clone() as string[];
        return result;
    }

    /// <summary>Get a string that shows the channel order and name.</summary>
    public override string ToString() => $"{nameof(WriterChannel)}: Order={Order}, Name=\"{Name ?? ""}\"";

    /// <summary>
    /// User provided TIFF extra tags of this string format: "{Code}:{Base64EncodedData}". For example "65000:AAAA".<br/>
    /// Reserved: 65001 (XML only), 65002 (title), 65003 (label), 65004 (gain), 65008 (flavor id).
    /// </summary>
    public string[]? Extras;
}

/// <summary>
/// A series describes one representation of a channel: its sample type, volume bounds, axes and the layout of the
/// same-sized 3D blocks it is split into to manage memory and file size.
/// </summary>
public class WriterSeries
{
    /// <summary>
    /// Gets the optional Bralelor element sample type name of the original source binary data.
    /// </summary>
    public CommonType SampleType;

    /// <summary>
    /// Gets the distance in microns from the corner edge of corner voxel 0,0,0 (little-endian xyz coordinates) to the opposite edge 
    /// (size of overall element, not size of one chunk), X=width, Y=depth, Z=height. Units are microns.
    /// </summary>
    public Xyz VolumeBounds;

    /// <summary>
    /// Gets the X, Y, Z world coordinates (in microns) corresponding to the global origin.
    /// Declares where the global volume begins in world space; local content may start with a different voxel origin.
    /// </summary>
    public (double x, double y, double z) VolumeAxesStart;
    
    /// <summary>
    /// Gets the X, Y, Z per-axis step sizes in microns.
    /// </summary>
    public (double x, double y, double z) VolumeAxesStep;

    /// <summary>
    /// Gets a set of semantically ordered arrays (info: index in blocks, optionally default).
    /// The axis unit must be a member of the Axis Category.
    /// Length may be zero if there is only one series. 
    /// There is no need to include an axis 5th component (sample size) in an axis tuple, since <see cref="SampleType"/> is a separate property.
    /// </summary>
    public Axis[]? SeriesAxes;

    /// <summary>
    /// Gets a set of semantically ordered arrays (info: index in blocks, optionally default).
    /// The axis unit must be a member of the Axis Category.
    /// Length may be zero if there is only one overlay. 
    /// There is no need to include an axis 5th component (sample size) in an axis tuple, since <see cref="SampleType"/> is a separate property.
    /// </summary>
    public Axis[]? OverlayAxes;

    /// <summary>
    /// Gets <see cref="SeriesAxes"/> such that if it was empty or null it will instead have a single Time axis of length one.
    /// </summary>
    public Axis[] SeriesAxesOrDefault => (SeriesAxes is null or { Length: 0 }) ? new Axis[] { new(AxisCategory.T, 1) } : SeriesAxes;

    /// <summary>
    /// Gets the total length of the series: the product of the lengths of each series axis, or one if there are none.
    /// </summary>
    public long Length => Axis.ProductOrOne(SeriesAxes);

    /// <summary>
    /// Resolution of each X, Y, Z dimension of blocks in grid. Not representing the number of samplings, but rather the number of 
    /// <see cref="Block"/> sized chunks. This is XYZ of the visible part that the user sees.
    /// </summary>
    public Xyz Grid => VolumeBounds.DivUp(Block.GetMax(Xyz.Unit));

    /// <summary>
    /// XYZ of the formatted size in voxels (above the minimum width) in finest resolution including padding and pyramiding.
    /// </summary>
    public Xyz FormattedSize => Block * Grid;

    /// <summary>
    /// Total number of blocks in the 3D grid per time point. This is XYZ.
    /// </summary>
    public long BlockCount => Grid.XYZ;

    /// <summary>
    /// Block axes as an array of tuples.
    /// Example axes: ((c=#),(f=#,2),...).
    /// The C order of the above is (c=0,f=0),(c=1,f=0),...,(c=#,f=0),(c=0,f=1),(c=1,f=1),...(c=#,f=1),...
    /// </summary>
    public Axis[]? BlockAxes;

    /// <summary>Gets the XYZ block size of the visible part that the user sees in samples (not voxels).</summary>
    public Xyz Block;

    /// <summary>
    /// Gets the number of bins per sample.
    /// </summary>
    public int BinCount;

    /// <summary>
    /// Gets the number of item bytes per sample per block.
    /// </summary>
    public int SampleBytes => checked(CommonTypeTools.TryGetBitCount(SampleType) + 7) / 8;

    /// <summary>
    /// Gets the number of bytes of all blocks of one volume in raw memory, not compressed.
    /// </summary>
    public long VolumeBytes => checked(BlockCount * BlockBytes);

    /// <summary>
    /// Gets the uncompressed, binary blob block byte width of <see cref="Block"/> and by <see cref="SampleType"/>.
    /// </summary>
    public long BlockBytes => checked(Block.XYZ * SampleBytes);

    /// <summary>
    /// Gets the total bytes of all series together, not compressed.
    /// </summary>
    public double TotalBytes => Length * (double)VolumeBytes;

    /// <summary>
    /// Gets whether the block, the volume bounds and <see cref="FormattedSize"/> meet the format constraints
    /// and <see cref="BlockCount"/> fits in an <see cref="int"/>.
    /// </summary>
    public bool IsFormatValid =>
        Constraints.IsChunkValid(Block, SampleBytes) &&
        Constraints.IsVolumeValid(VolumeBounds) &&
        Constraints.IsVolumeValid(FormattedSize) &&
        BlockCount <= int.MaxValue;

    /// <summary>
    /// Gets whether <see cref="VolumeBounds"/> and <see cref="FormattedSize"/> are equal (no clipping, overdraw is not allowed).
    /// </summary>
    public bool IsContentAligned => FormattedSize == VolumeBounds;

    /// <summary>
    /// Gets whether the series has blocks that allow linear scanning.
    /// </summary>
    public bool IsFormatContinuous => (Block.Y == 1 || Grid.X == 1) && (Block.Z == 1 || Grid.Y == 1);

    /// <summary>
    /// Gets whether <see cref="IsContentAligned"/> and <see cref="IsFormatContinuous"/>.
    /// </summary>
    public bool IsFlatFormat => IsContentAligned && IsFormatContinuous;

    /// <summary>Creates a new copy of this instance.</summary>
    public WriterSeries DeepCopy()
    {
        // Xyz fields and tuples are value types and are copied by MemberwiseClone, but the Extras
        // array is not replaced and stays shared with the source.
        var result = (WriterSeries)MemberwiseClone();
        // Each axis is copied individually so that editing an axis on the copy leaves the source's
        // axes unchanged.
        result.SeriesAxes = SeriesAxes?.Select(i => i.DeepCopy()).ToArray();
        // BlockAxes is not copied here, so the copy keeps a reference to the same array as the
        // source.
        result.OverlayAxes = OverlayAxes?.Select(i => i.DeepCopy()).ToArray();
        return result;
    }

    /// <summary>Get a string that shows the volume bounds and sample type.</summary>
    public override string ToString() => $"{nameof(WriterSeries)}: Bounds={VolumeBounds}, Type=\"{SampleType}\"";

    /// <summary>User provided extra tag that will be associated with all blocks in this series: "Code:..."</summary>
    public string[]? Extras;

    /// <summary>
    /// Checks that the index is not negative and less than the multiples of <see cref="Length"/> and <see cref="BlockCount"/>.
    /// </summary>
    /// <param name="index">The total block index to check.</param>
    /// <param name="paramName">The parameter name to report if the index is out of range.</param>
    /// <exception cref="ArgumentOutOfRangeException">Thrown if the index is out of range.</exception>
    public void CheckTotalBlockIndex(long index, string paramName)
    {
        // The upper bound is the number of blocks per volume times the number of volumes. With
        // Length 3 and BlockCount 8, valid indexes are 0 to 23. The product is not checked for
        // overflow.
        if (index < 0 || index >= Length * BlockCount)
            throw new ArgumentOutOfRangeException(paramName, $"Index {index} is not within the series total count of {Length * BlockCount}.");
    }

    /// <summary>
    /// Reports whether this instance has the same sample type, volume bounds, block and length as <paramref name="other"/>.
    /// </summary>
    /// <param name="other">The instance to compare this instance to.</param>
    /// <returns>
    /// <see langword="true"/> if this instance is aligned with <paramref name="other"/>; otherwise, <see langword="false"/>.
    /// </returns>
    public bool IsAlignedWith(WriterSeries other) =>
        SampleType == other.SampleType &&
        VolumeBounds == other.VolumeBounds &&
        Block == other.Block &&
        Length == other.Length;
}
