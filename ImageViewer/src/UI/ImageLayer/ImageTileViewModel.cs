/*
 * Holds the state of one displayed image tile at one pyramid level and drives its loading through
 * the shared task orchestrator. Update is meant to be called repeatedly: it refreshes the level
 * provider and metadata, creates the RGB bitmap when needed, starts a new load when position,
 * channel set or channel settings change, and polls for the result. A load keeps the
 * WriteableBitmap locked until its combining task finishes; SetBitmapImage copies RGB rows into
 * that back buffer, and completion marks the bitmap dirty and unlocks it.
 */
using System;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ImageIO.Models;
using ImageMetadata = ImageIO.Models.ImageMetadata;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.PyramidProvider;
using ImageViewer.Models;
using SoftwareCommon.Models;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;

namespace ImageViewer.UI.ImageLayer;

public class ImageTileViewModel : BaseViewModel, IDisposable
{
    #region Fields

    private readonly AppServices _services;
    /// <summary>
    /// Shared channel view models; the constructor subscribes to each and Dispose unsubscribes.
    /// </summary>
    private readonly IImmutableList<ChannelInfoViewModel> _channels;
    private readonly DisplayModes _displayMode;
    private readonly ImageDisplay _imageDisplay;
    
    private IImageProvider? _currentProvider;
    /// <summary>
    /// Provider for this tile's Level; assigned by UpdateImageProvider, which Update runs before
    /// anything reads it.
    /// </summary>
    private IImageProvider _levelProvider;
    /// <summary>
    /// Scale from this level's pixels to display units; it multiplies ImageSize and divides
    /// coordinates in GetChannelsIntensityAtCoords.
    /// </summary>
    private Vector2I _levelFactor;
    private readonly Vector2I _tileCount;
    private Vector2D _tileOverlap;
    private readonly Vector2I _standardTileSize;
    
    private ImageMetadata? _currentMetadata;

    private DatasetPosition _loadingDatasetPosition;
    /// <summary>
    /// Id of the pending combining task, or null when no load is outstanding.
    /// </summary>
    private BaseUniqueId? _loadingTask;
    /// <summary>
    /// Parallel to _loadingChannelTasks: entry i of both lists comes from the same channel.
    /// </summary>
    private IImmutableList<int> _loadingChannels = ImmutableList<int>.Empty;
    /// <summary>
    /// Back buffer address and stride captured when a load locked the bitmap; meaningful only while
    /// _isBitmapImageLocked is true.
    /// </summary>
    private nint _imageBackBuffer;
    private uint _imageBackBufferStride;
    private bool _isBitmapImageLocked;
    private Vector2I _bitmapImageSize;
    /// <summary>
    /// Starts true so the first Update with metadata always starts a load.
    /// </summary>
    private bool _needImageLoading = true;
    
    private IImmutableList<BaseUniqueId> _loadingChannelTasks = ImmutableList<BaseUniqueId>.Empty;
    
    private static int _instanceCount = 0;

    private Vector2D _position = new Vector2D();
    private Vector2D _size = new Vector2D();
    
    private Vector2I _imageSize = new Vector2I();
    private WriteableBitmap? _image;
    
    private DatasetPosition? _loadedDatasetPosition = null;
    
    private Vector2D _imageTranslation = new Vector2D();
    
    #endregion

    #region Properties
    
    public int InstanceId { get; } = ++_instanceCount;
    
    #endregion

    public ImageTileViewModel(ImageDisplay imageDisplay, IImmutableList<ChannelInfoViewModel> channels, Vector2I tileCount, Vector2I tileId, int level, Vector2I levelFactor, Vector2I standardTileSize, DisplayModes displayMode, AppServices services)
    {
        _services = services;
        _channels = channels;
        _displayMode = displayMode;
        _imageDisplay = imageDisplay;
        _tileCount = tileCount;
        TileId = tileId;
        Level = level;
        _levelFactor = levelFactor;
        _standardTileSize = standardTileSize;
        foreach (ChannelInfoViewModel channel in _channels)
        {
            channel.PropertyChanged += Channel_OnPropertyChanged;
        }
        
        UpdateTilePosition(new Vector2D());
    }

    /// <summary>
    /// Owner name for every AddPendingTask and ReleaseTask call, so tasks are tracked per tile.
    /// </summary>
    private string InstanceName => $"Tile display {InstanceId}";
    
    public Vector2D Position
    {
        get => _position;
        private set => SetProperty(ref _position, value);
    }

