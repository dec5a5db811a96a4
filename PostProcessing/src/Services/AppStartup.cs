using System.Collections.Immutable;
using System.IO;
using AlignmentStep.Services.AlignedImageProvider;
using ImageIO.Services.ImageProviders.ImageReaders;
using PostProcessing.Models.Settings;
using PostProcessing.Services.SettingsConverter;
using PostProcessing.UI.Experiments;
using PostProcessingCommon.Utilities;
using SoftwareCommon.Services;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Services.TaskOrchestrator;
using SoftwareCommon.Utilities;
using WibuLicensingCommon.Services.PermissionManager;

namespace PostProcessing.Services;

/// <summary>
/// The parts of the program's start that use no WPF type: the settings folder, the services, and the
/// registration of an experiment folder behind the browse command. App joins them to the windows.
/// </summary>
public static class AppStartup
{
    #region Constants

    public const string ApplicationName = "PostProcessing";

    private const string ApplicationSettingsFile = "ApplicationSettings.json";

    #endregion

    #region Methods

    /// <summary>
    /// Creates or upgrades the settings folder: each converter, oldest first, runs when the folder has
    /// no version or an older one than its target. Returns the first converter error, or null.
    /// </summary>
    public static string? UpgradeSettingsDirectory(string settingsDirectory, ILogManager? logManager = null)
    {
        ISettingsConverter[] converters = [new SettingsConverter_V3_0_0(), new SettingsConverter_V3_1_0()];
        foreach (ISettingsConverter converter in converters)
        {
            Version? version = converter.GetVersion(settingsDirectory);
            if (version != null && version >= converter.TargetVersion)
            {
                continue;
            }

            logManager?.Debug($"Convert the settings in {settingsDirectory} to {converter.TargetVersion}");
            string? error = converter.Convert(settingsDirectory, logManager);
            if (error != null)
            {
                return error;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null on success, otherwise the error message.
    /// </summary>
    public static string? LoadApplicationSettings(string settingsDirectory, out ApplicationSettings settings)
    {
        return Json.TryLoadFromJsonFile(Path.Combine(settingsDirectory, ApplicationSettingsFile), out settings);
    }

    /// <summary>
    /// The memory manager holds at most the application settings' MaxCacheSize; licensed permissions
    /// come from the Wibu licence.
    /// </summary>
    public static AppServices CreateServices(PathManager pathManager, ILogManager logManager, IPromptService promptService,
        ApplicationSettings applicationSettings)
    {
        var memoryManager = new MemoryManager(applicationSettings.MaxCacheSize);
        return new AppServices
        {
            LogManager = logManager,
            PathManager = pathManager,
            SettingsManager = new SettingsManager(),
            PromptService = promptService,
            MemoryManager = memoryManager,
            TaskOrchestrator = new TaskOrchestrator(memoryManager, logManager),
            PermissionManager = new WibuPermissionManager(false, LicenseUtils.WibuProductCodes)
        };
    }

    /// <summary>
    /// What the browse command does with the chosen folder: finds the experiment that holds it and a
    /// reader for it, or shows why not; otherwise reads it, wraps the reader in an
    /// <see cref="AlignedImageReader"/> (the processing reads the alignment results through it) and
    /// registers it. Returns the new experiment, which the command then shows, or null.
    /// </summary>
    public static ExperimentViewModel? RegisterExperimentFolder(ExperimentsViewModel experiments, string folder, AppServices services)
    {
        string? experimentDirectory = ImageReaderUtils.FindExperimentFor(folder);
        if (experimentDirectory == null)
        {
            services.PromptService.ShowError($"No experiment was found in {folder}.");
            return null;
        }

        IImmutableList<(string Reader, string Message)>? failures = ImageReaderUtils.FindReaderFor(experimentDirectory, out IImageReader? reader);
        if (failures != null)
        {
            services.PromptService.ShowError($"No reader can open {experimentDirectory}:" +
                string.Concat(failures.Select(failure => $"{Environment.NewLine}{failure.Reader}: {failure.Message}")));
            return null;
        }

        try
        {
            reader!.InitializeReading(experimentDirectory, true, services.LogManager);
        }
        catch (Exception ex)
        {
            services.PromptService.ShowError($"{experimentDirectory} could not be read: {ex.Message}");
            return null;
        }

        return experiments.RegisterExperiment(new AlignedImageReader(reader, services));
    }

    #endregion
}
