using System.Collections.Immutable;
using System.Runtime.InteropServices;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.ImageReaders;
using ImageIO.Services.ImageWriters;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.PermissionManager;
using SoftwareCommon.Services.TaskOrchestrator;
using Xunit;

namespace PostProcessing.Tests;

/// <summary>
/// A test's temporary folder and the program's services over it (log file and settings folder in it, memory manager,
/// task orchestrator, a scripted user at the prompts, permissions set by hand), removed after each test; experiments are
/// written, opened and run through them as the program does.
/// </summary>
public abstract class ServicesTest : IDisposable
{
    protected readonly string _dir = Directory.CreateTempSubdirectory("tests").FullName;
    protected readonly ScriptedPrompts _prompts = new();
    protected readonly SimplePermissionManager _permissions = new(false);
    protected readonly AppServices _services;

    protected ServicesTest()
    {
        var memoryManager = new MemoryManager(1L << 30);
        _services = new AppServices
        {
            LogManager = new FileLogManager(Path.Combine(_dir, "log.txt")),
            PathManager = new PathManager(Path.Combine(_dir, "AppSettings")),
            SettingsManager = new SettingsManager(),
            PromptService = _prompts,
            MemoryManager = memoryManager,
            TaskOrchestrator = new TaskOrchestrator(memoryManager, threadCount: 4),
            PermissionManager = _permissions,
        };
    }

    public virtual void Dispose()
    {
        _services.TaskOrchestrator.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Writes the time points of the positions of an acquisition of profile "SP" through the writer of the format, as the
    /// acquisition does, with the optional data named beside them.
    /// </summary>
    protected void Write(IImageProvider source, string directory, ImageFormat format, CompressionMethod compression,
        string[] positions, int timePoints, params string[] optionalData)
    {
        using var writer = ImageWriterUtils.GetWriter(format)!;
        Assert.Null(writer.Initialize(directory, compression));
        foreach (var position in positions)
        {
            Assert.Null(writer.Clear("SP", position, [.. optionalData]));
            for (var t = 1; t <= timePoints; t++)
            {
                Assert.Null(writer.InitializeWriting(source, t, "SP", position, [.. Enumerable.Range(0, source.DatasetSize.GetChannels("SP").Count)],
                    [.. optionalData]));
                RunTasks(writer.Tasks);
            }
        }
    }

    /// <summary> Opens an experiment through the reader that ImageReaderUtils finds for it, as the program does. </summary>
    protected IImageReader Open(string directory)
    {
        Assert.Null(ImageReaderUtils.FindReaderFor(directory, out var reader));
        reader!.InitializeReading(directory, true, _services.LogManager);
        return reader;
    }

    /// <summary> Runs the tasks through a TaskRunner, as the processing does; they end without error. </summary>
    protected void RunTasks(IImmutableList<ITask> tasks)
    {
        using var runner = new TaskRunner("Test", tasks, _services, TaskPriority.Background);
        runner.Start();
        Assert.True(runner.WaitForCompletion(60000, CancellationToken.None));
        Assert.Null(runner.Error);
    }
}

/// <summary> Stands in for the user: records what is shown and answers each question through Answer (yes by default). </summary>
public sealed class ScriptedPrompts : IPromptService
{
    public List<string> Messages { get; } = [];
    public Func<string, bool> Answer { get; set; } = _ => true;
    public void ShowError(string message) => Messages.Add(message);
    public void ShowWarning(string message) => Messages.Add(message);
    public void ShowInfo(string message) => Messages.Add(message);

    public bool AskYesNoQuestion(string question)
    {
        Messages.Add(question);
        return Answer(question);
    }
}

/// <summary>
/// An acquisition held in memory, the source that the writers, steps and viewers work on: the metadata of each tile, and
/// the 16-bit pixels of each plane, which a function draws from its dataset position and metadata.
/// </summary>
internal sealed class MemoryImageProvider(IEnumerable<ImageMetadata> metadata, Func<DatasetPosition, ImageMetadata, ushort[]> plane)
    : IImageProvider
{
    private sealed record PlaneId(Guid Source, DatasetPosition Position) : BaseUniqueId;

    /// <summary> Computes the plane and holds it in the memory manager, as the readers do. </summary>
    private sealed class PlaneTask(PlaneId id, Func<ushort[]> pixels) : ITask
    {
        public BaseUniqueId Id => id;
        public IImmutableList<ITask> Prerequisites => [];

        public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount,
            MemoryManager memoryManager, CancellationToken cancellationToken)
        {
            var data = MemoryMarshal.AsBytes(pixels().AsSpan()).ToArray();
            memoryManager.AllocateData(Id, data.Length);
            return TaskResult.Success(data);
        }
    }

    private readonly Guid _id = Guid.NewGuid();
    private readonly IImmutableList<ImageMetadata> _metadata = [.. metadata];
    private DatasetSize? _datasetSize;

    public Dictionary<string, object> OptionalData { get; } = [];
    public IDatasetSize DatasetSize => _datasetSize ??= _metadata.Aggregate(new DatasetSize(), (size, m) => { size.AddImageMetadata(m); return size; });
    public ImageMetadata? GetImageMetadata(DatasetPosition p) => _metadata.FirstOrDefault(m => m.IsMetadataForPosition(p));
    public object? GetOptionalData(string optionalKey) => OptionalData.GetValueOrDefault(optionalKey);

