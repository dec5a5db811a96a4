using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.HistogramProvider;
using ImageIO.Services.ImageProviders.ImageBuffer;
using ImageIO.Services.ImageProviders.PyramidProvider;
using SoftwareCommon.Models.Core;
using ImageViewer.Models;
using ImageIO.Utilities;

namespace ImageViewer.UI.ImageLayer;

/// <summary>
/// A view model for channel information
/// </summary>
public class ChannelInfoViewModel : BaseViewModel, IDisposable
{
    /// <summary>
    /// Pyramid levels are searched from the coarsest up, so the histogram uses the smallest level
    /// with at least this many pixels, for example 1024 x 1024 = 1,048,576.
    /// </summary>
    private const int MinHistogramLevelPixelCount = 1024 * 1024;

    private readonly AppServices _services;
    private IImageProvider? _currentProvider;
    private IPyramidProvider? _pyramidProvider;
    private readonly ImageDisplay _imageDisplay;
    private int _imageDisplayVersion = -1;
    private IImageBuffer? _sourceImageBuffer;
    private int _imageBufferAcquisitionVersion = -1;
    private int _imageBufferSavedVersion = -1;
    private DisplayModes _percentageDisplayMode;
    private DatasetPosition? _loadingDatasetPosition;
    private DisplayModes _loadingDisplayMode;
    private IImmutableList<BaseUniqueId> _histogramLoadingTasks = ImmutableList<BaseUniqueId>.Empty;
    private long[]? _histogram;
    private readonly object _histogramLock = new();

    /// <summary>
    /// Create the channel info with the channel index
    /// </summary>
    /// <param name="channelIndex">The index of the channel of this view model</param>
    /// <param name="imageDisplay">The parent image display containing the color LUTs</param>
    /// <param name="metadata">The image metadata</param>
    /// <param name="services">The app services</param>
    public ChannelInfoViewModel(int channelIndex, ImageDisplay imageDisplay, ImageMetadata metadata, AppServices services)
    {
        InstanceId = ++_instanceCount;
        _services = services;
        _imageDisplay = imageDisplay;
        ChannelIndex = channelIndex;
        Metadata = metadata;
        _maxPixelValue = DefMaxPixelValue;

        // Update the display settings (now the default ones for this channel)
        UpdateDisplaySettings();

        RegisterProperty(
            nameof(MinEdit),
            ValidateMinEdit,
            ImmutableList.Create(nameof(MaxEdit)));
        RegisterProperty(
            nameof(MaxEdit),
            ValidateMaxEdit,
            ImmutableList.Create(nameof(MinEdit)));
    }

    #region Display

    private ChannelDisplaySettings _displaySettings;

    /// <summary>
    /// The channel display settings
    /// </summary>
    public ChannelDisplaySettings DisplaySettings
    {
        get => _displaySettings;
        private set
        {
            // Equal settings return here, so the cache is not rewritten and no change events are
            // raised.
            if (_displaySettings?.Equals(value) ?? false)
            {
                return;
            }

            // Update the display settings in the cache first
            _imageDisplay.UpdateChannelDisplaySettingsInCache(Metadata.SettingsProfile, value);

            // Retain the original settings and set the new settings
            var originalSettings = _displaySettings;
            SetProperty(ref _displaySettings, value);

            // Individually check for and notify updated properties
            // Name
            if (originalSettings?.Name != _displaySettings.Name)
            {
                OnPropertyChanged(nameof(Name));
            }

            // Color LUT
            if (originalSettings?.ColorLUT != _displaySettings.ColorLUT)
            {
                OnPropertyChanged(nameof(ColorLUT));
            }

            // Show
            if (originalSettings?.Show != _displaySettings.Show)
            {
                OnPropertyChanged(nameof(Show));
            }

            // Autoscale
            if (originalSettings?.Autoscale != _displaySettings.Autoscale)
            {
                OnPropertyChanged(nameof(Autoscale));
                OnPropertyChanged(nameof(Min));
                OnPropertyChanged(nameof(Max));
                OnPropertyChanged(nameof(MinEdit));
                OnPropertyChanged(nameof(MaxEdit));
            }

            // Min
            if (originalSettings?.Min != _displaySettings.Min)
            {
                OnPropertyChanged(nameof(Min));
            }

            // Max
            if (originalSettings?.Max != _displaySettings.Max)
            {
                OnPropertyChanged(nameof(Max));
            }

            // Update edit values anyway to avoid validation while typing weirdness
            if (MinEdit != _displaySettings.Min.ToString())
            {
                MinEdit = _displaySettings.Min.ToString();
            }

            if (MaxEdit != _displaySettings.Max.ToString())
            {
                MaxEdit = _displaySettings.Max.ToString();
            }
        }
    }

