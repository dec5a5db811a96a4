using System.Collections.Immutable;
using System.Globalization;
using AlignmentStep.Models;
using AlignmentStep.Models.Settings;
using AlignmentStep.Services.AlignedImageProvider;
using AlignmentStep.Services.ShiftPreviewImageProvider;
using AlignmentStep.Services.ShiftProviders;
using AlignmentStep.Services.ViewSharpnessProvider;
using AlignmentStep.UI;
using AlignmentStep.Utilities;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.ImageReaders;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using Xunit;
using static System.FormattableString;

namespace PostProcessing.Tests;

public sealed class AlignmentStepTests : ServicesTest
{
    private const string Profile = "SP";
    private const string Position = "Pos1";
    private const double VoxelXY = 0.5, VoxelZ = 1;

    /// <summary> The size of each tile and the overlap of neighbours in x, in voxels; a test may set others before writing. </summary>
    private int Width { get; set; } = 128;
    private int Height { get; set; } = 96;
    private int Planes { get; set; } = 16;
    private int Overlap { get; set; } = 64;

    /// <summary> Content offsets of the 2x1 two-view experiment: tile 2 against tile 1, view 2 against view 1. </summary>
    private static readonly Vector3I TileOffset = (4, -2, 1), ViewOffset = (2, -3, 1);

    #region Helpers

    /// <summary> Noise over a world voxel grid, never 0 so that the previews' empty canvas stands apart. </summary>
    private static ushort World(int x, int y, int z)
    {
        var h = (uint)(x * 73856093 ^ y * 19349663 ^ z * 83492791);
        h ^= h >> 13;
        h *= 0x5bd1e995;
        h ^= h >> 15;
        return (ushort)(1 + h % 4000);
    }

    /// <summary> Where a tile starts in the world grid by its metadata: tiles overlap by Overlap voxels in x. </summary>
    private Vector3I Nominal(Vector2I tileId) => ((tileId.X - 1) * (Width - Overlap), 0, 0);

    /// <summary>
    /// The stage shift that a content offset in voxels stands for: image x runs against the stage X, planes against Z.
    /// </summary>
    private static Vector3D ToStage(Vector3I offset) => (-offset.X * VoxelXY, offset.Y * VoxelXY, -offset.Z * VoxelZ);

    private static void AssertShift(Vector3D expected, ImageShift shift, double tolerance)
    {
        Assert.InRange(shift.X, expected.X - tolerance, expected.X + tolerance);
        Assert.InRange(shift.Y, expected.Y - tolerance, expected.Y + tolerance);
        Assert.InRange(shift.Z, expected.Z - tolerance, expected.Z + tolerance);
    }

    /// <summary>
    /// An experiment in memory (one time point, 16 bits, one channel); each tile and view shows the world from its
    /// nominal start moved by the given content offset.
    /// </summary>
    private MemoryImageProvider Source(Vector2I tiles, int views, Func<Vector2I, int, Vector3I> offset) => new(
        from x in Enumerable.Range(1, tiles.X) select GetMetadata((x, 1), tiles, views),
        (p, m) =>
        {
            var start = Nominal(p.TileId) + offset(p.TileId, p.View);
            return TestSupport.Plane(m.ImageSize, (x, y) => World(start.X + x, start.Y + y, start.Z + p.Plane - 1));
        });

    private ImageMetadata GetMetadata(Vector2I tileId, Vector2I tiles, int views)
    {
        var start = Nominal(tileId);
        return TestSupport.Metadata(Width, Height, Planes, 1, tileId, tiles, views) with
        {
            VoxelZSize = VoxelZ,
            // The boundary starts at the stage point of voxel 0 (see ToStage).
            Coordinates = (-(start.X + Width / 2.0) * VoxelXY, (start.Y + Height / 2.0) * VoxelXY, -(start.Z + Planes / 2.0) * VoxelZ),
        };
    }

    /// <summary> The plane a task computes, polled from the orchestrator as the image viewer does. </summary>
    private ushort[] GetPlane(ITask task) => TestSupport.Plane(task, _services.TaskOrchestrator);

    /// <summary> Writes the experiment with the OME-TIFF writer and opens it through an AlignedImageReader. </summary>
    private AlignedImageReader Write(Vector2I tiles, int views, Func<Vector2I, int, Vector3I> offset)
    {
        Write(Source(tiles, views, offset), _dir, ImageFormat.OMETiffStack, CompressionMethod.None, [Position], 1);
        return Read();
    }

