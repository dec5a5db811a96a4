/*
 * The view model behind the processing controller panel. It turns the controller model's state,
 * progress, log and size estimates into bindable properties and status text. Update polls the
 * model for size estimates, swaps the per-experiment settings when the viewer's selected display
 * changes, refreshes which commands are enabled and checks disk space at most once per second.
 * OnModelChanged pushes progress, state, the pending abort flag and the log into properties.
 * StartProcessing validates and saves the chosen settings before it hands the batch or single mode
 * to the model.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.ImageReaders;
using ImageViewer.UI;
using ProcessingController.Services.ProcessingController;
using ProcessingController.Services.ProcessingController.Models;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using SoftwareCommon.Utilities;

namespace ProcessingController.UI
{
    public class ProcessingControllerViewModel : BaseEditionViewModel<Services.ProcessingController.ProcessingController>
    {
        /// <summary>
        /// Minimum number of milliseconds between two disk space checks in CheckDiskSpace.
        /// </summary>
        private const int DiskSpaceRefreshInterval = 1000;
        /// <summary>
        /// Percentage of total drive size that free space may fall below after writing before a
        /// warning is added.
        /// </summary>
        private const int DiskSpaceWarningRatio = 10;

        private readonly AppServices _services;
        private readonly ImageViewerViewModel _imageViewer;

        /// <summary>
        /// Last state instance read from the model; UpdateState compares instances by reference to
        /// detect a change.
        /// </summary>
        private ProcessingControllerState? _processingControllerState;
        /// <summary>
        /// Source provider of the display that was last selected in the viewer, used to detect when
        /// the selection changes.
        /// </summary>
        private IImageProvider? _currentExperimentImageProvider;
        private ProcessingSettingsViewModel? _settings;

        /// <summary>
        /// Starts in batch mode, so a new panel estimates and processes the experiments selected
        /// for batch processing.
        /// </summary>
        private bool _isBatchProcessing = true;
        private string? _statusMessage;
        private string? _pendingMessage;
        private double _progress;
        private string? _progressMessage;
        private string? _processingLog;
        private bool _isRunningBatchProcessing;
        private long _processingSizeEstimation;
        private long _processingBatchSizeEstimation;
        private string? _diskSpaceWarningMessage;
        private bool _hasPendingChanges;

        /// <summary>
        /// Starts at -1 so that the first UpdateProcessingLog call differs from any non-negative
        /// model version and builds the log text.
        /// </summary>
        private int _processingLogVersion = -1;

        /// <summary>
        /// Settings view model for each registered experiment; Update looks up the selected
        /// display's provider here, and batch processing looks up each selected experiment.
        /// </summary>
        private readonly Dictionary<IImageProvider, ProcessingSettingsViewModel> _experimentsSettings = new();
        /// <summary>
        /// Started at construction, so the first disk space check runs only once a second has
        /// passed.
        /// </summary>
        private readonly Stopwatch _diskSpaceRefreshStopwatch = Stopwatch.StartNew();

        public ProcessingControllerViewModel(Services.ProcessingController.ProcessingController model,
            ImageViewerViewModel imageViewer, AppServices services)
            : base(model)
        {
            _imageViewer = imageViewer;
            _services = services;
            StartProcessingCommand = new ViewModelCommand(StartProcessing);
            AbortProcessingCommand = new ViewModelCommand(AbortProcessing);
        }

        public ProcessingSettingsViewModel? Settings
        {
            get => _settings;
            // The old settings are unregistered as a child editor before the new ones are
            // registered, so only the current experiment's settings count toward this editor's
            // validation; null clears them.
            private set
            {
                if (ReferenceEquals(_settings, value))
                    return;

                if (_settings is not null)
                    UnregisterChildEditor(_settings);

                SetProperty(ref _settings, value);

                if (_settings is not null)
                    RegisterChildEditor(_settings, nameof(Settings), "The processing settings are invalid");
            }
        }

        /// <summary>
        /// Before the model has supplied any state, this yields the enum's default value.
        /// </summary>
        public ProcessingControllerStatus Status => _processingControllerState?.Status ?? default;

        /// <summary>
        /// Anything other than Ready or Error counts as running, including the aligning,
        /// optimization and writing phases.
        /// </summary>
        public bool IsRunning => Status is not (ProcessingControllerStatus.Ready or ProcessingControllerStatus.Error);

        public string? StatusMessage
        {
            get => _statusMessage;
            private set
            {
                if (_statusMessage == value)
                    return;

                SetProperty(ref _statusMessage, value);
            }
        }

        public string? PendingMessage
        {
            get => _pendingMessage;
            set
            {
                if (_pendingMessage == value)
                    return;

                SetProperty(ref _pendingMessage, value);
            }
        }

        public string? ErrorMessage => _processingControllerState?.ErrorMessage;

        public double Progress
        {
            get => _progress;
            private set
            {
                if (_progress == value)
                    return;

                SetProperty(ref _progress, value);
            }
        }

        public string? ProgressMessage
        {
            get => _progressMessage;
            private set
            {
                if (_progressMessage == value)
                    return;

                SetProperty(ref _progressMessage, value);
            }
        }

        public string? ProcessingLog
        {
            get => _processingLog;
            private set => SetProperty(ref _processingLog, value);
        }

        /// <summary>
        /// Changing the mode also refreshes ProcessingSizeEstimationDisplay, which shows the batch
        /// or the single estimate based on this flag while idle.
        /// </summary>
        public bool IsBatchProcessing
        {
            get => _isBatchProcessing;
            set
            {
                if (_isBatchProcessing == value)
                    return;

                SetProperty(ref _isBatchProcessing, value);
                OnPropertyChanged(nameof(ProcessingSizeEstimationDisplay));
            }
        }

        /// <summary>
        /// Mode the model reports for the run in progress; while running it decides the displayed
        /// estimate and which sizes the disk check uses.
        /// </summary>
        public bool IsRunningBatchProcessing
        {
            get => _isRunningBatchProcessing;
            private set
            {
                if (_isRunningBatchProcessing == value)
                    return;

                SetProperty(ref _isRunningBatchProcessing, value);
                OnPropertyChanged(nameof(ProcessingSizeEstimationDisplay));
            }
        }

        private long ProcessingSizeEstimation
        {
            get => _processingSizeEstimation;
            set
            {
                if (_processingSizeEstimation == value)
                    return;

                SetProperty(ref _processingSizeEstimation, value);
                OnPropertyChanged(nameof(ProcessingSizeEstimationDisplay));
            }
        }

        private long ProcessingBatchSizeEstimation
        {
            get => _processingBatchSizeEstimation;
            set
            {
                if (_processingBatchSizeEstimation == value)
                    return;

                SetProperty(ref _processingBatchSizeEstimation, value);
                OnPropertyChanged(nameof(ProcessingSizeEstimationDisplay));
            }
        }

        /// <summary>
        /// While running, the mode of the actual run picks the estimate; while idle, the user's
        /// chosen mode picks it. For example, if the user switches to single mode during a batch
        /// run, the batch estimate is still shown until the run ends.
        /// </summary>
        public string ProcessingSizeEstimationDisplay =>
            Number.FormatBytes(IsRunning
                ? IsRunningBatchProcessing ? ProcessingBatchSizeEstimation : ProcessingSizeEstimation
                : IsBatchProcessing
                    ? ProcessingBatchSizeEstimation
                    : ProcessingSizeEstimation);

        public string? DiskSpaceWarningMessage
        {
            get => _diskSpaceWarningMessage;
            private set
            {
                if (_diskSpaceWarningMessage == value)
                    return;

                SetProperty(ref _diskSpaceWarningMessage, value);
            }
        }

        public bool HasPendingChanges
        {
            get => _hasPendingChanges;
            private set
            {
                if (_hasPendingChanges == value)
                    return;

                SetProperty(ref _hasPendingChanges, value);
            }
        }

        public ViewModelCommand StartProcessingCommand { get; }

        public ViewModelCommand AbortProcessingCommand { get; }

        /// <summary>
        /// The reader is stored both here, for settings lookup by the UI, and in the model, which
        /// receives the settings' underlying model.
        /// </summary>
        public void RegisterExperiment(IImageReader imageReader, ProcessingSettingsViewModel settingsViewModel)
        {
            _experimentsSettings[imageReader] = settingsViewModel;
            Model.RegisterExperiment(imageReader, settingsViewModel.Model);
        }

        /// <summary>
        /// Removes the settings from the lookup; a Settings property already showing them is
        /// replaced only when the selected display next changes.
        /// </summary>
        public void UnregisterExperiment(IImageReader imageProvider)
        {
            _experimentsSettings.Remove(imageProvider);
            Model.UnregisterExperiment(imageProvider);
        }

        public override void Update()
        {
            base.Update();

            // Size estimates and the running mode are copied from the model on every call, and
            // each setter raises a change only when the value differs.
            ProcessingSizeEstimation = Model.ProcessingSizeEstimation;
            ProcessingBatchSizeEstimation = Model.ProcessingBatchSizeEstimation;
            IsRunningBatchProcessing = Model.IsRunningBatchProcessing;

            var currentExperimentImageProvider = _imageViewer.SelectedDisplay?.SourceImageProvider;

            // Settings are only reconsidered when the selected display's source provider changes
            // to a different instance, including to or from none.
            if (!ReferenceEquals(currentExperimentImageProvider, _currentExperimentImageProvider))
            {
                _currentExperimentImageProvider = currentExperimentImageProvider;

                // Switch settings if experiment is changed
                if (Settings is { IsDirty: true, HasErrors: false })
                {
                    if (_services.PromptService.AskYesNoQuestion(
                        "The current processing settings have been changed. " +
                        "Save them before switching to another experiment?"))
                    {
                        Settings.Save();
                    }
                    else
                    {
                        Settings.Cancel();
                    }
                }

                // A provider with no registered settings yields null, which clears the settings
                // editor.
                Settings = _currentExperimentImageProvider is not null
                    ? _experimentsSettings.GetValueOrDefault(_currentExperimentImageProvider)
                    : null;
            }

            // Commands and disk space are refreshed on every call, whether or not the experiment
            // changed; CheckDiskSpace limits its own rate.
            UpdateCommandsStatus();
            CheckDiskSpace();
        }

        private void UpdateState()
        {
            // A change is only seen when the model exposes a new state instance; the same instance
            // returned again is ignored.
            if (ReferenceEquals(_processingControllerState, Model.State))
                return;

            var prevState = _processingControllerState;
            _processingControllerState = Model.State;

            // Status and the properties derived from it are announced only when the status value
            // actually differs from the previous state's.
            if (prevState?.Status != Model.State.Status)
            {
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(IsRunning));
                OnPropertyChanged(nameof(ProcessingSizeEstimationDisplay));

                switch (Status)
                {
                    case ProcessingControllerStatus.Ready:
                        StatusMessage = "Ready";
                        break;
                    case ProcessingControllerStatus.Aligning:
                        StatusMessage = "Aligning...";
                        break;
                    case ProcessingControllerStatus.RunningGlobalOptimization:
                        StatusMessage = "Running global optimization...";
                        break;
                    case ProcessingControllerStatus.WritingOptionalData:
                        StatusMessage = "Writing optional data...";
                        break;
                    case ProcessingControllerStatus.Writing:
                        StatusMessage = "Writing...";
                        break;
                    case ProcessingControllerStatus.Error:
                        StatusMessage = "Error";
                        break;
                }
            }

            if (prevState?.ErrorMessage != Model.State.ErrorMessage)
            {
                OnPropertyChanged(nameof(ErrorMessage));
            }

            // Each part is added only when its state is present, in the order experiment, time
            // point, settings profile, position. For example, with only experiment and position
            // set the message becomes "Experiment: … - Position: …"; with none set it becomes
            // null.
            var progressMessageParts = new List<string?>();

            if (Model.State.ExperimentState is not null)
            {
                progressMessageParts.Add("Experiment: " + Model.State.ExperimentState);
            }

            if (Model.State.TimePointState is not null)
            {
                progressMessageParts.Add("Time point: " + Model.State.TimePointState);
            }

            if (Model.State.SettingsProfileState is not null)
            {
                progressMessageParts.Add("Settings profile: " + Model.State.SettingsProfileState);
            }

            if (Model.State.PositionState is not null)
            {
                progressMessageParts.Add("Position: " + Model.State.PositionState);
            }

            if (progressMessageParts.Count == 0)
            {
                ProgressMessage = null;
            }
            else
            {
                ProgressMessage = string.Join(" - ", progressMessageParts);
            }

            // Start and abort availability depend on the status, so they are refreshed after each
            // state change.
            UpdateCommandsStatus();
        }

        private void UpdatePendingMessage()
        {
            // Shows an abort that has been requested but not yet completed; the message clears
            // once the model no longer reports it as pending.
            if (Model.PendingAbort)
            {
                PendingMessage = "Pending: Abort";
            }
            else
            {
                PendingMessage = null;
            }
        }

        private void UpdateProcessingLog()
        {
            // The log text is rebuilt only when the model's log version changes, so repeated model
            // notifications do not join the whole log again.
            if (_processingLogVersion == Model.ProcessingLogVersion)
                return;

            _processingLogVersion = Model.ProcessingLogVersion;

            if (Model.ProcessingLog.Count == 0)
            {
                // An empty log is shown as a fixed message instead of an empty string.
                ProcessingLog = "No processing log available.";
            }
            else
            {
                ProcessingLog = string.Join("\n", Model.ProcessingLog);
            }
        }

        private void UpdateCommandsStatus()
        {
            // Start is allowed in Ready or Error, and abort in any other status, so exactly one of
            // the two is enabled here.
            var isReady = Status is ProcessingControllerStatus.Ready or ProcessingControllerStatus.Error;
            var isRunning = !isReady;
            StartProcessingCommand.SetEnable(isReady);
            AbortProcessingCommand.SetEnable(isRunning);

            // Can't start processing if there is no experiment selected
            if (GetExperimentSettingsToProcess().Count == 0)
            {
                StartProcessingCommand.SetEnable(false);
                AbortProcessingCommand.SetEnable(isRunning);
            }
        }

        private void CheckDiskSpace()
        {
            if (_diskSpaceRefreshStopwatch.ElapsedMilliseconds < DiskSpaceRefreshInterval)
                return;

            _diskSpaceRefreshStopwatch.Restart();

            var messages = new List<string>();

            // Uses the running job's mode while running, otherwise the chosen mode, matching the
            // displayed estimate.
            var batch = IsRunning ? IsRunningBatchProcessing : IsBatchProcessing;

            foreach (var (root, remainingSize) in Model.GetRemainingProcessingSize(batch))
            {
                try
                {
                    // Paths beginning with two backslashes are network shares and are skipped, so
                    // they never produce a warning.
                    if (root.StartsWith(@"\\"))
                    {
                        // Ignore drive space check for network drives
                        continue;
                    }

                    var driveInfo = new DriveInfo(root);

                    var freeSpace = driveInfo.AvailableFreeSpace;
                    var driveSize = driveInfo.TotalSize;

                    // For example, with 80 GB free and 100 GB still to write this is -20 GB and
                    // the exceeds-free-space message is added; with 40 GB to write it is 40 GB.
                    var freeSpaceAfterWriting = freeSpace - remainingSize;

                    if (freeSpaceAfterWriting < 0)
                    {
                        messages.Add($"Estimated remaining size ({Number.FormatBytes(remainingSize)}) to write exceeds " +
                                     $"the available free space ({Number.FormatBytes(freeSpace)}) on the drive {root}.");
                    }
                    else if (freeSpaceAfterWriting < driveSize * DiskSpaceWarningRatio / 100)
                    {
                        messages.Add($"Remaining free space after writing ({Number.FormatBytes(freeSpaceAfterWriting)}) on the drive {root} " +
                                     $"is under {DiskSpaceWarningRatio}% of the total drive space.");
                    }
                }
                catch (Exception e)
                {
                    // A drive that cannot be queried is logged and skipped, so one bad root does
                    // not stop the checks of the others.
                    _services.LogManager.Error($"Could not get drive info for {root}.", e);
                }
            }

            // All messages are joined into one warning, and no message clears any earlier warning.
            if (messages.Count == 0)
            {
                DiskSpaceWarningMessage = null;
            }
            else
            {
                DiskSpaceWarningMessage = string.Join("\n", messages);
            }
        }

        private void StartProcessing()
        {
            // Switch to batch mode if experiments are selected
            if (!IsBatchProcessing && Model.ExperimentsToProcess.Count > 0)
            {
                if (_services.PromptService.AskYesNoQuestion(
                    "It seems that experiments are selected for batch processing, do you want to switch to batch processing mode?"))
                {
                    IsBatchProcessing = true;
                }
            }

            // Validate and save processing settings
            foreach (var experimentSettingsViewModel in GetExperimentSettingsToProcess())
            {
                // Any settings with errors block the whole start, even if earlier settings in the
                // loop were already saved.
                if (experimentSettingsViewModel.HasErrors)
                {
                    _services.PromptService.ShowWarning(
                        "Cannot start processing because settings are invalid. Please correct the errors first.");
                    return;
                }

                if (experimentSettingsViewModel.IsDirty)
                {
                    // Declining stops the start, but settings saved earlier in the loop stay
                    // saved.
                    if (!_services.PromptService.AskYesNoQuestion(
                        "Processing settings have been changed. Save them and start processing?"))
                        return;

                    experimentSettingsViewModel.Save();
                }
            }

            // The model receives the final mode; whether the start succeeds is reported later
            // through its state.
            Model.StartProcessing(IsBatchProcessing);
        }

        private void AbortProcessing()
        {
            Model.AbortProcessing();
        }

        /// <summary>
        /// A set is returned so that experiments sharing one settings view model are validated and
        /// saved once. In batch mode it holds the settings of every experiment the model lists as
        /// selected; in single mode it holds only the current Settings, or nothing when none is
        /// shown.
        /// </summary>
        private HashSet<ProcessingSettingsViewModel> GetExperimentSettingsToProcess()
        {
            var experimentSettingsViewModels = new HashSet<ProcessingSettingsViewModel>();

            if (IsBatchProcessing)
            {
                foreach (var imageReader in Model.ExperimentsToProcess)
                {
                    var settingsViewModel = _experimentsSettings.GetValueOrDefault(imageReader);
                    if (settingsViewModel is null)
                        throw new InvalidOperationException("Selected experiment does not have processing settings.");
                    experimentSettingsViewModels.Add(settingsViewModel);
                }
            }
            else if (Settings is not null)
            {
                experimentSettingsViewModels = new HashSet<ProcessingSettingsViewModel>() { Settings };
            }

            return experimentSettingsViewModels;
        }

        protected override void OnModelChanged()
        {
            // Progress and pending changes are copied before UpdateState, and the base
            // notification runs only after all properties have been refreshed from the model.
            Progress = Model.Progress;
            HasPendingChanges = Model.HasPendingChanges;
            UpdateState();
            UpdatePendingMessage();
            UpdateProcessingLog();
            base.OnModelChanged();
        }
    }
}