    /// <summary>
    /// The color LUT of the channel
    /// </summary>
    public ImageColorLUT ColorLUT
    {
        get => _displaySettings.ColorLUT!.Value;
        set
        {
            if (_displaySettings.ColorLUT == value)
            {
                return;
            }

            DisplaySettings = _displaySettings with { ColorLUT = value };
        }
    }

    /// <summary>
    /// True to show the channel, false to ignore it
    /// </summary>
    public bool Show
    {
        get => _displaySettings.Show;
        set
        {
            if (_displaySettings.Show == value)
            {
                return;
            }
            DisplaySettings = _displaySettings with { Show = value };
        }
    }

    /// <summary>
    /// True to autoscale, false to use the max and min values
    /// </summary>
    public bool Autoscale
    {
        get => _displaySettings.Autoscale;
        set
        {
            if (_displaySettings.Autoscale == value)
            {
                return;
            }
            DisplaySettings = _displaySettings with { Autoscale = value };
        }
    }

    /// <summary>
    /// The minimum pixel value for this channel
    /// </summary>
    public int Min
    {
        get
        {
            // With autoscale on, Min comes from the loaded histogram, or 0 while none is loaded.
            if (Autoscale)
            {
                return Histogram == null ? 0 : MinPixelValue;
            }
            return _displaySettings.Min;
        }
        set
        {
            if (Autoscale)
            {
                return;
            }

            DisplaySettings = _displaySettings with { Min = value };
        }
    }

    /// <summary>
    /// The maximum pixel value for this channel
    /// </summary>
    public int Max
    {
        get
        {
            if (Autoscale)
            {
                // The default maximum is the largest value the pixel depth can hold.
                return Histogram == null ? DefMaxPixelValue : MaxPixelValue;
            }
            return _displaySettings.Max;
        }
        set
        {
            if (Autoscale)
            {
                return;
            }

            DisplaySettings = _displaySettings with { Max = value };
        }
    }

    private string? _minEdit;

    /// <summary>
    /// The minimum pixel value in text, to allow the user entering anything
    /// </summary>
    public string? MinEdit
    {
        get
        {
            // Return the currently active value instead of the stored value
            return Autoscale ? Min.ToString() : _minEdit;
        }
        set
        {
            if (Autoscale)
            {
                return;
            }

            SetProperty(ref _minEdit, value);

            // Save the min value only if the edit is valid
            if (ValidateMinEdit() == null)
            {
                // Validation has just parsed this text, so int.Parse cannot fail here.
                DisplaySettings = _displaySettings with { Min = int.Parse(_minEdit!) };
            }
        }
    }

    private string? _maxEdit;

    /// <summary>
    /// The maximum pixel value in text, to allow the user entering anything
    /// </summary>
    public string? MaxEdit
    {
        get
        {
            // Return the currently active value instead of the stored value
            return Autoscale ? Max.ToString() : _maxEdit;
        }
        set
        {
            if (Autoscale)
            {
                return;
            }

            SetProperty(ref _maxEdit, value);

            // Save the max value only if the edit is valid
            if (ValidateMaxEdit() == null)
            {
                DisplaySettings = _displaySettings with { Max = int.Parse(_maxEdit!) };
            }
        }
    }

    #endregion

    #region Histogram

    private int _minPixelValue;
    private int _maxPixelValue;

    private ImageMetadata Metadata { get; }

    /// <summary>
    /// The name of the channel
    /// </summary>
    public string Name => Metadata.ChannelNames[ChannelIndex];

    /// <summary>
    /// For example, 2 bytes per pixel gives 2^16 - 1 = 65535.
    /// </summary>
    private int DefMaxPixelValue => (int)Math.Pow(2, Metadata.ImageSize.BytesPerPixel * 8) - 1;

    /// <summary>
    /// The current histogram
    /// </summary>
    public long[]? Histogram
    {
        get => _histogram;
        private set => SetProperty(ref _histogram, value);
    }