    private AlignedImageReader Read() => new(Open(_dir), _services);

    /// <summary> The 2x1 experiment with two views, each moved by its content offset. </summary>
    private AlignedImageReader WriteTwoTilesTwoViews() => Write((2, 1), 2,
        (tile, view) => (tile.X == 2 ? TileOffset : (0, 0, 0)) + (view == 2 ? ViewOffset : (0, 0, 0)));

    private static AlignmentStepSettings GetSettings() => new()
    {
        Enabled = true,
        AlignmentName = "Alignment",
        SettingsProfiles = [new AlignmentSettingsProfile(Profile, 0)],
        ViewAlignment = new ViewAlignmentSettings { DownsamplingFactorXY = 1, DownsamplingFactorZ = 1, SharpnessMaxFeatureSize = 100 },
        TileAlignment = new TileAlignmentSettings { DownsamplingFactorXY = 2, DownsamplingFactorZ = 1, InterpolateCorrelation = true },
        GlobalOptimization = new GlobalOptimizationSettings { MinViewCorrelation = 0.3, MinTileCorrelation = 0.7 },
    };

    /// <summary> Aligns time point 1 as the processing controller does, into a new result of the reader's results. </summary>
    private AlignmentResult Align(IImageReader reader, AlignmentStepSettings settings, out AlignmentResults results)
    {
        var provider = Assert.IsType<AlignmentResultsProvider>(reader.GetOptionalData("AlignmentResults"));
        Assert.Null(provider.GetAlignmentResults(Profile, Position, out var loaded));
        results = loaded!;
        results.CreateNewResult(settings.AlignmentName);
        var result = results.GetResult(settings.AlignmentName)!;
        if (reader.DatasetSize.GetViewCount(Profile) > 1)
        {
            RunTasks(new ViewSharpnessProvider(reader, result, 1, Profile, Position, 0, settings.ViewAlignment.SharpnessMaxFeatureSize).Tasks);
            RunTasks(new ViewShiftProvider(reader, result, settings.ViewAlignment, 1, Profile, Position, 0, null).Tasks);
        }
        if (reader.DatasetSize.GetTileCount(Position, Profile) != (1, 1))
            RunTasks(new PairwiseTileShiftProvider(reader, result, settings.TileAlignment, 1, Profile, Position, 0, null).Tasks);
        return result;
    }

    #endregion

    #region Jobs

