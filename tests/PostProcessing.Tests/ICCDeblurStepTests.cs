using System.Collections.Immutable;
using System.Runtime.InteropServices;
using ICCDeblurStep.Models.Settings;
using ICCDeblurStep.Services.ICCDeblurImageProvider;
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
/// Deblur through ICCDeblurImageProvider over a synthetic 16-bit plane, behind the licence check
/// (which WibuLicensingCommonTests covers): small bright objects on a smooth bright background.
/// </summary>
public sealed class ICCDeblurStepTests : IDisposable
{
    private const int Size = 96;
    private const string Profile = "SP";
    private const ushort ObjectValue = 3000;
    private static readonly Vector2I[] Objects = [(20, 20), (70, 30), (40, 70)];

    private readonly TaskOrchestrator _orchestrator = new(new MemoryManager(1L << 28), threadCount: 2);

    public void Dispose() => _orchestrator.Dispose();

    #region Helpers

    /// <summary> A smooth ramp from 2000 to about 3000 with 3x3 objects of ObjectValue above it. </summary>
    private static ushort GetPixel(int x, int y, int tileX) =>
        (ushort)(2000 + 5 * (x + (tileX - 1) * Size) + 3 * y + (Objects.Any(o => Math.Abs(o.X - x) <= 1 && Math.Abs(o.Y - y) <= 1) ? ObjectValue : 0));

    /// <summary> One position of one or more side-by-side tiles and two channels, held in memory. </summary>
    private sealed class PlaneSource : IImageProvider
    {
        private readonly DatasetSize _datasetSize = new();
        private readonly IImmutableList<ImageMetadata> _metadata;

        public PlaneSource(int tileCount)
        {
            _metadata = [.. Enumerable.Range(1, tileCount).Select(x => new ImageMetadata
            {
                TimePoint = 1, SettingsProfile = Profile, Position = "P1", TileId = (x, 1), TimeDelta = 0, TimeInterval = null,
                VoxelXSize = 1, VoxelYSize = 1, VoxelZSize = 1, Coordinates = (Size * (x - 1.0), 0.0, 0.0), ZStackDirection = 1,
                ImageSize = new ImageSize
                {
                    Width = Size, Height = Size, TimePoints = 1, Planes = 1, Channels = 2, Views = 1, Tiles = (tileCount, 1),
                    BytesPerPixel = 2, StandardTileSize = tileCount > 1 ? Size : null, TotalWidth = Size * tileCount,
                },
                HasContiguousTiles = tileCount > 1, ChannelNames = ["C1", "C2"], ChannelColors = [ImageColor.Green, ImageColor.Red],
                IsChannelAvailable = [true, true], CompanyName = "Company", SoftwareName = "Tests", SoftwareVersion = new Version(1, 0),
            })];
            foreach (var metadata in _metadata)
                _datasetSize.AddImageMetadata(metadata);
        }

        public IDatasetSize DatasetSize => _datasetSize;
        public ImageMetadata? GetImageMetadata(DatasetPosition p) => _metadata.FirstOrDefault(m => m.IsMetadataForPosition(p));
        public ITask? GetImage(DatasetPosition p) => HasImage(p) ? new PlaneTask(p) : null;
        public bool HasImage(DatasetPosition p) => GetImageMetadata(p) != null;
        public object? GetOptionalData(string optionalKey) => null;

        private sealed record PlaneTaskId(DatasetPosition Position) : BaseUniqueId;

        private sealed class PlaneTask(DatasetPosition position) : ITask
        {
            public BaseUniqueId Id { get; } = new PlaneTaskId(position);
            public IImmutableList<ITask> Prerequisites => [];

            public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount,
                MemoryManager memoryManager, CancellationToken cancellationToken) =>
                TaskResult.Success(MemoryMarshal.AsBytes(Enumerable.Range(0, Size * Size)
                    .Select(i => GetPixel(i % Size, i / Size, position.TileId.X)).ToArray().AsSpan()).ToArray());
        }
    }

    private static DatasetPosition At(int channel, int tileX = 1) => new(1, Profile, "P1", (tileX, 1), 1, 1, channel);

    private static ICCDeblurImageProvider GetProvider(int tileCount, double objectSize, bool autoDownsample) =>
        new(new PlaneSource(tileCount), new ICCDeblurStepSettings
        {
            Enabled = true,
            AutoDownsample = autoDownsample,
            SettingsProfiles = [new ICCDeblurSettingsProfile(Profile, ImmutableDictionary<int, double>.Empty.Add(0, objectSize))],
        }, 1);

    /// <summary> Runs the task through the task orchestrator, as the program does, and returns its pixels. </summary>
    private ushort[] Run(ITask? task)
    {
        _orchestrator.AddPendingTask(task!, "test", TaskPriority.High);
        Assert.True(SpinWait.SpinUntil(() => _orchestrator.GetTaskResult(task!.Id) != null, 30000));
        var result = _orchestrator.GetTaskResult(task!.Id)!;
        Assert.True(result.IsSuccessful, result.ErrorMessage);
        _orchestrator.ReleaseTask(task.Id, "test");
        return MemoryMarshal.Cast<byte, ushort>((byte[])result.Data!).ToArray();
    }

    /// <summary> The background is removed away from the objects, and each object keeps most of its height. </summary>
    private static void AssertBackgroundRemovedObjectsKept(ushort[] pixels)
    {
        Assert.Equal(Size * Size, pixels.Length);
        var background = Enumerable.Range(0, Size * Size)
            .Where(i => Objects.All(o => Math.Abs(o.X - i % Size) > 8 || Math.Abs(o.Y - i / Size) > 8)).Select(i => pixels[i]);
        Assert.True(background.Average(p => p) < 100, $"Background mean {background.Average(p => p)}");
        foreach (var o in Objects)
            Assert.True(pixels[o.Y * Size + o.X] > ObjectValue / 2, $"Object at {o}: {pixels[o.Y * Size + o.X]}");
    }

    #endregion

    [Fact]
    public void Deblur_RemovesBackgroundKeepsObjects_ChannelWithoutObjectSizePassesThrough()
    {
        var provider = GetProvider(1, 8, false);

        AssertBackgroundRemovedObjectsKept(Run(provider.GetImage(At(0))));
        Assert.Equal(Enumerable.Range(0, Size * Size).Select(i => GetPixel(i % Size, i / Size, 1)), Run(provider.GetImage(At(1))));
    }

    [Fact]
    public void Deblur_WithAutoDownsample_KeepsTheSourceSize()
    {
        AssertBackgroundRemovedObjectsKept(Run(GetProvider(1, 40, true).GetImage(At(0))));
    }

    [Fact]
    public void Deblur_OfContiguousTiles_FiltersEachTileWithItsNeighboursAndKeepsItsSize()
    {
        var provider = GetProvider(2, 8, false);

        AssertBackgroundRemovedObjectsKept(Run(provider.GetImage(At(0, 2))));
    }
}