    /// <summary>
    /// The minimum pixel value
    /// </summary>
    public int MinPixelValue
    {
        get => _minPixelValue;
        private set
        {
            SetProperty(ref _minPixelValue, value);
            // Min and Max read these values under autoscale, so bound views must be told when they
            // change.
            if (Autoscale)
            {
                OnPropertyChanged(nameof(Min));
                OnPropertyChanged(nameof(MinEdit));
            }
        }
    }

    /// <summary>
    /// The maximum pixel value
    /// </summary>
    public int MaxPixelValue
    {
        get => _maxPixelValue;
        private set
        {
            SetProperty(ref _maxPixelValue, value);
            if (Autoscale)
            {
                OnPropertyChanged(nameof(Max));
                OnPropertyChanged(nameof(MaxEdit));
            }
        }
    }

    /// <summary>
    /// True if histogram is loading
    /// </summary>
    public bool IsHistogramLoading { get; private set; }

    private DatasetPosition? _loadedDatasetPosition;

    /// <summary>
    /// The currently loaded dataset position
    /// </summary>
    public DatasetPosition? LoadedDatasetPosition
    {
        get
        {
            lock (_histogramLock)
            {
                return _loadedDatasetPosition;
            }
        }
        private set
        {
            lock (_histogramLock)
            {
                _loadedDatasetPosition = value;
            }
        }
    }

    /// <summary>
    /// Any error loading the histogram
    /// </summary>
    public string? LoadingError { get; private set; }

    #endregion

    #region Channel availability

    private static int _instanceCount;

    private int InstanceId { get; }

    private string InstanceName => $"Channel Info {InstanceId}";

    /// <summary>
    /// The image channel corresponding to the channel info
    /// </summary>
    public int ChannelIndex { get; }

    private bool _isAvailable;

    /// <summary>
    /// True to enable channel display
    /// </summary>
    public bool IsAvailable
    {
        get => _isAvailable;
        private set
        {
            if (_isAvailable == value)
            {
                return;
            }

            SetProperty(ref _isAvailable, value);
            // An unavailable channel releases its tasks and clears its histogram so that none of
            // them stay queued.
            if (!_isAvailable)
            {
                CancelHistogramTasks();
            }
        }
    }

    #endregion

    #region Percentage

    /// <summary>
    /// True if there is percentage information available
    /// </summary>
    public bool HasPercentage => _sourceImageBuffer != null;

    private double _percentAcquired;

    /// <summary>
    /// The percentage of channel acquired
    /// </summary>
    public double PercentAcquired
    {
        get => _percentAcquired;
        private set
        {
            if (_percentAcquired == value)
            {
                return;
            }
            SetProperty(ref _percentAcquired, value);
        }
    }

    private double _percentSaved;

    /// <summary>
    /// The percentage of channel saved
    /// </summary>
    public double PercentSaved
    {
        get => _percentSaved;
        private set
        {
            if (_percentSaved == value)
            {
                return;
            }
            SetProperty(ref _percentSaved, value);
        }
    }

    #endregion

    #region Pixel Intensity

    private bool _isPixelIntensityVisible;

    /// <summary>
    /// True if the intensity is visible and valid, false if it is invisible or invalid and should be hidden
    /// </summary>
    public bool IsPixelIntensityVisible
    {
        get => _isPixelIntensityVisible;
        private set
        {
            if (_isPixelIntensityVisible == value)
            {
                return;
            }
            SetProperty(ref _isPixelIntensityVisible, value);
        }
    }

    private int _pixelIntensity;

    /// <summary>
    /// The pixel intensity value
    /// </summary>
    public int PixelIntensity
    {
        get => _pixelIntensity;
        private set
        {
            if (_pixelIntensity == value)
            {
                return;
            }
            SetProperty(ref _pixelIntensity, value);
        }
    }

    #endregion

    /// <summary>
    /// Update the channel info with the image provider
    /// </summary>
    /// <param name="datasetPosition">The current dataset position</param>
    /// <param name="metadata">The image metadata</param>
    /// <param name="displayMode">The current display mode</param>
    public void Update(DatasetPosition datasetPosition, ImageMetadata metadata, DisplayModes displayMode)
    {
        // For an unavailable channel, display settings and percentages are not refreshed.
        IsAvailable = metadata.IsChannelAvailable![ChannelIndex];
        if (!IsAvailable)
        {
            return;
        }

        // The provider is refreshed first because the histogram and percentage steps read its
        // pyramid.
        UpdateImageProvider();
        UpdateHistogram(datasetPosition, displayMode, metadata);
        UpdateDisplaySettings();
        UpdatePercentages(datasetPosition, displayMode);
    }