    public Vector2D Size
    {
        get => _size;
        private set => SetProperty(ref _size, value);
    }
    
    public Vector2I ImageSize
    {
        get => _imageSize;
        private set => SetProperty(ref _imageSize, value);
    }

    public Vector2D ImageTranslation
    {
        get => _imageTranslation;
        private set => SetProperty(ref _imageTranslation, value);
    }
    
    public int Level { get; }
    
    public Vector2I TileId { get; set; }

    public WriteableBitmap? Image
    {
        get => _image;
        private set => SetProperty(ref _image, value);
    }
    
    public bool IsImageLoading { get; private set; }
    
    public DatasetPosition? LoadedDatasetPosition
    {
        get => _loadedDatasetPosition;
        private set => SetProperty(ref _loadedDatasetPosition, value);
    }
    
    public string? LoadingError { get; private set; } = null;
    
    /// <summary>
    /// Cancels first so any bitmap lock and pending tasks are released before the bitmap is
    /// dropped. The zero ImageSize tells UpdateBitmapImage to build a new bitmap on the next
    /// Update.
    /// </summary>
    public void ClearImage()
    {
        CancelImageLoadingTask();
        lock (_imageLock)
        {
            ImageSize = new Vector2I();
            LoadedDatasetPosition = null;
            Image = null;
        }

        TileUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Order matters: the level provider must exist before metadata is read, metadata before the
    /// bitmap is sized, and the bitmap before a load locks it. The last step only polls, so results
    /// are picked up on a later call.
    /// </summary>
    public void Update(DatasetPosition datasetPosition)
    {
        UpdateImageProvider();
        UpdateMetadata(datasetPosition);
        if (_currentMetadata == null)
        {
            ClearImage();
            return;
        }
        UpdateBitmapImage();
        CheckImageLoadingTask(datasetPosition);
        CheckLoadingImageCompletion();
    }

    private void UpdateImageProvider()
    {
        if (_imageDisplay.ImageProvider == _currentProvider)
            return;
        
        _currentProvider = _imageDisplay.ImageProvider;
        // Uses the provider's pyramid data when it offers any under this key, otherwise wraps the
        // provider in an EmptyPyramidProvider.
        IPyramidProvider pyramidProvider = _currentProvider.GetOptionalData("Pyramids") as IPyramidProvider 
                                           ?? new EmptyPyramidProvider(_currentProvider);
        _levelProvider = pyramidProvider.GetLevelProvider(Level);
    }
    
    private void UpdateMetadata(DatasetPosition datasetPosition)
    {
        var metadata = _levelProvider.GetImageMetadata(datasetPosition with { TileId = TileId });
        if (_currentMetadata == metadata)
            return;
        
        // A width or height change clears the image, resetting ImageSize to zero so
        // UpdateBitmapImage builds a bitmap of the new size; same-size metadata keeps the current
        // bitmap.
        if (_currentMetadata?.ImageSize.Width != metadata?.ImageSize.Width || _currentMetadata?.ImageSize.Height != metadata?.ImageSize.Height)
            ClearImage();
        
        _currentMetadata = metadata;
    }
    
    public void UpdateTilePosition(Vector2D tileOverlap)
    {
        // In single-tile mode the tile sits at the origin with no offset, and UpdateSize ignores
        // the overlap.
        if (_displayMode == DisplayModes.SingleTile)
        {
            Position = new Vector2D();
            ImageTranslation = new Vector2D();
        }
        else
        {
            // Steps by tile size minus overlap per zero-based tile index, plus a half-overlap
            // shift selected by Binarize of that index; ImageTranslation offsets the image content
            // by the opposite half overlap.
            Position = (TileId - 1) * (_standardTileSize - tileOverlap) + (TileId - 1).Binarize() * tileOverlap / 2;
            ImageTranslation = (TileId - 1).Binarize() * -tileOverlap / 2;
        }
        
        _tileOverlap = tileOverlap;
        
        UpdateSize();
    }

    private void UpdateSize()
    {
        Vector2D size = _standardTileSize;
        if (_displayMode == DisplayModes.MultiTile)
        {
            // Removes half the overlap on the low side according to the tile's index and on the
            // high side according to its distance from _tileCount.
            size -= (TileId - 1).Binarize() * _tileOverlap / 2;
            size -= (_tileCount - TileId).Binarize() * _tileOverlap / 2;
        }
        Size = size;
    }
    
    private void UpdateBitmapImage()
    {
        // A zero ImageSize means no bitmap exists yet, either on first use or after ClearImage.
        if (ImageSize == new Vector2I())
        {
            lock (_imageLock)
            {
                // ImageSize is in display units while the bitmap stays at level resolution:
                // metadata 512 x 512 with level factor 4 gives ImageSize 2048 x 2048 and a 512 x
                // 512 bitmap.
                ImageSize = new Vector2I(_currentMetadata!.ImageSize.Width, _currentMetadata.ImageSize.Height) * _levelFactor;
                // Rgb24 uses 3 bytes per pixel, matching the width * 3 row size used by
                // SetBitmapImage and the error path.
                Image = new WriteableBitmap(_currentMetadata.ImageSize.Width, _currentMetadata.ImageSize.Height, 
                    96, 96, PixelFormats.Rgb24, null);
                _bitmapImageSize = new Vector2I(_currentMetadata.ImageSize.Width, _currentMetadata.ImageSize.Height);
            }
        }
    }

    private readonly object _imageLock = new object();
    /// <summary>
    /// Copies a packed RGB buffer of width * 3 bytes per row into the back buffer one row at a
    /// time, because the back buffer stride can include padding beyond width * 3. It writes to the
    /// address cached when the load locked the bitmap, and _imageLock keeps it from overlapping
    /// with ClearImage or UpdateBitmapImage replacing the bitmap.
    /// </summary>
    public unsafe void SetBitmapImage(byte[] image)
    {
        lock (_imageLock)
        {
            if (Image == null)
                return;
            fixed (byte* pixelsPtr = image)
            {
                nint backBuffer = _imageBackBuffer;
                uint backBufferStride = _imageBackBufferStride;
                uint imageStride = (uint)(_bitmapImageSize.X*3);
                for (uint row = 0; row < _bitmapImageSize.Y; row++)
                {
                    nint pDestRow = backBuffer + (nint)(row * backBufferStride);
                    uint srcOffset = row * imageStride;

                    Unsafe.CopyBlock((void*)pDestRow, (void*)((nint)pixelsPtr + (nint)srcOffset), imageStride);
                }
            }
        }
    }
    
    /// <summary>
    /// Unlocks the bitmap only if a load locked it, then releases the combining task and every
    /// channel task under this tile's name.
    /// </summary>
    private void CancelImageLoadingTask()
    {
        IsImageLoading = false;
        if (_isBitmapImageLocked)
        {
            Image?.Unlock();
        }
        _isBitmapImageLocked = false;
        if (_loadingTask != null)
        {
            _services.TaskOrchestrator.ReleaseTask(_loadingTask, InstanceName);
            _loadingTask = null;
        }
        foreach (BaseUniqueId channelTask in _loadingChannelTasks)
        {
            _services.TaskOrchestrator.ReleaseTask(channelTask, InstanceName);
        }
        _loadingChannelTasks = ImmutableList<BaseUniqueId>.Empty;
    }

    private void CheckImageLoadingTask(DatasetPosition datasetPosition)
    {
        // A reload is needed when nothing is loaded, pending or failed, or when the dataset
        // position differs from the one last requested.
        if (_loadingTask == null && LoadedDatasetPosition == null && LoadingError == null)
            _needImageLoading = true;
        if (datasetPosition != _loadingDatasetPosition)
            _needImageLoading = true;

        var channelIndexes = ImmutableArray.CreateBuilder<int>();
        var channelTaskIds = ImmutableArray.CreateBuilder<BaseUniqueId>();
        var channelTasks = ImmutableArray.CreateBuilder<ITask>();
        var displaySettings = ImmutableArray.CreateBuilder<ChannelDisplaySettings>();
        var pixelRanges = ImmutableArray.CreateBuilder<(int, int)>();
        // For each shown, available channel with an image at this tile, collects its task, display
        // settings and pixel range, all in the same order.
        foreach (ChannelInfoViewModel channel in _channels)
        {
            if (!channel.IsAvailable || !channel.DisplaySettings.Show)
                continue;
            DatasetPosition channelPosition = datasetPosition with {  TileId = TileId, Channel = channel.ChannelIndex };
            if (!_levelProvider.HasImage(channelPosition))
                continue;
            ITask? channelTask = GetChannelTask(channelPosition);
            if (channelTask == null)
                continue;
            channelIndexes.Add(channel.ChannelIndex);
            channelTaskIds.Add(channelTask.Id);
            channelTasks.Add(channelTask);
            displaySettings.Add(channel.DisplaySettings);
            pixelRanges.Add((channel.MinPixelValue, channel.MaxPixelValue));
        }

        // SequenceEqual is order-sensitive, so any added, removed or replaced channel task forces
        // a reload; this also catches a newly shown channel, which Channel_OnPropertyChanged
        // ignores.
        if (!_loadingChannelTasks.SequenceEqual(channelTaskIds))
            _needImageLoading = true;

        if (!_needImageLoading)
            return;
        
        _needImageLoading = false;
        _loadingDatasetPosition = datasetPosition;
        _loadingChannels = channelIndexes.ToImmutable();

        // The combining task is built before the previous load is cancelled and receives this view
        // model along with the tile size, channel tasks, bytes per pixel, settings and ranges.
        ComputeRGBImageTileTask task = new ComputeRGBImageTileTask(this, 
            new Vector2I(_currentMetadata!.ImageSize.Width, _currentMetadata.ImageSize.Height), channelTasks.ToImmutable(), 
            _currentMetadata.ImageSize.BytesPerPixel,
            displaySettings.ToImmutable(), 
            pixelRanges.ToImmutable());
        // Releases the previous tasks and lock so the Lock below is not taken on top of an earlier
        // one.
        CancelImageLoadingTask();
        // The bitmap stays locked for the whole load; its back buffer address and stride are
        // cached for SetBitmapImage and the error path.
        Image!.Lock();
            _isBitmapImageLocked = true;
            _imageBackBuffer = Image.BackBuffer;
            _imageBackBufferStride = (uint)Image.BackBufferStride;
            _loadingTask = task.Id;
            _loadingChannelTasks = channelTaskIds.ToImmutable();
            IsImageLoading = true;
            LoadingError = null;
            // Channel tasks are queued before the combining task, all at high priority.
            foreach (ITask channelTask in channelTasks)
            {
                _services.TaskOrchestrator.AddPendingTask(channelTask, InstanceName, TaskPriority.High);
            }
            _services.TaskOrchestrator.AddPendingTask(task, InstanceName, TaskPriority.High);
    }

    private ITask? GetChannelTask(DatasetPosition channelPosition)
    {
        // Only multi-tile display of non-contiguous tiles uses a max projection: Line planes with
        // more than one tile in Y and BScan planes with more than one tile in X. Every other case
        // uses the level provider's own image task.
        if (_displayMode == DisplayModes.MultiTile && !_currentMetadata!.HasContiguousTiles)
        {
            switch (_currentMetadata.PlaneType)
            {
                case ImagePlaneType.Line: 
                    {
                        if (_currentMetadata.ImageSize.Tiles.Y > 1)
                            return new GetTileMaxProjectionTask(_levelProvider, channelPosition, _currentMetadata.ImageSize, false);
                        else
                            break;
                    }
                    
                case ImagePlaneType.BScan:
                    {
                        if (_currentMetadata.ImageSize.Tiles.X > 1)
                            return new GetTileMaxProjectionTask(_levelProvider, channelPosition, _currentMetadata.ImageSize, true);
                        else
                            break;
                    }
            }
        }
        return _levelProvider.GetImage(channelPosition);
    }

    private void CheckLoadingImageCompletion()
    {
        if (!IsImageLoading)
            return;

        // Polls without waiting; a null result means the task is still running and a later Update
        // checks again.
        DetailedTaskResult? taskResult = _services.TaskOrchestrator.GetTaskResult(_loadingTask!);
        if (taskResult == null)
            return;
        
        IsImageLoading = false;
        _services.TaskOrchestrator.ReleaseTask(_loadingTask!, InstanceName);
        
        if (taskResult.ErrorMessage != null)
        {
            // A cancelled load is logged as a warning and flagged for retry on the next Update,
            // without setting LoadingError.
            if (taskResult.IsCancelled)
            {
                _services.LogManager.Warn($"Tile {TileId} (level {Level}) loading cancelled with following message, will retry: {taskResult.ErrorMessage}");
                _needImageLoading = true;
                return;
            }
            
            // Setting LoadingError keeps the first reload condition in CheckImageLoadingTask from
            // firing until the position or channel tasks change.
            LoadingError = $"Tile {TileId} (level {Level}) error: {taskResult.ErrorMessage}";
            _services.LogManager.Error(LoadingError);
            foreach (var channel in _loadingChannelTasks)
            {
                _services.TaskOrchestrator.ReleaseTask(channel, InstanceName);
            }
            // Zeroes width * height * 3 bytes so a failed tile shows black; a 256 x 256 tile
            // clears 196608 bytes.
            int dataSize = _bitmapImageSize.X * _bitmapImageSize.Y * 3;
            unsafe
            {
                Unsafe.InitBlock((void*)_imageBackBuffer, 0, (uint)dataSize);
            }
            Image!.AddDirtyRect(new Int32Rect(0, 0, Image.PixelWidth, Image.PixelHeight));
            Image.Unlock();
            _isBitmapImageLocked = false;
            return;
        }
     
        // Records which position the bitmap now shows, publishes the whole bitmap as changed,
        // releases the lock and notifies listeners.
        LoadedDatasetPosition = _loadingDatasetPosition;
        Image!.AddDirtyRect(new Int32Rect(0, 0, Image.PixelWidth, Image.PixelHeight));
        Image.Unlock();
        _isBitmapImageLocked = false;
        
        TileUpdated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Returns each loaded channel's raw 16-bit value at a display coordinate, keyed by channel
    /// index; the result is empty without metadata or outside the tile.
    /// </summary>
    public IImmutableDictionary<int, int> GetChannelsIntensityAtCoords(Vector2D coords)
    {
        if (_currentMetadata == null)
            return ImmutableDictionary<int, int>.Empty;
        int dataSize = _currentMetadata.ImageSize.Width * _currentMetadata.ImageSize.Height * _currentMetadata.ImageSize.BytesPerPixel;
        // Example: coords (1030, 40), Position (1000, 0), no translation and level factor 4 give
        // (7.5, 10), floored to pixel (7, 10).
        Vector2I pixelCoordsInImage = ((coords - Position - ImageTranslation) / _levelFactor).Floor();
        if (pixelCoordsInImage.X < 0 || pixelCoordsInImage.X >= _currentMetadata.ImageSize.Width || pixelCoordsInImage.Y < 0 
                                     || pixelCoordsInImage.Y >= _currentMetadata.ImageSize.Height)
            return ImmutableDictionary<int, int>.Empty;
        // Byte offset of the pixel in a channel buffer: width 256 and 2 bytes per pixel put pixel
        // (7, 10) at (10 * 256 + 7) * 2 = 5134.
        int index = (pixelCoordsInImage.Y * _currentMetadata.ImageSize.Width + pixelCoordsInImage.X) * _currentMetadata.ImageSize.BytesPerPixel;
        
        var dict = ImmutableDictionary.CreateBuilder<int, int>();
        
        for (int i = 0; i < _loadingChannelTasks.Count; i++)
        {
            BaseUniqueId id = _loadingChannelTasks[i];
            int channel = _loadingChannels[i];
            DetailedTaskResult? taskResult = _services.TaskOrchestrator.GetTaskResult(id);
            if (taskResult?.IsSuccessful != true)
                continue;
            
            byte[] data = (byte[])taskResult!.Data!;
            // Only successful results of the expected size with 2 bytes per pixel are read, so a
            // channel can be missing from the result.
            if (taskResult.DataSize != dataSize || _currentMetadata.ImageSize.BytesPerPixel != 2)
                continue;
            dict[channel] = BitConverter.ToUInt16(data, index);
        }
        
        return dict.ToImmutable();
    }
    
    #region Channel and color LUT management

    /// <summary>
    /// Cancels any load and unsubscribes so the shared channel view models no longer call into this
    /// tile.
    /// </summary>
    public void Dispose()
    {
        CancelImageLoadingTask();
        foreach (ChannelInfoViewModel channel in _channels)
        {
            channel.PropertyChanged -= Channel_OnPropertyChanged;
        }
    }

    private void Channel_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not ChannelInfoViewModel channel)
            return;
        // Only channels in the current load matter here; other channels trigger a reload through
        // the task comparison in CheckImageLoadingTask.
        if (!_loadingChannels.Contains(channel.ChannelIndex))
            return;
        
        switch (e.PropertyName)
        {
            case nameof(ChannelInfoViewModel.ColorLUT):
            case nameof(ChannelInfoViewModel.Autoscale):
            case nameof(ChannelInfoViewModel.Show):
            case nameof(ChannelInfoViewModel.Min):
            case nameof(ChannelInfoViewModel.Max):
                // Only sets a flag; the reload itself starts on the next Update.
                _needImageLoading = true;
                break;
        }
    }
    
    #endregion

    #region Events

    /// <summary>
    /// Raised after ClearImage and after a load completes successfully.
    /// </summary>
    public event EventHandler? TileUpdated;
    
    #endregion
}
