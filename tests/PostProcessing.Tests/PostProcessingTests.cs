/*
 * Checks the application's start path from the settings folder to a registered experiment: the
 * settings folder is created or upgraded, services are built from it, a processing controller
 * initialises over them, and an experiment folder on disk is registered through the experiments
 * view model. Tests that build services upgrade the settings folder first, so that it exists when
 * CreateServices loads it. Every services instance is kept in a list so its task orchestrator can
 * be disposed when the test ends. The experiment helper writes a one-tile stack with the OME-TIFF
 * writer and adds the Settings folder beside the image folders.
 */
using System.Text.Json.Nodes;
using AlignmentStep.Services.AlignedImageProvider;
using ImageIO.Models;
using ImageIO.Services.ImageWriters;
using ImageViewer.UI;
using PostProcessing.Services;
using PostProcessing.Services.SettingsConverter;
using PostProcessing.UI.Experiments;
using ProcessingController.UI;
using SoftwareCommon.Services;
using SoftwareCommon.Services.LogManager;
using Xunit;
using ProcessingControllerService = ProcessingController.Services.ProcessingController.ProcessingController;

namespace PostProcessing.Tests;

public sealed class PostProcessingTests : ServicesTest
{
    /// <summary>
    /// Each AppServices that CreateServices builds, so that Dispose can dispose their task
    /// orchestrators.
    /// </summary>
    private readonly List<AppServices> _started = [];

    private string SettingsDirectory => Path.Combine(_dir, "AppSettings");

    public override void Dispose()
    {
        // The orchestrators are disposed before the base class runs its own cleanup.
        _started.ForEach(services => services.TaskOrchestrator.Dispose());
        base.Dispose();
    }

    #region Helpers

