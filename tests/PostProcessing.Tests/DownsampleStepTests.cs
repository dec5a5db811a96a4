using System.Collections.Immutable;
using DownsampleStep.Models.Settings;
using DownsampleStep.Services.DownsampledImageProvider;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.TaskOrchestrator;
using Xunit;

namespace PostProcessing.Tests;

/// <summary>
/// An in-memory source for the step tests: one 16-bit stack per (tile, view) of profile "S",
/// position "P", time point 1, with its metadata, and "AlignmentResults" when given.
/// </summary>
internal class MemoryImageProvider(object? alignmentResults = null) : IImageProvider
{
    private record PlaneId(Guid Source, DatasetPosition Position) : BaseUniqueId;

    private class PlaneTask(PlaneId id, byte[] data) : ITask
    {
        public BaseUniqueId Id => id;
        public IImmutableList<ITask> Prerequisites => [];

        public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount,
            MemoryManager memoryManager, CancellationToken cancellationToken)
        {
            memoryManager.AllocateData(Id, data.Length);
            return TaskResult.Success(data.ToArray());
        }
    }

    private readonly Guid _id = Guid.NewGuid();
    private readonly DatasetSize _datasetSize = new();
    private readonly Dictionary<(Vector2I, int), (ImageMetadata Metadata, Func<int, int, int, int> Pixel)> _stacks = [];

    public IDatasetSize DatasetSize => _datasetSize;

    /// <summary>
    /// Pixel(x, y, plane) gives the value at 0-based x, y and 1-based plane.
    /// </summary>
    public MemoryImageProvider Add(ImageMetadata metadata, Func<int, int, int, int> pixel, int view = 1)
    {
        _stacks[(metadata.TileId, view)] = (metadata, pixel);
        _datasetSize.AddImageMetadata(metadata);
        return this;
    }

    public ImageMetadata? GetImageMetadata(DatasetPosition datasetPosition) =>
        _stacks.TryGetValue((datasetPosition.TileId, datasetPosition.View), out var stack) ? stack.Metadata : null;

    public ITask? GetImage(DatasetPosition datasetPosition)
    {
        if (!_stacks.TryGetValue((datasetPosition.TileId, datasetPosition.View), out var stack))
            return null;
        var size = stack.Metadata.ImageSize;
        var plane = new ushort[size.Width * size.Height];
        for (var i = 0; i < plane.Length; i++)
            plane[i] = (ushort)stack.Pixel(i % size.Width, i / size.Width, datasetPosition.Plane);
        return new PlaneTask(new PlaneId(_id, datasetPosition), StepTests.ToBytes(plane));
    }

    public bool HasImage(DatasetPosition datasetPosition) => GetImageMetadata(datasetPosition) != null;

    public object? GetOptionalData(string optionalKey) => optionalKey == "AlignmentResults" ? alignmentResults : null;
}

internal static class StepTests
{
    public static ImageMetadata Metadata(int width, int height, int planes, Vector2I? tileId = null,
        Vector2I? tiles = null, Vector3D? coordinates = null, int views = 1, bool contiguous = false,
        long? darkOffset = 100, IImmutableList<Quad2D>? shadingCorrectionFactors = null) => new()
    {
        TimePoint = 1,
        SettingsProfile = "S",
        Position = "P",
        TileId = tileId ?? (1, 1),
        TimeDelta = 0,
        TimeInterval = null,
        VoxelXSize = 0.5,
        VoxelYSize = 0.5,
        VoxelZSize = 2,
        Coordinates = coordinates ?? (0, 0, 0),
        ZStackDirection = 1,
        ImageSize = new ImageSize
        {
            Width = width, Height = height, TimePoints = 1, Planes = planes, Channels = 1, Views = views,
            Tiles = tiles ?? (1, 1), BytesPerPixel = 2, StandardTileSize = contiguous ? width : null,
            TotalWidth = contiguous ? width * tiles!.Value.X : width, TotalHeight = contiguous ? height * tiles!.Value.Y : height,
        },
        HasContiguousTiles = contiguous,
        ChannelNames = ["C"],
        ChannelColors = [ImageColor.Green],
        IsChannelAvailable = [true],
        DarkOffset = darkOffset,
        ShadingCorrectionFactors = shadingCorrectionFactors,
        CompanyName = "",
        SoftwareName = "",
        SoftwareVersion = new Version(1, 0),
    };

    /// <summary>
    /// Two contiguous 4 x 4 tiles side by side, one plane, cut from scene(x, y, plane) of 8 x 4.
    /// </summary>
    public static MemoryImageProvider TwoContiguousTiles(Func<int, int, int, int> scene)
    {
        var source = new MemoryImageProvider();
        for (var tile = 1; tile <= 2; tile++)
        {
            var offset = (tile - 1) * 4;
            source.Add(Metadata(4, 4, 1, tileId: (tile, 1), tiles: (2, 1), contiguous: true),
                (x, y, z) => scene(x + offset, y, z));
        }

        return source;
    }

