/*
 * Coordinates image post-processing for registered experiments. It keeps each reader's live
 * settings, estimates the bytes a run will write per experiment and per drive, builds preview and
 * output chains of wrapping image providers, and runs processing on a thread of its own. A run
 * clones the chosen experiments' settings and checks all of them first. It then takes each
 * experiment in order through alignment, global optimization, optional data written into the input
 * experiment, and output written to a new directory. Work descends by time point, position and
 * settings profile, and each level splits the progress range.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AlignmentStep.Models;
using AlignmentStep.Models.Settings;
using AlignmentStep.Services.AlignedImageProvider;
using AlignmentStep.Services.ShiftProviders;
using AlignmentStep.Services.ViewSharpnessProvider;
using AlignmentStep.Utilities;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.ImageReaders;
using ImageIO.Services.ImageProviders.MaxProjection;
using ImageIO.Services.ImageProviders.PyramidProvider;
using ImageIO.Services.ImageProviders.PyramidProvider.Pyramid2DProvider;
using ImageIO.Services.ImageWriters;
using ImageIO.Utilities;
using ImageViewer.Models;
using ICCDeblurStep.Services.ICCDeblurImageProvider;
using ProcessingController.Models.Settings;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services;
using SoftwareCommon.Services.TaskOrchestrator;
using SoftwareCommon.Utilities;
using ShadingCorrectionStep.Services.ShadingCorrectedImageProvider;
using CropStep.Services.CroppedImageProvider;
using FusionStep.Models.Settings;
using FusionStep.Services.FusedImageProvider;
using PostProcessingCommon.Services.RetiledImageProvider;
using PostProcessingCommon.Models.Settings;
using DownsampleStep.Services.DownsampledImageProvider;
using PostProcessingImageViewer.Models;
using ProcessingController.Services.ProcessingController.Models;

namespace ProcessingController.Services.ProcessingController
{
    /// <summary>
    /// Is a ModifiableObject: State, Progress, PendingAbort, IsRunningBatchProcessing and
    /// ProcessingLogVersion go through GetProperty and SetProperty. The collections are guarded by
    /// ObjectLock and handed out as immutable copies, so a caller's snapshot does not change while
    /// it enumerates.
    /// </summary>
    public class ProcessingController : ModifiableObject, IDisposable
    {
        /// <summary>
        /// Holds the live, user-editable settings and the input directory of every registered
        /// reader. RegisterExperiment adds entries and UnregisterExperiment removes them. A run
        /// clones its settings from here and does not use these objects while processing.
        /// </summary>
        private readonly Dictionary<IImageReader, ExperimentInfo> _experimentsInfo = [];
        /// <summary>
        /// Sort key per reader that FreezeUserSettings uses to fix the processing order of a run.
        /// Readers missing from the map sort as 0. UpdateExperimentOrder replaces the whole map at
        /// once.
        /// </summary>
        private IImmutableDictionary<IImageReader, int> _experimentsOrder = ImmutableDictionary<IImageReader, int>.Empty;
        /// <summary>
        /// Readers ticked for batch processing. Membership does not depend on registration, except
        /// that UnregisterExperiment also removes the reader here.
        /// </summary>
        private readonly HashSet<IImageReader> _experimentsToProcess = [];

        /// <summary>
        /// Set by Initialize and dereferenced with ! throughout the class, so Initialize must run
        /// before any processing, estimation or preview call.
        /// </summary>
        private AppServices? _services = null;

        private readonly ImageViewer.Models.ImageViewer _imageViewer;

        private const string ProcessingSettingsName = "ProcessingSettings.json";

        private const int ThreadTerminationTimeoutMS = 1000;
        /// <summary>
        /// Thread created by StartProcessing. The estimators check whether it is alive to decide
        /// whether frozen run settings should take the place of the live ones.
        /// </summary>
        private Thread? _processingThread;

        private bool _isRunningBatchProcessing = false;

        /// <summary>
        /// Per-experiment run state, set at the start of ProcessExperiment and reset in its finally
        /// block. The Run* step callbacks read these fields instead of taking parameters, so the
        /// fields are only meaningful while ProcessExperiment is executing.
        /// </summary>
        private IImageReader? _currentImageInput = null;
        private IImageProvider? _currentFilteredImageInput = null;
        private string? _currentExperimentDirectory = null;
        private ProcessingUserSettings? _currentProcessingSettings = null;
        private string? _currentExperimentState = null;
        private IImageWriter? _imageInputWriter = null;
        private IImageWriter? _imageWriter = null;
        /// <summary>
        /// Local progress, from 0 to 100 over the current experiment, of the optional data written
        /// into the input directory and of the output writing. GetRemainingProcessingSize scales
        /// the per-experiment estimates by these values to report the bytes still to come.
        /// </summary>
        private double _currentInputOptionalWritingProgress = 0;
        private double _currentWritingProgress = 0;
        /// <summary>
        /// Created anew by each Run. AbortProcessing and Dispose cancel it, and every task wait
        /// loop passes and polls its token.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource = null;

        /// <summary>
        /// Frozen clones of the settings for the experiments of the current run, in processing
        /// order. The list is non-empty only between FreezeUserSettings and UnfreezeUserSettings.
        /// </summary>
        private readonly List<(IImageReader Reader, ExperimentInfo Info)> _activeExperimentsInfo = [];

        /// <summary>
        /// Sum of the input and output estimates over _experimentsToProcess, refreshed as a side
        /// effect of UpdateProcessingSizeEstimation.
        /// </summary>
        private long _processingBatchSizeEstimation = 0;
        /// <summary>
        /// Experiments of the current run whose ProcessExperiment has returned. They are reported
        /// with zero remaining bytes, and the set is cleared when Run ends.
        /// </summary>
        private readonly HashSet<IImageProvider> _completedExperiments = [];
        /// <summary>
        /// Settings ModifiedVersion that each cached estimate was computed for. A mismatch with the
        /// current version triggers recomputation of both of that reader's estimates.
        /// </summary>
        private readonly Dictionary<IImageReader, int> _lastProcessingSizeSettingsVersion = [];
        private readonly Dictionary<IImageReader, long> _inputProcessingSizeEstimationPerExperiment = [];
        private readonly Dictionary<IImageReader, long> _outputProcessingSizeEstimationPerExperiment = [];

        private ProcessingControllerState _state = ProcessingControllerState.Ready();
        private double _progress = 0;
        private bool _pendingAbort = false;

        #region Properties

        public ProcessingUserSettings DefaultProcessingSettings { get; private set; }

        public ProcessingControllerState State
        {
            get => GetProperty<ProcessingControllerState>(ref _state);
            private set => SetProperty(ref _state, value);
        }

        public bool IsRunningBatchProcessing
        {
            get => GetProperty<bool>(ref _isRunningBatchProcessing);
            private set => SetProperty(ref _isRunningBatchProcessing, value);
        }

        public double Progress
        {
            get => GetProperty<double>(ref _progress);
            private set => SetProperty(ref _progress, value);
        }
        
        /// <summary>
        /// Set by AbortProcessing before the token is cancelled. ProcessExperiment checks it
        /// between steps, and Run clears it when it finishes.
        /// </summary>
        public bool PendingAbort
        {
            get => GetProperty<bool>(ref _pendingAbort);
            private set => SetProperty(ref _pendingAbort, value);
        }

        /// <summary>
        /// Share of each alignment step range given to global optimization; ProcessExperiment gives
        /// the remaining 0.9 to per-time-point alignment. For example, a 30-point step range gives
        /// alignment 27 points and global optimization 3.
        /// </summary>
        const double GlobalOptimizationProgressRatio = 0.1;

        private readonly List<string> _processingLog = [];

        /// <summary>
        /// Returns a copy taken under the lock. ProcessingLogVersion changes on every append or
        /// replace, so a watcher can compare versions before fetching a new copy.
        /// </summary>
        public IImmutableList<string> ProcessingLog
        {
            get
            {
                lock (ObjectLock)
                {
                    return _processingLog.ToImmutableList();
                }
            }
        }

        /// <summary>
        /// Starts at -1 and is incremented by AddProcessingLogLine and ReplaceProcessingLogLine, so
        /// the first line added yields version 0.
        /// </summary>
        private int _processingLogVersion = -1;
        public int ProcessingLogVersion
        {
            get => GetProperty<int>(ref _processingLogVersion);
            private set => SetProperty(ref _processingLogVersion, value);
        }

        public IImmutableSet<IImageReader> ExperimentsToProcess
        {
            get
            {
                lock (ObjectLock)
                {
                    return _experimentsToProcess.ToImmutableHashSet();
                }
            }
        }

        /// <summary>
        /// Estimate in bytes, input optional data plus output, for the reader of the selected
        /// display only. It is 0 when that display has no reader or when nothing would be written
        /// for it.
        /// </summary>
        public long ProcessingSizeEstimation => UpdateProcessingSizeEstimation();

        /// <summary>
        /// Refreshes the caches and returns the total for the ticked experiments. This can differ
        /// from ProcessingSizeEstimation when the selected experiment is not ticked or when more
        /// than one experiment is ticked.
        /// </summary>
        public long ProcessingBatchSizeEstimation
        {
            get
            {
                lock (ObjectLock)
                {
                    UpdateProcessingSizeEstimation();
                    return _processingBatchSizeEstimation;
                }
            }
        }

        /// <summary>
        /// True when a frozen run copy no longer matches its registration, either because the live
        /// settings' ModifiedVersion differs from the copy's or because the reader was
        /// unregistered, since a null version never equals an int. False whenever no run is active,
        /// because the list is then empty.
        /// </summary>
        public bool HasPendingChanges
        {
            get
            {
                lock (ObjectLock)
                {
                    foreach ((IImageReader reader, ExperimentInfo info) in _activeExperimentsInfo)
                    {
                        int? activeVersion = _experimentsInfo.GetValueOrDefault(reader)?.ProcessingSettings.ModifiedVersion;
                        int currentVersion = info.ProcessingSettings.ModifiedVersion;
                        if (activeVersion != currentVersion)
                            return true;
                    }
                    return false;
                }
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The viewer's selected display supplies the source reader targeted by single-experiment
        /// processing, by previews and by the non-batch estimates.
        /// </summary>
        public ProcessingController(ImageViewer.Models.ImageViewer imageViewer)
        {
            _imageViewer = imageViewer;
        }

        /// <summary>
        /// Loads the default settings from the app settings directory and takes ownership of them.
        /// Returns an error message on failure and null on success; on failure
        /// DefaultProcessingSettings is left unassigned.
        /// </summary>
        public string? Initialize(AppServices services)
        {
            _services = services;

            string settingsPath = Path.Combine(_services.PathManager.AppSettingsDirectory, ProcessingSettingsName);
            string? error = services.SettingsManager.LoadUserSettings(settingsPath, out ProcessingUserSettings? settings);
            if (error != null)
            {
                return "The processing settings are not valid. " + error;
            }

            // A null error from LoadUserSettings is taken to mean the settings object was
            // produced, hence the null-forgiving operator.
            settings!.SetOwner(this);
            DefaultProcessingSettings = settings;

            return null;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Named mutex held for the whole of Run. When Acquire fails, the new run tells the user
        /// processing is already running and returns without touching any state.
        /// </summary>
        private static readonly SingleInstanceMutex ProcessingMutex = new("CyvonexPPS_RunProcessing");

        /// <summary>
        /// Refreshes the per-experiment byte estimates for the ticked experiments plus the selected
        /// one and returns the selected one's total. A reader's estimate is recomputed only on a
        /// cache miss or a settings version change. During a run, a reader's frozen settings
        /// replace its live ones, so the numbers describe what is actually being processed.
        /// </summary>
        private long UpdateProcessingSizeEstimation()
        {
            lock (ObjectLock)
            {
                IImageReader? selectedExperiment = _imageViewer.SelectedDisplay.SourceImageProvider as IImageReader;

                HashSet<IImageReader> experimentsToCheck = [.. _experimentsToProcess];
                if (selectedExperiment != null)
                    experimentsToCheck.Add(selectedExperiment);

                // Drops the caches of readers that are neither ticked nor selected, so a reader
                // that comes back gets a fresh estimate. The ToList copy lets the loop remove
                // entries from the dictionary it takes its keys from.
                foreach (IImageReader imageProvider in _outputProcessingSizeEstimationPerExperiment.Keys.Where(imageProvider => !experimentsToCheck.Contains(imageProvider)).ToList())
                {
                    _inputProcessingSizeEstimationPerExperiment.Remove(imageProvider);
                    _outputProcessingSizeEstimationPerExperiment.Remove(imageProvider);
                    _lastProcessingSizeSettingsVersion.Remove(imageProvider);
                }

                bool isRunning = _processingThread?.IsAlive ?? false;
                foreach (IImageReader imageProvider in experimentsToCheck)
                {
                    ExperimentInfo? info = _experimentsInfo.GetValueOrDefault(imageProvider);
                    if (isRunning)
                    {
                        // The (null, null) default yields a null Info for a reader outside the
                        // active run, which keeps the live settings for it.
                        ExperimentInfo? activeInfo = _activeExperimentsInfo.FirstOrDefault(tuple => tuple.Reader == imageProvider, (null, null)).Info;
                        if (activeInfo != null)
                            info = activeInfo;
                    }
                    if (info == null)
                    {
                        _services!.LogManager.Error("Experiment info not found for an experiment to process. This should not happen.");
                        continue;
                    }

                    ProcessingUserSettings settings = info.ProcessingSettings;
                    int currentVersion = settings.ModifiedVersion;
                    // Recomputes only on a cache miss or a version change. The finally block below
                    // stores whatever was accumulated together with the version, so an unchanged
                    // reader is skipped on later calls, even if the loop ended early.
                    if (!_lastProcessingSizeSettingsVersion.TryGetValue(imageProvider, out int version) || version != currentVersion)
                    {
                        long inputEstimation = 0;
                        long outputEstimation = 0;
                        try
                        {
                            bool needOptionalDataWriting = NeedOptionalDataWriting(settings);
                            bool needWriting = NeedWriting(settings);

                            // A continue inside the try still runs the finally block, which caches
                            // 0 input and 0 output bytes for this version.
                            if (!needOptionalDataWriting && !needWriting)
                                continue;

                            // Positions, settings profiles and output time points come from the
                            // input-step view. The optional data part below still walks every time
                            // point of the unfiltered reader.
                            IImageProvider imageInput = ApplyInputStep(imageProvider, settings.Input);
                            int timePointCount = imageInput.DatasetSize.TimePointCount;
                            // Optional data is written in the input reader's own format, and
                            // output in the format chosen in the output settings.
                            IImageWriter optionalDataWriter = ImageWriterUtils.GetWriter(imageProvider.Format);
                            IImageWriter outputWriter = ImageWriterUtils.GetWriter(settings.Output.Format);

                            foreach (string position in imageInput.DatasetSize.Positions)
                            {
                                foreach (string settingsProfile in imageInput.DatasetSize.GetSettingsProfiles(position))
                                {
                                    if (needOptionalDataWriting)
                                    {
                                        for (int timePoint = 1; timePoint <= imageProvider.DatasetSize.TimePointCount; timePoint++)
                                        {
                                            ImageMetadata? imageInputMetadata = GetFirstTileMetadata(imageProvider, settingsProfile, position, timePoint);
                                            if (imageInputMetadata == null)
                                            {
                                                _services!.LogManager.Error($"Failed to get image metadata for position '{position}' and settings profile '{settingsProfile}'. This should not happen.");
                                                continue;
                                            }
                                            // Only available channels count; for example,
                                            // availability flags true, false, true give 2
                                            // channels.
                                            int channelCount = imageInputMetadata.IsChannelAvailable.Count(available => available);

                                            // Each projection key adds an estimate, pyramids
                                            // included, for the projected plane size derived from
                                            // this time point's first tile.
                                            if (settings.InputMaxProjection.Enabled)
                                            {
                                                foreach (string key in MaxProjectionUtils.MaxProjectionKeys)
                                                {
                                                    ImagePlaneType planeType = MaxProjectionUtils.GetPlaneType(key);
                                                    ImageSize maxProjectionImageSize = MaxProjectionUtils.GetMaxProjectionImageSize(imageInputMetadata.ImageSize, imageInputMetadata.HasContiguousTiles, planeType);
                                                    inputEstimation += GetWriterSizeEstimation(optionalDataWriter, maxProjectionImageSize, channelCount, imageInputMetadata.HasContiguousTiles, true);
                                                }
                                            }

                                            if (settings.InputOptionalData.Enabled && settings.InputOptionalData.Pyramids)
                                            {
                                                // The raw data already exists in the input
                                                // experiment, so only the extra bytes of pyramids
                                                // are added. For example, 1000 bytes with pyramids
                                                // and 750 without adds 250.
                                                long rawEstimation = GetWriterSizeEstimation(optionalDataWriter, imageInputMetadata.ImageSize, channelCount, imageInputMetadata.HasContiguousTiles, false);
                                                long pyramidEstimation = GetWriterSizeEstimation(optionalDataWriter, imageInputMetadata.ImageSize, channelCount, imageInputMetadata.HasContiguousTiles, true);
                                                inputEstimation += pyramidEstimation - rawEstimation; // Estimation of pyramid only.
                                            }
                                        }
                                    }

                                    if (needWriting)
                                    {
                                        IImageProvider imageProviderForWriting = imageProvider;
                                        // A clone lets a missing source alignment be cleared for
                                        // this estimate without altering the experiment's
                                        // settings.
                                        ProcessingUserSettings settingsForWriting = (ProcessingUserSettings)settings.Clone();
                                        if (settings.Fusion.Enabled)
                                        {
                                            // Alignment results are read from the unfiltered
                                            // reader. A missing provider or a lookup error is
                                            // logged and skips this profile and position for the
                                            // output estimate.
                                            AlignmentResultsProvider? alignmentProvider = imageProviderForWriting.GetOptionalData("AlignmentResults") as AlignmentResultsProvider;
                                            if (alignmentProvider == null)
                                            {
                                                _services!.LogManager.Error("Alignment results provider not found in the aligned image provider optional data. This should not happen.");
                                                continue;
                                            }
                                            string? error = alignmentProvider.GetAlignmentResults(settingsProfile, position, out AlignmentResults? alignmentResults);
                                            if (error != null)
                                            {
                                                _services!.LogManager.Error("Failed to get alignment results: " + error + ". This should not happen.");
                                                continue;
                                            }
                                            if (alignmentResults!.GetResult(settings.Fusion.SourceAlignment) == null)
                                                settingsForWriting.Fusion.SourceAlignment = null; // This source alignment does not exist for the experiment.
                                        }
                                        // Builds the same provider chain RunWriting writes, so the
                                        // sizes reflect fusion, deblur, crop, downsample, retiling
                                        // and pyramids. Each time point is measured from its first
                                        // tile's metadata.
                                        imageProviderForWriting = GetImageProviderForWriting(settingsProfile, position, imageProviderForWriting, settingsForWriting, outputWriter);
                                        for (int timePoint = 1; timePoint <= timePointCount; timePoint++)
                                        {
                                            ImageMetadata? imageInputMetadata = GetFirstTileMetadata(imageProviderForWriting, settingsProfile, position, timePoint);
                                            if (imageInputMetadata == null)
                                            {
                                                _services!.LogManager.Error($"Failed to get image metadata for position '{position}' and settings profile '{settingsProfile}'. This should not happen.");
                                                continue;
                                            }
                                            int channelCount = imageInputMetadata.IsChannelAvailable.Count(available => available);
                                            // Pyramids are included here only when the output
                                            // settings save them.
                                            outputEstimation += GetWriterSizeEstimation(outputWriter, imageInputMetadata.ImageSize, channelCount, imageInputMetadata.HasContiguousTiles, settingsForWriting.Output.SavePyramid);
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            _inputProcessingSizeEstimationPerExperiment[imageProvider] = inputEstimation;
                            _outputProcessingSizeEstimationPerExperiment[imageProvider] = outputEstimation;
                            _lastProcessingSizeSettingsVersion[imageProvider] = currentVersion;
                        }
                    }
                }

                // Second pass over the fresh caches: total keeps the selected reader's sum for the
                // return value, and the batch field sums only ticked readers. For example, with A
                // ticked at 100 bytes, B ticked at 50 and B selected, the method returns 50 and
                // the batch estimate becomes 150.
                long total = 0;
                _processingBatchSizeEstimation = 0;
                foreach (IImageReader experiment in experimentsToCheck)
                {
                    long experimentInputSize = _inputProcessingSizeEstimationPerExperiment.GetValueOrDefault(experiment, 0);
                    long experimentOutputSize = _outputProcessingSizeEstimationPerExperiment.GetValueOrDefault(experiment, 0);
                    long experimentTotalSize = experimentInputSize + experimentOutputSize;
                    if (experiment == selectedExperiment)
                        total = experimentTotalSize;
                    if (_experimentsToProcess.Contains(experiment))
                    {
                        _processingBatchSizeEstimation += experimentTotalSize;
                    }
                }
                return total;
            }
        }

        /// <summary>
        /// Asks the writer for a raw size. With contiguous tiles each tile is a StandardTileSize
        /// square, so 3 by 2 tiles of 512 pass 512 by 512 with 6 tiles. Otherwise the image's Width
        /// and Height are passed with its tile count. Contiguous tiles without a standard size
        /// throw.
        /// </summary>
        private long GetWriterSizeEstimation(IImageWriter imageWriter, ImageSize imageSize, int channelCount, bool hasContiguousTiles, bool pyramids)
        {
            int width, height;
            if (hasContiguousTiles)
            {
                if (imageSize.StandardTileSize == null)
                    throw new InvalidOperationException("Image with contiguous tiles should have a standard tile size.");
                width = imageSize.StandardTileSize.Value;
                height = imageSize.StandardTileSize.Value;
            }
            else
            {
                width = imageSize.Width;
                height = imageSize.Height;
            }
            return imageWriter.EstimateRawSize(width, height, imageSize.Planes, imageSize.Tiles.X * imageSize.Tiles.Y, channelCount, imageSize.Views, imageSize.BytesPerPixel, pyramids);
        }

        /// <summary>
        /// Returns the bytes still to be written, keyed by drive root. Input estimates go under the
        /// input experiment's root and output estimates under the output path's root. With isBatch
        /// false only the selected reader counts, and nothing counts when no reader is selected.
        /// </summary>
        public IImmutableDictionary<string, long> GetRemainingProcessingSize(bool isBatch)
        {
            lock (ObjectLock)
            {
                UpdateProcessingSizeEstimation(); // Ensure the estimations are up to date before computing.

                IImageReader? selectedExperiment = _imageViewer.SelectedDisplay.SourceImageProvider as IImageReader;

                HashSet<IImageReader> experimentsToCheck = [];
                if (isBatch)
                {
                    experimentsToCheck = [.. _experimentsToProcess];
                }
                else if (selectedExperiment != null)
                {
                    experimentsToCheck = [selectedExperiment];
                }

                // While running, the experiment in progress is scaled by its local progress,
                // finished experiments count 0 and the others their full estimate. When idle, the
                // full estimates are reported.
                bool isRunning = _processingThread?.IsAlive ?? false;
                Dictionary<string, long> remainingSizeByDrive = [];
                foreach (IImageReader imageProvider in experimentsToCheck)
                {
                    ExperimentInfo? info = _experimentsInfo.GetValueOrDefault(imageProvider);
                    if (isRunning)
                    {
                        ExperimentInfo? activeInfo = _activeExperimentsInfo.FirstOrDefault(tuple => tuple.Reader == imageProvider, (null, null)).Info;
                        if (activeInfo != null)
                            info = activeInfo;
                    }
                    if (info == null)
                    {
                        _services!.LogManager.Error("Experiment info not found for an experiment to process. This should not happen.");
                        continue;
                    }

                    // Input experiment directory drive.
                    string? rootInputExperimentDirectory = Path.GetPathRoot(imageProvider.ExperimentDirectory);
                    // Path.GetPathRoot returns null for a null directory; such an experiment then
                    // adds nothing for the input drive.
                    if (rootInputExperimentDirectory != null)
                    {
                        // TryAdd keeps one entry per root, so input and output on the same drive
                        // are summed into a single value.
                        remainingSizeByDrive.TryAdd(rootInputExperimentDirectory, 0);
                        long inputSize = _inputProcessingSizeEstimationPerExperiment.GetValueOrDefault(imageProvider, 0);
                        long remainingInputSize = inputSize;
                        if (isRunning)
                        {
                            if (_currentImageInput == imageProvider) // Is being written.
                            {
                                // For example, a 2000-byte input estimate at 30 percent local
                                // progress leaves 1400 bytes.
                                remainingInputSize = (long)(inputSize * (1 - _currentInputOptionalWritingProgress / 100));
                            }
                            else if (_completedExperiments.Contains(imageProvider)) // Already completed.
                            {
                                remainingInputSize = 0;
                            }
                            else // Not started yet.
                            {
                                remainingInputSize = inputSize;
                            }
                        }
                        remainingSizeByDrive[rootInputExperimentDirectory] += remainingInputSize;
                    }

                    // Output experiment directory drive.
                    string? rootOutputExperimentDirectory = Path.GetPathRoot(info.ProcessingSettings.Output.Path);
                    // The output root comes from the settings in use, which during a run are the
                    // frozen copy.
                    if (rootOutputExperimentDirectory != null)
                    {
                        remainingSizeByDrive.TryAdd(rootOutputExperimentDirectory, 0);
                        long outputSize = _outputProcessingSizeEstimationPerExperiment.GetValueOrDefault(imageProvider, 0);
                        long remainingOutputSize = outputSize;
                        if (isRunning)
                        {
                            if (_currentImageInput == imageProvider) // Is being written.
                            {
                                // Uses the output writing progress. It advances separately from
                                // the optional data progress used for the input drive.
                                remainingOutputSize = (long)(outputSize * (1 - _currentWritingProgress / 100));
                            }
                            else if (_completedExperiments.Contains(imageProvider)) // Already completed.
                            {
                                remainingOutputSize = 0;
                            }
                            else // Not started yet.
                            {
                                remainingOutputSize = outputSize;
                            }
                        }
                        remainingSizeByDrive[rootOutputExperimentDirectory] += remainingOutputSize;
                    }
                }
                return remainingSizeByDrive.ToImmutableDictionary();
            }
        }

        /// <summary>
        /// Adds a reader with its live settings and takes ownership of them; registering the same
        /// reader twice throws. The experiment directory is captured now and later passed to
        /// ProcessExperiment.
        /// </summary>
        public void RegisterExperiment(IImageReader imageReader, ProcessingUserSettings processingSettings)
        {
            lock (ObjectLock)
            {
                if (_experimentsInfo.ContainsKey(imageReader))
                    throw new InvalidOperationException("The experiment is already registered.");

                processingSettings.SetOwner(this);
                _experimentsInfo[imageReader] = new ExperimentInfo(processingSettings, imageReader.ExperimentDirectory);
            }
        }

        /// <summary>
        /// Replaces the order used by the next FreezeUserSettings; a run that is already frozen
        /// keeps its order.
        /// </summary>
        public void UpdateExperimentOrder(IImmutableDictionary<IImageReader, int> newOrder)
        {
            lock (ObjectLock)
            {
                _experimentsOrder = newOrder;
            }
        }

        /// <summary>
        /// Releases ownership of the settings and forgets the reader, including its batch tick.
        /// Unknown readers are ignored, and the frozen copies of an active run are not affected.
        /// </summary>
        public void UnregisterExperiment(IImageReader imageProvider)
        {
            lock(ObjectLock)
            {
                ExperimentInfo? info = _experimentsInfo.GetValueOrDefault(imageProvider);
                if (info == null)
                    return;

                info.ProcessingSettings.SetOwner(null);
                _experimentsInfo.Remove(imageProvider);
                _experimentsToProcess.Remove(imageProvider);
            }
        }

        /// <summary>
        /// Ticks or unticks a reader for batch processing. Adding it twice or removing an unticked
        /// reader changes nothing. Registration is not checked here; the estimators log an error
        /// for a ticked reader that has no registered info.
        /// </summary>
        public void SetExperimentProcessingStatus(IImageReader imageProvider, bool toProcess)
        {
            lock (ObjectLock)
            {
                if (toProcess)
                {
                    _experimentsToProcess.Add(imageProvider);
                }
                else
                {
                    _experimentsToProcess.Remove(imageProvider);
                }
            }
        }

        /// <summary>
        /// Builds the preview provider chain for the selected reader and stops after the stage
        /// named by previewMode. Returns an error message or null. On success imageProvider holds
        /// the last stage built; when no reader is selected, it is null and no error is returned.
        /// </summary>
        public string? ComputePreviewImageProvider(PreviewMode previewMode, out IImageProvider? imageProvider)
        {
            lock (ObjectLock)
            {
                IImageReader? imageInput = _imageViewer.SelectedDisplay.SourceImageProvider as IImageReader;
                imageProvider = imageInput;

                if (imageInput == null)
                {
                    return null; // No image input is set yet.
                }
                ExperimentInfo? experiment = _experimentsInfo.GetValueOrDefault(imageInput);
                if (experiment is null)
                {
                    return "No processing settings available for the selected image.";
                }
                ProcessingUserSettings settings = experiment.ProcessingSettings;

                // Checked after the settings lookup, so a missing experiment reports its error
                // before an invalid mode throws.
                if (!IsProcessingPreviewMode(previewMode))
                    throw new ArgumentException("Unexpected preview mode for processing.", nameof(previewMode));

                // In preview, CheckSettings skips the step-output, filter and overwrite checks and
                // only examines the profiles and the fusion requirements.
                string? error = CheckSettings(imageInput, settings, true);
                if (error != null)
                    return error;

                // The whole filtered dataset is previewed, not a single profile and position as in
                // the writing chain.
                imageProvider = ApplyInputStep(imageProvider, settings.Input);

                if (settings.ShadingCorrection.Enabled)
                    imageProvider = new ShadingCorrectedImageProvider(imageProvider, settings.ShadingCorrection);

                if (previewMode == PreviewMode.ShadingCorrection)
                    return null;

                if (settings.Fusion.Enabled)
                {
                    // When the preview goes past fusion and deblur will run, fused tiles are
                    // DeblurTileSize wide so deblur receives them at that size. A fusion preview
                    // keeps FusionTileSize tiles.
                    int fusionTileSize = FusionTileSize;
                    if (previewMode != PreviewMode.Fusion && NeedDeblur(settings))
                    {
                        fusionTileSize = DeblurTileSize;
                    }
                    imageProvider = new FusedImageProvider(settings.Fusion, imageProvider, fusionTileSize);
                }

                if (previewMode == PreviewMode.Fusion)
                    return null;

                if (NeedDeblur(settings))
                {
                    // Contiguous-tile data is retiled before deblur; GetImageProviderForWriting
                    // notes that this same step avoids an exception.
                    if (imageProvider.DatasetSize.HasContiguousTiles)
                        imageProvider = new RetiledImageProvider(imageProvider, DeblurTileSize);
                    imageProvider = new ICCDeblurImageProvider(imageProvider, settings.ICCDeblur, 0);
                }

                if (previewMode == PreviewMode.ICCDeblur)
                    return null;

                // No rescaling steps in preview.

                if (settings.Crop.Enabled)
                    imageProvider = new CroppedImageProvider(imageProvider, settings.Crop);

                if (previewMode == PreviewMode.Crop)
                    return null;

                // A Downsample preview builds the full chain. The mode check above already
                // guaranteed previewMode is one of the five handled modes.
                if (settings.Downsample.Enabled)
                    imageProvider = new DownsampledImageProvider(imageProvider, settings.Downsample);

                return null;
            }
        }

        /// <summary>
        /// Starts Run on a new thread on every call and replaces _processingThread. The only guard
        /// against concurrent runs is the ProcessingMutex acquire inside Run.
        /// </summary>
        public void StartProcessing(bool isBatch)
        {
            lock (ObjectLock)
            {
                _processingThread = new Thread(() => Run(isBatch));
                _processingThread.Priority = ThreadPriority.Normal;
                _processingThread.Start();
            }
        }

        const int ProgressRefreshIntervalMS = 200;

        /// <summary>
        /// PendingAbort is set before the lock is taken, so the between-step checks see the request
        /// even if no token exists yet. Cancelling the token ends the current task wait loop.
        /// </summary>
        public void AbortProcessing()
        {
            PendingAbort = true;
            lock(ObjectLock)
            {
                _cancellationTokenSource?.Cancel();
            }
        }

        /// <summary>
        /// Thread body of one run. It acquires the mutex, picks the experiments, freezes their
        /// settings and validates all of them before touching any data, then processes them in
        /// order. Every outcome, an exception included, reaches the finally block, which publishes
        /// Error or Ready, resets progress and the abort flag, and unfreezes the settings.
        /// </summary>
        private void Run(bool isBatch)
        {
            if (!ProcessingMutex.Acquire())
            {
                // Another instance of the application already has the mutex.
                // Or we are processing an experiment in another thread of the same instance
                _services!.PromptService.ShowError("A processing is already running in another instance of the application. Please wait for it to finish before starting a new processing.");
                return;
            }

            IsRunningBatchProcessing = isBatch;
            Progress = 0;

            string? error = null;
            try
            {
                // Batch mode takes all ticked readers; otherwise the selected display's reader.
                // The copy is taken under the lock, so ticking during the run does not change it.
                HashSet<IImageReader> experimentsToFreeze;
                lock (ObjectLock)
                {
                    if (isBatch)
                    {
                        if (_experimentsToProcess.Count == 0)
                        {
                            _services!.PromptService.ShowError("No experiments are selected for processing. Please select at least one experiment to process.");
                            // Returning here still reaches the finally block with no error, so the
                            // state ends as Ready.
                            return;
                        }

                        HashSet<IImageReader> toFreeze = [];
                        foreach (IImageReader experiment in _experimentsToProcess)
                        {
                            toFreeze.Add(experiment);
                        }
                        experimentsToFreeze = toFreeze;
                    }
                    else
                    {
                        IImageReader? experiment = _imageViewer.SelectedDisplay.SourceImageProvider as IImageReader;
                        if (experiment is null)
                        {
                            _services!.PromptService.ShowError("No experiment input is set. Please open an experiment first.");
                            return;
                        }
                        experimentsToFreeze = [experiment];
                    }

                    // The log is cleared only here, so line indexes returned during the run stay
                    // valid for ReplaceProcessingLogLine.
                    _processingLog.Clear();

                    _cancellationTokenSource = new CancellationTokenSource();
                }

                FreezeUserSettings(experimentsToFreeze);

                // All experiments are checked before the first is processed. CheckSettings may
                // prompt the user, and an error or a declined prompt ends the run before anything
                // is written.
                foreach ((IImageReader imageInput, ExperimentInfo info) in _activeExperimentsInfo)
                {
                    error = CheckSettings(imageInput, info.ProcessingSettings, false);
                    if (error != null)
                        return;
                }

                // Each experiment gets an equal share of 0 to 100. For example, 4 experiments get
                // 25 each, and Progress is set to 25, 50 and so on as each one finishes.
                double experimentProgressRange = 100.0 / _activeExperimentsInfo.Count;

                int experimentCounter = 0;

                foreach ((IImageReader imageProvider, ExperimentInfo info) in _activeExperimentsInfo)
                {
                    // Batch counter text such as 2/5 is carried into each
                    // ProcessingControllerState built by the step callbacks.
                    if (isBatch)
                        _currentExperimentState = $"{experimentCounter + 1}/{_activeExperimentsInfo.Count}";

                    error = ProcessExperiment(imageProvider, info.ExperimentDirectory, info.ProcessingSettings, experimentProgressRange);
                    if (error != null)
                        return;

                    experimentCounter++;
                    Progress = experimentCounter * experimentProgressRange;
                }
            }
            catch (Exception exception)
            {
                error = exception.Message;
            }
            finally
            {
                // The mutex is released before the state is published. An error returned by a step
                // or the message of an exception becomes an Error state, a log line and a log
                // manager error.
                ProcessingMutex.Release();
                if (error != null)
                {
                    State = ProcessingControllerState.Error(error);
                    AddProcessingLogLine("Processing failed: " + error);
                    _services!.LogManager.Error("Processing failed: "+error);
                }
                else
                {
                    State = ProcessingControllerState.Ready();
                }
                Progress = 0;
                PendingAbort = false;
                UnfreezeUserSettings();
                _currentExperimentState = null;
                // _completedExperiments only matters during a run, so it is emptied together with
                // the other run state.
                _completedExperiments.Clear();
            }
        }

        /// <summary>
        /// Runs the enabled steps for one experiment in a fixed order: output setup, alignment with
        /// global optimization, optional data written into the input experiment, then output
        /// writing. Each enabled step gets an equal part of progressRange. The first error is
        /// returned, and null means success.
        /// </summary>
        private string? ProcessExperiment(IImageReader imageInput, string inputExperimentDirectory, ProcessingUserSettings processingSettings, double progressRange)
        {
            try
            {
                string experimentName = Path.GetFileName(inputExperimentDirectory);
                int experimentLogIndex = AddProcessingLogLine($"Processing experiment '{experimentName}'...");
                long experimentStartTimestamp = Stopwatch.GetTimestamp();

                // The Run* callbacks read these fields. The finally block clears them whichever
                // way the method exits.
                _currentImageInput = imageInput;
                _currentInputOptionalWritingProgress = 0;
                _currentWritingProgress = 0;

                _currentFilteredImageInput = ApplyInputStep(imageInput, processingSettings.Input);

                _currentExperimentDirectory = inputExperimentDirectory;
                _currentProcessingSettings = processingSettings;

                bool needAlignment = NeedAlignment(processingSettings);
                bool needOptionalDataWriting = NeedOptionalDataWriting(processingSettings);
                bool needWriting = NeedWriting(processingSettings);

                // Counts the enabled top-level steps. CheckSettings in Run rejects settings that
                // enable none, so the count is at least 1 here. For example, a 50-point range with
                // all three steps gives each about 16.67.
                int stepCounter = 0;
                if (needAlignment) stepCounter++;
                if (needOptionalDataWriting) stepCounter++;
                if (needWriting) stepCounter++;

                string? error;

                if (needOptionalDataWriting)
                {
                    // The optional data writer works in the input experiment directory, with the
                    // reader's own format and compression.
                    _imageInputWriter = ImageWriterUtils.GetWriter(_currentImageInput.Format);
                    if (_imageInputWriter == null)
                    {
                        return $"The optional data output format '{_currentImageInput.Format}' is not supported.";
                    }
                    error = _imageInputWriter.Initialize(_currentImageInput.ExperimentDirectory, _currentImageInput.AssociatedCompression);
                    if (error != null)
                    {
                        return error;
                    }
                }

                if (needWriting)
                {
                    string inputExperimentFolderName = Path.GetFileName(inputExperimentDirectory);
                    OutputStepSettings outputSettings = processingSettings.Output;
                    // Output goes to a new folder named after the input folder plus the configured
                    // suffix.
                    string outputExperimentDirectory = Path.Combine(outputSettings.Path, inputExperimentFolderName + outputSettings.ExperimentSuffix);
                    // Avoid overwriting existing experiment with the save name.
                    if (Directory.Exists(outputExperimentDirectory))
                    {
                        // If that name is taken, the first free numbered name is used: with X and
                        // X 2 present, the output becomes X 3.
                        int duplicateCounter = 2;
                        while (Directory.Exists(outputExperimentDirectory + $" {duplicateCounter}"))
                            duplicateCounter++;
                        outputExperimentDirectory += $" {duplicateCounter}";
                        AddProcessingLogLine("    The output directory already exists. Using the following directory: " + outputExperimentDirectory);
                    }

                    _imageWriter = ImageWriterUtils.GetWriter(outputSettings.Format);
                    if (_imageWriter == null)
                    {
                        return $"The output format '{outputSettings.Format}' is not supported.";
                    }
                    error = _imageWriter.Initialize(outputExperimentDirectory, outputSettings.Compression);
                    if (error != null)
                    {
                        return error;
                    }

                    // The frozen settings are saved into a Settings subfolder of the output before
                    // any step runs.
                    string processingSettingsDirectory = Path.Combine(outputExperimentDirectory, "Settings");
                    if (!Directory.Exists(processingSettingsDirectory))
                    {
                        Directory.CreateDirectory(processingSettingsDirectory);
                    }
                    error = SaveUserSettings(processingSettings, processingSettingsDirectory);
                    if (error != null)
                    {
                        return error;
                    }
                }

                if (needAlignment)
                {
                    // Alignment takes 0.9 of its step share, spread over the time points, and
                    // global optimization takes the GlobalOptimizationProgressRatio share.
                    double alignmentProgressRange = progressRange / stepCounter * 0.9;
                    double globalOptimizationProgressRange = progressRange / stepCounter * GlobalOptimizationProgressRatio;
                    int alignmentLogIndex = AddProcessingLogLine("    Aligning...");
                    long alignmentStartTimestamp = Stopwatch.GetTimestamp();
                    // Iterates the reader's unfiltered time points from 1 upward. RunAlignment
                    // depends on time point 1 coming first, because that is where it creates the
                    // result.
                    error = ProcessTimePoints(alignmentProgressRange, RunAlignment, _currentImageInput.DatasetSize);
                    if (error != null)
                    {
                        return error;
                    }
                    double alignmentTime = (double)(Stopwatch.GetTimestamp() - alignmentStartTimestamp) / Stopwatch.Frequency;
                    ReplaceProcessingLogLine(alignmentLogIndex, $"    Aligned in {Time.FormatDuration(alignmentTime)}.");

                    int globalOptimizationLogIndex = AddProcessingLogLine("    Running global optimization...");
                    long globalOptimizationStartTimestamp = Stopwatch.GetTimestamp();
                    // Runs once per position and profile with no time point, after every time
                    // point has been aligned.
                    error = ProcessPositions(null, globalOptimizationProgressRange, RunGlobalOptimization);
                    if (error != null)
                    {
                        return error;
                    }
                    double globalOptimizationTime = (double)(Stopwatch.GetTimestamp() - globalOptimizationStartTimestamp) / Stopwatch.Frequency;
                    ReplaceProcessingLogLine(globalOptimizationLogIndex, $"    Global optimization completed in {Time.FormatDuration(globalOptimizationTime)}.");
                }

                WaitForAllTimePoints();
                // The abort flag is checked between steps, ending the experiment before the next
                // step is set up.
                if (PendingAbort)
                    return "Processing was aborted.";

                if (needOptionalDataWriting)
                {
                    int optionalDataLogIndex = AddProcessingLogLine("    Writing optional data...");
                    long optionalDataStartTimestamp = Stopwatch.GetTimestamp();
                    error = ProcessPositions(null, progressRange / stepCounter, RunInputOptionalDataWriting);
                    if (error != null)
                    {
                        return error;
                    }
                    _currentImageInput.InitializeReading(_currentExperimentDirectory, true, _services!.LogManager); // Re-initialize the input provider to free memory.
                    double optionalDataTime = (double)(Stopwatch.GetTimestamp() - optionalDataStartTimestamp) / Stopwatch.Frequency;
                    ReplaceProcessingLogLine(optionalDataLogIndex, $"    Optional data computed and written in {Time.FormatDuration(optionalDataTime)}.");
                }

                if (PendingAbort)
                    return "Processing was aborted.";

                if (needWriting)
                {
                    // Output writing starts only after optional data, so the input reader has
                    // already been re-initialized when the writing chains read it.
                    int writingLogIndex = AddProcessingLogLine("    Writing...");
                    long writingStartTimestamp = Stopwatch.GetTimestamp();
                    error = ProcessPositions(null, progressRange / stepCounter, RunWriting);
                    if (error != null)
                    {
                        return error;
                    }
                    double writingTime = (double)(Stopwatch.GetTimestamp() - writingStartTimestamp) / Stopwatch.Frequency;
                    ReplaceProcessingLogLine(writingLogIndex, $"    Images computed and written in {Time.FormatDuration(writingTime)}.");
                }

                double experimentTime = (double)(Stopwatch.GetTimestamp() - experimentStartTimestamp) / Stopwatch.Frequency;
                ReplaceProcessingLogLine(experimentLogIndex, $"Processed experiment '{experimentName}' in {Time.FormatDuration(experimentTime)}.");
            }
            finally
            {
                // On every exit path, errors included, the writers are disposed and the reader is
                // recorded as completed, so remaining-size reports drop it.
                _imageWriter?.Dispose();
                _imageWriter = null;
                _imageInputWriter?.Dispose();
                _imageInputWriter = null;

                _completedExperiments.Add(_currentImageInput!);
                _currentImageInput = null;
                _currentFilteredImageInput = null;
                _currentExperimentDirectory = null;
                _currentProcessingSettings = null;
            }
            return null;
        }

        /// <summary>
        /// One indentation unit of the processing log; nesting depth is shown by repeating it.
        /// </summary>
        private const string LogShift = "    ";

        /// <summary>
        /// The share of the experiment's local progress (0 to 100) of one position and settings
        /// profile, split as ProcessPositions splits the progress range. For example, 2 positions
        /// of 2 profiles give 25 each.
        /// </summary>
        private double GetLocalProgressRange(string position)
        {
            // Uses the filtered dataset, the same one ProcessPositions iterates.
            IDatasetSize datasetSize = _currentFilteredImageInput!.DatasetSize;
            return 100.0 / datasetSize.Positions.Count / datasetSize.GetSettingsProfiles(position).Count;
        }

        /// <summary>
        /// Splits progressRange evenly over the time points and runs ProcessPositions for each.
        /// After each time point, Progress is set to that time point's end. For example, 3 time
        /// points in a 12-point range advance it by 4 each.
        /// </summary>
        private string? ProcessTimePoints(double progressRange, Func<int?, string, string, double, string?, string?, string?, string?> action, IDatasetSize datasetSize)
        {
            double baseProgress = Progress;
            for (int timePoint = 1; timePoint <= datasetSize.TimePointCount; timePoint++)
            {
                int timePointLogIndex = AddProcessingLogLine($"{LogShift}{LogShift}Processing time point {timePoint} of {datasetSize.TimePointCount}...");
                long timePointStartTimestamp = Stopwatch.GetTimestamp();
                double timePointProgressRange = progressRange / datasetSize.TimePointCount;
                string? error = ProcessPositions(timePoint, timePointProgressRange, action);
                if (error != null)
                {
                    return error;
                }
                Progress = baseProgress + (timePoint * timePointProgressRange);
                double timePointTime = (double)(Stopwatch.GetTimestamp() - timePointStartTimestamp) / Stopwatch.Frequency;
                ReplaceProcessingLogLine(timePointLogIndex, $"{LogShift}{LogShift}Processed time point {timePoint} in {Time.FormatDuration(timePointTime)}.");
            }
            return null;
        }

        private string? ProcessPositions(int? timePoint, double progressRange, Func<int?, string, string, double, string?, string?, string?, string?> action)
        {
            // Log indentation grows by one level when a time point layer sits above the positions.
            string positionLogShift = timePoint == null ? $"{LogShift}{LogShift}" : $"{LogShift}{LogShift}{LogShift}";

            IImmutableList<string> positions = _currentFilteredImageInput!.DatasetSize.Positions;
            int positionCount = positions.Count;
            // Each position gets an equal part, which its profiles split again. For example, 2
            // positions of 3 profiles in a 12-point range give each callback 2 points.
            double positionProgressRange = progressRange / positionCount;
            for (int iPosition = 0; iPosition < positions.Count; iPosition++)
            {
                string positionState = $"{iPosition + 1}/{positionCount}";
                int positionlogLineIndex = AddProcessingLogLine($"{positionLogShift}Processing position '{positions[iPosition]}' ({positionState})...");
                long positionStartTimestamp = Stopwatch.GetTimestamp();
                string? error = ProcessSettingsProfiles(timePoint, positions[iPosition], positionProgressRange, positionState, action);
                if (error != null)
                {
                    return error;
                }
                double positionTime = (double)(Stopwatch.GetTimestamp() - positionStartTimestamp) / Stopwatch.Frequency;
                ReplaceProcessingLogLine(positionlogLineIndex, $"{positionLogShift}Processed position '{positions[iPosition]}' in {Time.FormatDuration(positionTime)}.");
            }
            return null;
        }

        private string? ProcessSettingsProfiles(int? timePoint, string position, double progressRange, string positionState, Func<int?, string, string, double, string?, string?, string?, string?> action)
        {
            string settingsProfileLogShift = timePoint == null ? $"{LogShift}{LogShift}{LogShift}" : $"{LogShift}{LogShift}{LogShift}{LogShift}";

            IImmutableList<string> settingsProfiles = _currentFilteredImageInput!.DatasetSize.GetSettingsProfiles(position);
            int settingsProfileCount = settingsProfiles.Count;
            double settingsProfileProgressRange = progressRange / settingsProfileCount;
            for (int iSettingsProfile = 0; iSettingsProfile < settingsProfileCount; iSettingsProfile++)
            {
                string settingsProfileState = $"{iSettingsProfile + 1}/{settingsProfileCount}";
                int settingsProfilelogLineIndex = AddProcessingLogLine($"{settingsProfileLogShift}Processing '{settingsProfiles[iSettingsProfile]}' ({settingsProfileState})...");
                long settingsProfileStartTimestamp = Stopwatch.GetTimestamp();
                // Callbacks receive their counters as text such as 2/3. timePointState is null for
                // steps without a time point.
                string? timePointState = timePoint == null ? null : $"{timePoint}/{_currentFilteredImageInput!.DatasetSize.TimePointCount}";
                string? error = action(timePoint, settingsProfiles[iSettingsProfile], position, settingsProfileProgressRange, timePointState, settingsProfileState, positionState);
                if (error != null)
                {
                    return error;
                }
                double settingsProfileTime = (double)(Stopwatch.GetTimestamp() - settingsProfileStartTimestamp) / Stopwatch.Frequency;
                ReplaceProcessingLogLine(settingsProfilelogLineIndex, $"{settingsProfileLogShift}Processed '{settingsProfiles[iSettingsProfile]}' in {Time.FormatDuration(settingsProfileTime)}.");
            }
            return null;
        }

        /// <summary>
        /// Aligns one settings profile at one position for one time point. Views are aligned first,
        /// sharpness then view shift; pairwise tile shifts follow, and then the results are saved.
        /// Progress is split evenly between the enabled substeps. Returns an error message, or a
        /// fixed message when aborted.
        /// </summary>
        private string? RunAlignment(int? timePoint, string settingsProfile, string position, double progressRange, string? timePointState, string? settingsProfileState, string? positionState)
        {
            if (timePoint is null)
            {
                throw new ArgumentNullException(nameof(timePoint), "Time point must be specified for alignment.");
            }

            State = ProcessingControllerState.Aligning(_currentExperimentState, timePointState, settingsProfileState, positionState);

            AlignmentStepSettings alignmentSettings = _currentProcessingSettings!.Alignment;

            // The reference channel comes from the alignment profile with the same name; a profile
            // without one is an error.
            int? referenceChannel = alignmentSettings.SettingsProfiles.FirstOrDefault(s => s.Name == settingsProfile)?.ReferenceChannel;
            if (referenceChannel == null)
            {
                return $"The settings profile '{settingsProfile}' does not have a reference channel set for alignment.";
            }

            AlignmentResultsProvider? alignmentProvider = _currentImageInput!.GetOptionalData("AlignmentResults") as AlignmentResultsProvider;
            if (alignmentProvider == null)
                throw new Exception("The image input does not provide alignment results.");
            
            string? error = alignmentProvider.GetAlignmentResults(settingsProfile, position, out AlignmentResults? alignment);
            if (error != null)
            {
                return "Failed to get alignment results: " + error;
            }

            if (timePoint == 1)
            {
                // Creates a new alignment result because we are at the first time point.
                alignment!.CreateNewResult(alignmentSettings.AlignmentName);
                // Later time points add to the result created here, so time point 1 must be
                // processed before the others for the same profile and position.
                alignment.GetResult(alignmentSettings.AlignmentName).ReferenceChannel = referenceChannel.Value;
            }

            AlignmentResult alignmentResult = alignment!.GetResult(alignmentSettings.AlignmentName);

            int viewCount = _currentImageInput!.DatasetSize.GetViewCount(settingsProfile);
            Vector2I tileCount = _currentImageInput!.DatasetSize.GetTileCount(position, settingsProfile);
            // Views are aligned only when there is more than one view; tiles only when there is
            // more than one tile and they are not contiguous.
            bool alignViews = viewCount > 1;
            bool alignTiles = tileCount != (1, 1) && !_currentImageInput!.DatasetSize.HasContiguousTiles;

            int numberOfSubsteps = 0;
            if (alignViews) numberOfSubsteps++;
            if (alignTiles) numberOfSubsteps++;

            double viewSharpnessProgressRange = 0;
            double viewShiftProgressRange = 0;
            double tileProgressRange = 0;
            // With no substep the ranges stay 0 and only the save below runs. For example, a
            // 10-point range with both substeps gives each 5: views use 0 to 2.5 for sharpness and
            // 2.5 to 5 for shift, and tiles use 5 to 10.
            if (numberOfSubsteps != 0)
            {
                viewSharpnessProgressRange = progressRange / numberOfSubsteps;
                viewShiftProgressRange = progressRange / numberOfSubsteps;
                tileProgressRange = progressRange / numberOfSubsteps;
            }

            string alignmentDirectory = AlignmentResultsUtils.GetAlignmentDirectory(_currentExperimentDirectory!, settingsProfile, position);

            string? debugDirectory = null;

            if (alignViews)
            {
                double progressBase = Progress;

                // The sharpness tasks run to completion, and must finish without error, before the
                // view shift runner is created.
                ViewSharpnessProvider sharpnessTaskProvider = new(_currentImageInput!, alignmentResult, timePoint.Value, settingsProfile, position, referenceChannel.Value, alignmentSettings.ViewAlignment.SharpnessMaxFeatureSize);
                using (TaskRunner sharpnessTaskRunner = new("ViewSharpnessRunner", sharpnessTaskProvider.Tasks, _services!, TaskPriority.Background))
                {
                    sharpnessTaskRunner.Start();
                    // WaitForCompletion returns false after each ProgressRefreshIntervalMS wait
                    // without completion. The loop then checks cancellation and updates Progress
                    // from the ratio of completed tasks.
                    while (!sharpnessTaskRunner.WaitForCompletion(ProgressRefreshIntervalMS, _cancellationTokenSource!.Token))
                    {
                        if (_cancellationTokenSource!.IsCancellationRequested)
                        {
                            return "Processing was aborted.";
                        }
                        Progress = progressBase + (((double)sharpnessTaskRunner.CompletedTaskCount / sharpnessTaskRunner.TaskCount) * (0.5 * viewSharpnessProgressRange));
                    }
                        
                    // A task error ends the alignment with that message, and the shift stage is
                    // not started.
                    if (sharpnessTaskRunner.Error != null)
                    {
                        return "Error while aligning images: " + sharpnessTaskRunner.Error;
                    }
                    
                    ViewShiftProvider taskProvider = new(_currentImageInput!, alignmentResult, alignmentSettings.ViewAlignment, timePoint.Value, settingsProfile, position, referenceChannel.Value, debugDirectory);
                    using TaskRunner taskRunner = new("ViewShiftRunner", taskProvider.Tasks, _services!, TaskPriority.Background);
                    taskRunner.Start();
                    while (!taskRunner.WaitForCompletion(ProgressRefreshIntervalMS, _cancellationTokenSource!.Token))
                    {
                        if (_cancellationTokenSource!.IsCancellationRequested)
                        {
                            return "Processing was aborted.";
                        }
                        Progress = progressBase + 0.5 * viewSharpnessProgressRange + ((double)taskRunner.CompletedTaskCount / taskRunner.TaskCount) * (0.5 * viewShiftProgressRange);
                    }

                    if (taskRunner.Error != null)
                    {
                        return "Error while aligning images: " + taskRunner.Error;
                    }

                    // Sets Progress to the end of view alignment, since the last poll may have
                    // seen fewer completed tasks.
                    Progress = progressBase + 0.5 * viewSharpnessProgressRange + 0.5 * viewShiftProgressRange;
                }
            }

            if (alignTiles)
            {
                double progressBase = Progress;

                PairwiseTileShiftProvider taskProvider = new(_currentImageInput!, alignmentResult, alignmentSettings.TileAlignment, timePoint.Value, settingsProfile, position, referenceChannel.Value, debugDirectory);
                // Cancellation is checked once before the tile runner is created, as well as
                // inside its wait loop.
                if (_cancellationTokenSource!.IsCancellationRequested)
                {
                    return "Processing was aborted.";
                }
                using TaskRunner taskRunner = new("PairwiseTileShiftRunner", taskProvider.Tasks, _services!, TaskPriority.Background);
                taskRunner.Start();
                while (!taskRunner.WaitForCompletion(ProgressRefreshIntervalMS, _cancellationTokenSource!.Token))
                {
                    if (_cancellationTokenSource!.IsCancellationRequested)
                    {
                        return "Processing was aborted.";
                    }
                    Progress = progressBase + ((double)taskRunner.CompletedTaskCount / taskRunner.TaskCount) * tileProgressRange;
                }
                if (taskRunner.Error != null)
                {
                    return "Error while aligning images: " + taskRunner.Error;
                }

                Progress = progressBase + tileProgressRange;
            }

            // Results are saved after every time point, so the results of finished time points are
            // written even if a later time point fails.
            error = AlignmentResultsUtils.SaveAlignmentResults(_services!, _currentExperimentDirectory!, settingsProfile, position, alignment);
            if (error != null)
            {
                return "Failed to save alignment results: " + error;
            }

            return null;
        }

        /// <summary>
        /// Runs once per profile and position after alignment. It optimizes the named alignment
        /// result, saves it, then writes tile positions for every time point into the alignment
        /// directory. A time point argument is rejected.
        /// </summary>
        private string? RunGlobalOptimization(int? t, string settingsProfile, string position, double progressRange, string? timePointState, string? settingsProfileState, string? positionState)
        {
            if (t is not null)
            {
                throw new ArgumentNullException(nameof(t), "Time point must not be specified for global optimization.");
            }

            State = ProcessingControllerState.RunningGlobalOptimization(_currentExperimentState, settingsProfileState, positionState);

            AlignmentResultsProvider? alignmentProvider = _currentImageInput!.GetOptionalData("AlignmentResults") as AlignmentResultsProvider;
            if (alignmentProvider == null)
                throw new Exception("The image input does not provide alignment results.");
            
            int channelCount = _currentImageInput!.DatasetSize.GetChannels(settingsProfile).Count;
            Vector2I tileCount = _currentImageInput!.DatasetSize.GetTileCount(position, settingsProfile);
            int viewCount = _currentImageInput!.DatasetSize.GetViewCount(settingsProfile);

            string alignmentDirectory = AlignmentResultsUtils.GetAlignmentDirectory(_currentExperimentDirectory!, settingsProfile, position);

            string? error = alignmentProvider.GetAlignmentResults(settingsProfile, position, out AlignmentResults? alignment);
            if (error != null)
            {
                return "Failed to get alignment results: " + error;
            }
            AlignmentResult alignmentResult = alignment!.GetResult(_currentProcessingSettings!.Alignment.AlignmentName);

            // Runs synchronously on the processing thread; cancellation is only checked after it
            // returns.
            GlobalOptimizer.Optimize(_currentProcessingSettings.Alignment.GlobalOptimization, _currentImageInput!, alignmentResult, settingsProfile, position);

            if (_cancellationTokenSource!.IsCancellationRequested)
            {
                return "Processing was aborted.";
            }
            error = AlignmentResultsUtils.SaveAlignmentResults(_services!, _currentExperimentDirectory!, settingsProfile, position, alignment);
            if (error != null)
            {
                return "Failed to save alignment results: " + error;
            }

            for (int timePoint = 1; timePoint <= _currentImageInput!.DatasetSize.TimePointCount; timePoint++)
            {
                // Uses the unfiltered reader's view, tile and channel counts for this profile and
                // position.
                error = BigStitcherUtils.WriteBigStitcherTilePositions(alignmentResult, _currentProcessingSettings.Alignment.AlignmentName,
                    timePoint, viewCount, tileCount, channelCount, alignmentDirectory);
                if (error != null)
                {
                    return "Failed to write tile positions for BigStitcher: " + error;
                }
                if (_cancellationTokenSource!.IsCancellationRequested)
                {
                    return "Processing was aborted.";
                }
            }

            return null;
        }

        /// <summary>
        /// Writes optional data into the input experiment for one profile and position. It clears
        /// the existing entries, then for each time point writes the maximum projections and the
        /// selected pyramids, histograms and TIFF offsets. Progress and local input progress are
        /// split by time point and then by substep.
        /// </summary>
        private string? RunInputOptionalDataWriting(int? t, string settingsProfile, string position, double progressRange, string? timePointState, string? settingsProfileState, string? positionState)
        {
            if (t is not null)
            {
                throw new ArgumentNullException(nameof(t), "Time point must not be specified for optional data writing.");
            }

            State = ProcessingControllerState.WritingOptionalData(_currentExperimentState, null, settingsProfileState, positionState);

            if (_currentProcessingSettings!.InputMaxProjection.Enabled)
            {
                // Enabling projections clears pyramids, histograms and offsets under every
                // projection key before they are rewritten.
                ImmutableArray<string>.Builder keysToClear = ImmutableArray.CreateBuilder<string>();
                keysToClear.Add("Pyramids");
                keysToClear.Add("Histograms");
                keysToClear.Add("TiffOffsets");
                foreach (string key in MaxProjectionUtils.MaxProjectionKeys)
                {
                    string? clearError = _imageInputWriter!.Clear(settingsProfile, position, keysToClear.ToImmutable(), key, false);
                    if (clearError != null)
                    {
                        return "Failed to clear existing data for maximum intensity projection '"+ key + "': " + clearError;
                    }
                }
            }

            if (_currentProcessingSettings!.InputOptionalData.Enabled)
            {
                // Only the optional kinds selected for the raw data are cleared; other existing
                // kinds stay.
                ImmutableArray<string>.Builder keysToClear = ImmutableArray.CreateBuilder<string>();
                if (_currentProcessingSettings!.InputOptionalData.Pyramids)
                {
                    keysToClear.Add("Pyramids");
                }
                if (_currentProcessingSettings!.InputOptionalData.Histograms)
                {
                    keysToClear.Add("Histograms");
                }
                if (_currentProcessingSettings!.InputOptionalData.TiffOffsets)
                {
                    keysToClear.Add("TiffOffsets");
                }
                string? clearError = _imageInputWriter!.Clear(settingsProfile, position, keysToClear.ToImmutable(), null, true);
                if (clearError != null)
                {
                    return "Failed to clear existing optional data: " + clearError;
                }
            }

            int maxProjectionStepCount = _currentProcessingSettings!.InputMaxProjection.Enabled ? MaxProjectionUtils.MaxProjectionKeys.Length : 0;
            int optionalDataWritingStepCount = _currentProcessingSettings!.InputOptionalData.Enabled ? 1 : 0;
            // Each projection key counts as one step and the other optional data as one more. For
            // example, with three projection keys and optional data enabled, projections get 3/4
            // of each time point's share.
            int stepCount = maxProjectionStepCount + optionalDataWritingStepCount;
            int timePointCount = _currentImageInput!.DatasetSize.TimePointCount;

            // Uses the unfiltered reader's time points, matching the CheckSettings warning that
            // time point filters are ignored for optional data writing.
            double progressRangeForTimePoints = progressRange / timePointCount;
            // Local progress for the input drive runs from 0 to 100 over the experiment; this
            // position and profile's share is split over time points. For example, one position
            // and profile with 4 time points gives 25 each.
            double localProgressBase = _currentInputOptionalWritingProgress;
            // localProgressBase is read once, so each time point's end value is computed from this
            // start rather than accumulated.
            double localProgressRangeForTimePoint = GetLocalProgressRange(position) / timePointCount;

            double localProgressRangeForMaxProjection = localProgressRangeForTimePoint * maxProjectionStepCount / stepCount;
            double localProgressRangeForOptionalData = localProgressRangeForTimePoint * optionalDataWritingStepCount / stepCount;

            double progressRangeForMaxProjection = progressRangeForTimePoints * maxProjectionStepCount / stepCount;
            double progressRangeForOptionalData = progressRangeForTimePoints * optionalDataWritingStepCount / stepCount;

            for (int timePoint = 1; timePoint <= timePointCount; timePoint++)
            {
                double timePointProgress = Progress;

                int timePointLogIndex = AddProcessingLogLine($"{LogShift}{LogShift}{LogShift}{LogShift}Processing time point {timePoint} of {timePointCount}...");
                long timePointStartTimestamp = Stopwatch.GetTimestamp();

                timePointState = $"{timePoint}/{timePointCount}";
                State = ProcessingControllerState.WritingOptionalData(_currentExperimentState, timePointState, settingsProfileState, positionState);

                if (_currentProcessingSettings!.InputMaxProjection.Enabled)
                {
                    string? error = RunInputMaxProjectionWriting(timePoint, settingsProfile, position, progressRangeForMaxProjection, localProgressRangeForMaxProjection);
                    if (error != null)
                    {
                        return error;
                    }
                }

                if (_currentProcessingSettings!.InputOptionalData.Enabled)
                {
                    string? error = RunOtherInputOptionalDataWriting(timePoint, settingsProfile, position, progressRangeForOptionalData, localProgressRangeForOptionalData);
                    if (error != null)
                    {
                        return error;
                    }
                }
                // Sets both progress values to the end of this time point, whatever the last
                // polled ratios were.
                Progress = timePointProgress + progressRangeForTimePoints;
                _currentInputOptionalWritingProgress = localProgressBase + timePoint * localProgressRangeForTimePoint;
                double timePointTime = (double)(Stopwatch.GetTimestamp() - timePointStartTimestamp) / Stopwatch.Frequency;
                ReplaceProcessingLogLine(timePointLogIndex, $"{LogShift}{LogShift}{LogShift}{LogShift}Processed time point {timePoint} in {Time.FormatDuration(timePointTime)}.");
            }
            return null;
        }

        /// <summary>
        /// Writes every projection of one time point through the input writer, each key as its own
        /// TaskRunner pass with an equal share of both progress ranges. Projections are saved with
        /// pyramids, histograms and TIFF offsets.
        /// </summary>
        private string? RunInputMaxProjectionWriting(int timePoint, string settingsProfile, string position, double progressRange, double localProgressRange)
        {
            int maxProjectionLogIndex = AddProcessingLogLine($"{LogShift}{LogShift}{LogShift}{LogShift}{LogShift}Writing maximum intensity projections...");
            long maxProjectionStartTimestamp = Stopwatch.GetTimestamp();

            IImmutableDictionary<string, IImageProvider> maxProjectionProviders = GetMaxProjectionProviders(settingsProfile, position, _currentImageInput!);
            ImmutableArray<string>.Builder keysToSave = ImmutableArray.CreateBuilder<string>();
            keysToSave.Add("Pyramids");
            keysToSave.Add("Histograms");
            keysToSave.Add("TiffOffsets");

            double localProgressRangeForMaxProjectionType = localProgressRange / MaxProjectionUtils.MaxProjectionKeys.Length;
            double progressRangeForMaxProjectionType = progressRange / MaxProjectionUtils.MaxProjectionKeys.Length;
            foreach (string maxProjectionKey in MaxProjectionUtils.MaxProjectionKeys)
            {
                double maxProjectionProgressBase = Progress;
                double localMaxProjectionProgressBase = _currentInputOptionalWritingProgress;

                IImageProvider maxProjectionProvider = maxProjectionProviders[maxProjectionKey];
                IImmutableList<int> availableChannels = GetAvailableChannels(maxProjectionProvider, timePoint, settingsProfile, position);
                // InitializeWriting prepares the writer's Tasks, so it must run before the runner
                // below is created. The key selects the projection entry being written.
                string? error = _imageInputWriter!.InitializeWriting(maxProjectionProvider, timePoint, settingsProfile, position, availableChannels, keysToSave.ToImmutable(), maxProjectionKey, false);
                if (error != null)
                {
                    return "Failed to initialize writing for maximum intensity projection '" + maxProjectionKey + "': " + error;
                }

                using (TaskRunner taskRunner = new("Max projection saver for " + maxProjectionKey, _imageInputWriter!.Tasks, _services!, TaskPriority.Background))
                {
                    taskRunner.Start();
                    while (!taskRunner.WaitForCompletion(ProgressRefreshIntervalMS, _cancellationTokenSource!.Token))
                    {
                        if (_cancellationTokenSource!.IsCancellationRequested)
                        {
                            return "Processing was aborted.";
                        }
                        double ratio = (double)taskRunner.CompletedTaskCount / taskRunner.TaskCount;
                        Progress = maxProjectionProgressBase + (ratio * progressRangeForMaxProjectionType);
                        _currentInputOptionalWritingProgress = localMaxProjectionProgressBase + (ratio * localProgressRangeForMaxProjectionType);
                    }

                    if (taskRunner.Error != null)
                    {
                        return "Error while writing maximum intensity projections: " + taskRunner.Error;
                    }

                    Progress = maxProjectionProgressBase + progressRangeForMaxProjectionType;
                    _currentInputOptionalWritingProgress = localMaxProjectionProgressBase + localProgressRangeForMaxProjectionType;
                }
            }

            double maxProjectionTime = (double)(Stopwatch.GetTimestamp() - maxProjectionStartTimestamp) / Stopwatch.Frequency;
            ReplaceProcessingLogLine(maxProjectionLogIndex, $"{LogShift}{LogShift}{LogShift}{LogShift}{LogShift}Maximum intensity projections computed and written in {Time.FormatDuration(maxProjectionTime)}.");
            return null;
        }

        /// <summary>
        /// Writes the chosen optional data for one time point of the raw input, wrapping the input
        /// in a pyramid provider when pyramids are selected.
        /// </summary>
        private string? RunOtherInputOptionalDataWriting(int timePoint, string settingsProfile, string position, double progressRange, double localProgressRange)
        {
            int optionalDataLogIndex = AddProcessingLogLine($"{LogShift}{LogShift}{LogShift}{LogShift}{LogShift}Writing optional data...");
            long optionalDataStartTimestamp = Stopwatch.GetTimestamp();

            double optionalDataProgressBase = Progress;
            double localOptionalDataProgressBase = _currentInputOptionalWritingProgress;

            IImageProvider provider = _currentImageInput!; // Not a max projection.
            if (_currentProcessingSettings!.InputOptionalData.Pyramids)
            {
                // We use the pyramid settings of the max projection key.
                ImageMetadata inputMetadata = GetFirstTileMetadata(provider, settingsProfile, position);
                // The pyramid level count uses the same level factor as the max projections, so
                // input pyramids and projection pyramids share their levels.
                int levelCount = PyramidUtils.Get2DPyramidLevelCount(new Vector2I(inputMetadata.ImageSize.TotalWidth, inputMetadata.ImageSize.TotalHeight), MaxProjectionPyramid2DLevelFactor);
                // The wrapper assigns that level count only to this profile and position.
                provider = new Pyramid2DImageProviderWrapper(provider, ImmutableDictionary<(string, string), int>.Empty.Add((settingsProfile, position), levelCount));
            }

            ImmutableArray<string>.Builder keysToSave = ImmutableArray.CreateBuilder<string>();
            if (_currentProcessingSettings!.InputOptionalData.Pyramids)
            {
                keysToSave.Add("Pyramids");
            }
            if (_currentProcessingSettings!.InputOptionalData.Histograms)
            {
                keysToSave.Add("Histograms");
            }
            if (_currentProcessingSettings!.InputOptionalData.TiffOffsets)
            {
                keysToSave.Add("TiffOffsets");
            }

            // Only the channels available in the first tile are written; see GetAvailableChannels.
            IImmutableList<int> availableChannels = GetAvailableChannels(provider, timePoint, settingsProfile, position);
            string? error = _imageInputWriter!.InitializeWriting(provider, timePoint, settingsProfile, position, availableChannels, keysToSave.ToImmutable(), null, true);
            if (error != null)
            {
                return "Failed to initialize writing optional data: " + error;
            }

            using (TaskRunner taskRunner = new("Optional data saver", _imageInputWriter!.Tasks, _services!, TaskPriority.Background))
            {
                taskRunner.Start();
                while (!taskRunner.WaitForCompletion(ProgressRefreshIntervalMS, _cancellationTokenSource!.Token))
                {
                    if (_cancellationTokenSource!.IsCancellationRequested)
                    {
                        return "Processing was aborted.";
                    }
                    double ratio = (double)taskRunner.CompletedTaskCount / taskRunner.TaskCount;
                    Progress = optionalDataProgressBase + (ratio * progressRange);
                    _currentInputOptionalWritingProgress = localOptionalDataProgressBase + (ratio * localProgressRange);
                }

                if (taskRunner.Error != null)
                {
                    return "Error while writing optional data: " + taskRunner.Error;
                }

                Progress = optionalDataProgressBase + progressRange;
                _currentInputOptionalWritingProgress = localOptionalDataProgressBase + localProgressRange;
                double optionalDataTime = (double)(Stopwatch.GetTimestamp() - optionalDataStartTimestamp) / Stopwatch.Frequency;
                ReplaceProcessingLogLine(optionalDataLogIndex, $"{LogShift}{LogShift}{LogShift}{LogShift}{LogShift}Optional data computed and written in {Time.FormatDuration(optionalDataTime)}.");
                return null;
            }
        }

        /// <summary>
        /// Writes the output for one profile and position. It iterates the time points of the
        /// writing chain, which can be fewer than the input's after the time point filter.
        /// </summary>
        private string? RunWriting(int? t, string settingsProfile, string position, double progressRange, string? timePointState, string? settingsProfileState, string? positionState)
        {
            if (t is not null)
            {
                throw new ArgumentNullException(nameof(t), "Time point must not be specified for writing.");
            }

            // The chain is rebuilt for each profile and position, because the input step, fused
            // size and tile sizes are chosen for that pair.
            IImageProvider imageProviderForWriting = GetImageProviderForWriting(settingsProfile, position, _currentImageInput!, _currentProcessingSettings!, _imageWriter!);
            double progressRangeForTimePoints = progressRange / imageProviderForWriting.DatasetSize.TimePointCount;
            double localProgressRangeForTimePoints = GetLocalProgressRange(position) / imageProviderForWriting.DatasetSize.TimePointCount;
            for (int timePoint = 1; timePoint <= imageProviderForWriting.DatasetSize.TimePointCount; timePoint++)
            {
                double timePointProgress = Progress;
                double localTimePointProgress = _currentWritingProgress;

                int timePointLogIndex = AddProcessingLogLine($"{LogShift}{LogShift}{LogShift}{LogShift}Processing time point {timePoint} of {imageProviderForWriting.DatasetSize.TimePointCount}...");
                long timePointStartTimestamp = Stopwatch.GetTimestamp();

                timePointState = $"{timePoint}/{imageProviderForWriting.DatasetSize.TimePointCount}";
                State = ProcessingControllerState.Writing(_currentExperimentState, timePointState, settingsProfileState, positionState);

                // Histograms and TIFF offsets are always saved for the output; pyramids only when
                // requested, matching the wrapper added by GetImageProviderForWriting.
                ImmutableArray<string>.Builder keysToSave = ImmutableArray.CreateBuilder<string>();
                if (_currentProcessingSettings!.Output.SavePyramid)
                {
                    keysToSave.Add("Pyramids");
                }
                keysToSave.Add("Histograms");
                keysToSave.Add("TiffOffsets");

                IImmutableList<int> availableChannels = GetAvailableChannels(imageProviderForWriting, timePoint, settingsProfile, position);
                string? error = _imageWriter!.InitializeWriting(imageProviderForWriting, timePoint, settingsProfile, position, availableChannels, keysToSave.ToImmutable(), null, false);
                if (error != null)
                {
                    return "Failed to initialize writing image writer: " + error;
                }

                using (TaskRunner taskRunner = new("ImageWriter", _imageWriter!.Tasks, _services!, TaskPriority.Background))
                {
                    taskRunner.Start();
                    while (!taskRunner.WaitForCompletion(ProgressRefreshIntervalMS, _cancellationTokenSource!.Token))
                    {
                        if (_cancellationTokenSource!.IsCancellationRequested)
                        {
                            return "Processing was aborted.";
                        }
                        var ratio = (double)taskRunner.CompletedTaskCount / taskRunner.TaskCount;
                        Progress = timePointProgress + (ratio * progressRangeForTimePoints);
                        _currentWritingProgress = localTimePointProgress + (ratio * localProgressRangeForTimePoints);
                    }

                    if (taskRunner.Error != null)
                    {
                        return "Error while writing images: " + taskRunner.Error;
                    }

                    Progress = timePointProgress + progressRangeForTimePoints;
                    // Local output progress reaches 100 after the last time point of the last
                    // profile and position, which the remaining-size calculation scales against.
                    _currentWritingProgress = localTimePointProgress + localProgressRangeForTimePoints;
                    double timePointTime = (double)(Stopwatch.GetTimestamp() - timePointStartTimestamp) / Stopwatch.Frequency;
                    ReplaceProcessingLogLine(timePointLogIndex, $"{LogShift}{LogShift}{LogShift}{LogShift}Processed time point {timePoint} in {Time.FormatDuration(timePointTime)}.");
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the settings as ProcessingSettings.json in the given directory and returns the
        /// settings manager's error, or null.
        /// </summary>
        private string? SaveUserSettings(ProcessingUserSettings processingSettings, string directory)
        {
            lock (ObjectLock)
            {
                string processingSettingsPath = Path.Combine(directory, ProcessingSettingsName);
                string? error = _services!.SettingsManager.SaveSettings(processingSettingsPath, processingSettings, false);
                if (error != null)
                {
                    return error;
                }
            }
            return null;
        }

        /// <summary>
        /// Clones each experiment's settings into _activeExperimentsInfo, ordered by
        /// _experimentsOrder, so edits made during the run do not affect it. Throws if a run is
        /// already frozen or an experiment is not registered.
        /// </summary>
        private void FreezeUserSettings(HashSet<IImageReader> experimentsToFreeze)
        {
            lock(ObjectLock)
            {
                if (_activeExperimentsInfo.Count != 0)
                    throw new InvalidOperationException("User settings are already frozen.");
                foreach (IImageReader experiment in experimentsToFreeze.OrderBy(e => _experimentsOrder.GetValueOrDefault(e)).ToList()) // Ensure deterministic order.
                {
                    ExperimentInfo? info = _experimentsInfo.GetValueOrDefault(experiment);
                    if (info == null)
                        throw new InvalidOperationException("The experiment is not registered.");
                    ProcessingUserSettings clone = (ProcessingUserSettings)info.ProcessingSettings.Clone();
                    clone.SetOwner(this); // We use this to track changes of the settings.
                    // The with expression keeps the directory and swaps in the clone.
                    _activeExperimentsInfo.Add((experiment, info with { ProcessingSettings = clone }));
                }
            }
        }

        /// <summary>
        /// Releases ownership of the clones and empties the active list. HasPendingChanges then
        /// returns false, and the estimators use the live settings again.
        /// </summary>
        private void UnfreezeUserSettings()
        {
            lock (ObjectLock)
            {
                foreach ((IImageReader _, ExperimentInfo info) in _activeExperimentsInfo)
                {
                    info.ProcessingSettings.SetOwner(null);
                }
                _activeExperimentsInfo.Clear();
            }
        }

        /// <summary>
        /// Validates settings before a run or a preview and returns an error message or null. For a
        /// real run it requires some output, warns about ignored filters and asks before
        /// overwriting. In preview all step flags are forced false, so only the profile and fusion
        /// checks apply.
        /// </summary>
        private string? CheckSettings(IImageReader imageInput, ProcessingUserSettings settings, bool isPreview)
        {
            bool writeOptionalData = NeedOptionalDataWriting(settings) && !isPreview;
            bool needAlignment = NeedAlignment(settings) && !isPreview;
            bool needWriting = NeedWriting(settings) && !isPreview;

            if (!isPreview && !writeOptionalData && !needAlignment && !needWriting)
            {
                return "The selected steps do not produce any output.";
            }

            IImmutableList<InputStepSettingsProfile> inputProfiles = settings.Input.SettingsProfiles;
            if (inputProfiles is null || inputProfiles.Count == 0)
            {
                return "No settings profiles are defined in the input step settings.";
            }

            IImageProvider filteredImageInput = ApplyInputStep(imageInput, settings.Input);
            // The input step changes the data when it drops time points or when any profile
            // filters channels; position filters are not considered here.
            bool inputStepWithChangedOutput = imageInput.DatasetSize.TimePointCount != filteredImageInput.DatasetSize.TimePointCount ||
                settings.Input.SettingsProfiles.Any(settingsProfile => !settingsProfile.ChannelsAll);

            List<string> alreadyExistingObjects = [];
            if (needAlignment)
            {
                // The search stops at the first profile and position that already hold a result
                // with this alignment name.
                bool existAlignmentResults = false;

                AlignmentResultsProvider? alignmentProvider = imageInput.GetOptionalData("AlignmentResults") as AlignmentResultsProvider;
                if (alignmentProvider == null)
                    throw new Exception("The image input does not provide alignment results.");
                
                foreach (string position in filteredImageInput.DatasetSize.Positions)
                {
                    if (existAlignmentResults) break;
                    foreach (string settingsProfile in filteredImageInput.DatasetSize.GetSettingsProfiles(position))
                    {
                        if (existAlignmentResults) break;
                        string? error = alignmentProvider.GetAlignmentResults(settingsProfile, position, out AlignmentResults? alignmentResults);
                        if (error != null)
                        {
                            return "Failed to get alignment results: " + error;
                        }
                        if (alignmentResults!.ResultNames.Contains(settings.Alignment.AlignmentName))
                        {
                            existAlignmentResults = true;
                        }
                    }
                }
                if (existAlignmentResults)
                {
                    alreadyExistingObjects.Add("alignment results");
                }
            }
            if (inputStepWithChangedOutput) // We do not check for need writing here because we create a new experiment for the writing.
            {
                // Names only the enabled steps that ignore the filter, alignment and optional data
                // writing.
                string? ignoredFilterSteps =
                    needAlignment && writeOptionalData ? "alignment and optional data writing" :
                    needAlignment ? "alignment" :
                    writeOptionalData ? "optional data writing" :
                    null;
                if (ignoredFilterSteps != null)
                {
                    _services!.PromptService.ShowWarning("Filtering by time points or channels is not supported when running " + ignoredFilterSteps + ". The filter will be ignored.");
                }
            }

            if (writeOptionalData)
            {
                if (settings.InputMaxProjection.Enabled)
                {
                    bool existMaxProjections = false;
                    foreach (string key in MaxProjectionUtils.MaxProjectionKeys)
                    {
                        // A projection counts as existing when its provider already lists any
                        // filtered position with that profile.
                        IImageProvider? maxProjectionProvider = imageInput.GetOptionalData(key) as IImageProvider;
                        if (maxProjectionProvider != null)
                        {
                            foreach (string position in filteredImageInput.DatasetSize.Positions)
                            {
                                if (existMaxProjections) break;
                                foreach (string settingsProfile in filteredImageInput.DatasetSize.GetSettingsProfiles(position))
                                {
                                    if (existMaxProjections) break;
                                    if (maxProjectionProvider.DatasetSize.Positions.Contains(position) && maxProjectionProvider.DatasetSize.GetSettingsProfiles(position).Contains(settingsProfile))
                                    {
                                        existMaxProjections = true;
                                    }
                                }
                            }
                        }
                    }
                    if (existMaxProjections)
                    {
                        alreadyExistingObjects.Add("maximum intensity projections");
                    }
                }
                if (settings.InputOptionalData.Enabled && settings.InputOptionalData.Pyramids)
                {
                    IPyramidProvider? pyramidProvider = imageInput.GetOptionalData("Pyramids") as IPyramidProvider;
                    // Pyramids count as present only when a level 1 provider exists and some
                    // filtered profile and position has more than one level.
                    if (pyramidProvider?.GetLevelProvider(1) != null)
                    {
                        bool existPyramids = false;
                        foreach (string position in filteredImageInput.DatasetSize.Positions)
                        {
                            if (existPyramids) break;
                            foreach (string settingsProfile in filteredImageInput.DatasetSize.GetSettingsProfiles(position))
                            {
                                if (existPyramids) break;
                                if (pyramidProvider.GetLevelCount(settingsProfile, position) > 1)
                                {
                                    existPyramids = true;
                                }
                            }
                        }
                        if (existPyramids)
                        {
                            alreadyExistingObjects.Add("pyramids");
                        }
                    }
                }
            }

            // A declined question returns an abort message before anything is written.
            if (alreadyExistingObjects.Count != 0 &&
                !_services!.PromptService.AskYesNoQuestion("The following objects already exist and will be overwritten: " + string.Join(", ", alreadyExistingObjects) +
                    ". Do you want to continue?"))
            {
                return "Processing was aborted.";
            }

            bool shadingCorrection = settings.ShadingCorrection.Enabled;
            bool fusion = settings.Fusion.Enabled;
            if (fusion)
            {
                string? sourceAlignmentName = settings.Fusion.SourceAlignment;
                if (sourceAlignmentName != null)
                {
                    // The source alignment is checked in previews, and in runs whose own alignment
                    // name differs from it.
                    if (isPreview || settings.Alignment.AlignmentName != sourceAlignmentName)
                    {
                        AlignmentResultsProvider? alignmentProvider = imageInput.GetOptionalData("AlignmentResults") as AlignmentResultsProvider;
                        if (alignmentProvider == null)
                            throw new Exception("The image input does not provide alignment results.");
                        foreach (string position in filteredImageInput.DatasetSize.Positions)
                        {
                            foreach (string settingsProfile in filteredImageInput.DatasetSize.GetSettingsProfiles(position))
                            {
                                string? error = alignmentProvider.GetAlignmentResults(settingsProfile, position, out AlignmentResults? alignmentResults);
                                if (error != null)
                                {
                                    return "Failed to get alignment results: " + error;
                                }
                                AlignmentResult? fallbackAlignment = alignmentResults!.GetResult(sourceAlignmentName);
                                if (fallbackAlignment == null)
                                {
                                    return $"The fusion source alignment '{sourceAlignmentName}' does not exist for the settings profile '{settingsProfile}' at position '{position}'. Run the alignment step first.";
                                }
                                int viewCount = filteredImageInput.DatasetSize.GetViewCount(settingsProfile);
                                for (int timePoint = 1; timePoint <= filteredImageInput.DatasetSize.TimePointCount; timePoint++)
                                {
                                    // Check whether the source alignment has the necessary data.
                                    for (int view = 1; view <= viewCount; view++)
                                    {
                                        // Every view of every filtered time point needs tile
                                        // positions in the source alignment.
                                        if(fallbackAlignment.GetTilePositions(timePoint, view) == null)
                                        {
                                            return $"The fusion source alignment '{sourceAlignmentName}' does not contain tile positions for the settings profile '{settingsProfile}' at position '{position}' for time point {timePoint} and view {view}. Run the alignment step first.";
                                        }
                                    }
                                    // With exactly two views, a view switch Z position is also
                                    // required for each time point.
                                    if (viewCount == 2 && fallbackAlignment.GetViewSwitchZ(timePoint) == null)
                                    {
                                        return $"The fusion source alignment '{sourceAlignmentName}' does not contain switching Z position for the settings profile '{settingsProfile}' at position '{position}' for time point {timePoint}. Run the alignment step first.";
                                    }
                                }
                            }
                        }
                    }
                }
                // Fusion of contiguous-tile data is only allowed for positions with a single tile.
                if (imageInput.DatasetSize.HasContiguousTiles)
                {
                    foreach (string position in filteredImageInput.DatasetSize.Positions)
                    {
                        foreach (string settingsProfile in filteredImageInput.DatasetSize.GetSettingsProfiles(position))
                        {
                            if (filteredImageInput.DatasetSize.GetTileCount(position, settingsProfile) != (1, 1))
                            {
                                return $"The fusion cannot be applied to the position '{position}' with the settings profile '{settingsProfile}' because it contains multiple contiguous tiles.";
                            }
                        }
                    }
                }
            }
            bool deblur = NeedDeblur(settings);
            bool crop = settings.Crop.Enabled;
            bool downsample = settings.Downsample.Enabled;
            // Shading correction, fusion, deblur, crop and downsample only shape the output, so
            // without the output step the user has to confirm.
            if (!needWriting && !isPreview && (shadingCorrection || fusion || deblur || crop || downsample))
            {
                if (!_services!.PromptService.AskYesNoQuestion("No output step is selected, but some processing steps are enabled that will not have any effect. Do you want to continue?"))
                {
                    return "Processing was aborted.";
                }
            }

            return null;
        }

        private bool NeedOptionalDataWriting(ProcessingUserSettings processingSettings)
        {
            return processingSettings.InputMaxProjection.Enabled || processingSettings.InputOptionalData.Enabled;
        }

        private static bool NeedAlignment(ProcessingUserSettings processingSettings)
        {
            return processingSettings.Alignment.Enabled == true;
        }

        private static bool NeedWriting(ProcessingUserSettings processingSettings)
        {
            return processingSettings.Output.Enabled;
        }

        const int FusionTileSize = 512;
        const int DeblurTileSize = 2048;

        /// <summary>
        /// Deblur runs only when it is enabled and the Deblur permission is granted; otherwise
        /// previews and writing leave the step out.
        /// </summary>
        private bool NeedDeblur(ProcessingUserSettings processingSettings)
        {
            bool hasDeblurPermission = _services!.PermissionManager.HasPermission("Deblur");
            return processingSettings.ICCDeblur.Enabled == true && hasDeblurPermission;
        }

        /// <summary>
        /// Collects the indexes of available channels from the first tile's metadata at the given
        /// time point; for example, flags true, false, true give 0 and 2.
        /// </summary>
        private static IImmutableList<int> GetAvailableChannels(IImageProvider imageInput, int timePoint, string settingsProfile, string position)
        {
            Vector2I firstTile = imageInput.DatasetSize.GetTileIds(position, settingsProfile)[0];
            DatasetPosition filePosition = new(timePoint, settingsProfile, position, firstTile, 1, 1, null);
            ImageMetadata firstTileMetadata = imageInput.GetImageMetadata(filePosition);
            ImmutableArray<int>.Builder availableChannelsBuilder = ImmutableArray.CreateBuilder<int>();
            for (int channel = 0; channel < firstTileMetadata.ImageSize.Channels; channel++)
            {
                if (firstTileMetadata.IsChannelAvailable[channel])
                {
                    availableChannelsBuilder.Add(channel);
                }
            }
            return availableChannelsBuilder.ToImmutable();
        }

        /// <summary>
        /// Builds the output chain for one profile and position: the input step restricted to that
        /// pair, shading correction, fusion, deblur, crop and downsample, then optional retiling
        /// and a 2D pyramid wrapper. RunWriting writes this chain, and the size estimate measures
        /// it.
        /// </summary>
        private IImageProvider GetImageProviderForWriting(
            string settingsProfile,
            string position,
            IImageProvider imageInput,
            ProcessingUserSettings processingSettings,
            IImageWriter imageWriter)
        {
            IImageProvider imageProviderForWriting = imageInput;

            imageProviderForWriting = ApplyInputStep(imageProviderForWriting, processingSettings.Input, settingsProfile, position);

            if (processingSettings.ShadingCorrection.Enabled)
                imageProviderForWriting = new ShadingCorrectedImageProvider(imageProviderForWriting, processingSettings.ShadingCorrection);

            if (processingSettings.Fusion.Enabled)
            {
                FusionStepSettings fusionSettings = processingSettings.Fusion;
                Vector3I fusedImageSize = FusedImageProvider.GetImageSize(imageProviderForWriting, fusionSettings.SourceAlignment, settingsProfile, position);
                ImageMetadata firstImageMetadata = GetFirstTileMetadata(imageProviderForWriting, settingsProfile, position);
                int tileSize;
                // A single-tile input fuses into one tile as large as its longer side; for
                // example, 1000 by 800 gives 1000. Otherwise the writer's suggested tile size for
                // the fused volume is used, FusionTileSize when it has none, and DeblurTileSize
                // when ICCDeblur is enabled in the settings.
                if (firstImageMetadata.ImageSize.Tiles == (1, 1))
                {
                    tileSize = Math.Max(firstImageMetadata.ImageSize.Width, firstImageMetadata.ImageSize.Height);
                }
                else
                {
                    tileSize = imageWriter.GetTileSize(fusedImageSize, firstImageMetadata.ImageSize.BytesPerPixel, firstImageMetadata.ImageSize.Tiles != (1, 1)) ?? FusionTileSize;
                    if (processingSettings.ICCDeblur.Enabled)
                    {
                        tileSize = DeblurTileSize;
                    }
                }
                imageProviderForWriting = new FusedImageProvider(fusionSettings, imageProviderForWriting, tileSize);
            }

            if (NeedDeblur(processingSettings))
            {
                if (imageInput.DatasetSize.HasContiguousTiles) // To avoid running the Deblur step on an image containing contiguous tiles, which would results in a exeption.
                {
                    imageProviderForWriting = new RetiledImageProvider(imageProviderForWriting, DeblurTileSize); // Improves multi-thread utilization.
                }
                imageProviderForWriting = new ICCDeblurImageProvider(imageProviderForWriting, processingSettings.ICCDeblur, 1);
            }

            if (processingSettings.Crop.Enabled)
                imageProviderForWriting = new CroppedImageProvider(imageProviderForWriting, processingSettings.Crop);

            if (processingSettings.Downsample.Enabled)
                imageProviderForWriting = new DownsampledImageProvider(imageProviderForWriting, processingSettings.Downsample);

            // Final retiling is decided from the metadata after all steps. Only contiguous-tile or
            // single-tile results are retiled, and only when the writer suggests a tile size for
            // the total volume.
            ImageMetadata? metadataAfterAllSteps = GetFirstTileMetadata(imageProviderForWriting, settingsProfile, position);
            int? retiledTileSize = null;
            if (metadataAfterAllSteps.HasContiguousTiles || metadataAfterAllSteps.ImageSize.Tiles == (1, 1))
            {
                retiledTileSize = imageWriter.GetTileSize(metadataAfterAllSteps.ImageSize.TotalVolume, metadataAfterAllSteps.ImageSize.BytesPerPixel,
                    metadataAfterAllSteps.ImageSize.Tiles != (1, 1));
            }
            if (retiledTileSize != null)
            {
                imageProviderForWriting = new RetiledImageProvider(imageProviderForWriting, retiledTileSize.Value);
            }

            if (processingSettings.Output.SavePyramid)
            {
                // Output pyramids use a level factor of 2, the same value as
                // MaxProjectionPyramid2DLevelFactor, and the count is derived from the final total
                // width and height.
                int levelCount = PyramidUtils.Get2DPyramidLevelCount(new Vector2I(metadataAfterAllSteps.ImageSize.TotalWidth, metadataAfterAllSteps.ImageSize.TotalHeight), PyramidUtils.Pyramid2DDefaultLevelFactor);
                imageProviderForWriting = new Pyramid2DImageProviderWrapper(imageProviderForWriting, ImmutableDictionary<(string, string), int>.Empty.Add((settingsProfile, position), levelCount));
            }

            return imageProviderForWriting;
        }

        private const int MaxProjectionPyramid2DLevelFactor = 2; // The first level has the same spatial sampling than a raw image.

        /// <summary>
        /// Builds one provider per projection key from the given input. Each is wrapped in a 2D
        /// pyramid with the same level count for this profile and position, and an unknown key
        /// throws.
        /// </summary>
        private static IImmutableDictionary<string, IImageProvider> GetMaxProjectionProviders(string settingsProfile, string position, IImageProvider imageInput)
        {
            ImmutableDictionary<string, IImageProvider>.Builder imageProviders = ImmutableDictionary.CreateBuilder<string, IImageProvider>();
            foreach (string key in MaxProjectionUtils.MaxProjectionKeys)
            {
                // MaxX projects onto the ZY plane, MaxY onto the XZ plane, and MaxZ through
                // MaxProjZProvider.
                IImageProvider imageProvider = key switch
                {
                    "MaxX" => new MaxProjXYProvider(imageInput, ImagePlaneType.ZY),
                    "MaxY" => new MaxProjXYProvider(imageInput, ImagePlaneType.XZ),
                    "MaxZ" => new MaxProjZProvider(imageInput),
                    _ => throw new Exception("Invalid maximum intensity projection key: " + key),
                };
                // Every projection key gets the pyramid level count derived from the input's full
                // XY size, with a level factor of MaxProjectionPyramid2DLevelFactor.
                ImageMetadata firstImageMetadata = GetFirstTileMetadata(imageInput, settingsProfile, position);
                int levelCount = PyramidUtils.Get2DPyramidLevelCount(
                    new Vector2I(firstImageMetadata.ImageSize.TotalWidth, firstImageMetadata.ImageSize.TotalHeight), MaxProjectionPyramid2DLevelFactor);
                imageProvider = new Pyramid2DImageProviderWrapper(imageProvider, ImmutableDictionary<(string, string), int>.Empty.Add((settingsProfile, position), levelCount));
                imageProviders[key] = imageProvider;
            }
            return imageProviders.ToImmutable();
        }

        /// <summary>
        /// Reads the metadata of the first listed tile for the given profile and position, at time
        /// point 1 unless another is given. Callers treat it as representative of the whole
        /// position.
        /// </summary>
        private static ImageMetadata GetFirstTileMetadata(IImageProvider provider, string settingsProfile, string position, int timePoint = 1)
        {
            Vector2I firstTile = provider.DatasetSize.GetTileIds(position, settingsProfile)[0];
            return provider.GetImageMetadata(new DatasetPosition(timePoint, settingsProfile, position, firstTile, 1, 1, null));
        }

        private void WaitForAllTimePoints()
        {
        }

        /// <summary>
        /// Appends a line and returns its index for a later ReplaceProcessingLogLine, so a step can
        /// show a pending line and then overwrite it with its duration.
        /// </summary>
        private int AddProcessingLogLine(string line)
        {
            int index;
            lock (ObjectLock)
            {
                _processingLog.Add(line);
                ProcessingLogVersion++;
                index = _processingLog.Count - 1;
            }
            return index;
        }

        /// <summary>
        /// Overwrites a line in place; an index outside the current log throws.
        /// </summary>
        private void ReplaceProcessingLogLine(int index, string line)
        {
            lock (ObjectLock)
            {
                if (index < 0 || index >= _processingLog.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(index), "Index is out of range of the processing log.");
                }
                _processingLog[index] = line;
                ProcessingLogVersion++;
            }
        }

        /// <summary>
        /// True for the five modes ComputePreviewImageProvider handles; that method throws for any
        /// other mode.
        /// </summary>
        public static bool IsProcessingPreviewMode(PreviewMode previewMode)
        {
            return previewMode switch
            {
                PreviewMode.ShadingCorrection or
                PreviewMode.Fusion or
                PreviewMode.ICCDeblur or
                PreviewMode.Crop or
                PreviewMode.Downsample => true,
                _ => false,
            };
        }

        /// <summary>
        /// Wraps the provider in a FilteredImageProvider built from the input settings. The time
        /// range is null when both ends are unset; otherwise a missing start becomes 1 and a
        /// missing end the last time point, so start 3 with no end on 10 time points gives 3 to 10.
        /// Passing a profile and position restricts the view to that pair, and a position requires
        /// a profile.
        /// </summary>
        private static IImageProvider ApplyInputStep(IImageProvider inputProvider, InputStepSettings settings, string? settingsProfile = null, string? position = null)
        {
            (int startTimePoint, int endTimePoint)? timePointRange = (settings.StartTimePoint is null && settings.EndTimePoint is null) ?
                null : ((settings.StartTimePoint ?? 1), settings.EndTimePoint ?? inputProvider.DatasetSize.TimePointCount);

            // All profiles named in the input settings, or only the given one.
            var settingsProfiles = settings.SettingsProfiles
                .Select(sp => sp.Name)
                .ToImmutableHashSet();
            if (settingsProfile != null)
                settingsProfiles = [settingsProfile];

            // Position filters exist only for profiles that do not take all positions. A given
            // position replaces them with a single entry for the given profile.
            var settingsProfilePositionsFilter = settings.SettingsProfiles
                .Where(sp => !sp.PositionsAll)
                .ToImmutableDictionary(
                    sp => sp.Name,
                    sp => (IImmutableSet<string>)sp.Positions.ToImmutableHashSet());
            if (position != null)
                settingsProfilePositionsFilter = ImmutableDictionary<string, IImmutableSet<string>>.Empty.Add(settingsProfile!, ImmutableHashSet.Create(position));

            // Channel filters likewise exist only for profiles that do not take all channels.
            var settingsProfileChannelsFilter = settings.SettingsProfiles
                .Where(sp => !sp.ChannelsAll)
                .ToImmutableDictionary(
                    sp => sp.Name,
                    sp => (IImmutableSet<string>)sp.Channels.ToImmutableHashSet());

            return new FilteredImageProvider(inputProvider, timePointRange, settingsProfiles, settingsProfilePositionsFilter, settingsProfileChannelsFilter);
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Cancels the current run's token and waits up to ThreadTerminationTimeoutMS for the
        /// processing thread, logging when it is still alive.
        /// </summary>
        public void Dispose()
        {
            _cancellationTokenSource?.Cancel();
            if (_processingThread != null)
            {
                bool terminated = _processingThread.Join(ThreadTerminationTimeoutMS);
                if (!terminated)
                    _services!.LogManager.Debug("Processing controller main thread did not terminate in time.");
            }
        }

        #endregion
    }
}