    private void UpdateImageProvider()
    {
        if (_imageDisplay.ImageProvider == _currentProvider)
        {
            return;
        }
        _currentProvider = _imageDisplay.ImageProvider;
        // Without a pyramid, an empty provider is used so that level lookups still work.
        _pyramidProvider = _currentProvider.GetOptionalData("Pyramids") as IPyramidProvider ?? new EmptyPyramidProvider(_currentProvider);

        // Extract the source image provider if the source image provider is image buffer aware
        var sourceImageProvider = _imageDisplay.SourceImageProvider as ImageBufferAwareProvider;
        // A provider that is not buffer aware leaves any earlier buffer in place.
        if (sourceImageProvider != null)
        {
            _sourceImageBuffer = sourceImageProvider.ImageBuffer;
        }
    }

    private void UpdateDisplaySettings()
    {
        // Cache settings are reloaded only when the image display version changes, so local edits
        // are not overwritten on every Update.
        if (_imageDisplay.ModifiedVersion == _imageDisplayVersion)
        {
            return;
        }
        _imageDisplayVersion = _imageDisplay.ModifiedVersion;

        // Load the display settings from the cache
        var displaySettings = _imageDisplay.GetChannelDisplaySettingsFromCache(Metadata.SettingsProfile, Name);
        var defaultColorLUT = ImageColorLUTExtensions.FromColor(Metadata.ChannelColors[ChannelIndex]);
        if (displaySettings == null)
        {
            // Not found: create a new cache entry
            displaySettings = new ChannelDisplaySettings(Name, defaultColorLUT, Metadata.ImageSize.BytesPerPixel);
        }
        else if (displaySettings.ColorLUT == null)
        {
            // Metadata: merge in the ColorLUT from the provider, if missing
            displaySettings = displaySettings with { ColorLUT = defaultColorLUT };
        }

        DisplaySettings = displaySettings;
    }

