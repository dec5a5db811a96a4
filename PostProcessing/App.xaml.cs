using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using PostProcessing.Models.Settings;
using PostProcessing.Services;
using PostProcessing.UI.Experiments;
using PostProcessingImageViewer.UI;
using ProcessingController.UI;
using SoftwareCommon.Services;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.UI.Core;
using SoftwareCommon.UI.Services;
using ProcessingControllerService = ProcessingController.Services.ProcessingController.ProcessingController;

namespace PostProcessing;

public partial class App : Application
{
    #region Constants

    /// <summary>
    /// How often the view models poll their models.
    /// </summary>
    private static readonly TimeSpan UpdateInterval = TimeSpan.FromMilliseconds(100);

    #endregion

    #region Fields

    private AppServices? _services;
    private ProcessingControllerService? _processingController;
    private ProcessingControllerViewModel? _processingControllerViewModel;
    private DispatcherTimer? _updateTimer;

    #endregion

    #region Methods

    /// <summary>
    /// Creates the services and the program's classes in the order they need each other and shows the
    /// main window. A settings folder or a processing controller that cannot be set up is shown and
    /// ends the program.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var pathManager = new PathManager(AppStartup.ApplicationName);
        var logManager = new FileLogManager(Path.Combine(pathManager.AppSettingsDirectory, "Logs", $"{AppStartup.ApplicationName}.log"));
        var promptService = new MessageBoxPromptService(AppStartup.ApplicationName);

        string? error = AppStartup.UpgradeSettingsDirectory(pathManager.AppSettingsDirectory, logManager);
        if (error != null)
        {
            ShowErrorAndShutdown(promptService, error);
            return;
        }

        error = AppStartup.LoadApplicationSettings(pathManager.AppSettingsDirectory, out ApplicationSettings applicationSettings);
        if (error != null)
        {
            ShowErrorAndShutdown(promptService, error);
            return;
        }

        AppServices services = _services = AppStartup.CreateServices(pathManager, logManager, promptService, applicationSettings);

        var imageViewer = new ImageViewer.Models.ImageViewer();
        _processingController = new ProcessingControllerService(imageViewer);
        error = _processingController.Initialize(services);
        if (error != null)
        {
            ShowErrorAndShutdown(promptService, error);
            return;
        }

        // One viewer view model is shared by the controller, the experiments and their settings.
        var imageViewerContainer = new ImageViewerContainerViewModel(imageViewer, services);
        var processingController = _processingControllerViewModel =
            new ProcessingControllerViewModel(_processingController, imageViewerContainer.ImageViewer, services);
        ExperimentsViewModel experiments = null!;
        experiments = new ExperimentsViewModel(processingController, imageViewerContainer.ImageViewer, services)
        {
            BrowseRegisterExperimentCommand = new ViewModelCommand(() => BrowseRegisterExperiment(experiments, services))
        };

        void Update()
        {
            imageViewerContainer.Update();
            experiments.Update();
            processingController.Update();
        }

        // The viewer selects its display on its first update, which an experiment needs to be shown.
        Update();
        _updateTimer = new DispatcherTimer(UpdateInterval, DispatcherPriority.Background, (_, _) => Update(), Dispatcher);

        var mainWindow = new MainWindow(experiments, processingController, imageViewerContainer);
        mainWindow.Closing += MainWindow_OnClosing;
        MainWindow = mainWindow;
        mainWindow.Show();
    }

    private void ShowErrorAndShutdown(IPromptService promptService, string error)
    {
        promptService.ShowError(error);
        Shutdown();
    }

    private static void BrowseRegisterExperiment(ExperimentsViewModel experiments, AppServices services)
    {
        var dialog = new OpenFolderDialog { Title = "Open an experiment" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        AppStartup.RegisterExperimentFolder(experiments, dialog.FolderName, services)?.Show();
    }

    /// <summary>
    /// A run still going is aborted; disposing the controller waits a moment for its thread.
    /// </summary>
    private void MainWindow_OnClosing(object? sender, CancelEventArgs e)
    {
        _updateTimer?.Stop();
        if (_processingControllerViewModel!.IsRunning)
        {
            _processingController!.AbortProcessing();
        }

        _processingController!.Dispose();
        _services!.TaskOrchestrator.Dispose();
    }

    #endregion
}
