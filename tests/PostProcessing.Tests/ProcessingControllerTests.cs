/*
 * Drives the processing controller end to end on small experiments written to disk. It checks
 * registration and marking of experiments; full runs with alignment, fusion, OME-TIFF output, max
 * projections and pyramids; batch order; abort; previews; settings checks; size estimates; and the
 * settings files and editors. The constructor writes default processing settings, converted from
 * an empty file, before the controller is initialised. Each test builds experiments with
 * CreateExperiment and registers them with Register. It then shows one in the viewer, since a
 * single run works on the shown experiment, and starts runs through Run, which waits for the
 * worker thread. Outcomes are read from the controller's State and ProcessingLog and from the
 * prompts recorded in _prompts.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using AlignmentStep.Models.Settings;
using AlignmentStep.Services.AlignedImageProvider;
using CropStep.Models.Settings;
using CropStep.Services.CroppedImageProvider;
using DownsampleStep.Services.DownsampledImageProvider;
using FusionStep.Services.FusedImageProvider;
using ICCDeblurStep.Models.Settings;
using ICCDeblurStep.Services.ICCDeblurImageProvider;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.ImageReaders;
using ImageIO.Services.ImageProviders.PyramidProvider;
using ImageIO.Services.ImageWriters;
using ImageViewer.UI;
using PostProcessingImageViewer.Models;
using ProcessingController.Models.Settings;
using ProcessingController.Services.ProcessingController.Models;
using ProcessingController.Services.SettingsConverter;
using ProcessingController.UI;
using ProcessingController.UI.OutputStepSettings;
using ShadingCorrectionStep.Services.ShadingCorrectedImageProvider;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;
using Xunit;
using ProcessingControllerService = ProcessingController.Services.ProcessingController.ProcessingController;

namespace PostProcessing.Tests;

public sealed class ProcessingControllerTests : ServicesTest
{
    /// <summary>
    /// Profile name used by every settings profile and dataset position in these tests.
    /// </summary>
    private const string Profile = "SP";

    /// <summary> The loader of settings files, as the settings editor builds it. </summary>
    private static readonly UserSettingsConversionManager Conversion =
        new([new ProcessingSettingsConverterV3_0_0(), new ProcessingSettingsConverterV3_1_0()]);

    /// <summary>
    /// The controller is built on this viewer, and Show sets an experiment on its selected display.
    /// </summary>
    private readonly ImageViewer.Models.ImageViewer _viewer = new();
    private readonly ProcessingControllerService _controller;

    public ProcessingControllerTests()
    {
        // The default processing settings, as the settings folder's converters write them at the first start.
        var settingsPath = Path.Combine(_services.PathManager.AppSettingsDirectory, "ProcessingSettings.json");
        // The settings directory has to exist before the file can be written into it.
        Directory.CreateDirectory(_services.PathManager.AppSettingsDirectory);
        File.WriteAllText(settingsPath, "{}");
        // Converting "{}" fills in every step with default values; the result is written back so
        // that Initialize reads a complete file.
        Assert.Null(Conversion.Convert(settingsPath, out var json, null));
        File.WriteAllText(settingsPath, json);

        _controller = new ProcessingControllerService(_viewer);
        // A null return means the controller initialised without error.
        Assert.Null(_controller.Initialize(_services));
    }

    public override void Dispose()
    {
        // The controller is disposed before the base class cleans up.
        _controller.Dispose();
        base.Dispose();
    }

    #region Helpers

    /// <summary> Noise over the stage, so that overlapping tiles show the same pixels and align at one shift only. </summary>
    private static ushort Pixel(int x, int y, int z, int channel) => (ushort)(1000 * (channel + 1) + ((x * 73856093) ^ (y * 19349663) ^ (z * 83492791)) % 1000);

    private static ImageMetadata GetMetadata(int timePoint, string position, Vector2I tileId, int timePoints, Vector2I tiles,
        int width, int height, int planes)
    {
        // Width, height and planes come from TestSupport; the rest is set below per time point and
        // tile.
        var metadata = TestSupport.Metadata(width, height, planes, tileId: tileId, tiles: tiles);
        return metadata with
        {
            TimePoint = timePoint,
            Position = position,
            TimeDelta = timePoint - 1,
            VoxelXSize = 1,
            VoxelYSize = 1,
            // The stage X axis runs against the pixel X axis: the tile on the right has the smaller X.
            Coordinates = (-(tileId.X - 1) * width * 3 / 4.0, 0.0, 0.0),
            ImageSize = metadata.ImageSize with { TimePoints = timePoints },
        };
    }

    /// <summary>
    /// Writes an experiment of 2x1 overlapping tiles (or one tile), 2 channels, through ImageIO's OME-TIFF writer, and opens
    /// it as the program does: the reader that ImageReaderUtils finds, wrapped in AlignedImageReader.
    /// </summary>
    private IImageReader CreateExperiment(string name, int timePoints = 1, string[]? positions = null, int tilesX = 2,
        int width = 96, int height = 64, int planes = 4)
    {
        var directory = Path.Combine(_dir, name);
        positions ??= ["Pos1"];
        // An acquisition held in memory, the source that ImageIO's writer turns into an experiment folder.
        var source = new MemoryImageProvider(from t in Enumerable.Range(1, timePoints) from position in positions from x in Enumerable.Range(1, tilesX)
            select GetMetadata(t, position, (x, 1), timePoints, (tilesX, 1), width, height, planes),
            (p, m) => TestSupport.Plane(m.ImageSize, (x, y) => Pixel(x - (int)m.Coordinates.X, y, p.Plane, p.Channel!.Value)));
        // Pixels are read in stage coordinates. Tile 2, at X = -(2 - 1) * 96 * 3 / 4 = -72, shows
        // Pixel(x + 72, ...), so its columns 0 to 23 repeat tile 1's columns 72 to 95 and give a
        // 24-pixel overlap.
        Write(source, directory, ImageFormat.OMETiffStack, CompressionMethod.None, positions, timePoints);
        // The reader is wrapped as the program wraps it, so that alignment results stored in the
        // experiment are found.
        return new AlignedImageReader(Open(directory), _services);
    }

    /// <summary>
    /// Registers the experiment with a clone of the default settings, as the experiments list does, narrowed to a test's
    /// needs: the input takes the profile, the output goes to the test folder, only the steps named stay enabled.
    /// </summary>
    private ProcessingUserSettings Register(IImageReader experiment, bool alignment = false, bool fusion = false, bool output = true)
    {
        // The clone keeps the defaults untouched and gives each experiment its own object. Tests
        // change that object after registering, and the controller's estimates follow the changes.
        var settings = (ProcessingUserSettings)_controller.DefaultProcessingSettings.Clone();
        settings.Input.SettingsProfiles = [new InputStepSettingsProfile(Profile, null)];
        settings.Alignment.Enabled = alignment;
        settings.Alignment.SettingsProfiles = [new AlignmentSettingsProfile(Profile, 0)];
        // Shading correction and deblurring are always off unless a test turns them on.
        settings.ShadingCorrection.Enabled = false;
        settings.Fusion.Enabled = fusion;
        settings.ICCDeblur.Enabled = false;
        settings.Output.Enabled = output;
        settings.Output.Path = Path.Combine(_dir, "out");
        // The output folder has to exist before the run writes into it.
        Directory.CreateDirectory(settings.Output.Path);
        // Registering the same reader a second time throws, as the first test checks.
        _controller.RegisterExperiment(experiment, settings);
        return settings;
    }

    /// <summary> The experiment's reader, calling a probe whenever a plane of it is asked for. </summary>
    private sealed class ProbedReader(IImageReader reader, Action probe) : IImageReader
    {
        public string? Name => reader.Name;
        public string? ExperimentDirectory => reader.ExperimentDirectory;
        public ImageFormat Format => reader.Format;
        public CompressionMethod AssociatedCompression => reader.AssociatedCompression;
        public IDatasetSize DatasetSize => reader.DatasetSize;
        public string? CheckCompatibility(string experimentDirectory) => reader.CheckCompatibility(experimentDirectory);

        public void InitializeReading(string experimentDirectory, bool discoverSize, ILogManager logManager, string? optionalModifier = null,
            IImageProvider? masterProvider = null) => reader.InitializeReading(experimentDirectory, discoverSize, logManager, optionalModifier, masterProvider);

        public ImageMetadata? GetImageMetadata(DatasetPosition p) => reader.GetImageMetadata(p);
        public bool HasImage(DatasetPosition p) => reader.HasImage(p);
        public object? GetOptionalData(string optionalKey) => reader.GetOptionalData(optionalKey);

        /// <summary>
        /// Only GetImage is intercepted. The probe runs before the read on whichever thread asks
        /// for the plane, which is why the remaining-size test locks its list.
        /// </summary>
        public ITask? GetImage(DatasetPosition p)
        {
            probe();
            return reader.GetImage(p);
        }
    }

    /// <summary>
    /// Starts a run, as the Start button does, and waits for its worker thread to end. A run takes a lock for the whole
    /// system; one refused because another process holds it (tests running elsewhere on the machine) is started again.
    /// </summary>
    private void Run(bool isBatch = false)
    {
        // A refused run is recognised by this exact prompt text.
        const string busy = "A processing is already running in another instance of the application. Please wait for it to finish before starting a new processing.";
        // Up to 601 attempts 100 ms apart, or about a minute of waiting for another instance to
        // finish.
        for (var attempt = 0; ; attempt++)
        {
            _controller.StartProcessing(isBatch);
            // The worker thread is not exposed, so it is read from its private field. The !
            // assumes StartProcessing set it even for runs that fail their checks.
            var thread = (Thread)typeof(ProcessingControllerService).GetField("_processingThread", BindingFlags.NonPublic | BindingFlags.Instance)!
                .GetValue(_controller)!;
            // A run that does not end within three minutes fails the test instead of hanging it.
            Assert.True(thread.Join(TimeSpan.FromMinutes(3)));
            // Remove both consumes the busy prompt and tells whether this attempt was refused. Any
            // other outcome, or the last attempt, ends the loop.
            if (!_prompts.Messages.Remove(busy) || attempt == 600)
                return;
            Thread.Sleep(100);
        }
    }

    private void Show(IImageReader experiment) => _viewer.SelectedDisplay.ImageProvider = experiment;

    /// <summary>
    /// The plane's task is run through the services' task orchestrator and returned as 16-bit
    /// values.
    /// </summary>
    private ushort[] ReadPlane(IImageProvider provider, DatasetPosition position) =>
        TestSupport.Plane(provider.GetImage(position), _services.TaskOrchestrator);

    #endregion

    #region Jobs

    [Fact]
    public void Experiments_RegisteredOnceMarkedAndUnregistered()
    {
        var a = CreateExperiment("A", tilesX: 1, width: 8, height: 8, planes: 1);
        var b = CreateExperiment("B", tilesX: 1, width: 8, height: 8, planes: 1);
        Register(a);
        var settingsB = Register(b);
        // A reader that is already registered cannot be registered again, even with different
        // settings.
        Assert.Throws<InvalidOperationException>(() => _controller.RegisterExperiment(a, settingsB));

        _controller.SetExperimentProcessingStatus(a, true);
        _controller.SetExperimentProcessingStatus(b, true);
        // Unmarking b leaves only a to process.
        _controller.SetExperimentProcessingStatus(b, false);
        Assert.Equal([a], _controller.ExperimentsToProcess);

        // Unregistering also unmarks it; it may then be registered again.
        _controller.UnregisterExperiment(a);
        // Unregistering a also removes it from the experiments to process.
        Assert.Empty(_controller.ExperimentsToProcess);
        Register(a);
    }

    [Fact]
    public void Process_AlignsFusesAndWritesOMETiff_SettingsBesideOutput_ResultsBesideInput()
    {
        // 3 time points, 4 positions, 2 overlapping 96x64 tiles, 2 channels and 8 planes: enough
        // for alignment and fusion to find the quarter overlap.
        var experiment = CreateExperiment("Exp", timePoints: 3, positions: ["Pos1", "Pos2", "Pos3", "Pos4"], planes: 8);
        Register(experiment, alignment: true, fusion: true);
        Show(experiment);

        Run();

        // Ready with no error message means every step of the run succeeded.
        Assert.Equal((ProcessingControllerStatus.Ready, null), (_controller.State.Status, _controller.State.ErrorMessage));
        // The output folder is named after the experiment with the "_processed" suffix, inside the
        // output path.
        var outputDirectory = Path.Combine(_dir, "out", "Exp_processed");
        Assert.True(File.Exists(Path.Combine(outputDirectory, "Settings", "ProcessingSettings.json")));
        var output = Open(outputDirectory);
        var metadata = output.GetImageMetadata(new DatasetPosition(1, Profile, "Pos1", (1, 1), 1, 1, null));
        // The two 96-pixel tiles overlap by a quarter: one fused image 168 pixels wide, less a margin on each side.
        Assert.Equal((new Vector2I(1, 1), 2), (metadata.ImageSize.Tiles, metadata.ImageSize.Channels));
        // The fused width is 96 + 72 = 168 less the margins, and the height is 64 less margins, so
        // each is allowed two values.
        Assert.InRange(metadata.ImageSize.TotalWidth, 165, 166);
        Assert.InRange(metadata.ImageSize.TotalHeight, 61, 62);
        // The histograms written with it count each voxel of the fused planes once, whatever order the planes are written in.
        Assert.All(Directory.GetFiles(outputDirectory, "*.bin", SearchOption.AllDirectories), file => Assert.Equal(
            metadata.ImageSize.TotalWidth * metadata.ImageSize.TotalHeight * metadata.ImageSize.Planes, MemoryMarshal.Cast<byte, long>(File.ReadAllBytes(file)).ToArray().Sum()));

        // The alignment is stored in the input experiment, where a newly opened reader finds it.
        var provider = (AlignmentResultsProvider)new AlignedImageReader(Open(Path.Combine(_dir, "Exp")), _services).GetOptionalData("AlignmentResults")!;
        // A null return means the results were found; they come back through the out parameter.
        Assert.Null(provider.GetAlignmentResults(Profile, "Pos1", out var results));
        var tilePositions = results!.GetResult("Alignment")!.GetTilePositions(1, 1)!;
        // The aligned tile positions must match the stage offset the tiles were written with: 0
        // for tile 1 and -72 for tile 2.
        Assert.Equal((0, -72), (Math.Round(tilePositions[(1, 1)].X), Math.Round(tilePositions[(2, 1)].X)));
    }

    [Fact]
    public void InputTimeRange_WrittenFromTimePoint1_EstimatedWithAllTimePointsOfTheMaxProjections()
    {
        // Four time points of a single 8x8 tile keep the run short.
        var experiment = CreateExperiment("Exp", timePoints: 4, tilesX: 1, width: 8, height: 8, planes: 1);
        var settings = Register(experiment);
        Show(experiment);
        // The estimate before the max projections are enabled is the output alone.
        var output = _controller.ProcessingSizeEstimation;
        settings.InputMaxProjection.Enabled = true;
        // The growth of the estimate is the share of the max projections.
        var maxProjections = _controller.ProcessingSizeEstimation - output;
        // Starting at time point 2 leaves 3 of the 4 time points in the output.
        settings.Input.StartTimePoint = 2;
        // The output holds 3 of the 4 time points; the max projections, written into the input, ignore the range.
        Assert.Equal(output * 3 / 4 + maxProjections, _controller.ProcessingSizeEstimation);

        Run();

        Assert.Equal(ProcessingControllerStatus.Ready, _controller.State.Status);
        // The result is opened with the same reader as an input experiment.
        var result = Open(Path.Combine(_dir, "out", "Exp_processed"));
        // The source's time point 2 (time delta 1) is the output's time point 1.
        Assert.Equal([1.0, 2, 3], Enumerable.Range(1, result.DatasetSize.TimePointCount)
            .Select(t => result.GetImageMetadata(new DatasetPosition(t, Profile, "Pos1", (1, 1), 1, 1, null))!.TimeDelta));

        // An end as well: time points 2 to 3 give 2.
        settings.Input.EndTimePoint = 3;
        // The earlier output folder already exists, so this run writes "Exp_processed 2".
        Run();
        Assert.Equal(2, Open(Path.Combine(_dir, "out", "Exp_processed 2")).DatasetSize.TimePointCount);
    }

    [Fact]
    public void BatchProcessing_ProcessesTheMarkedExperimentsInTheirOrder()
    {
        var a = CreateExperiment("A", tilesX: 1, width: 8, height: 8, planes: 1);
        var b = CreateExperiment("B", tilesX: 1, width: 8, height: 8, planes: 1);
        var c = CreateExperiment("C", tilesX: 1, width: 8, height: 8, planes: 1);
        Register(a);
        Register(b);
        Register(c);
        // Only a and b are marked, so c is left out of the batch.
        _controller.SetExperimentProcessingStatus(a, true);
        _controller.SetExperimentProcessingStatus(b, true);
        // The order map puts b before a, the reverse of registration.
        _controller.UpdateExperimentOrder(ImmutableDictionary<IImageReader, int>.Empty.Add(b, 0).Add(a, 1).Add(c, 2));

        Run(isBatch: true);

        Assert.Equal(ProcessingControllerStatus.Ready, _controller.State.Status);
        // Lines starting with "Processed experiment" carry the name between single quotes, and
        // Split('\'')[1] extracts it. B before A follows the order map.
        Assert.Equal(["B", "A"], _controller.ProcessingLog.Where(line => line.StartsWith("Processed experiment")).Select(line => line.Split('\'')[1]));
        // Folders are sorted because GetDirectories does not fix an order. c, being unmarked, has
        // no output.
        Assert.Equal(["A_processed", "B_processed"], Directory.GetDirectories(Path.Combine(_dir, "out")).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void OptionalData_MaxProjectionsAndPyramidsWrittenIntoTheInput_ReadBackByItsReader()
    {
        // Wider than 512 pixels, so that the pyramid has a second level.
        var experiment = CreateExperiment("Exp", tilesX: 1, width: 640, height: 16, planes: 2);
        // With output off the run still writes max projections and optional data into the input.
        var settings = Register(experiment, output: false);
        settings.InputMaxProjection.Enabled = true;
        settings.InputOptionalData.Enabled = true;
        settings.InputOptionalData.Pyramids = true;
        Show(experiment);

        Run();

        Assert.Equal(ProcessingControllerStatus.Ready, _controller.State.Status);
        var position = new DatasetPosition(1, Profile, "Pos1", (1, 1), 1, 1, 1);
        // The max projections are read back through the same reader that was processed, as
        // optional data.
        var maxZ = (IImageProvider)experiment.GetOptionalData("MaxZ")!;
        // Skip(3 * 640) jumps over rows 0 to 2. Row 3 must hold, column by column, the larger of
        // the two planes' values.
        Assert.Equal(Enumerable.Range(0, 640).Select(x => Math.Max(Pixel(x, 3, 1, 1), Pixel(x, 3, 2, 1))),
            ReadPlane(maxZ, position).Skip(3 * 640).Take(640));
        var maxY = ((IImageProvider)experiment.GetOptionalData("MaxY")!).GetImageMetadata(position)!.ImageSize;
        // The Y max projection collapses rows, leaving the width by the 2 planes.
        Assert.Equal((640, 2), (maxY.Width, maxY.Height));
        // A 640-pixel width gives two pyramid levels, as the comment on the experiment says.
        Assert.Equal(2, ((IPyramidProvider)experiment.GetOptionalData("Pyramids")!).GetLevelCount(Profile, "Pos1"));
    }

    [Fact]
    public void AbortDuringARun_StopsWithProcessingWasAborted()
    {
        var experiment = CreateExperiment("Exp", tilesX: 1, width: 8, height: 8, planes: 1);
        var settings = Register(experiment, output: false);
        // With output off and these steps on, the run prompts whether to go on; the answer below
        // handles that prompt.
        settings.InputMaxProjection.Enabled = true;
        settings.Crop.Enabled = true;
        Show(experiment);
        // The user edits the settings and aborts while the run asks whether to go on without output; the run goes on
        // with the settings frozen at its start.
        var hadPendingChanges = false;
        // The answer edits the settings, records whether the controller sees the edit as pending,
        // requests an abort, and says to go on.
        _prompts.Answer = _ =>
        {
            settings.Output.ExperimentSuffix = "_edited";
            hadPendingChanges = _controller.HasPendingChanges;
            _controller.AbortProcessing();
            return true;
        };

        Run();

        // Only the one prompt about missing output was shown.
        Assert.Single(_prompts.Messages);
        // The edit during the run counts as a pending change.
        Assert.True(hadPendingChanges);
        Assert.Contains("Processing experiment 'Exp'...", _controller.ProcessingLog);
        // The abort requested during the prompt ends the run as an error with this message.
        Assert.Equal((ProcessingControllerStatus.Error, "Processing was aborted."), (_controller.State.Status, _controller.State.ErrorMessage));
        Assert.Equal("Processing failed: Processing was aborted.", _controller.ProcessingLog[^1]);
        // The abort request is cleared once the run has ended, so the next run is not aborted.
        Assert.False(_controller.PendingAbort);
        // The max Z projection, which would go into the input's optional folder, was not written.
        Assert.False(Directory.Exists(Path.Combine(_dir, "Exp", "Pos1_SP_Optional", "MaxZ")));
    }

    [Fact]
    public void Previews_OneProviderPerProcessingPreviewMode()
    {
        var experiment = CreateExperiment("Exp");
        var settings = Register(experiment, fusion: true);
        settings.ShadingCorrection.Enabled = true;
        // The fusion runs without a named source alignment here.
        settings.Fusion.SourceAlignment = null;
        settings.Crop.Enabled = true;
        settings.Downsample.Enabled = true;
        Show(experiment);

        var expected = new Dictionary<PreviewMode, Type>
        {
            [PreviewMode.ShadingCorrection] = typeof(ShadingCorrectedImageProvider),
            [PreviewMode.Fusion] = typeof(FusedImageProvider),
            // Deblur is off here, so the deblur preview ends with fusion.
            [PreviewMode.ICCDeblur] = typeof(FusedImageProvider),
            [PreviewMode.Crop] = typeof(CroppedImageProvider),
            [PreviewMode.Downsample] = typeof(DownsampledImageProvider),
        };
        // Every preview mode is checked, so a new mode must be added to the table or be refused.
        foreach (var mode in Enum.GetValues<PreviewMode>())
        {
            // The static check must agree with the table on which modes are processing previews.
            Assert.Equal(expected.ContainsKey(mode), ProcessingControllerService.IsProcessingPreviewMode(mode));
            if (!expected.ContainsKey(mode))
            {
                // Modes that are not processing previews are refused with an ArgumentException.
                Assert.Throws<ArgumentException>(() => _controller.ComputePreviewImageProvider(mode, out _));
                continue;
            }
            // Each processing preview returns no error and the provider of the last enabled step
            // up to that mode.
            Assert.Null(_controller.ComputePreviewImageProvider(mode, out var provider));
            Assert.IsType(expected[mode], provider);
        }
    }

    [Fact]
    public void CheckSettings_RefusesAnUnregisteredExperiment_NoOutput_NoSettingsProfile_MissingSourceAlignment()
    {
        var experiment = CreateExperiment("Exp", tilesX: 1, width: 8, height: 8, planes: 1);
        Show(experiment);
        Run(); // Not registered: the worker's exception becomes the run's error instead of ending the program.
        Assert.Equal((ProcessingControllerStatus.Error, "The experiment is not registered."), (_controller.State.Status, _controller.State.ErrorMessage));

        var settings = Register(experiment, output: false);
        // Output is off and every step that writes is disabled, so there is nothing to produce.
        Run();
        Assert.Equal("The selected steps do not produce any output.", _controller.State.ErrorMessage);

        settings.Output.Enabled = true;
        settings.Input.SettingsProfiles = [];
        // An input step with no settings profiles is refused.
        Run();
        Assert.Equal("No settings profiles are defined in the input step settings.", _controller.State.ErrorMessage);

        settings.Input.SettingsProfiles = [new InputStepSettingsProfile(Profile, null)];
        settings.Fusion.Enabled = true;
        settings.Fusion.SourceAlignment = "Missing";
        // A fusion that names an alignment the experiment does not have is refused.
        Run();
        Assert.StartsWith("The fusion source alignment 'Missing' does not exist", _controller.State.ErrorMessage);
        // None of the refused runs created an output folder.
        Assert.Empty(Directory.GetDirectories(Path.Combine(_dir, "out")));
    }

    [Fact]
    public void SizeEstimation_OutputOfTheSelectedAndMarkedExperiments_RemainingSizePerDrive()
    {
        // a has two positions and b has one, so their outputs weigh 2 to 1.
        var a = CreateExperiment("A", positions: ["Pos1", "Pos2"]);
        var b = CreateExperiment("B");
        Register(a);
        Register(b);
        // rawSize is the writer's estimate for one position of these experiments, as the ratios
        // below show.
        var rawSize = ImageWriterUtils.GetWriter(ImageFormat.OMETiffStack)!.EstimateRawSize(96, 64, 4, 2, 2, 1, 2, true);

        Show(a);
        // The single estimate counts only the shown experiment: 2 positions of a.
        Assert.Equal(2 * rawSize, _controller.ProcessingSizeEstimation);
        // Nothing is marked yet, so the batch estimate is zero.
        Assert.Equal(0, _controller.ProcessingBatchSizeEstimation);
        _controller.SetExperimentProcessingStatus(a, true);
        _controller.SetExperimentProcessingStatus(b, true);
        // Marked a and b add up to 2 + 1 = 3 positions.
        Assert.Equal(3 * rawSize, _controller.ProcessingBatchSizeEstimation);

        // Input and output share the drive of the temporary folder.
        var drive = Path.GetPathRoot(_dir)!;
        // The remaining size is grouped by drive root.
        Assert.Equal(new Dictionary<string, long> { [drive] = 2 * rawSize }, _controller.GetRemainingProcessingSize(false));
        Assert.Equal(new Dictionary<string, long> { [drive] = 3 * rawSize }, _controller.GetRemainingProcessingSize(true));
    }

    [Fact]
    public void RemainingSize_ShrinksDuringARunOverSeveralPositionsAndTimePoints_NeverBelowZero()
    {
        // One sample of status and remaining size is taken for each plane read.
        List<(ProcessingControllerStatus Status, long Size)> remaining = [];
        var experiment = new ProbedReader(CreateExperiment("Exp", timePoints: 2, positions: ["Pos1", "Pos2"], tilesX: 1, width: 8, height: 8, planes: 1),
            () =>
            {
                // The probe can run on worker threads, so the list is locked.
                lock (remaining)
                    remaining.Add((_controller.State.Status, _controller.GetRemainingProcessingSize(false).Values.Single()));
            });
        var settings = Register(experiment);
        Show(experiment);
        // The estimate before the max projections are enabled is the output alone.
        var output = _controller.ProcessingSizeEstimation;
        settings.InputMaxProjection.Enabled = true;
        // total adds the max projections, which the run writes into the input first.
        var total = _controller.ProcessingSizeEstimation;

        Run();

        Assert.Equal(ProcessingControllerStatus.Ready, _controller.State.Status);
        // No sample exceeds the total or drops below zero.
        Assert.All(remaining, r => Assert.InRange(r.Size, 0, total));
        // Once the max projections are written into the input, only the output remains, and it shrinks as it is written.
        var writing = remaining.Where(r => r.Status == ProcessingControllerStatus.Writing).Select(r => r.Size).ToList();
        // Samples taken while writing count only the output.
        Assert.All(writing, size => Assert.InRange(size, 0, output));
        // At least one sample while writing must be below the full output, so the remaining size
        // shrinks during the run.
        Assert.Contains(writing, size => size < output);
    }

    [Fact]
    public void Settings_LoadedFromA3_0_0File_AndSaved()
    {
        var file = Path.Combine(_dir, "Old.json");
        // The 3.0.0 converter turns "{}" into a complete settings document.
        Assert.Null(new ProcessingSettingsConverterV3_0_0().Convert("{}", out var json));
        var old = JsonNode.Parse(json!)!;
        // Setting the version to 3.0.0 makes the manager treat the file as one that needs
        // converting.
        old["Version"] = "3.0.0";
        // A marker value to check that it survives the conversion.
        old["Output"]!["ExperimentSuffix"] = "_old";
        File.WriteAllText(file, old.ToJsonString());

        // The file's 3.0.0 version needs converting.
        Assert.True(Conversion.NeedConversion(file));
        Assert.Null(Conversion.Convert(file, out var converted, _services.LogManager));
        // 3.1.0 adds the max projection and optional data steps, which have no settings profiles.
        Assert.Equal("""{"Enabled":false}""", JsonNode.Parse(converted)!["InputMaxProjection"]!.ToJsonString());
        // A null return means the converted text loaded into settings.
        Assert.Null(Json.TryLoadFromJsonString(converted, out ProcessingUserSettings loaded));
        var settings = (ProcessingUserSettings)_controller.DefaultProcessingSettings.Clone();
        // Copying into a clone of the defaults mirrors how a loaded file is applied.
        settings.CopyFrom(loaded);
        // The marker survived, and the two steps added by the conversion are disabled.
        Assert.Equal(("_old", false, false), (settings.Output.ExperimentSuffix, settings.InputMaxProjection.Enabled, settings.InputOptionalData.Enabled));

        // A saved file keeps its version, so loading it back converts nothing.
        var saved = Path.Combine(_dir, "Saved.json");
        // Saving writes the current version, so the file needs no conversion when it is loaded.
        Assert.Null(Json.TrySaveToJsonFile(saved, settings));
        Assert.False(Conversion.NeedConversion(saved));
        Assert.Null(Conversion.Convert(saved, out var savedJson, null));
        Assert.Null(Json.TryLoadFromJsonString(savedJson, out ProcessingUserSettings again));
        Assert.Equal("_old", again.Output.ExperimentSuffix);
    }

    [Fact]
    public void OutputSettingsEditor_DisabledWithoutAnAllowedCompression_SavesAndKeepsTheStoredOne()
    {
        // Without the Jetraw licence a stored Jetraw compression loads as no selection.
        var settings = (ProcessingUserSettings)_controller.DefaultProcessingSettings.Clone();
        // The stored compression is one that this editor does not offer.
        settings.Output.Compression = CompressionMethod.Jetraw;
        var viewModel = new OutputStepSettingsViewModel(settings.Output);
        // A stored compression that is not offered loads as no selection.
        Assert.Null(viewModel.CompressionEdit);

        // With the step disabled, the missing selection no longer blocks Save.
        viewModel.EnabledEdit = false;
        Assert.True(viewModel.SaveCommand.CanExecute(null));
        viewModel.Save();
        // Save writes the disabled flag and keeps the stored compression instead of clearing it.
        Assert.Equal((false, CompressionMethod.Jetraw), (settings.Output.Enabled, settings.Output.Compression));
    }

    [Fact]
    public void SettingsEditor_StepsSwitchedOffWithAnUnreadableText_SaveAndKeepTheStoredValues()
    {
        // Granting the deblur permission makes the deblur step editable.
        _permissions.SetPermission("Deblur", true);
        var experiment = CreateExperiment("Exp");
        var settings = Register(experiment, alignment: true, fusion: true);
        settings.Fusion.SourceAlignment = null;
        var crop = new PositionCropSettings(48, 32, 1, 64, 32, 4);
        settings.Crop.Positions = ImmutableDictionary<(string, string), PositionCropSettings>.Empty.Add((Profile, "Pos1"), crop);
        settings.ICCDeblur.SettingsProfiles = [new ICCDeblurSettingsProfile(Profile, ImmutableDictionary<int, double>.Empty.Add(0, 2.5))];
        // Both alignment and fusion are on, and the crop and deblur steps are set up to be edited
        // below.
        var editor = new ProcessingSettingsViewModel(experiment, settings, _controller, new ImageViewerViewModel(_viewer, _services), _services);
        // The crop step is sized from the fused output at the update after the fusion step is loaded.
        editor.Update();
        // The second Update sizes the crop step from the fused output.
        editor.Update();

        // Each of these steps gets an entry that cannot be read as a number.
        editor.AlignmentStep.GlobalOptimization.MinViewCorrelationEdit = "abc";
        editor.FusionStep.BlendingDiameterXYEdit = "abc";
        editor.CropStep.EnabledEdit = editor.ICCDeblurStep.EnabledEdit = true;
        var position = editor.CropStep.SettingsProfiles.Single().Positions.Single();
        position.EnabledEdit = true;
        position.WidthEdit = "abc";
        var channel = editor.ICCDeblurStep.SettingsProfiles.Single().Channels[0];
        channel.EnabledEdit = true;
        channel.ObjectSizeEdit = "abc";
        // The unreadable entries block Save.
        Assert.False(editor.SaveCommand.CanExecute(null));
        // Switching all four steps off drops their errors.
        editor.AlignmentStep.EnabledEdit = editor.FusionStep.EnabledEdit = editor.CropStep.EnabledEdit = editor.ICCDeblurStep.EnabledEdit = false;
        Assert.True(editor.SaveCommand.CanExecute(null));
        editor.Save();
        // Save keeps the stored values behind the unreadable entries: the defaults 0.3 and 10, the
        // crop that was set, and 2.5.
        Assert.Equal((0.3, 10, crop, 2.5), (settings.Alignment.GlobalOptimization.MinViewCorrelation, settings.Fusion.BlendingDiameterXY,
            settings.Crop.Positions[(Profile, "Pos1")], settings.ICCDeblur.SettingsProfiles.Single().ChannelToObjectSize[0]));
    }

    [Fact]
    public void SettingsEditor_AWholeNumberWrittenWithDecimals_DisablesApply()
    {
        var experiment = CreateExperiment("Exp");
        var editor = new ProcessingSettingsViewModel(experiment, Register(experiment, alignment: true), _controller, new ImageViewerViewModel(_viewer, _services), _services);
        editor.Update();
        Assert.True(editor.SaveCommand.CanExecute(null));

        // The field takes a whole number, so a value written with decimals counts as an error.
        editor.AlignmentStep.ViewAlignment.SharpnessMaxFeatureSizeEdit = "100.0";
        Assert.False(editor.SaveCommand.CanExecute(null));
    }

    [Fact]
    public void SettingsEditor_SwitchingTheShadingFactorsSource_RevalidatesTheFactors()
    {
        var experiment = CreateExperiment("Exp");
        var editor = new ProcessingSettingsViewModel(experiment, Register(experiment), _controller, new ImageViewerViewModel(_viewer, _services), _services);
        editor.Update();
        var shading = editor.ShadingCorrectionStep;
        shading.EnabledEdit = true;

        // A manual source requires the factors, so their field reports an error.
        shading.FactorsSourceEdit = "Manual";
        Assert.Equal(["Correction factors must be defined."], shading.GetErrors(nameof(shading.CorrectionFactorsView1Edit)).Cast<string>());
        // Switching back to the metadata source revalidates the field and clears the error.
        shading.FactorsSourceEdit = "Metadata";
        Assert.Empty(shading.GetErrors(nameof(shading.CorrectionFactorsView1Edit)));
    }

    [Fact]
    public void SettingsEditor_OnACommaDecimalCulture_ReadsNumbersAndExpressionsAsWritten()
    {
        var experiment = CreateExperiment("Exp");
        var settings = Register(experiment, alignment: true, fusion: true);
        var culture = CultureInfo.CurrentCulture;
        // A culture whose decimal separator is a comma.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var editor = new ProcessingSettingsViewModel(experiment, settings, _controller, new ImageViewerViewModel(_viewer, _services), _services);
            editor.Update();
            // The stored 0.3 is shown with the culture's comma.
            Assert.Equal("0,3", editor.AlignmentStep.GlobalOptimization.MinViewCorrelationEdit);
            // Expressions are read in the current culture as well: 2,5 * 2 = 5.
            editor.FusionStep.BlendingDiameterXYEdit = "2,5*2";
            Assert.True(editor.SaveCommand.CanExecute(null));
            editor.Save();
            Assert.Equal((0.3, 5), (settings.Alignment.GlobalOptimization.MinViewCorrelation, settings.Fusion.BlendingDiameterXY));
        }
        finally
        {
            // The culture is restored even if an assertion fails, so that later tests run under
            // the culture they started with.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void WithoutDeblurLicence_OutputChainLeavesDeblurOut()
    {
        var experiment = CreateExperiment("Exp", tilesX: 1, width: 16, height: 8, planes: 2);
        var settings = Register(experiment);
        // Deblurring is enabled, but no deblur permission is granted.
        settings.ICCDeblur.Enabled = true;
        // With no pyramid, the output holds only the planes.
        settings.Output.SavePyramid = false;
        Show(experiment);
        // An earlier result is never written into: the new one is numbered.
        Directory.CreateDirectory(Path.Combine(_dir, "out", "Exp_processed"));

        Run();

        Assert.Equal(ProcessingControllerStatus.Ready, _controller.State.Status);
        // An earlier "Exp_processed" folder exists, so the result is numbered.
        var output = Open(Path.Combine(_dir, "out", "Exp_processed 2"));
        var position = new DatasetPosition(1, Profile, "Pos1", (1, 1), 2, 1, 1);
        // The output plane equals the input plane, so no step changed the pixels and deblurring
        // was left out.
        Assert.Equal(ReadPlane(experiment, position), ReadPlane(output, position));
        // Without the permission, the deblur preview stops before any deblur provider.
        Assert.Null(_controller.ComputePreviewImageProvider(PreviewMode.ICCDeblur, out var preview));
        Assert.IsNotType<ICCDeblurImageProvider>(preview);

        // Granting the permission makes the deblur preview end with the deblur provider.
        _permissions.SetPermission("Deblur", true);
        Assert.Null(_controller.ComputePreviewImageProvider(PreviewMode.ICCDeblur, out preview));
        Assert.IsType<ICCDeblurImageProvider>(preview);
    }

    #endregion
}