    private void UpdatePercentages(DatasetPosition datasetPosition, DisplayModes displayMode)
    {
        if (!HasPercentage)
        {
            return;
        }

        var update = false;
        // Percentages are recomputed only when the mode or a buffer version changes.
        if (_percentageDisplayMode != displayMode)
        {
            update = true;
        }
        if (_sourceImageBuffer!.ImageAcquisitionVersion != _imageBufferAcquisitionVersion)
        {
            update = true;
        }
        if (_sourceImageBuffer!.ImageSavedVersion != _imageBufferSavedVersion)
        {
            update = true;
        }

        if (!update)
        {
            return;
        }

        _percentageDisplayMode = displayMode;
        _imageBufferAcquisitionVersion = _sourceImageBuffer!.ImageAcquisitionVersion;
        _imageBufferSavedVersion = _sourceImageBuffer!.ImageSavedVersion;

        var planeCount = _sourceImageBuffer!.DatasetSize.GetPlaneCount(datasetPosition!.Position, datasetPosition!.SettingsProfile);
        var viewCount = _sourceImageBuffer!.DatasetSize.GetViewCount(datasetPosition!.SettingsProfile);
        var numImagesPerChannel = planeCount * viewCount;
        // With no planes or views, dividing would give NaN or infinity, so the old percentages are
        // kept.
        if (numImagesPerChannel == 0)
        {
            return;
        }

        // Handle unavailable channel here
        if (!IsAvailable)
        {
            PercentAcquired = 0;
            PercentSaved = 0;
            return;
        }

        // Currently loading dataset position
        if (displayMode == DisplayModes.SingleTile)
        {
            // Handle the case where the current provider doesn't have the image yet
            if (!_pyramidProvider!.BaseLevelProvider!.HasImage(datasetPosition with
            {
                Channel = ChannelIndex,
                Plane = 1,
                View = 1
            }))
            {
                PercentAcquired = 0;
                PercentSaved = 0;
                return;
            }

            // Handle different channel acquisition counts and sizes from the provider and the source image buffer
            if (_sourceImageBuffer.Metadata.IsMetadataForPosition(datasetPosition))
            {
                // Single tile, missing tile is loading
                var acquiredCount = _sourceImageBuffer.GetAcquiredImageCount(ChannelIndex);
                var savedCount = _sourceImageBuffer.GetSavedImageCount(ChannelIndex);

                PercentAcquired = (double)acquiredCount / numImagesPerChannel * 100;
                PercentSaved = (double)savedCount / numImagesPerChannel * 100;
            }
            else
            {
                // Single tile, metadata is for the cached position (not the current one)
                PercentAcquired = 100;
                PercentSaved = 100;
            }
        }
        else
        {
            // Check availability first
            var tileIds = _sourceImageBuffer!.DatasetSize.GetTileIds(datasetPosition.Position, datasetPosition.SettingsProfile);
            var tileCount = _sourceImageBuffer!.DatasetSize.GetTileCount(datasetPosition.Position, datasetPosition.SettingsProfile);
            var availableTileCount = 0;
            foreach (var tileId in tileIds)
            {
                if (_pyramidProvider!.BaseLevelProvider!.HasImage(datasetPosition with
                {
                    TileId = tileId,
                    Channel = ChannelIndex,
                    Plane = 1,
                    View = 1
                }))
                {
                    availableTileCount++;
                }
            }

            // Handle different channel acquisition counts and sizes from the provider and the source image buffer
            var totalImageCount = numImagesPerChannel * tileCount.X * tileCount.Y;
            // The tile id is copied from the buffer metadata so that only the position outside the
            // tile is compared; any tile of the current position then matches.
            if (_sourceImageBuffer.Metadata.IsMetadataForPosition(datasetPosition with
                {
                    TileId = _sourceImageBuffer.Metadata.TileId
                }))
            {
                // Multi tile, missing tiles are cached one while the last one is loading
                var acquiredCount = _sourceImageBuffer.GetAcquiredImageCount(ChannelIndex);
                var savedCount = _sourceImageBuffer.GetSavedImageCount(ChannelIndex);

                // One available tile is the one still loading, so it counts by its live buffer
                // counts rather than as full. For example, with 4 available tiles of 10 images
                // each, 25 acquired and 6 tiles in total: (3 * 10 + 25) / 60 * 100 = 91.7%.
                PercentAcquired = (double)((availableTileCount - 1) * numImagesPerChannel + acquiredCount) / totalImageCount * 100;
                PercentSaved = (double)((availableTileCount - 1) * numImagesPerChannel + savedCount) / totalImageCount * 100;
            }
            else
            {
                // Multi tile, all tiles are cached
                PercentAcquired = (double)availableTileCount * numImagesPerChannel / totalImageCount * 100;
                PercentSaved = (double)availableTileCount * numImagesPerChannel / totalImageCount * 100;
            }
        }
    }

    private void UpdateHistogram(DatasetPosition datasetPosition, DisplayModes displayMode, ImageMetadata metadata)
    {
        CheckHistogramTasks(datasetPosition, displayMode, metadata);
        CheckLoadingHistogramCompletion();
    }

    private void CancelHistogramTasks()
    {
        IsHistogramLoading = false;
        Histogram = null;
        LoadedDatasetPosition = null;
        foreach (var histogramLoadingTask in _histogramLoadingTasks)
        {
            _services.TaskOrchestrator.ReleaseTask(histogramLoadingTask, InstanceName);
        }

        _histogramLoadingTasks = ImmutableList<BaseUniqueId>.Empty;
    }

