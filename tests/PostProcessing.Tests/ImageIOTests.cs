/*
 * Tests the image input and output layer against an experiment held in memory. GetMetadata and
 * GetPixels build the experiment, a format writer stores it in _dir, and Open reads it back so
 * each plane can be compared with the source. Every pixel value comes from a fixed formula over
 * time point, position, tile, plane, channel and pixel index, so a plane read from the wrong place
 * fails the comparison. The max projection, pyramid, histogram and filter wrappers are checked
 * against values worked out again from the same pixels. Task results are fetched through the
 * orchestrator of the shared services.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using BitMiracle.LibTiff.Classic;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.HistogramProvider;
using ImageIO.Services.ImageProviders.ImageReaders;
using ImageIO.Services.ImageProviders.ImageReaders.OMETiffStackReader;
using ImageIO.Services.ImageProviders.MaxProjection;
using ImageIO.Services.ImageProviders.PyramidProvider;
using ImageIO.Services.ImageProviders.PyramidProvider.Pyramid2DProvider;
using ImageIO.Services.ImageWriters;
using ImageIO.Utilities;
using ImageIO.Utilities.Jetraw;
using PelneNex;
using PelneNex.Common;
using PelneNex.Reading;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using Xunit;
using Tiff = BitMiracle.LibTiff.Classic.Tiff;

namespace PostProcessing.Tests;

/// <summary>
/// The services, the _dir directory and the Write, Open and RunTasks helpers used below come from
/// ServicesTest.
/// </summary>
public sealed class ImageIOTests : ServicesTest
{
    #region Helpers

    /// <summary>
    /// Profile shared by every position; written folders combine position and profile, as in
    /// Pos1_SP.
    /// </summary>
    private const string Profile = "SP";

    /// <summary>
    /// Metadata of one tile of an in-memory experiment: 8x6 pixels of 16 bits, 3 planes, channels C1 and C2,
    /// one view, and two tiles side by side unless other sizes are given.
    /// </summary>
    private static ImageMetadata GetMetadata(int timePoint, string position, Vector2I tileId, int timePoints = 2,
        int width = 8, int height = 6, int planes = 3, Vector2I? tiles = null, int? standardTileSize = null)
    {
        // Tiles default to a 2x1 grid, so tile IDs (1,1) and (2,1) are both valid.
        var metadata = TestSupport.Metadata(width, height, planes, tileId: tileId, tiles: tiles ?? (2, 1));
        // Each tile gets its own X coordinate (100 per tile index) and TimeDelta (time point 1
        // gives 0), so read-back metadata is checked per tile as well as per pixel; giving a
        // standard tile size also marks the tiles as contiguous.
        return metadata with
        {
            TimePoint = timePoint,
            Position = position,
            TimeDelta = timePoint - 1,
            Coordinates = (100.0 * tileId.X, 50.0, 10.0),
            ImageSize = metadata.ImageSize with { TimePoints = timePoints, StandardTileSize = standardTileSize },
            HasContiguousTiles = standardTileSize != null,
        };
    }

    /// <summary> An experiment held in memory, the source that the writers and wrappers work on. </summary>
    private static MemoryImageProvider Source(IEnumerable<ImageMetadata> metadata) => new(metadata, (p, m) => GetPixels(p, m.ImageSize));

    /// <summary> Two time points of two positions, each with two tiles. </summary>
    private static MemoryImageProvider GetExperiment() => Source(
        from t in new[] { 1, 2 }
        from position in new[] { "Pos1", "Pos2" }
        from x in new[] { 1, 2 }
        select GetMetadata(t, position, (x, 1)));

    /// <summary> Pixels that tell every position apart. </summary>
    private static ushort[] GetPixels(DatasetPosition p, ImageSize size) =>
        [.. Enumerable.Range(0, size.Width * size.Height).Select(i => (ushort)(p.TimePoint * 10007 + p.Position.GetHashCode() % 97
            + p.TileId.X * 3001 + p.TileId.Y * 1511 + p.Plane * 211 + p.Channel!.Value * 5003 + i * 37 % 101))];

    /// <summary>
    /// View is always 1; plane is one-based and channel zero-based, so channel 0 is C1 and 1 is C2.
    /// </summary>
    private static DatasetPosition At(int timePoint, string position, Vector2I tile, int plane, int channel) =>
        new(timePoint, Profile, position, tile, plane, 1, channel);

    /// <summary>
    /// Returns a task's data untyped, for results that are not planes, such as histograms.
    /// </summary>
    private object Result(ITask? task) => TestSupport.Data(task, _services.TaskOrchestrator);

    /// <summary>
    /// Returns a task's result as a 16-bit plane, to compare with GetPixels.
    /// </summary>
    private ushort[] GetResult(ITask? task) => TestSupport.Plane(task, _services.TaskOrchestrator);

    /// <summary> Writes time points 1 and 2 of a position through the writer of the format. </summary>
    private void Write(IImageProvider source, ImageFormat format, CompressionMethod compression, string position, params string[] optionalData) =>
        Write(source, _dir, format, compression, [position], 2, optionalData);

    /// <summary>
    /// Opens whatever experiment has been written to _dir.
    /// </summary>
    private IImageReader Read() => Open(_dir);

    #endregion

    #region Jobs

    /// <summary>
    /// Runs once per compression, so both the LZW and Zstandard paths of the stack writer and
    /// reader are exercised.
    /// </summary>
    [Theory]
    [InlineData(CompressionMethod.LZW)]
    [InlineData(CompressionMethod.ZSTD_MEDIUM)]
    public void OMETiffStack_WrittenExperiment_ReadsBackEqual(CompressionMethod compression)
    {
        var source = GetExperiment();
        // Only Pos1 is written, so the reader must list that position alone although the source
        // also has Pos2.
        Write(source, ImageFormat.OMETiffStack, compression, "Pos1");

        // Read on a machine whose decimal separator is a comma: the file's numbers are written with a dot.
        var culture = CultureInfo.CurrentCulture;
        // Restoring the culture in the finally below keeps other tests on the original culture
        // even if reading throws.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        IImageReader reader;
        try { reader = Read(); } finally { CultureInfo.CurrentCulture = culture; }
        // The reader must report the format and compression it finds in the written files.
        Assert.Equal((ImageFormat.OMETiffStack, compression == CompressionMethod.LZW ? compression : CompressionMethod.ZSTD_MEDIUM),
            (reader.Format, reader.AssociatedCompression));
        var size = reader.DatasetSize;
        // Two time points, three planes and one view, as in GetMetadata.
        Assert.Equal((2, 3, 1), (size.TimePointCount, size.GetPlaneCount("Pos1", Profile), size.GetViewCount(Profile)));
        Assert.Equal(["Pos1"], size.Positions);
        Assert.Equal(["C1", "C2"], size.GetChannels(Profile));
        Assert.Equal([new Vector2I(1, 1), new Vector2I(2, 1)], size.GetTileIds("Pos1", Profile).OrderBy(t => t.X));
        // Samples planes 1 and 3 of both channels, both tiles and both time points: 2 x 2 x 2 x 2
        // = 16 positions.
        foreach (var p in from t in new[] { 1, 2 } from x in new[] { 1, 2 } from z in new[] { 1, 3 } from c in new[] { 0, 1 } select At(t, "Pos1", (x, 1), z, c))
        {
            var expected = source.GetImageMetadata(p)!;
            var metadata = reader.GetImageMetadata(p)!;
            // The channel fields are copied from the read metadata before the record comparison
            // and checked by content on the next lines, so the record equality does not depend on
            // how those collections compare.
            Assert.Equal(expected with { ChannelNames = metadata.ChannelNames, ChannelColors = metadata.ChannelColors, IsChannelAvailable = metadata.IsChannelAvailable },
                metadata);
            Assert.Equal(expected.ChannelNames, metadata.ChannelNames);
            Assert.Equal(expected.ChannelColors, metadata.ChannelColors);
            // For time point 1, tile (1,1), plane 1 and channel 0 the pixel at index i is 10007 +
            // 3001 + 1511 + 211 = 14730, plus the position's hash term, plus (i * 37) % 101, cast
            // to ushort. The hash term stays the same within one run, so any swapped plane or tile
            // fails here.
            Assert.Equal(GetPixels(p, expected.ImageSize), GetResult(reader.GetImage(p)));
        }
        // The companion holds an Image per tile; the IDs of their Pixels and Channels differ from each other.
        var ids = System.Xml.Linq.XDocument.Load(Path.Combine(_dir, "Pos1_SP", "ome-tiff.companion.ome")).Descendants()
            .Where(e => e.Name.LocalName is "Pixels" or "Channel").Select(e => e.Attribute("ID")!.Value).ToList();
        // Two tiles give 2 Pixels IDs and 2 x 2 Channel IDs: 6 IDs, all of which must differ.
        Assert.Equal((6, 6), (ids.Count, ids.Distinct().Count()));
    }

    [Fact]
    public void OMETiffStack_ContiguousTileRowsWithUnlikeVoxelSizes_ReopenAtTheirYPositions()
    {
        // Two rows of one 16x16 tile (TIFF tiles are multiples of 16) with voxels 0.5 x 2, as in a ZY projection: tile
        // centres at Y 0 and 32. The second row is written last, so its tile finalizes the companion.
        var source = new MemoryImageProvider(
            from y in new[] { 1, 2 } select TestSupport.Metadata(16, 16, 1, 1, (1, y), (1, 2), contiguous: true) with { VoxelYSize = 2, Coordinates = (0, 32.0 * (y - 1), 0) },
            (p, m) => { if (p.TileId.Y == 2) Thread.Sleep(300); return TestSupport.Plane(m.ImageSize, (x, y) => x + y); });
        // One time point is enough, since only the placement of the rows is checked.
        Write(source, _dir, ImageFormat.OMETiffStack, CompressionMethod.None, ["Pos1"], 1);

        var reader = Read();
        // Each row must reopen at the Y it was written with, 32 x (y - 1): 0 for row 1 and 32 for
        // row 2.
        Assert.Equal([0.0, 32.0], new[] { 1, 2 }.Select(y => reader.GetImageMetadata(TestSupport.Position(tileId: (1, y)))!.Coordinates.Y));
    }

    [Fact]
    public void OMETiffStack_OptionalData_PyramidsHistogramsAndOffsetsWrittenBeside_PyramidsReadBack()
    {
        var source = GetExperiment();
        // Wraps the source so that (SP, Pos1) gets a pyramid of 2 levels, the full image and one
        // reduced level.
        var withPyramids = new Pyramid2DImageProviderWrapper(source, ImmutableDictionary<(string, string), int>.Empty.Add((Profile, "Pos1"), 2));
        // The trailing names ask the writer for the optional data written beside the stack.
        Write(withPyramids, ImageFormat.OMETiffStack, CompressionMethod.None, "Pos1", "Pyramids", "Histograms", "TiffOffsets");

        // Optional data goes into a folder beside the position's folder, named with an _Optional
        // suffix.
        var optional = Path.Combine(_dir, "Pos1_SP_Optional");
        // Tile 2, time point 1, plane 3, channel index 1 (C2), which matches the file names
        // tile002_t0001_C2 below.
        var p = At(1, "Pos1", (2, 1), 3, 1);
        // The histogram file is read as raw 64-bit counts indexed by pixel value.
        var histogram = MemoryMarshal.Cast<byte, long>(File.ReadAllBytes(Path.Combine(optional, "Histograms", "tile002_t0001_C2.bin"))).ToArray();
        // The histogram covers all three planes of the tile and channel: 3 x 48 = 144 pixels.
        var pixels = Enumerable.Range(1, 3).SelectMany(z => GetPixels(p with { Plane = z }, source.GetImageMetadata(p)!.ImageSize)).ToArray();
        Assert.Equal(pixels.Length, histogram.Sum());
        Assert.All(pixels.Distinct(), v => Assert.Equal(pixels.Count(i => i == v), histogram[v]));
        // Three comma-separated entries are expected in the offsets file of a stack with three
        // planes.
        Assert.Equal(3, File.ReadAllText(Path.Combine(optional, "TiffOffsets", "tile002_t0001_C2.json")).Split(',').Length);
        // The reduced level has its own offsets file, with bin02 in its name.
        Assert.True(File.Exists(Path.Combine(optional, "Pyramids", "TiffOffsets", "tile002_t0001_C2_bin02.json")));

        var reader = Read();
        Assert.Equal(GetPixels(p, source.GetImageMetadata(p)!.ImageSize), GetResult(reader.GetImage(p)));
        var pyramid = (IPyramidProvider)reader.GetOptionalData("Pyramids")!;
        // Level 1 halves X and Y and keeps Z: factor (2, 2, 1).
        Assert.Equal((2, new Vector3I(2, 2, 1)), (pyramid.GetLevelCount(Profile, "Pos1"), pyramid.GetLevelFactor(1)));
        var level = pyramid.GetLevelProvider(1)!;
        // Level 1 of an 8x6 tile is 4x3, and its voxel X size is expected to be 1.0.
        Assert.Equal((4, 3, 1.0), (level.GetImageMetadata(p)!.ImageSize.Width, level.GetImageMetadata(p)!.ImageSize.Height, level.GetImageMetadata(p)!.VoxelXSize));
        // The reduced level picks pixels rather than averaging them, as Downsample2 does.
        Assert.Equal(Downsample2(GetPixels(p, source.GetImageMetadata(p)!.ImageSize), 8, 6), GetResult(level.GetImage(p)));
    }

    /// <summary> Every second pixel of every second row. </summary>
    private static ushort[] Downsample2(ushort[] pixels, int width, int height) =>
        [.. from y in Enumerable.Range(0, height / 2) from x in Enumerable.Range(0, width / 2) select pixels[2 * y * width + 2 * x]];

    [Fact]
    public void MaxProjections_OnTheFly_EqualTheMaximumOverThePlanes()
    {
        var source = GetExperiment();
        // The three planes of tile (2,1) of Pos2 at time point 2, channel C2, from which all
        // expected maxima are computed.
        var planes = Enumerable.Range(1, 3).Select(z => GetPixels(At(2, "Pos2", (2, 1), z, 1), source.GetImageMetadata(At(2, "Pos2", (2, 1), z, 1))!.ImageSize)).ToArray();
        // Plane 1 is used to address the projections.
        var p = At(2, "Pos2", (2, 1), 1, 1);

        var maxZ = new MaxProjZProvider(source);
        // 48 = 8 x 6 pixels; each is the maximum of the three planes at that index.
        Assert.Equal(Enumerable.Range(0, 48).Select(i => planes.Max(plane => plane[i])), GetResult(maxZ.GetImage(p)));

        // Collapsing Y leaves a width x planes image, collapsing X a planes x height one.
        var maxY = new MaxProjXYProvider(source, MaxProjectionUtils.GetPlaneType(MaxProjectionUtils.MaxProjectionYKey));
        // Collapsing Y gives an XZ image 8 wide and 3 high, and no Z voxel size is expected.
        Assert.Equal((ImagePlaneType.XZ, 8, 3, (double?)null), (maxY.GetImageMetadata(p)!.PlaneType, maxY.GetImageMetadata(p)!.ImageSize.Width, maxY.GetImageMetadata(p)!.ImageSize.Height, maxY.GetImageMetadata(p)!.VoxelZSize));
        // Rows run over planes and columns over x; each value is the maximum over the 6 rows of
        // that column.
        Assert.Equal(from z in planes from x in Enumerable.Range(0, 8) select Enumerable.Range(0, 6).Max(y => z[y * 8 + x]), GetResult(maxY.GetImage(p)));
        var maxX = new MaxProjXYProvider(source, MaxProjectionUtils.GetPlaneType(MaxProjectionUtils.MaxProjectionXKey));
        // Collapsing X gives a ZY image 3 wide (planes) and 6 high.
        Assert.Equal((ImagePlaneType.ZY, 3, 6), (maxX.GetImageMetadata(p)!.PlaneType, maxX.GetImageMetadata(p)!.ImageSize.Width, maxX.GetImageMetadata(p)!.ImageSize.Height));
        // Rows run over y and columns over planes; each value is the maximum over the 8 columns of
        // that row.
        Assert.Equal(from y in Enumerable.Range(0, 6) from z in planes select Enumerable.Range(0, 8).Max(x => z[y * 8 + x]), GetResult(maxX.GetImage(p)));
        // The Z key maps to a plain XY projection.
        Assert.Equal(ImagePlaneType.XY, MaxProjectionUtils.GetPlaneType(MaxProjectionUtils.MaxProjectionZKey));
    }

    [Fact]
    public void MaxProjection_OfADarkStackAfterABrightOne_GivesTheDarkStacksOwnMaxima()
    {
        // One channel, so channel 0 is the only one.
        var metadata = TestSupport.Metadata(8, 6, 3, channels: 1);
        var p = At(1, "Pos1", (1, 1), 1, 0);
        // A bright stack is projected first and its result dropped; the dark projection that
        // follows must not carry over its values.
        GetResult(new MaxProjXYProvider(TestSupport.Stack(metadata, (x, y, z) => 1000 + x + y + z), ImagePlaneType.XZ).GetImage(p));

        var dark = new MaxProjXYProvider(TestSupport.Stack(metadata, (x, y, z) => x + y + z), ImagePlaneType.XZ);
        // The maximum of x + y + z over y in 0..5 is x + 5 + z: column 0 of the first plane (z =
        // 1) gives 6.
        Assert.Equal(from z in Enumerable.Range(1, 3) from x in Enumerable.Range(0, 8) select (ushort)(x + 5 + z), GetResult(dark.GetImage(p)));
    }

    [Fact]
    public void OMETiffStack_MaxProjectionPyramidWrittenIntoTheInput_LevelCountReadBackUnderItsProfile()
    {
        // The input experiment the projection is computed from.
        Write(GetExperiment(), ImageFormat.OMETiffStack, CompressionMethod.None, "Pos1");

        // As the processing writes the projections of the input beside it.
        var maxZ = new Pyramid2DImageProviderWrapper(new MaxProjZProvider(Read()), ImmutableDictionary<(string, string), int>.Empty.Add((Profile, "Pos1"), 2));
        // The writer is driven in order: Initialize, Clear, InitializeWriting, then the tasks it
        // queues. Each of the first three returns null on success.
        using (var writer = ImageWriterUtils.GetWriter(ImageFormat.OMETiffStack)!)
        {
            Assert.Null(writer.Initialize(_dir, CompressionMethod.None));
            // Clears the pyramids stored earlier under the Z projection key for this position.
            Assert.Null(writer.Clear(Profile, "Pos1", ["Pyramids"], MaxProjectionUtils.MaxProjectionZKey));
            Assert.Null(writer.InitializeWriting(maxZ, 1, Profile, "Pos1", [0, 1], ["Pyramids"], MaxProjectionUtils.MaxProjectionZKey));
            // Runs the writer's tasks before the writer is disposed.
            RunTasks(writer.Tasks);
        }

        // The reopened input exposes the stored projection as optional data under the Z key.
        var reopened = (IImageProvider)Read().GetOptionalData(MaxProjectionUtils.MaxProjectionZKey)!;
        Assert.Equal(2, ((IPyramidProvider)reopened.GetOptionalData("Pyramids")!).GetLevelCount(Profile, "Pos1"));
    }

    [Fact]
    public void HistogramProvider_AndPyramid2D_OfContiguousTiles()
    {
        // Two 8x6 tiles of a 16x6 image; level 1 is one 8x3 tile drawn from both.
        var source = Source(new[] { 1, 2 }.Select(x => GetMetadata(1, "Pos1", (x, 1), 1, standardTileSize: 8) with
            { ImageSize = GetMetadata(1, "Pos1", (x, 1), 1, standardTileSize: 8).ImageSize with { TotalWidth = 16 } }));
        // Plane 2 of channel C1 of tile (1,1).
        var p = At(1, "Pos1", (1, 1), 2, 0);
        // The same plane of both tiles, used both for the histogram and to stitch the whole image.
        var tiles = new[] { 1, 2 }.Select(x => GetPixels(p with { TileId = (x, 1) }, source.GetImageMetadata(p)!.ImageSize)).ToArray();

        // A histogram of 65536 bins, one per 16-bit value.
        var histogram = (long[])Result(new HistogramProvider(source).GetHistogram(p));
        Assert.Equal(65536, histogram.Length);
        // The histogram of position p counts tile (1,1) alone.
        Assert.All(tiles[0], v => Assert.Equal(tiles[0].Count(i => i == v), histogram[v]));
        // Plane 4 is past the three planes, so no histogram task is returned.
        Assert.Null(new HistogramProvider(source).GetHistogram(p with { Plane = 4 }));

        var pyramid = (IPyramidProvider)new Pyramid2DImageProviderWrapper(source, ImmutableDictionary<(string, string), int>.Empty.Add((Profile, "Pos1"), 2))
            .GetOptionalData("Pyramids")!;
        // The contiguous tiles also give a 2-level pyramid with factor (2, 2, 1).
        Assert.Equal((2, new Vector3I(2, 2, 1)), (pyramid.GetLevelCount(Profile, "Pos1"), pyramid.GetLevelFactor(1)));
        var level = pyramid.GetLevelProvider(1)!;
        // The two 8-wide tiles of level 0 become one tile at level 1.
        Assert.Equal([new Vector2I(1, 1)], level.DatasetSize.GetTileIds("Pos1", Profile));
        // Half of the 16x6 whole image is 8x3.
        Assert.Equal((8, 3), (level.GetImageMetadata(p)!.ImageSize.Width, level.GetImageMetadata(p)!.ImageSize.Height));
        // Stitches the whole image row by row: row y of tile 1, then row y of tile 2, giving 16
        // pixels per row.
        var whole = (from y in Enumerable.Range(0, 6) from t in tiles from x in Enumerable.Range(0, 8) select t[y * 8 + x]).ToArray();
        Assert.Equal(Downsample2(whole, 16, 6), GetResult(level.GetImage(p)));
    }

    [Fact]
    public void FilteredImageProvider_HidesFilteredTimePointsPositionsAndChannels()
    {
        var source = GetExperiment();
        // Keeps time point 2 only, profile SP, position Pos2 and channel C2.
        var filtered = new FilteredImageProvider(source, (2, 2), ImmutableHashSet.Create(Profile),
            ImmutableDictionary<string, IImmutableSet<string>>.Empty.Add(Profile, ImmutableHashSet.Create("Pos2")),
            ImmutableDictionary<string, IImmutableSet<string>>.Empty.Add(Profile, ImmutableHashSet.Create("C2")));

        var size = filtered.DatasetSize;
        // Time points are renumbered from 1, so the kept time point 2 reads as time point 1.
        Assert.Equal(1, size.TimePointCount);
        Assert.Equal(["Pos2"], size.Positions);
        Assert.Equal(["C2"], size.GetChannels(Profile));
        var p = At(1, "Pos2", (2, 1), 3, 0);
        // Channels are renumbered too: channel 0 of the filtered provider is source channel 1, C2.
        Assert.Equal(["C2"], filtered.GetImageMetadata(p)!.ChannelNames);
        Assert.Equal((1, 1), (filtered.GetImageMetadata(p)!.ImageSize.Channels, filtered.GetImageMetadata(p)!.ImageSize.TimePoints));
        // Filtered time point 1, channel 0 must give the pixels of source time point 2, channel 1.
        Assert.Equal(GetPixels(At(2, "Pos2", (2, 1), 3, 1), source.GetImageMetadata(p)!.ImageSize), GetResult(filtered.GetImage(p)));
        // Pos1 is hidden.
        Assert.False(filtered.HasImage(At(1, "Pos1", (2, 1), 3, 0)));
        // Time point 2 no longer exists after renumbering.
        Assert.False(filtered.HasImage(At(2, "Pos2", (2, 1), 3, 0)));
        Assert.Null(filtered.GetImageMetadata(At(1, "Pos1", (2, 1), 3, 0)));
        // An empty set of profiles leaves no positions at all.
        Assert.Empty(new FilteredDatasetSize(source.DatasetSize, null, ImmutableHashSet<string>.Empty,
            ImmutableDictionary<string, IImmutableSet<string>>.Empty, ImmutableDictionary<string, IImmutableSet<string>>.Empty).Positions);
    }

    [Fact]
    public void BralelorTiff_BlocksReadBackThroughArchiveReader_FileOpensAsTiff()
    {
        // One 512x512 tile with 4 planes: two blocks of 2 planes and a pyramid level of 256x256x2 that fills a
        // quarter of its block. The time axis grows with the second time point, as during acquisition.
        var tileSize = ImageWriterUtils.GetWriter(ImageFormat.BralelorTiff)!.GetTileSize((512, 512, 4), 2, false)!.Value;
        // Time point t declares t time points, and the writer's tile size is used as the standard
        // tile size, marking the tiles contiguous.
        var source = Source(new[] { 1, 2 }.Select(t =>
            GetMetadata(t, "Pos1", (1, 1), t, 512, 512, 4, (1, 1), tileSize)));
        // An optional folder made beforehand must be gone after this format has been written.
        Directory.CreateDirectory(Path.Combine(_dir, "Pos1_SP_Optional"));
        Write(source, ImageFormat.BralelorTiff, CompressionMethod.ZSTD_LOW, "Pos1");
        Assert.False(Directory.Exists(Path.Combine(_dir, "Pos1_SP_Optional")));

        // The whole position goes into one archive file named after the position and profile.
        var path = Path.Combine(_dir, "Pos1_SP", "Pos1_SP.bralelor.tif");
        using (var reader = new ArchiveReader(File.OpenRead(path), true))
        {
            // Opens the viewer package among the root's children.
            var viewer = reader.ReadViewer(reader.GetRoot().Children.Single(i => i.ContentType == (ushort)PackageType.Viewer));
            Assert.Equal(["C1", "C2"], viewer.ChannelNames);
            // Level 0 and level 1 of channel C2.
            var (full, half) = (viewer.Channels[1][0]!, viewer.Channels[1][1]!);
            // The reduced level of 256x256x2 sits in a single 512x512x2 block, and the full level
            // has a length of 2, one per time point.
            Assert.Equal((new Xyz(512, 512, 4), new Xyz(256, 256, 2), new Xyz(512, 512, 2), 2L), (full.VolumeBounds, half.VolumeBounds, half.Block, full.Length));
            // Sized to one block of the full level, enough for the reduced level's block too.
            var block = new byte[full.BlockBytes];
            for (var t = 1; t <= 2; t++)
            {
                // The second block of the full level holds planes 3 and 4.
                var planes = new[] { 3, 4 }.Select(z => GetPixels(At(t, "Pos1", (1, 1), z, 1), source.GetImageMetadata(At(t, "Pos1", (1, 1), 1, 1))!.ImageSize)).ToArray();
                // Blocks are numbered time point by time point: with 2 blocks per time point,
                // index (t - 1) x 2 + 1 is the second block, 1 for t = 1 and 3 for t = 2.
                reader.ReadBlock(full, (t - 1) * full.BlockCount + 1, block);
                Assert.True(planes.SelectMany(i => i).SequenceEqual(MemoryMarshal.Cast<byte, ushort>(block).ToArray()));

                // The pyramid block averages 2x2x2 voxels; its plane 2 comes from planes 3 and 4, zero-padded.
                reader.ReadBlock(half, (t - 1) * half.BlockCount, block);
                var voxels = MemoryMarshal.Cast<byte, ushort>(block);
                // Adding 4, half of 8, before the integer division rounds the mean to the nearest
                // value.
                var expected = (planes[0][0] + planes[0][1] + planes[0][512] + planes[0][513] + planes[1][0] + planes[1][1] + planes[1][512] + planes[1][513] + 4) / 8;
                // Index 512 x 512 starts the block's second plane; index 256 past it is the first
                // column beyond the 256-wide data, which must be zero.
                Assert.Equal((expected, 0), (voxels[512 * 512], voxels[512 * 512 + 256]));
            }
            // Each block has the stats of its voxels.
            var first = new[] { 1, 2 }.SelectMany(z => GetPixels(At(1, "Pos1", (1, 1), z, 1), source.GetImageMetadata(At(1, "Pos1", (1, 1), 1, 1))!.ImageSize)).ToArray();
            // Block 0 of time point 1 holds planes 1 and 2, the pixels gathered just above.
            var stats = reader.ReadStats(full, 0);
            // The mean is rounded to 3 places so that floating-point differences in summing do not
            // fail the test.
            Assert.Equal(((double)first.Min(), (double)first.Max(), Math.Round(first.Average(v => v), 3)), (stats.Min, stats.Max, Math.Round(stats.Mean, 3)));
        }

        // The same file must also open as an ordinary TIFF through LibTiff.
        using var tiff = Tiff.Open(path, "r");
        Assert.NotNull(tiff);
        // The software tag holds the string given by the test services.
        Assert.Equal("Company, Tests, V1.2.3", tiff.GetField(TiffTag.SOFTWARE)[0].ToString());
    }

    [Fact]
    public void BralelorTiff_ContiguousTiles_StartIsTheWholeImageBoundary_WhicheverTileIsWrittenFirst()
    {
        // Eight 1024x64 tiles in a row, centred at X 0, -512, ...; tile 1 waits until another tile has opened the archive.
        var path = Path.Combine(_dir, "Pos1_SP", "Pos1_SP.bralelor.tif");
        // Tile 1 waits up to 10 seconds until the file exists, so another tile is the first to
        // open the archive.
        var source = new MemoryImageProvider(
            from x in Enumerable.Range(1, 8) select TestSupport.Metadata(1024, 64, 2, 1, (x, 1), (8, 1), contiguous: true) with { Coordinates = (-512.0 * (x - 1), 0, 0) },
            (p, m) => { if (p.TileId.X == 1) SpinWait.SpinUntil(() => File.Exists(path), 10000); return TestSupport.Plane(m.ImageSize, (x, y) => x + y); });
        // One time point, written through the base helper with the position list.
        Write(source, _dir, ImageFormat.BralelorTiff, CompressionMethod.None, ["Pos1"], 1);

        // The whole image starts at X 256 µm, Y -16 µm and Z 2 µm (two planes of 2 µm around 0), given in metres.
        using var reader = new ArchiveReader(File.OpenRead(path), true);
        // The viewer's JSON is read straight from the file bytes at the package's content offset.
        var viewer = reader.GetRoot().Children.Single(i => i.ContentType == (ushort)PackageType.Viewer);
        using var json = JsonDocument.Parse(File.ReadAllBytes(path).AsMemory((int)viewer.ContentOffset, (int)viewer.ContentBytes));
        // The first three axis values are the start in metres, rounded to 12 places to absorb
        // floating-point error.
        Assert.Equal([256e-6, -16e-6, 2e-6], json.RootElement.GetProperty("axes").EnumerateArray().Take(3).Select(i => Math.Round(i.GetDouble(), 12)));
    }

    [Fact]
    public void FindReaderFor_NoExperiment_ListsFailures_CheckCompatibility_RefusesOtherFormatVersion()
    {
        // Nothing has been written yet, so every reader fails and none is returned.
        var failures = ImageReaderUtils.FindReaderFor(_dir, out var reader);
        Assert.Null(reader);
        // The stack reader reports an empty experiment directory.
        Assert.Equal([(new OMETiffStackReader().Name, "Experiment directory is empty.")], failures!);

        Write(GetExperiment(), ImageFormat.OMETiffStack, CompressionMethod.None, "Pos1");
        var companion = Path.Combine(_dir, "Pos1_SP", "ome-tiff.companion.ome");
        // Replaces the version string written in the companion with an older one.
        File.WriteAllText(companion, File.ReadAllText(companion).Replace(", V1.6.0\"", ", V0.9.0\""));
        // The compatibility check refuses the changed companion with a message naming its path.
        Assert.Equal($"Could not load metadata '{companion}'. Incompatible format version.",
            ImageReaderUtils.GetReader(ImageFormat.OMETiffStack)!.CheckCompatibility(_dir));
    }

    #endregion

    #region Rules and error paths

    [Fact]
    public void DatasetSize_PositionValidity_ChecksEachAxis_NullChannelOnlyWhenAllowed()
    {
        var size = GetExperiment().DatasetSize;
        var p = At(2, "Pos2", (2, 1), 3, 1);
        // A fully specified position inside every axis.
        Assert.True(size.IsDatasetPositionValid(p, false));
        // A null channel is accepted only when the second argument allows it.
        Assert.True(size.IsDatasetPositionValid(p with { Channel = null }, true));
        Assert.False(size.IsDatasetPositionValid(p with { Channel = null }, false));
        // The check for metadata accepts plane 4 and channel 2, one past the last of each, which
        // the full check rejects.
        Assert.True(size.IsDatasetPositionValidForMetadata(p with { Plane = 4, Channel = 2 }));
        // Each invalid position changes one axis only, so each rejection comes from that axis.
        foreach (var invalid in new[] { p with { TimePoint = 3 }, p with { Position = "Pos3" }, p with { TileId = (1, 2) },
                     p with { Plane = 0 }, p with { View = 2 }, p with { Channel = 2 } })
            Assert.False(size.IsDatasetPositionValid(invalid, true));
    }

    [Fact]
    public void TiffStackReader_ADamagedZstdPlane_GivesAnErrorAndItsBufferBack()
    {
        // Zstandard, so the damaged bytes below are read as a compressed frame.
        Write(GetExperiment(), ImageFormat.OMETiffStack, CompressionMethod.ZSTD_MEDIUM, "Pos1");
        var file = Directory.GetFiles(_dir, "*.tif", SearchOption.AllDirectories).First();
        long offset;
        // Offset of the first strip of the first TIFF found.
        using (var tiff = Tiff.Open(file, "r"))
            offset = tiff.GetField(TiffTag.STRIPOFFSETS)[0].TolongArray()[0];
        using (var stream = File.OpenWrite(file))
        {
            stream.Position = offset;
            // Writes over the start of the first strip's data.
            stream.Write(new byte[4]); // No Zstandard frame starts here any more.
        }

        // A memory manager with 1 MiB (1 << 20 bytes) of capacity, used to watch buffer use.
        var memoryManager = new SoftwareCommon.Services.MemoryManager.MemoryManager(1L << 20);
        var reader = new ImageIO.Services.ImageProviders.ImageReaders.Services.TiffStackReader();
        long? usedSize = null;
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // The buffer holds one 8x6 plane of 2-byte pixels, 96 bytes; the reader must return an
            // error message rather than throw.
            Assert.StartsWith("Error during Zstandard decompression", reader.ReadTiff(file, new byte[8 * 6 * 2], (1, 1), 1, false,
                GetMetadata(1, "Pos1", (1, 1)).ImageSize, null, memoryManager));
            // The first attempt records UsedSize and the second must leave it unchanged.
            Assert.Equal(usedSize ??= memoryManager.UsedSize, memoryManager.UsedSize); // The second read takes the buffer given back.
        }
    }

    [Fact]
    public void Jetraw_NotInstalled_LibraryAndLicenceChecksSayNo()
    {
        // Expects a machine without the optional compression libraries: neither the licence check
        // nor either library check succeeds.
        Assert.False(Jetraw.CheckLicense());
        Assert.False(Jetraw.IsLibraryInstalled());
        Assert.False(DPCore.IsLibraryInstalled());
    }

    #endregion
}
