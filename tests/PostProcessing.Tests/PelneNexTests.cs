/*
 * Tests the PelneNex archive writers and reader directly. WriteAll writes a fixed two-channel
 * viewer block by block with stats for each block. AssertReadBack then reopens the file through
 * ArchiveReader, and AssertTiffPages through LibTiff, comparing each block with GetVoxels. Voxel
 * values encode series id, block index and a version, so a block read from the wrong slot, or an
 * older copy of a rewritten block, fails. Later tests cover out-of-order calls and mismatched data
 * in the writers, JSON range parsing, sample type parsing, chunk sizing and streams that hand out
 * few bytes per read.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;
using Tiff = BitMiracle.LibTiff.Classic.Tiff;
using PelneNex;
using PelneNex.Common;
using PelneNex.Reading;
using PelneNex.Writing;
using Xunit;

namespace PostProcessing.Tests;

/// <summary>
/// xUnit makes a new instance for each test, so each test gets its own temporary directory.
/// </summary>
public sealed class PelneNexTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pelnenex").FullName;

    /// <summary>
    /// Removes the directory and everything written into it.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    #region Helpers

    /// <summary>
    /// Two u16 channels, each with a full level of 8x8x2 voxels in 4x4x1 blocks and a pyramid level of 4x4x2,
    /// over two time points 1.5 s apart.
    /// </summary>
    private static WriterViewer GetViewer() => new()
    {
        Name = "viewer",
        Channels = [.. Enumerable.Range(0, 2).Select(c => new WriterChannel { Name = $"ch{c}", Levels = [GetSeries(new(8, 8, 2)), GetSeries(new(4, 4, 2))] })],
    };

    /// <summary>
    /// An 8x8x2 level in 4x4x1 blocks has 2 x 2 x 2 = 8 blocks per time point, and over 2 time
    /// points 16 in all; the 4x4x2 level has 1 x 1 x 2 = 2 per time point.
    /// </summary>
    private static WriterSeries GetSeries(Xyz bounds) => new()
    {
        SampleType = CommonType.UInt16,
        VolumeBounds = bounds,
        Block = new(4, 4, 1),
        BinCount = 256,
        SeriesAxes = [new Axis("t", AxisCategory.T, 2, "s", 0, 1.5)],
    };

    /// <summary> The voxels of one block, values that tell series, block and version apart. </summary>
    private static byte[] GetVoxels(long seriesId, long block, int version = 0) =>
        MemoryMarshal.AsBytes(Enumerable.Range(0, 16).Select(i => (ushort)(version * 30000 + seriesId * 1000 + block * 20 + i)).ToArray().AsSpan()).ToArray();

    /// <summary>
    /// Expected stats for a block's 16 u16 values, with 256 bins as in the series.
    /// </summary>
    private static BlockStats GetStats(byte[] voxels) =>
        new(MemoryMarshal.Cast<byte, ushort>(voxels).ToArray().Select(i => (double)i).ToArray(), 256, 1);

    /// <summary> Every block of every series of the viewer, with its series id and total block index. </summary>
    private static IEnumerable<(long Id, long Block)> GetBlocks(IWriterViewerContext cx) =>
        from c in Enumerable.Range(0, cx.Viewer.Channels.Length)
        from l in Enumerable.Range(0, cx.Viewer.Channels[c].Levels.Length)
        let s = cx.Viewer.Channels[c].Levels[l]
        from b in Enumerable.Range(0, (int)(s.Length * s.BlockCount))
        select (cx.GetSeriesId(c, l), (long)b);

    /// <summary> Starts the archive with the extras given, writes every block with its stats and flushes. </summary>
    private static IWriterViewerContext WriteAll(IArchiveWriter writer, string[]? extras = null)
    {
        // The name given here is checked in the root JSON on read-back.
        writer.StartArchive("archive", extras);
        var cx = writer.AddViewer(GetViewer(), 0, 0);
        foreach (var (id, block) in GetBlocks(cx))
        {
            // Series 3, block 5, version 0 gives 3000 + 100 + i for i = 0 to 15; version 1 adds
            // 30000.
            var voxels = GetVoxels(id, block);
            writer.WriteBlock(id, block, voxels, false, GetStats(voxels).Serialize(), false);
        }
        // A flush after a full write must succeed.
        Assert.True(writer.TryFlush());
        return cx;
    }

    /// <summary>
    /// Reads the archive back and checks the viewer, every block and its stats, that the written index is used, and that
    /// each series' JSON names its package parent (the viewer, or the pyramid group of a reduced level).
    /// </summary>
    private static void AssertReadBack(string path, FourCC codec, Func<long, long, int>? version = null)
    {
        using var reader = new ArchiveReader(File.OpenRead(path), true);
        Assert.Equal(Constants.CurrentVersion, reader.GetVersion());
        using (var stream = File.OpenRead(path))
        {
            // The index is read from a separate stream and must parse without an error or
            // warnings.
            var (_, error, warnings) = ReaderTools.GetArchiveIndex(stream);
            Assert.Null(error);
            Assert.Empty(warnings);
        }
        var root = reader.GetRoot();
        using (var json = reader.ReadJson(root))
            Assert.Equal("archive", json.GetString(Keys.Name));
        var viewer = reader.ReadViewer(root.Children.Single(i => i.ContentType == (ushort)PackageType.Viewer));
        Assert.Equal(("viewer", new Xyz(8, 8, 2)), (viewer.Name, viewer.VolumeBounds));
        Assert.Equal(["ch0", "ch1"], viewer.ChannelNames);
        Assert.Equal([new Xyz(8, 8, 2), new Xyz(4, 4, 2)], viewer.Channels[1].Select(i => i!.VolumeBounds));
        // 32 bytes: 16 u16 voxels, one 4x4x1 block.
        var buffer = new byte[32];
        foreach (var series in viewer.Channels.SelectMany(i => i))
        {
            // Every series has length 2, one per time point, and the codec expected of its writer.
            Assert.Equal((CommonType.UInt16, 2L, codec), (series!.SampleType, series.Length, series.Codec));
            // Length times BlockCount gives every block of every time point.
            for (var block = 0; block < series.Length * series.BlockCount; block++)
            {
                var voxels = GetVoxels(series.Id, block, version?.Invoke(series.Id, block) ?? 0);
                reader.ReadBlock(series, block, buffer);
                Assert.Equal(voxels, buffer);
                var (expected, stats) = (GetStats(voxels), reader.ReadStats(series, block));
                Assert.Equal((expected.Count, expected.Min, expected.Max, expected.Mean, expected.Variance), (stats.Count, stats.Min, stats.Max, stats.Mean, stats.Variance));
                Assert.Equal(expected.Histogram, stats.Histogram);
            }
        }
        // Flattens the package tree, each package before its children.
        IEnumerable<ReaderPackage> All(ReaderPackage package) => package.Children.SelectMany(All).Prepend(package);
        foreach (var series in All(root).Where(i => i.ContentType == (ushort)PackageType.Series))
            using (var json = reader.ReadJson(series))
                Assert.Equal(series.Parent.Identifier, json.GetInteger(Keys.Parent));
    }

    #endregion

    #region Jobs

    [Fact]
    public void IncrementalArchiveWriter_ZstdArchive_ReadsBackWithArchiveReader()
    {
        var path = Path.Combine(_dir, "incremental.tif");
        // Compression level 1 for both voxels and stats, so the series report the ZSTD codec.
        using (var writer = new IncrementalArchiveWriter(File.Create(path), true) { VoxelsCompression = 1, StatsCompression = 1 })
            WriteAll(writer);
        AssertReadBack(path, Constants.ZSTD);
    }

    [Fact]
    public void IncrementalArchiveWriter_HistoryUnderFinnishCulture_TimeInTheFileFormat()
    {
        var path = Path.Combine(_dir, "history.tif");
        var culture = CultureInfo.CurrentCulture;
        // Switches to a culture whose time separator is not a colon, so culture-dependent
        // formatting would show up.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("fi-FI");
        try
        {
            using var writer = new IncrementalArchiveWriter(File.Create(path), true);
            WriteAll(writer, [WriterTools.FormatCreationHistoryForExtras("tests", Guid.NewGuid())]);
        }
        finally { CultureInfo.CurrentCulture = culture; }

        // Finnish writes 21.06.23, not 21:06:23; the file format has ':' and the Gregorian year.
        using var reader = new ArchiveReader(File.OpenRead(path), true);
        using var json = reader.ReadJson(reader.GetRoot());
        // Parsed with the invariant culture in the fixed file format; a culture-formatted time
        // would fail here.
        var time = DateTime.ParseExact(json.GetObjectArray("history")[0].GetString("time"), "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        // The written time must fall within a minute before now.
        Assert.InRange(DateTime.UtcNow - time, TimeSpan.Zero, TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void FixedSizeArchiveWriter_Archive_ReadsBackWithArchiveReader()
    {
        var path = Path.Combine(_dir, "fixed.tif");
        using (var writer = new FixedSizeArchiveWriter(File.Create(path), true))
            WriteAll(writer);
        // The fixed-size writer stores blocks uncompressed, so no codec is set.
        AssertReadBack(path, FourCC.Empty);
    }

    [Fact]
    public void TiffSoftwareAscii_ArchiveOpensAsBigTiff_WithAPagePerChannelTimeAndPlane()
    {
        var path = Path.Combine(_dir, "tiff.tif");
        IWriterViewerContext cx;
        // The value given becomes the TIFF software tag.
        using (var writer = new FixedSizeArchiveWriter(File.Create(path), true) { TiffSoftwareAscii = "tests" })
            cx = WriteAll(writer);
        // No block has been rewritten, so every version is 0.
        AssertTiffPages(path, cx, (_, _) => 0);
    }

    /// <summary>
    /// Full-resolution pages run channel, time point, plane; each holds four 4x4 tiles. The first page's
    /// sub-directory is the pyramid level's page of channel 0 at time point 0.
    /// </summary>
    private static void AssertTiffPages(string path, IWriterViewerContext cx, Func<long, long, int> version)
    {
        using var tiff = Tiff.Open(path, "r");
        // 2 channels x 2 time points x 2 planes = 8 full-resolution pages.
        Assert.Equal(8, tiff.NumberOfDirectories());
        Assert.Equal("tests", tiff.GetField(TiffTag.SOFTWARE)[0].ToString());
        Assert.Contains("TimeIncrement=\"1.5\"", tiff.GetField(TiffTag.IMAGEDESCRIPTION)[0].ToString());
        var tile = new byte[32];
        for (short page = 0; page < 8; page++)
        {
            tiff.SetDirectory(page);
            // Four pages per channel, so page / 4 is the channel.
            var id = cx.GetSeriesId(page / 4, 0);
            for (var t = 0; t < 4; t++)
            {
                // Each page holds 4 tiles, so page 5 (channel 1, second page), tile 2 is block 1 x
                // 4 + 2 = 6.
                long block = page % 4 * 4 + t;
                // Raw tiles are read whole and uncompressed: 32 bytes each.
                Assert.Equal(32, tiff.ReadRawTile(t, tile, 0, tile.Length));
                Assert.Equal(GetVoxels(id, block, version(id, block)), tile);
            }
        }
        tiff.SetDirectory(0);
        var subIfds = tiff.GetField(TiffTag.SUBIFD);
        // Moves to the pyramid page through the first page's sub-directory offset.
        Assert.True(tiff.SetSubDirectory(subIfds[1].TolongArray()[0]));
        Assert.Equal(32, tiff.ReadRawTile(0, tile, 0, tile.Length));
        Assert.Equal(GetVoxels(cx.GetSeriesId(0, 1), 0), tile);
    }

    [Fact]
    public void CommonTypeTools_SampleTypesRoundTrip_FindChunkPicksABlock_MalformedTypesAreRefused()
    {
        // u16 means 2 bytes per sample, 16 bits, not floating point.
        Assert.True(CommonTypeTools.TryParseSampleType("u16", out var code, out var bytes));
        Assert.Equal((CommonType.UInt16, 2L, 16, false), (code, bytes, code.TryGetBitCount(), code.IsFloat()));
        // Each valid type must format back to the same text.
        foreach (var text in new[] { "u1", "u12", "u64", "i8", "f32", "b4096", "f32,f32", "i64,i64,i64" })
            Assert.Equal(text, CommonTypeTools.ParseSampleType(text).Format());
        Assert.Equal(CommonType.UInt16, CommonTypeTools.EncodeBits(16, false));
        // Each of these is rejected as Invalid.
        foreach (var text in new[] { "", "q16", "u", "u16,u16", "i12", "f2048", "u4096" })
            Assert.Equal(CommonType.Invalid, CommonTypeTools.ParseSampleType(text));

        // A plane of 2048x2048 u16 is 8 MiB, within the chunk byte limits, so a whole plane is one chunk.
        Assert.Equal(new Xyz(2048, 2048, 1), Constraints.FindChunk(new(2048, 2048, 100), 2, true));
        // Too wide for flat mode: a block of power-of-2 sides near the sample target.
        var block = Constraints.FindChunk(new(8192, 8192, 300), 2, true);
        Assert.Equal(Constraints.ChunkSamplesTarget, block.XYZ);
        Assert.True(System.Numerics.BitOperations.IsPow2(block.X) && System.Numerics.BitOperations.IsPow2(block.Z));
        // A volume with a zero side gets a unit chunk.
        Assert.Equal(Xyz.Unit, Constraints.FindChunk(new(0, 10, 10), 2, true));
    }

    #endregion

    #region Rules and error paths

    [Fact]
    public void IncrementalArchiveWriter_RewrittenBlockInALaterStore_WinsInReaderAndTiff()
    {
        var path = Path.Combine(_dir, "rolling.tif");
        IWriterViewerContext cx;
        long rewritten;
        // A small maximum store size makes the writer spread the blocks over several stores.
        using (var writer = new IncrementalArchiveWriter(File.Create(path), true) { MaxStoreSize = 5000, TiffSoftwareAscii = "tests" })
        {
            cx = WriteAll(writer);
            // After a flush the stores are closed, so the rewrite goes to a new store for volume 0.
            rewritten = cx.GetSeriesId(0, 0);
            // Version 1 sets this block apart from its first copy.
            var voxels = GetVoxels(rewritten, 1, 1);
            writer.WriteBlock(rewritten, 1, voxels, false, GetStats(voxels).Serialize(), false);
        }
        int Version(long id, long block) => id == rewritten && block == 1 ? 1 : 0;
        // The reader must return the rewritten copy.
        AssertReadBack(path, FourCC.Empty, Version);
        // The TIFF pages must also show the rewritten copy.
        AssertTiffPages(path, cx, Version);
    }

    [Fact]
    public void ArchiveWriters_RefuseOutOfOrderCallsAndMismatchedData()
    {
        // The writer runs over a memory stream, so no file is needed.
        using var fixedWriter = new FixedSizeArchiveWriter(new MemoryStream(), true);
        var cx = WriteAll(fixedWriter);
        // An archive can be started only once.
        Assert.Throws<InvalidOperationException>(() => fixedWriter.StartArchive("again", null));
        var id = cx.GetSeriesId(0, 0);
        // Fixed slots hold only uncompressed blocks of the exact size.
        Assert.Throws<NotSupportedException>(() => fixedWriter.WriteBlock(id, 0, new byte[32], true, [], false));
        // 30 bytes instead of the block's 32 is refused.
        Assert.Throws<ArgumentException>(() => fixedWriter.WriteBlock(id, 0, new byte[30], false, [], false));
        // Level 0 has 16 blocks, numbered 0 to 15, so 16 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => fixedWriter.WriteBlock(id, 16, new byte[32], false, [], false));
        var resized = GetViewer();
        resized.Channels[1].Levels[0].VolumeBounds = new(8, 8, 4);
        // Changing a level's bounds is refused by the fixed-size writer.
        Assert.Throws<ArgumentException>(() => fixedWriter.UpdateViewer(cx, resized));

        using var incremental = new IncrementalArchiveWriter(new MemoryStream(), true);
        // Nothing has been started, so there is nothing to flush.
        Assert.False(incremental.TryFlush());
        cx = WriteAll(incremental);
        var fewer = GetViewer();
        fewer.Channels = fewer.Channels[..1];
        // Dropping a channel is refused.
        Assert.Throws<ArgumentException>(() => incremental.UpdateViewer(cx, fewer));
        var invalid = GetViewer();
        invalid.Channels[0].Levels[0].Block = Xyz.Zero;
        // A zero-sized block is refused.
        Assert.Throws<ArgumentException>(() => incremental.AddViewer(invalid));
    }

    [Fact]
    public void ReaderJsonObject_ExpandsRangesAndBroadcastsSingleValues_RefusesMalformedRanges()
    {
        using var json = new ReaderJsonObject("""{ "index range expression": "2..4", "Offsets_Table": [7], "bad range expression": "5..9,1..2" }""", _ => []);
        // A range expression "2..4" expands to 2, 3 and 4, both ends included.
        Assert.Equal([2L, 3, 4], json.GetIntegerArray(Keys.Index));
        // A single value is repeated to the requested count of 3.
        Assert.Equal([7L, 7, 7], json.GetIntegerArray(Keys.OffsetsTable, null, 3));
        // The suffix " range expression" is dropped and underscores read as spaces.
        Assert.Equal(["index", "Offsets Table", "bad"], json.GetProperties());
        // A comma-separated list of ranges is refused.
        Assert.Throws<FormatException>(() => json.GetIntegerArray("bad"));
    }

    /// <summary> The file's bytes, handed out at most 7 at a time, as a pipe or network stream may. </summary>
    private sealed class TrickleStream(byte[] bytes) : MemoryStream(bytes)
    {
        /// <summary>
        /// Caps each read at 7 bytes; only the span overload is overridden.
        /// </summary>
        public override int Read(Span<byte> buffer) => base.Read(buffer[..Math.Min(buffer.Length, 7)]);
    }

    [Fact]
    public void ReaderTools_AStreamThatHandsOutFewBytesPerRead_GivesTheWholeIndex()
    {
        var path = Path.Combine(_dir, "fixed.tif");
        using (var writer = new FixedSizeArchiveWriter(File.Create(path), true))
            WriteAll(writer);
        using var file = File.OpenRead(path);
        using var trickle = new TrickleStream(File.ReadAllBytes(path));
        // The index read through the capped stream must equal the one read from the file directly.
        Assert.Equal(ReaderTools.GetArchiveIndex(file).index, ReaderTools.GetArchiveIndex(trickle).index);
    }

    #endregion
}
