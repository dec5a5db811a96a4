using PelneNex.Common;

namespace PelneNex.Reading;

/// <summary>
/// A viewer as read from its "viewer" node: the name, the volume bounds and the channels with the series of each level.
/// </summary>
public class ReaderViewer
{
    public string Name = "";
    public Xyz VolumeBounds;
    public string[] ChannelNames = [];

    /// <summary>
    /// The series of each level of each channel, full resolution first; null where a level has no series.
    /// </summary>
    public ReaderSeries?[][] Channels = [];
}

/// <summary>
/// A series as read from its "series" node: the sample type, the volume and block geometry, and the store map
/// that locates the tables of block offsets, block byte counts and their stats counterparts.
/// </summary>
public class ReaderSeries
{
    public long Id;
    public CommonType SampleType;
    public long SampleBytes;
    public long Length;
    public Xyz VolumeBounds;
    public Xyz Block;

    /// <summary>
    /// Store map columns, one row per store slot. The table addresses are relative to the store content start,
    /// whose negated stream position is <see cref="OffsetOrigin"/>; a negative table address marks an empty slot.
    /// </summary>
    public long[] OffsetsTable = [], ByteCountsTable = [], StatsOffsetsTable = [], StatsByteCountsTable = [], OffsetOrigin = [];

    /// <summary>
    /// First store map row of each volume; the rows of a volume run up to the first row of the next.
    /// </summary>
    public long[] Index = [];

    public FourCC Codec, StatsCodec;

    public Xyz Grid => VolumeBounds.DivUp(Block.GetMax(Xyz.Unit));
    public long BlockCount => Grid.XYZ;
    public long BlockBytes => checked(Block.XYZ * SampleBytes);

    public override string ToString() => $"{nameof(ReaderSeries)}: #{Id} Bounds={VolumeBounds}, Type=\"{SampleType.Format(SampleBytes)}\"";
}