    private void CheckHistogramTasks(DatasetPosition datasetPosition, DisplayModes displayMode, ImageMetadata metadata)
    {
        // Make no histogram request if this channel is not shown
        if (!Show)
        {
            CancelHistogramTasks();
            return;
        }

        var update = false;
        if (_loadingDatasetPosition != datasetPosition)
        {
            update = true;
        }
        if (_loadingDisplayMode != displayMode)
        {
            update = true;
        }

        // Find the lowest res level image provider that has at least 1024 x 1024 pixels
        var levelIndex = 0;
        // Single-tile mode always uses level 0, the base level.
        if (displayMode == DisplayModes.MultiTile)
        {
            var levelCount = _pyramidProvider!.GetLevelCount(datasetPosition!.SettingsProfile, datasetPosition!.Position);
            Vector2I totalImagePixelSize;
            if (metadata.HasContiguousTiles)
            {
                totalImagePixelSize = (metadata.ImageSize.TotalWidth, metadata.ImageSize.TotalHeight);
            }
            else
            {
                totalImagePixelSize = (metadata.ImageSize.Width, metadata.ImageSize.Height) * metadata.ImageSize.Tiles;
            }
            // If no level reaches the threshold, level 0 is used.
            for (var levelIndexIt = levelCount - 1; levelIndexIt >= 0; levelIndexIt--)
            {
                var factor = _pyramidProvider.GetLevelFactor(levelIndexIt).XY;
                var levelPixelSize = totalImagePixelSize / factor;
                if (levelPixelSize.X * levelPixelSize.Y >= MinHistogramLevelPixelCount)
                {
                    levelIndex = levelIndexIt;
                    break;
                }
            }
        }
        var levelProvider = _pyramidProvider!.GetLevelProvider(levelIndex);

        // Fetch tasks first to check whether all histogram images are available
        // If in single tile display mode, only fetch for the single current tile
        IImmutableList<Vector2I> tileIds;
        if (displayMode == DisplayModes.SingleTile)
        {
            tileIds = ImmutableList.Create(datasetPosition!.TileId);
        }
        else
        {
            tileIds = levelProvider!.DatasetSize.GetTileIds(datasetPosition!.Position, datasetPosition!.SettingsProfile);
        }

        // Collect tasks from all the histogram providers before making changes
        var histogramProvider = levelProvider!.GetOptionalData("Histograms") as IHistogramProvider ?? new HistogramProvider(levelProvider!);
        var newLoadingTaskIds = ImmutableArray.CreateBuilder<BaseUniqueId>();
        var channelHistogramTasks = new List<ITask>();
        foreach (var tileId in tileIds)
        {
            // Load histogram for channel displays only
            var histogramImagePosition = datasetPosition! with { TileId = tileId, Channel = ChannelIndex };
            var histogramTask = histogramProvider.GetHistogram(histogramImagePosition);
            if (histogramTask != null)
            {
                // Only add tasks with IDs that are not yet completed
                newLoadingTaskIds.Add(histogramTask.Id);
                channelHistogramTasks.Add(histogramTask);
            }
        }

        // Check whether all the tasks are equal and exit early if there is nothing to do
        if (!_histogramLoadingTasks.SequenceEqual(newLoadingTaskIds))
        {
            update = true;
        }
        if (!update)
        {
            return;
        }

        // Commit the changes: first, cancel previously registered tasks
        CancelHistogramTasks();

        // Register the loading status and tasks for the current channel
        _loadingDatasetPosition = datasetPosition;
        _loadingDisplayMode = displayMode;
        _histogramLoadingTasks = newLoadingTaskIds.ToImmutable();
        LoadingError = null;
        // Without tasks the histogram is never built, and Min and Max under autoscale keep their
        // fallbacks of 0 and the full-range maximum.
        if (channelHistogramTasks.Count == 0)
        {
            return;
        }

        // Add all the tasks last after all registrations are in place
        foreach (var channelHistogramTask in channelHistogramTasks)
        {
            _services.TaskOrchestrator.AddPendingTask(channelHistogramTask, InstanceName, TaskPriority.Low);
        }

        // Set the status to loading
        IsHistogramLoading = true;
    }