    public static DatasetPosition Position(int plane = 1, Vector2I? tileId = null) =>
        new(1, "S", "P", tileId ?? (1, 1), plane, 1, null);

    public static byte[] ToBytes(ushort[] values) => System.Runtime.InteropServices.MemoryMarshal.AsBytes(values.AsSpan()).ToArray();

    /// <summary>
    /// Runs the task through the orchestrator, as the viewer does, and gives its result.
    /// </summary>
    public static DetailedTaskResult Run(ITask task)
    {
        using var orchestrator = new TaskOrchestrator(new MemoryManager(1 << 26), threadCount: 2);
        orchestrator.AddPendingTask(task, "Test", TaskPriority.High);
        Assert.True(SpinWait.SpinUntil(() => orchestrator.GetTaskResult(task.Id) != null, 10000));
        return orchestrator.GetTaskResult(task.Id)!;
    }

    public static ushort[] RunPlane(IImageProvider provider, DatasetPosition position) =>
        System.Runtime.InteropServices.MemoryMarshal.Cast<byte, ushort>((byte[])Run(provider.GetImage(position)!).Data!).ToArray();
}

public class DownsampleStepTests
{
    private static DownsampleStepSettings Settings(int xy, int z) =>
        new() { Enabled = true, DownsamplingFactorXY = xy, DownsamplingFactorZ = z };

    [Fact]
    public void Downsample_GivesBlockMeansAndScaledMetadata()
    {
        var source = new MemoryImageProvider().Add(StepTests.Metadata(7, 4, 5, coordinates: (10, 20, 30)),
            (x, y, z) => 2 * x + 20 * y + 200 * z);

        var provider = new DownsampledImageProvider(source, Settings(2, 2));

        // 7 x 4 x 5 shrinks to 3 x 2 x 2: the last column and plane are left out.
        var metadata = provider.GetImageMetadata(StepTests.Position(2))!;
        Assert.Equal((3, 2, 2), (metadata.ImageSize.Width, metadata.ImageSize.Height, metadata.ImageSize.Planes));
        Assert.Equal(2, provider.DatasetSize.GetPlaneCount("P", "S"));
        Assert.Equal((1.0, 1.0, 4.0), (metadata.VoxelXSize, metadata.VoxelYSize, metadata.VoxelZSize!.Value));
        // It starts at the source's first edges: X from 10 + 1.75 over 3 voxels of 1, Z from 30 + 5.
        Assert.Equal(new Vector3D(10.25, 20, 31), metadata.Coordinates);

        // Output plane 2 averages source planes 3 and 4; pixel (1, 1) the block x 2..3, y 2..3.
        var plane = StepTests.RunPlane(provider, StepTests.Position(2));
        Assert.Equal(6, plane.Length);
        Assert.Equal(5 + 50 + 700, plane[1 * 3 + 1]);
        Assert.Equal(1 + 10 + 700, plane[0]);
    }

    [Fact]
    public void Downsample_MergesContiguousTilesIntoOne()
    {
        // Two contiguous 4 x 4 tiles side by side become one 4 x 2 tile with XY factor 2.
        var source = StepTests.TwoContiguousTiles((x, y, _) => 2 * x + 20 * y);

        var provider = new DownsampledImageProvider(source, Settings(2, 1));

        Assert.Equal(new Vector2I(1, 1), provider.DatasetSize.GetTileCount("P", "S"));
        var metadata = provider.GetImageMetadata(StepTests.Position())!;
        Assert.Equal((4, 2, 4), (metadata.ImageSize.Width, metadata.ImageSize.Height, metadata.ImageSize.TotalWidth));
        var plane = StepTests.RunPlane(provider, StepTests.Position());
        Assert.Equal([11, 15, 19, 23, 51, 55, 59, 63], plane.Select(v => (int)v));
    }

    [Fact]
    public void Downsample_WithFactorsOfOne_PassesThrough()
    {
        var source = new MemoryImageProvider().Add(StepTests.Metadata(4, 4, 2), (x, y, z) => x + y + z);

        var provider = new DownsampledImageProvider(source, Settings(1, 1));

        Assert.Same(source.DatasetSize, provider.DatasetSize);
        Assert.Same(source.GetImageMetadata(StepTests.Position()), provider.GetImageMetadata(StepTests.Position()));
        Assert.Equal(source.GetImage(StepTests.Position(2))!.Id, provider.GetImage(StepTests.Position(2))!.Id);
    }
}