    [Fact]
    public void ViewAlignment_StoresTheViewShiftWithHighConfidence()
    {
        var reader = Write((1, 1), 2, (_, view) => view == 2 ? ViewOffset : (0, 0, 0));

        var result = Align(reader, GetSettings(), out _);

        Assert.Equal(Planes, result.GetViewSharpness(1, 2)![(1, 1)].Length);
        var shift = result.GetViewShift(1, (1, 1))!.Value;
        AssertShift(ToStage(ViewOffset), shift, 0.1);
        Assert.True(shift.Confidence > 0.9, $"Confidence {shift.Confidence}");
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void PairwiseTileAlignment_FindsTheShiftInEachView(int downsamplingFactorZ)
    {
        var settings = GetSettings();
        settings.TileAlignment.DownsamplingFactorZ = downsamplingFactorZ;
        var result = Align(WriteTwoTilesTwoViews(), settings, out _);

        foreach (var view in new[] { 1, 2 })
        {
            var shift = result.GetPairwiseTileShift(1, view, (1, 1), (2, 1))!.Value;
            AssertShift(ToStage(TileOffset), shift, VoxelXY * downsamplingFactorZ);
            // Averaged plane pairs one plane apart share half their noise, so the correlation drops with the factor.
            Assert.True(shift.Confidence > 0.7 / downsamplingFactorZ, $"Confidence {shift.Confidence}");
        }
    }

    [Fact]
    public void PairwiseTileAlignment_OfAWideOverlapWithAnOddExcess_FindsTheTrueShift()
    {
        // 501 overlapping columns, one more than the alignment keeps: both tiles must keep the same 500, or x is a pixel off.
        (Width, Height, Planes, Overlap) = (1100, 620, 4, 501);
        var offset = new Vector3I(4, -2, 0);
        var result = Align(Write((2, 1), 1, (tile, _) => tile.X == 2 ? offset : (0, 0, 0)), GetSettings(), out _);

        AssertShift(ToStage(offset), result.GetPairwiseTileShift(1, 1, (1, 1), (2, 1))!.Value, VoxelXY / 4);
    }

    [Fact]
    public void GlobalOptimization_PlacesTilesAndViewsSkipsWeakShiftsAndWritesBigStitcherFile()
    {
        var reader = WriteTwoTilesTwoViews();
        var settings = GetSettings();
        var result = Align(reader, settings, out _);
        var nominal1 = reader.GetImageMetadata(new DatasetPosition(1, Profile, Position, (1, 1), 1, 1, null))!.Coordinates;
        var nominal2 = reader.GetImageMetadata(new DatasetPosition(1, Profile, Position, (2, 1), 1, 1, null))!.Coordinates;

        GlobalOptimizer.Optimize(settings.GlobalOptimization, reader, result, Profile, Position);

        var view1 = result.GetTilePositions(1, 1)!;
        var view2 = result.GetTilePositions(1, 2)!;
        var tileStep = view1[(2, 1)] - view1[(1, 1)] - (nominal2 - nominal1);
        AssertShift(ToStage(TileOffset), new ImageShift(tileStep.X, tileStep.Y, tileStep.Z, 1), VoxelXY);
        var viewStep = view2[(1, 1)] - view1[(1, 1)];
        AssertShift(ToStage(ViewOffset), new ImageShift(viewStep.X, viewStep.Y, viewStep.Z, 1), 0.1);
        // The switch lies within the stack of the tile.
        Assert.InRange(result.GetViewSwitchZ(1)![(1, 1)], nominal1.Z - Planes * VoxelZ / 2, nominal1.Z + Planes * VoxelZ / 2);

        var directory = AlignmentResultsUtils.GetAlignmentDirectory(_dir, Profile, Position);
        Directory.CreateDirectory(directory);
        // Written on a machine whose decimal separator is a comma: the file's numbers are written with a dot.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try { Assert.Null(BigStitcherUtils.WriteBigStitcherTilePositions(result, "Alignment", 1, 2, (2, 1), 1, directory)); }
        finally { CultureInfo.CurrentCulture = culture; }
        var (p1, p2) = (view1[(1, 1)], view1[(2, 1)]);
        var lines = File.ReadAllLines(Path.Combine(directory, "bigStitcher_tilePos_Alignment_view1.txt"));
        Assert.Equal("dim=3", lines[0]);
        Assert.Equal([Invariant($"0;0;({p1.X}, {p1.Y}, {p1.Z})"), Invariant($"1;0;({p2.X}, {p2.Y}, {p2.Z})")], lines.Skip(1).Order());

        // No shift reaches the minimum tile correlation: each tile stays at its stage position.
        settings.GlobalOptimization.MinTileCorrelation = 1.01;
        GlobalOptimizer.Optimize(settings.GlobalOptimization, reader, result, Profile, Position);
        var unlinked = result.GetTilePositions(1, 1)!;
        var unlinkedStep = unlinked[(2, 1)] - unlinked[(1, 1)] - (nominal2 - nominal1);
        AssertShift((0, 0, 0), new ImageShift(unlinkedStep.X, unlinkedStep.Y, unlinkedStep.Z, 1), 1e-9);
    }

    [Fact]
    public void AlignmentResults_SavedAndReadBackThroughAlignedImageReader()
    {
        var settings = GetSettings();
        var result = Align(WriteTwoTilesTwoViews(), settings, out var results);
        Assert.Null(AlignmentResultsUtils.SaveAlignmentResults(_services, _dir, Profile, Position, results));

        var provider = Assert.IsType<AlignmentResultsProvider>(Read().GetOptionalData("AlignmentResults"));
        Assert.Null(provider.GetAlignmentResults(Profile, Position, out var loaded));

        var loadedResult = loaded!.GetResult("Alignment")!;
        Assert.Equal(["Alignment"], loaded.ResultNames);
        Assert.Equal(result.GetViewShifts(1), loadedResult.GetViewShifts(1));
        Assert.Equal(result.GetPairwiseTileShifts(1, 2), loadedResult.GetPairwiseTileShifts(1, 2));
        Assert.Equal(result.GetViewSharpness(1, 1)![(2, 1)], loadedResult.GetViewSharpness(1, 1)![(2, 1)]);
        // Everything else round-trips too: saving the loaded results writes the same file.
        var file = Path.Combine(AlignmentResultsUtils.GetAlignmentDirectory(_dir, Profile, Position), AlignmentResultsUtils.AlignmentResultsFileName);
        var copy = Path.Combine(_dir, "copy.json");
        Assert.Null(_services.SettingsManager.SaveSettings(copy, loaded));
        Assert.Equal(File.ReadAllText(file), File.ReadAllText(copy));
    }

    [Fact]
    public void Previews_OverlayTheStoredShiftsSoBothChannelsMatch()
    {
        var reader = WriteTwoTilesTwoViews();
        var result = new AlignmentResult { ReferenceChannel = 0 };
        result.AddViewShifts(1, ImmutableDictionary<Vector2I, ImageShift>.Empty
            .Add((1, 1), new ImageShift(ToStage(ViewOffset).X, ToStage(ViewOffset).Y, ToStage(ViewOffset).Z, 1)));
        result.AddPairwiseTileShifts(1, 1, ImmutableDictionary<(Vector2I, Vector2I), ImageShift>.Empty
            .Add(((1, 1), (2, 1)), new ImageShift(ToStage(TileOffset).X, ToStage(TileOffset).Y, ToStage(TileOffset).Z, 1)));

        IImageProvider[] previews =
        [
            new ViewsShiftPreviewImageProvider(reader, result, Profile, Position, 0),
            new PairwiseTileShiftPreviewImageProvider(reader, result, Profile, Position, (1, 1), (2, 1), 0),
        ];
        foreach (var preview in previews)
        {
            var plane = preview.DatasetSize.GetPlaneCount(Position, Profile) / 2;
            var at = new DatasetPosition(1, Profile, Position, (1, 1), plane, 1, 0);
            Assert.True(preview.HasImage(at));
            var first = GetPlane(preview.GetImage(at)!);
            var second = GetPlane(preview.GetImage(at with { Channel = 1 })!);

            var both = Enumerable.Range(0, first.Length).Where(i => first[i] != 0 && second[i] != 0).ToList();
            Assert.True(both.Count > Width * 8, $"Only {both.Count} pixels overlap");
            Assert.All(both, i => Assert.Equal(first[i], second[i]));
        }
    }

    [Fact]
    public void SettingsViewModel_RefusesEmptyNameAndSavesEdits()
    {
        var settings = GetSettings();
        var viewModel = new AlignmentStepSettingsViewModel(settings);
        viewModel.UpdateDatasetSize(Source((2, 1), 2, (_, _) => (0, 0, 0)).DatasetSize);
        viewModel.Update();
        Assert.False(viewModel.HasErrors);

        viewModel.AlignmentNameEdit = " ";
        Assert.Equal(["Alignment name cannot be empty."], viewModel.GetErrors(nameof(viewModel.AlignmentNameEdit)).Cast<string>());
        Assert.False(viewModel.SaveCommand.CanExecute(null));

        // Apply stays disabled while a child editor has an error, and is enabled once it is corrected.
        viewModel.GlobalOptimization.MinTileCorrelationEdit = "abc";
        viewModel.AlignmentNameEdit = "Second";
        Assert.False(viewModel.SaveCommand.CanExecute(null));
        viewModel.SettingsProfiles.Single().ReferenceChannelEdit = "C1";
        viewModel.ViewAlignment.DownsamplingFactorXYEdit = "4x";
        viewModel.GlobalOptimization.MinTileCorrelationEdit = "0.5";
        Assert.False(viewModel.HasErrors);
        Assert.True(viewModel.SaveCommand.CanExecute(null));
        viewModel.Save();
        Assert.Equal(("Second", 4, 0.5), (settings.AlignmentName, settings.ViewAlignment.DownsamplingFactorXY, settings.GlobalOptimization.MinTileCorrelation));
        Assert.Equal([new AlignmentSettingsProfile(Profile, 0)], settings.SettingsProfiles);

        // A single tile with a single view leaves nothing to align: the step is switched off.
        var single = GetSettings();
        var singleViewModel = new AlignmentStepSettingsViewModel(single);
        singleViewModel.UpdateDatasetSize(Source((1, 1), 1, (_, _) => (0, 0, 0)).DatasetSize);
        Assert.False(singleViewModel.CanAlign);
        Assert.False(single.Enabled);
    }

    #endregion
}