    /// <summary>
    /// Any error or cancellation stops the loop; all tasks are released either way.
    /// </summary>
    private void CheckLoadingHistogramCompletion()
    {
        // Early exit if not loading
        if (!IsHistogramLoading)
        {
            return;
        }

        // Check whether all loading tasks are completed
        var histograms = ImmutableArray.CreateBuilder<long[]>();
        var hasError = false;
        var retryCancelledTasks = false;
        foreach (var loadingTaskId in _histogramLoadingTasks)
        {
            var loadingTaskResult = _services.TaskOrchestrator.GetTaskResult(loadingTaskId);
            // A task with no result yet is still running: this returns without releasing anything
            // and leaves IsHistogramLoading true, so the next Update checks again.
            if (loadingTaskResult == null)
            {
                return;
            }

            // Check and handle tasks cancellation: this task is already canceled, but channel histogram loading should be retried
            if (loadingTaskResult.IsCancelled)
            {
                _services.LogManager.Warn($"Channel {ChannelIndex} histogram loading task was cancelled with the following message, will retry: {loadingTaskResult.ErrorMessage}");
                retryCancelledTasks = true;
                break;
            }

            // Check and handle task failures: any error results in silent error handling and not enabling the histogram
            if (loadingTaskResult.ErrorMessage != null)
            {
                LoadingError = $"Channel {ChannelIndex} error: {loadingTaskResult.ErrorMessage}";
                _services.LogManager.Error(LoadingError);
                hasError = true;
                break;
            }

            // The channel data is guaranteed to be normalized and of good size because the tasks are created by the histogram provider
            histograms.Add((long[])loadingTaskResult.Data!);
        }

        // Unregister loading task regardless of it has completed successfully or not
        IsHistogramLoading = false;
        foreach (var loadingTaskId in _histogramLoadingTasks)
        {
            _services.TaskOrchestrator.ReleaseTask(loadingTaskId, InstanceName);
        }

        // Clear the tasks for the next task check in the case where cancelled tasks should be retried
        if (retryCancelledTasks)
        {
            _histogramLoadingTasks = ImmutableList<BaseUniqueId>.Empty;
        }

        // Early exit for failures
        if (hasError || retryCancelledTasks)
        {
            return;
        }

        // Combine the result to a single one
        var histogram = new long[histograms[0].Length];
        foreach (var h in histograms)
        {
            HistogramUtils.CombineHistogram(histogram, h);
        }

        // Set to 0 background pixel just in case
        histogram[0] = 0;

        // Compute the min and max values
        var minPixelIndex = 0;
        var maxPixelIndex = 0;
        for (var i = 1; i < histogram.Length; i++)
        {
            if (histogram[i] == 0)
            {
                continue;
            }
            minPixelIndex = i;
            break;
        }
        for (var i = histogram.Length - 1; i >= 1; i--)
        {
            if (histogram[i] == 0)
            {
                continue;
            }
            maxPixelIndex = i;
            break;
        }

        // Assign the values to complete the operation
        Histogram = histogram;
        MinPixelValue = minPixelIndex;
        MaxPixelValue = maxPixelIndex;
        LoadedDatasetPosition = _loadingDatasetPosition;
    }

    /// <summary>
    /// Show the pixel intensity value visibly
    /// </summary>
    /// <param name="pixelIntensity">The pixel intensity value at the mouse position</param>
    public void ShowPixelIntensity(int pixelIntensity)
    {
        IsPixelIntensityVisible = true;
        PixelIntensity = pixelIntensity;
    }

    /// <summary>
    /// Hide the pixel intensity value
    /// </summary>
    public void HidePixelIntensity()
    {
        IsPixelIntensityVisible = false;
    }

    public void Dispose()
    {
        CancelHistogramTasks();
    }

    // Needed to allow null return value
    [SuppressMessage("ReSharper", "ConstantNullCoalescingCondition")]
    // ReSharper disable once AssignNullToNotNullAttribute
    public string? ValidateMinEdit()
    {
        // Early exit for autoscale
        if (Autoscale)
        {
            return null;
        }

        // Check the parsing
        if (!int.TryParse(_minEdit!, out var minValue))
        {
            return "Minimum must be numeric.";
        }

        // Check the range
        if (minValue < 0)
        {
            return "Minimum cannot be smaller than zero.";
        }
        if (_displaySettings.Max <= minValue)
        {
            return "Minimum cannot be larger than maximum.";
        }

        return null;
    }

    // Needed to allow null return value
    [SuppressMessage("ReSharper", "ConstantNullCoalescingCondition")]
    // ReSharper disable once AssignNullToNotNullAttribute
    public string? ValidateMaxEdit()
    {
        // Early exit for autoscale
        if (Autoscale)
        {
            return null;
        }

        // Check the parsing
        if (!int.TryParse(_maxEdit!, out var maxValue))
        {
            return "Maximum must be numeric.";
        }

        // Check the range
        if (maxValue > DefMaxPixelValue)
        {
            return "Maximum out of range.";
        }
        // Max must be strictly greater than the stored Min, and Min must be strictly less than the
        // stored Max.
        if (maxValue <= _displaySettings.Min)
        {
            return "Maximum cannot be smaller than minimum.";
        }

        return null;
    }
}