    public bool HasImage(DatasetPosition p) => GetImageMetadata(p)?.ImageSize is { } s && p.Plane >= 1 && p.Plane <= s.Planes
        && p.View >= 1 && p.View <= s.Views && (p.Channel == null || p.Channel >= 0 && p.Channel < s.Channels);

    public ITask? GetImage(DatasetPosition p) => HasImage(p) ? new PlaneTask(new PlaneId(_id, p), () => plane(p, GetImageMetadata(p)!)) : null;
}

internal static class TestSupport
{
    /// <summary>
    /// The metadata of one tile of a 16-bit acquisition as a microscope leaves it: time point 1 of profile "SP",
    /// position "Pos1", voxels of 0.5 x 0.5 x 2 at the stage origin, channels C1 (green) and C2 (magenta) as many as
    /// asked. Contiguous tiles are tiles of the image of all of them side by side.
    /// </summary>
    public static ImageMetadata Metadata(int width, int height, int planes, int channels = 2, Vector2I? tileId = null,
        Vector2I? tiles = null, int views = 1, bool contiguous = false) => new()
    {
        TimePoint = 1,
        SettingsProfile = "SP",
        Position = "Pos1",
        TileId = tileId ?? (1, 1),
        AcquisitionDateTime = new DateTime(2026, 1, 2, 3, 4, 5),
        TimeDelta = 0,
        TimeInterval = 1,
        VoxelXSize = 0.5,
        VoxelYSize = 0.5,
        VoxelZSize = 2,
        Coordinates = (0, 0, 0),
        ZStackDirection = 1,
        ImageSize = contiguous
            ? new ImageSize
            {
                Width = width, Height = height, TimePoints = 1, Planes = planes, Channels = channels, Views = views,
                Tiles = tiles!.Value, BytesPerPixel = 2, StandardTileSize = width, TotalWidth = width * tiles.Value.X,
                TotalHeight = height * tiles.Value.Y,
            }
            : new ImageSize
            {
                Width = width, Height = height, TimePoints = 1, Planes = planes, Channels = channels, Views = views,
                Tiles = tiles ?? (1, 1), BytesPerPixel = 2,
            },
        HasContiguousTiles = contiguous,
        ChannelNames = [.. new[] { "C1", "C2" }.Take(channels)],
        ChannelColors = [.. new[] { ImageColor.Green, ImageColor.Magenta }.Take(channels)],
        IsChannelAvailable = [.. Enumerable.Repeat(true, channels)],
        CompanyName = "Company",
        SoftwareName = "Tests",
        SoftwareVersion = new Version(1, 2, 3),
    };

    /// <summary> One tile's stack, held in memory: pixel(x, y, plane) gives the value at 0-based x, y and 1-based plane. </summary>
    public static MemoryImageProvider Stack(ImageMetadata metadata, Func<int, int, int, int> pixel) =>
        new([metadata], (p, m) => Plane(m.ImageSize, (x, y) => pixel(x, y, p.Plane)));

    /// <summary>
    /// Two contiguous 4 x 4 tiles side by side, one plane and one channel, cut from scene(x, y, plane) of 8 x 4: the image
    /// runs from X 2 to -2, so the tiles are centred at X 1 and -1.
    /// </summary>
    public static MemoryImageProvider TwoContiguousTiles(Func<int, int, int, int> scene) => new(
        from tile in new[] { 1, 2 } select Metadata(4, 4, 1, 1, (tile, 1), (2, 1), contiguous: true) with { Coordinates = (3.0 - 2 * tile, 0, 0) },
        (p, m) => Plane(m.ImageSize, (x, y) => scene(x + (p.TileId.X - 1) * 4, y, p.Plane)));

    /// <summary> A plane of the acquisition that <see cref="Metadata"/> describes, all channels. </summary>
    public static DatasetPosition Position(int plane = 1, Vector2I? tileId = null) => new(1, "SP", "Pos1", tileId ?? (1, 1), plane, 1, null);

    /// <summary> The pixels of a plane of the size, row by row, from pixel(x, y). </summary>
    public static ushort[] Plane(ImageSize size, Func<int, int, int> pixel) =>
        [.. from y in Enumerable.Range(0, size.Height) from x in Enumerable.Range(0, size.Width) select (ushort)pixel(x, y)];

    /// <summary> The result of a task asked of the orchestrator as the image viewer does (of a new one when none is given). </summary>
    public static DetailedTaskResult Result(ITask task, TaskOrchestrator? orchestrator = null)
    {
        using var own = orchestrator == null ? new TaskOrchestrator(new MemoryManager(1L << 28), threadCount: 2) : null;
        orchestrator ??= own!;
        orchestrator.AddPendingTask(task, "Test", TaskPriority.High);
        DetailedTaskResult? result = null;
        Assert.True(SpinWait.SpinUntil(() => (result = orchestrator.GetTaskResult(task.Id)) != null, 60000));
        orchestrator.ReleaseTask(task.Id, "Test");
        return result!;
    }

    /// <summary> The data of a task that succeeds. </summary>
    public static object Data(ITask? task, TaskOrchestrator? orchestrator = null)
    {
        var result = Result(task!, orchestrator);
        Assert.True(result.IsSuccessful, result.ErrorMessage);
        return result.Data!;
    }

    /// <summary> The 16-bit plane that a task gives. </summary>
    public static ushort[] Plane(ITask? task, TaskOrchestrator? orchestrator = null) =>
        MemoryMarshal.Cast<byte, ushort>((byte[])Data(task, orchestrator)).ToArray();
}