    /// <summary>
    /// AsObject throws if the file's JSON is not an object, so a settings file that is not an
    /// object fails the test here.
    /// </summary>
    private JsonObject ReadSettings(string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(SettingsDirectory, file)))!.AsObject();

    /// <summary> The services as the start creates them, over the test's settings folder. </summary>
    private AppServices CreateServices()
    {
        // LoadApplicationSettings returns an error text or null, so the test fails unless the
        // settings load.
        Assert.Null(AppStartup.LoadApplicationSettings(SettingsDirectory, out var applicationSettings));
        // Messages that registration reports go to the test's prompts, which the registration test
        // counts.
        var services = AppStartup.CreateServices(new PathManager(SettingsDirectory), new FileLogManager(Path.Combine(_dir, "start.log")),
            _prompts, applicationSettings);
        _started.Add(services);
        return services;
    }

    /// <summary> One tile of 8x6 pixels, 2 planes and one channel, as an acquisition leaves it. </summary>
    private static MemoryImageProvider Acquisition() => new([TestSupport.Metadata(8, 6, 2, 1) with { VoxelXSize = 1, VoxelYSize = 1 }],
        (p, _) => [.. Enumerable.Range(0, 48).Select(i => (ushort)(i * p.Plane))]);

    /// <summary> An experiment folder written by ImageIO's OME-TIFF writer, with the Settings folder an acquisition leaves. </summary>
    private string WriteExperiment()
    {
        var directory = Path.Combine(_dir, "Experiment");
        // Pixel i of plane p holds i * p, so plane 1 runs 0 to 47 and plane 2 runs 0 to 94.
        Write(Acquisition(), directory, ImageFormat.OMETiffStack, CompressionMethod.None, ["Pos1"], 1);
        // CreateDirectory leaves an existing folder as it is, so this holds whether or not the
        // writer made it.
        Directory.CreateDirectory(Path.Combine(directory, ImageWriterUtils.SettingsDirectory));
        return directory;
    }

    #endregion

    #region Jobs

    [Fact]
    public void FirstStart_CreatesSettingsFolder_TheServicesAndControllerLoadIt()
    {
        // Upgrading a folder that does not exist yet creates it; null means no error.
        Assert.Null(AppStartup.UpgradeSettingsDirectory(SettingsDirectory));

        JsonObject application = ReadSettings("ApplicationSettings.json");
        Assert.Equal("3.1.0", (string?)application["Version"]);
        Assert.Equal("3.1.0", (string?)ReadSettings("ProcessingSettings.json")["Version"]);
        AppServices services = CreateServices();
        Assert.True(services.MemoryManager.MaxSize > 0);
        // The memory manager's limit comes from MaxCacheSize in the application settings file.
        Assert.Equal((long)application["MaxCacheSize"]!, services.MemoryManager.MaxSize);

        using var controller = new ProcessingControllerService(new ImageViewer.Models.ImageViewer());
        Assert.Null(controller.Initialize(services));
        // A freshly created settings folder leaves the input max projection off.
        Assert.False(controller.DefaultProcessingSettings.InputMaxProjection.Enabled);
    }

    [Fact]
    public void Version3_0_0Folder_IsUpgraded_ACurrentOneIsLeftAlone_AFailedConversionIsReturned()
    {
        // Converting with the 3.0.0 converter leaves settings files without InputMaxProjection,
        // the older layout the upgrade then starts from.
        Assert.Null(new SettingsConverter_V3_0_0().Convert(SettingsDirectory));
        JsonObject application = ReadSettings("ApplicationSettings.json");
        // A value set by the user, which the upgrade must carry over unchanged.
        application["MaxCacheSize"] = 123456789;
        File.WriteAllText(Path.Combine(SettingsDirectory, "ApplicationSettings.json"), application.ToJsonString());
        Assert.False(ReadSettings("ProcessingSettings.json").ContainsKey("InputMaxProjection"));

        Assert.Null(AppStartup.UpgradeSettingsDirectory(SettingsDirectory));
        Assert.Equal("3.1.0", (string?)ReadSettings("ApplicationSettings.json")["Version"]);
        Assert.Equal(123456789, (long)ReadSettings("ApplicationSettings.json")["MaxCacheSize"]!);
        Assert.True(ReadSettings("ProcessingSettings.json").ContainsKey("InputMaxProjection"));

        // The text of every file, so that a second upgrade of a current folder can be shown to
        // rewrite nothing.
        string[] files = [.. Directory.GetFiles(SettingsDirectory).Select(File.ReadAllText)];
        Assert.Null(AppStartup.UpgradeSettingsDirectory(SettingsDirectory));
        Assert.Equal(files, Directory.GetFiles(SettingsDirectory).Select(File.ReadAllText));

        // A settings folder that cannot be created (a file is in its place).
        string blocked = Path.Combine(_dir, "Blocked");
        File.WriteAllText(blocked, "");
        // A file in place of the folder makes the upgrade return an error instead of throwing.
        Assert.NotNull(AppStartup.UpgradeSettingsDirectory(blocked));
    }

    [Fact]
    public void RegisteringAnExperimentFolder_ListsItAndRegistersItInTheController_AFolderWithoutOne_ShowsTheFailures()
    {
        Assert.Null(AppStartup.UpgradeSettingsDirectory(SettingsDirectory));
        AppServices services = CreateServices();
        var viewer = new ImageViewer.Models.ImageViewer();
        using var controller = new ProcessingControllerService(viewer);
        Assert.Null(controller.Initialize(services));
        var imageViewer = new ImageViewerViewModel(viewer, services);
        var experiments = new ExperimentsViewModel(new ProcessingControllerViewModel(controller, imageViewer, services), imageViewer, services);
        string directory = WriteExperiment();

        // A folder inside the experiment finds the experiment.
        ExperimentViewModel? experiment = AppStartup.RegisterExperimentFolder(experiments,
            ImageWriterUtils.GetImageDirectory("SP", "Pos1", directory, null), services);
        Assert.NotNull(experiment);
        Assert.Same(experiment, Assert.Single(experiments.Experiments));
        Assert.Equal(directory, experiment.ExperimentDirectory);
        // Registration puts the stored alignment results into the reader's optional data.
        Assert.IsType<AlignmentResultsProvider>(experiment.ImageReader.GetOptionalData("AlignmentResults"));
        // Registering the same reader again throws, which shows that the registration above
        // already registered it with the controller.
        Assert.Throws<InvalidOperationException>(() => controller.RegisterExperiment(experiment.ImageReader, experiment.ProcessingSettings.Model));
        Assert.Empty(_prompts.Messages);

        // No experiment at all, then an experiment's folders with no images in them.
        Assert.Null(AppStartup.RegisterExperimentFolder(experiments, _dir, services));
        string empty = Path.Combine(_dir, "Empty");
        Directory.CreateDirectory(Path.Combine(empty, "SP_Pos1"));
        Directory.CreateDirectory(Path.Combine(empty, ImageWriterUtils.SettingsDirectory));
        // The folder has an image folder and the Settings folder but no images, so reading fails.
        Assert.Null(AppStartup.RegisterExperimentFolder(experiments, empty, services));
        // One message for the folder with no experiment and one for the empty experiment; the
        // second names the reader that failed.
        Assert.Equal(2, _prompts.Messages.Count);
        Assert.Contains("OME-TIFF Stack reader", _prompts.Messages[1]);
        Assert.Single(experiments.Experiments);
    }

    #endregion
}
