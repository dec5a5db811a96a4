/*
 * Keeps the tiled image layer of a viewer in step with a requested dataset position, metadata and
 * display mode. Each call to Update runs one pass in a fixed order. The Check and Update methods
 * first compare new inputs with cached state and raise dirty flags, and the later steps act only
 * on those flags. Channels and tiles are always driven with _targetPosition, which moves to the
 * requested position only once pending loads allow it. Tiles are built for every pyramid level and
 * held in Tiles and _tileMap, while _displayedTiles is the subset being drawn. That subset is
 * swapped level by level as zoom and panning change, and pixel intensities under the mouse are
 * read from the finest displayed tile.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Linq;
using SoftwareCommon.Models.Math;
using SoftwareCommon.UI.Core;
using SoftwareCommon.Services;
using ImageViewer.Models;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Utilities;
using ImageIO.Services.ImageProviders.PyramidProvider;

namespace ImageViewer.UI.ImageLayer;

public class ImageLayerViewModel : BaseViewModel
{
  private readonly AppServices _services;
  private readonly ImageDisplay _imageDisplay;
  /// <summary>
  /// Starts in MultiTile, so the first Update with SingleTile counts as a mode change and forces a
  /// tile rebuild.
  /// </summary>
  private DisplayModes _currentDisplayMode = DisplayModes.MultiTile;
  /// <summary>
  /// These dirty flags are raised by the Check and Update steps and consumed by the Reset and
  /// UpdateTotalImageSize steps later in the same Update pass.
  /// </summary>
  private bool _needResetTiles = true;
  private bool _needResetChannels = true;
  private bool _needUpdateTotalImageSize = false;
  /// <summary>
  /// Pyramid level chosen from the current zoom in ComputeDisplayedTiles; it stays 0 in SingleTile
  /// mode.
  /// </summary>
  private int _currentBestLevel = 0;
  /// <summary>
  /// Last view corners seen, cached so that ComputeDisplayedTiles recomputes visibility only when
  /// the view has moved or been resized.
  /// </summary>
  private Vector2D? _currentTopLeftCorner = null;
  private Vector2D? _currentBottomRightCorner = null;
  /// <summary>
  /// Gap between neighbouring tiles in pixels, measured in CheckTileOverlap and used both to place
  /// tiles and to size the whole image.
  /// </summary>
  private Vector2D _tileOverlap;
  /// <summary>
  /// These mark each direction as settled, either measured or not applicable, so the neighbour
  /// metadata lookup is not repeated.
  /// </summary>
  private bool _hasHorizontalOverlap = false;
  private bool _hasVerticalOverlap = false;
  private ImageMetadata? _currentMetadata;
  private IImageProvider? _currentProvider;
  private IPyramidProvider? _pyramidProvider;
  /// <summary>
  /// Each entry is keyed by pyramid level and 1-based tile id, and is used to find parent and child
  /// tiles across levels.
  /// </summary>
  private readonly Dictionary<(int Level, Vector2I TileId), ImageTileViewModel> _tileMap = new();
  /// <summary>
  /// Subset of Tiles currently drawn; during a zoom change it can hold tiles from several levels
  /// until the new level has loaded.
  /// </summary>
  private readonly HashSet<ImageTileViewModel> _displayedTiles = new();
  /// <summary>
  /// Position that channels and tiles are told to load; it can lag behind the position passed to
  /// Update while earlier loads are still running.
  /// </summary>
  private DatasetPosition? _targetPosition;
  

  /// <summary>
  /// Set whenever the tile under the mouse or its image may have changed; UpdatePixelInfo clears
  /// it.
  /// </summary>
  private bool _needUpdatePixelInfo = true;
  /// <summary>
  /// Mouse position in the same pixel coordinates as tile Position and Size, or null when pixel
  /// info is hidden.
  /// </summary>
  private Vector2D? _mouseCoords;

  public ObservableCollection<ImageTileViewModel> Tiles { get; } = new();

  private IImmutableList<ChannelInfoViewModel> _channels = ImmutableList.Create<ChannelInfoViewModel>();
  private bool _isLoading;
  private string? _loadingError;
  private bool _isEmpty = true;

  public ImageLayerViewModel(
    ImageDisplay imageDisplay,
    ViewTransformViewModel viewTransform,
    AppServices services)
  {
    ViewTransform = viewTransform;
    _services = services;
    _imageDisplay = imageDisplay;
  }

  public IImmutableList<ChannelInfoViewModel> Channels
  {
    get => _channels;
    private set => SetProperty(ref _channels, value);
  }

  public bool IsEmpty
  {
    get => _isEmpty;
    private set
    {
      if (_isEmpty == value) return;
      SetProperty(ref _isEmpty, value);
    }
  }

  public bool IsLoading
  {
    get => _isLoading;
    private set
    {
      if (_isLoading == value) return;
      SetProperty(ref _isLoading, value);
    }
  }

  public string? LoadingError
  {
    get => _loadingError;
    private set
    {
      if (_loadingError == value) return;
      SetProperty(ref _loadingError, value);
    }
  }

  public ViewTransformViewModel ViewTransform { get; }

  /// <summary>
  /// Because _currentMetadata and _currentProvider become null, the next Update sees every metadata
  /// field and the provider as changed, so channels and tiles are rebuilt from scratch.
  /// </summary>
  public void Clear()
  {
    _currentMetadata = null;
    _currentProvider = null;
    IsEmpty = true;
    foreach (var oldChannel in Channels)
    {
      oldChannel.Dispose();
    }
    Channels = ImmutableList.Create<ChannelInfoViewModel>();
    Tiles.Clear();
    foreach (var tile in _displayedTiles)
    {
      tile.Dispose();
    }
    _displayedTiles.Clear();
    _needResetTiles = true;
  }

  /// <summary>
  /// The order matters: the comparisons set flags before anything is rebuilt, and channels come
  /// before tiles because ResetChannels forces a tile reset and tiles are built from Channels.
  /// Total size comes after tiles because ResetTiles and CheckTileOverlap request it. Status runs
  /// after the target position has moved.
  /// </summary>
  public void Update(DatasetPosition datasetPosition, ImageMetadata metadata,
    DisplayModes displayMode)
  {
    IsEmpty = false;
    CheckMetadata(metadata);
    CheckDisplayMode(displayMode);
    UpdateImageProvider(datasetPosition);
    UpdateTargetPosition(datasetPosition);
    UpdateChannels(metadata);
    UpdateTiles();
    UpdateTotalImageSize();
    UpdateStatus(datasetPosition);
    UpdatePixelInfo();
  }

  /// <summary>
  /// On the first call _currentMetadata is null, so each lifted comparison reads as changed and
  /// both channels and tiles are flagged for reset.
  /// </summary>
  private void CheckMetadata(ImageMetadata metadata)
  {
    if (metadata == _currentMetadata) return;
    if (_currentMetadata?.SettingsProfile != metadata.SettingsProfile)
    {
      _needResetChannels = true;
      _needResetTiles = true;
    }
    if (_currentMetadata?.Position != metadata.Position)
    {
      _needResetTiles = true;
    }
    if (_currentDisplayMode == DisplayModes.SingleTile)
    {
      if (_currentMetadata?.TileId != metadata.TileId && Tiles.Count > 0)
      {
        // SingleTile tile id can change (ex: control widget change)
        // in this case, we change the single tile id without reset
        Tiles[0].TileId = metadata.TileId;
      }
    }

    // The null-conditional call yields null when there is no previous metadata or names, and null
    // != true, so a missing list also counts as a change.
    if (_currentMetadata?.ChannelNames?.SequenceEqual(metadata.ChannelNames) != true)
    {
      _needResetChannels = true;
    }
    if (_currentMetadata?.ChannelColors?.SequenceEqual(metadata.ChannelColors) != true)
    {
      _needResetChannels = true;
    }
    if (_currentMetadata?.ImageSize.BytesPerPixel != metadata.ImageSize.BytesPerPixel)
    {
      _needResetChannels = true;
    }
    if (_currentMetadata?.ImageSize.Width != metadata.ImageSize.Width)
    {
      _needResetTiles = true;
    }
    if (_currentMetadata?.ImageSize.Height != metadata.ImageSize.Height)
    {
      _needResetTiles = true;
    }
    if (_currentMetadata?.ImageSize.StandardTileSize != metadata.ImageSize.StandardTileSize)
    {
      _needResetTiles = true;
    }
    if (_currentMetadata?.ImageSize.Tiles != metadata.ImageSize.Tiles)
    {
      _needResetTiles = true;
    }
    if (_currentMetadata?.PlaneType != metadata.PlaneType)                                     
    {
      _needResetTiles = true;
    }

    // These values only affect the overall extent and voxel scaling, so they request a size update
    // rather than a tile rebuild.
    if (_currentMetadata?.ImageSize.TotalWidth != metadata.ImageSize.TotalWidth
      || _currentMetadata?.ImageSize.TotalHeight != metadata.ImageSize.TotalHeight
      || _currentMetadata?.VoxelXSize != metadata.VoxelXSize
      || _currentMetadata?.VoxelYSize != metadata.VoxelYSize)
    {
      _needUpdateTotalImageSize = true;
    }

    _currentMetadata = metadata;
  }

  /// <summary>
  /// Any mode change rebuilds the tiles, because SingleTile uses one level-0 tile while MultiTile
  /// builds every pyramid level.
  /// </summary>
  private void CheckDisplayMode(DisplayModes displayMode)
  {
    if (_currentDisplayMode == displayMode) return;
    _currentDisplayMode = displayMode;
    _needResetTiles = true;
  }

  /// <summary>
  /// A provider without pyramid data is wrapped in EmptyPyramidProvider, so the rest of the class
  /// can always work with levels. Tiles are rebuilt when the level count, any level factor or any
  /// level's tile count differs from the previous pyramid; on the first call _pyramidProvider is
  /// null, so each comparison differs.
  /// </summary>
  private void UpdateImageProvider(DatasetPosition datasetPosition)
  {
    if (_imageDisplay.ImageProvider == _currentProvider) return;
    _currentProvider = _imageDisplay.ImageProvider;
    var providerPyramids = _currentProvider.GetOptionalData("Pyramids")
                           as IPyramidProvider
                        ?? new EmptyPyramidProvider(_currentProvider);
    var newPyramides = providerPyramids;
    int newLevelCount = newPyramides.GetLevelCount(datasetPosition.SettingsProfile, datasetPosition.Position);
    if (_pyramidProvider?.GetLevelCount(datasetPosition.SettingsProfile, datasetPosition.Position) != newLevelCount)
    {
      _needResetTiles = true;
    }

    for (int level = 0; level < newLevelCount; level++)
    {
      if (_pyramidProvider?.GetLevelFactor(level) != newPyramides.GetLevelFactor(level))
      {
        _needResetTiles = true;
      }

      if (_pyramidProvider?.GetLevelProvider(level)?.DatasetSize.GetTileCount(
            datasetPosition.Position, datasetPosition.SettingsProfile)
          != newPyramides.GetLevelProvider(level).DatasetSize.GetTileCount(
            datasetPosition.Position, datasetPosition.SettingsProfile))      
      {
        _needResetTiles = true;
      }
    }

    _pyramidProvider = newPyramides;
    // Clearing both flags makes CheckTileOverlap measure the overlap again with the new provider.
    _hasHorizontalOverlap = false;
    _hasVerticalOverlap = false;
  }

  /// <summary>
  /// The target advances only if no available channel is loading a histogram and no displayed tile
  /// is loading an image for a position other than the current target. Otherwise the target is
  /// kept, and the request is tried again on the next Update.
  /// </summary>
  private void UpdateTargetPosition(DatasetPosition datasetPosition)
  {
    if (_targetPosition == datasetPosition) return;

    // Check if all channels are computing their histogram for the target position
    bool allReady = true;
    foreach (var channel in Channels)
    {
      if (channel is { IsHistogramLoading: true, IsAvailable: true }
        && channel.LoadedDatasetPosition != _targetPosition)
      {
        allReady = false;
        break;
      }
    }
    if (!allReady) return;

    // Check if all _displayedTiles are computing their image for the target position
    foreach (var tile in _displayedTiles)
    {
      if (tile is { IsImageLoading: true }
        && tile.LoadedDatasetPosition != _targetPosition)
      {
        allReady = false;
        break;
      }
    }
    if (!allReady) return;

    _targetPosition = datasetPosition;
  }

  /// <summary>
  /// Errors are gathered from channels and displayed tiles only. For example, one histogram error
  /// "a" and no tile errors gives "Failed to load histograms:\na\n".
  /// </summary>
  private void UpdateStatus(DatasetPosition datasetPosition)
  {
    bool hasLoading = false;
    List<string> histogramErrors = new();
    foreach (var channel in Channels)
    {
      if (channel.IsHistogramLoading)
      {
        hasLoading = true;
      }

      if (channel.LoadingError != null)
      {
        histogramErrors.Add(channel.LoadingError);
      }
    }

    List<string> tileErrors = new List<string>();
    foreach (var tile in _displayedTiles)
    {
      if (tile.IsImageLoading)
      {
        hasLoading = true;
      }

      if (tile.LoadingError != null)
      {
        tileErrors.Add(tile.LoadingError);
      }
    }
    
    // A request still waiting for its target to advance is reported as loading even when nothing
    // is loading at the moment.
    if (datasetPosition != _targetPosition)
    {
      hasLoading = true;
    }
    IsLoading = hasLoading;

    if (histogramErrors.Count != 0 || tileErrors.Count != 0)
    {
      string error = "";
      if (histogramErrors.Count != 0)
      {
        error += "Failed to load histograms:\n" + string.Join("\n", histogramErrors) + "\n";
      }

      if (tileErrors.Count != 0)
      {
        error += "Failed to load tiles:\n" + string.Join("\n", tileErrors);
      }
      
      LoadingError = error;
    }
    else
    {
      LoadingError = null;
    }
  }

  /// <summary>
  /// Nothing is built until a target position exists, so channels are created on the first Update
  /// that sets one.
  /// </summary>
  private void UpdateChannels(ImageMetadata metadata)
  {
    if (_targetPosition == null) return;
    ResetChannels();
    foreach (var channel in Channels)
    {
      channel.Update(_targetPosition, metadata, _currentDisplayMode);
    }
  }

  /// <summary>
  /// Rebuilding disposes every old channel and creates one view model per channel count in the
  /// current metadata. Tiles are then flagged for reset because each tile is built with the
  /// Channels list.
  /// </summary>
  private void ResetChannels()
  {
    if (!_needResetChannels) return;
    _needResetChannels = false;

    foreach (var oldChannel in Channels)
    {
      oldChannel.Dispose();
    }

    var channels = ImmutableArray.CreateBuilder<ChannelInfoViewModel>();
    for (int channelIndex = 0;
          channelIndex < _currentMetadata!.ImageSize.Channels;
          channelIndex++)
    {
      var channel = new ChannelInfoViewModel(
        channelIndex, _imageDisplay, _currentMetadata, _services);
      channels.Add(channel);
    }
    Channels = channels.ToImmutable();
    _needResetTiles = true;
  }

  /// <summary>
  /// Each displayed tile receives the target position after the set of displayed tiles has been
  /// recomputed, so tiles that were just added start loading in the same pass.
  /// </summary>
  private void UpdateTiles()
  {
    if (_targetPosition == null) return;
    bool hasReset = ResetTiles();
    CheckTileOverlap();
    ComputeDisplayedTiles(hasReset);
    foreach (var tile in _displayedTiles)
    {
      tile.Update(_targetPosition);
    }
  }

  /// <summary>
  /// Returns true only when it rebuilt, which tells ComputeDisplayedTiles to recompute visibility
  /// even if the view did not move.
  /// </summary>
  private bool ResetTiles()
  {
    if (!_needResetTiles) return false;
    if (_targetPosition == null) return false;

    _needResetTiles = false;
    Tiles.Clear();
    _tileMap.Clear();
    foreach (var tile in _displayedTiles)
    {
      tile.Dispose();
    }
    _displayedTiles.Clear();
    _tileOverlap = (Vector2D)(0.0, 0.0);
    _hasHorizontalOverlap = false;
    _hasVerticalOverlap = false;
    int levelCount = _pyramidProvider!.GetLevelCount(_currentMetadata!.SettingsProfile, _currentMetadata.Position);

    // In SingleTile mode there is one tile at level 0 with factor (1, 1) and image-sized extent,
    // keyed by the metadata tile id. It is not added to _displayedTiles here;
    // ComputeDisplayedTiles adds it, because best level stays 0 and it always counts as visible.
    if (_currentDisplayMode == DisplayModes.SingleTile)
    {
      var size = (Vector2I)(_currentMetadata!.ImageSize.Width, _currentMetadata.ImageSize.Height);
      Vector2I tilecount = _currentProvider!.DatasetSize.GetTileCount(_currentMetadata.Position, _currentMetadata.SettingsProfile);
      var tile = new ImageTileViewModel(_imageDisplay, Channels, tilecount,
        _currentMetadata.TileId, 0, (Vector2I)(1, 1), size, _currentDisplayMode, _services);
      tile.TileUpdated += TileOnTileUpdated;
      Tiles.Add(tile);
      _tileMap.Add((0, _currentMetadata.TileId), tile);
    }
    else
    {
      Vector2I standardSize;
      // Contiguous tiles use a square StandardTileSize, while separate tiles each span the full
      // image width and height.
      if (_currentMetadata!.HasContiguousTiles)
      {
        if (_currentMetadata.ImageSize.StandardTileSize == null)
          throw new InvalidOperationException(
            "Standard tile size is not defined for contiguous tiles.");
        standardSize = (Vector2I)(
          _currentMetadata.ImageSize.StandardTileSize.Value,
          _currentMetadata.ImageSize.StandardTileSize.Value);
      }
      else
      {
        standardSize = (Vector2I)(_currentMetadata.ImageSize.Width, _currentMetadata.ImageSize.Height);
      }

      for (int level = 0; level < levelCount; level++)
      {
        Vector2I tilecount = _pyramidProvider.GetLevelProvider(level).DatasetSize.GetTileCount(
          _currentMetadata.Position, _currentMetadata.SettingsProfile);
        var factors = _pyramidProvider.GetLevelFactor(level).XY;
        // Separate XY tiles are laid out in a single row and XZ tiles in a single column. The
        // unused direction is marked settled so CheckTileOverlap does not search it.
        if (!_currentMetadata.HasContiguousTiles)
        {
          switch (_currentMetadata.PlaneType)
          {
            case ImagePlaneType.XY: // Tiled only horizontal
              tilecount = tilecount with {Y = 1};
              _hasVerticalOverlap = true;
              break;
            case ImagePlaneType.XZ: // Tiled only vertical
              tilecount = tilecount with {X = 1};
              _hasHorizontalOverlap = true;
              break;
          }
        }

        // For contiguous tiles, a tile at a coarser level covers factor times more base pixels;
        // for example, standard size 512 with factor (4, 4) gives 2048 by 2048.
        Vector2I tileSize = standardSize;
        if (_currentMetadata.HasContiguousTiles)
        {
          tileSize *= factors;
        }
        
        // Tile ids are 1-based in both directions, matching the arithmetic in GetParentTile and
        // GetChildrenTile.
        for (int y = 1; y <= tilecount.Y; y++)
        {
          for (int x = 1; x <= tilecount.X; x++)
          {
            var tileId = (Vector2I)(x, y);
            var tile = new ImageTileViewModel(
              _imageDisplay, Channels, tilecount, tileId, level, factors,
              tileSize, _currentDisplayMode, _services);
            tile.TileUpdated += TileOnTileUpdated;
            Tiles.Add(tile);
            _tileMap.Add((level, tileId), tile);
          }
        }
      }

      // All tiles of the coarsest level stay displayed as a backdrop, and ComputeDisplayedTiles
      // never removes them.
      foreach (var tile in Tiles)
      {
        if (tile.Level == levelCount - 1)
          _displayedTiles.Add(tile);
      }
    }
    _needUpdateTotalImageSize = true;
    return true;
  }

  /// <summary>
  /// Runs only for MultiTile with separate tiles. It measures the gap to the first neighbour to the
  /// right and below, using the current tile's metadata and the provider. A direction with no
  /// neighbour or no metadata stays unsettled and is retried on the next Update.
  /// </summary>
  private void CheckTileOverlap()
  {
    if (_currentDisplayMode == DisplayModes.SingleTile) return;
    if (_currentMetadata!.HasContiguousTiles) return;
    if (_targetPosition == null) return;
    if (_hasHorizontalOverlap && _hasVerticalOverlap)
      return;

    // Check the first neighbour for each direction
    var tileIds = _currentProvider!.DatasetSize.GetTileIds(
      _targetPosition.Position, _targetPosition.SettingsProfile);
    var tileOverlap = _tileOverlap;
    if (!_hasHorizontalOverlap)
    {
      // Search the right neighbour
      var rightTileIdNullable = tileIds.Cast<Vector2I?>()
        .FirstOrDefault(id => id.Value.X == _currentMetadata.TileId.X + 1);
      if (rightTileIdNullable is { } rightTileId)
      {
        // Load the corresponding metadata
        var rightNeighbour = _targetPosition with {TileId = rightTileId};
        var rightNeighbourMetadata = _currentProvider.GetImageMetadata(
          rightNeighbour);
        if (rightNeighbourMetadata != null)
        {
          var bounds = ImageGeometryUtils.ComputeImageBoundary(_currentMetadata);
          var neighbourBounds = ImageGeometryUtils.ComputeImageBoundary(rightNeighbourMetadata);
          // Boundaries are in physical units, so dividing by voxel size gives pixels; for example,
          // XTo 1000, neighbour XFrom 950 and voxel size 0.5 give an overlap of 100.
          tileOverlap.X = Math.Abs(neighbourBounds.XFrom - bounds.XTo)
                          / _currentMetadata.VoxelXSize;
          _hasHorizontalOverlap = true;
        }
      }
    }
    if (!_hasVerticalOverlap)
    {
      // Search the bottom neighbour
      var bottomTileIdNullable = tileIds.Cast<Vector2I?>()
        .FirstOrDefault(id => id.Value.Y == _currentMetadata.TileId.Y + 1);
      if (bottomTileIdNullable is { } bottomTileId)
      {
        // Load the corresponding metadata
        var bottomNeighbour = _targetPosition with {TileId = bottomTileId};
        var bottomNeighbourMetadata = _currentProvider!.GetImageMetadata(
          bottomNeighbour);
        if (bottomNeighbourMetadata != null)
        {
          var bounds = ImageGeometryUtils.ComputeImageBoundary(_currentMetadata);
          var neighbourBounds = ImageGeometryUtils.ComputeImageBoundary(bottomNeighbourMetadata);
          tileOverlap.Y = Math.Abs(neighbourBounds.YFrom - bounds.YTo)
                          / _currentMetadata.VoxelYSize;
          _hasVerticalOverlap = true;
        }
      }
    }

    // A changed overlap moves every tile, including those at other levels, and changes the image
    // extent.
    if (tileOverlap != _tileOverlap)
    {
      _tileOverlap = tileOverlap;
      foreach (var tile in Tiles)
      {
        tile.UpdateTilePosition(_tileOverlap);
      }
      _needUpdateTotalImageSize = true;
    }
  }

  /// <summary>
  /// The extent is computed in pixels and converted to physical units with the voxel sizes before
  /// it is passed to ViewTransform.
  /// </summary>
  private void UpdateTotalImageSize()
  {
    if (!_needUpdateTotalImageSize) return;
    _needUpdateTotalImageSize = false;
    Vector2D totalSize;
    if (_currentDisplayMode == DisplayModes.SingleTile)
    {
      totalSize = (Vector2D)(
        (double)_currentMetadata!.ImageSize.Width, (double)_currentMetadata.ImageSize.Height);
    }
    else if (_currentMetadata!.HasContiguousTiles)
    {
      totalSize = (Vector2D)(
        (double)_currentMetadata.ImageSize.TotalWidth, (double)_currentMetadata.ImageSize.TotalHeight);
    }
    else
    {
      var tileCount = _currentMetadata.ImageSize.Tiles;
      switch (_currentMetadata.PlaneType)
      {
        case ImagePlaneType.XY: // Only horizontal tiles
          tileCount = tileCount with { Y = 1 };
          break;
        case ImagePlaneType.XZ: // Only vertical tiles
          tileCount = tileCount with { X = 1 };
          break;
      }

      // Pitch = Size - _tileOverlap
      // Total = Pitch * (TileCount - 1) + Size
      // However, we don't need to remove the overlap for the last tile since
      // the tiles layout already take it into account.
      totalSize = ((Vector2D)(Vector2I)(_currentMetadata.ImageSize.Width, _currentMetadata.ImageSize.Height) - _tileOverlap)
                  * (Vector2D)tileCount + _tileOverlap;
    }
    ViewTransform.UpdateImageSize(totalSize.X * _currentMetadata.VoxelXSize,
      totalSize.Y * _currentMetadata.VoxelYSize,
      _currentMetadata.VoxelXSize, _currentMetadata.VoxelYSize);
  }

  /// <summary>
  /// New tiles are only added when the view moved or the tiles were rebuilt. The removal pass runs
  /// on every call, so tiles from other levels are dropped as soon as their replacements at the
  /// best level finish loading.
  /// </summary>
  private void ComputeDisplayedTiles(bool hasReset)
  {
    if (_targetPosition == null) return;
    bool needComputeCorners = false;

    if (ViewTransform.TopLeftCorner != _currentTopLeftCorner
        || ViewTransform.BottomRightCorner != _currentBottomRightCorner)
    {
      _currentTopLeftCorner = ViewTransform.TopLeftCorner;
      _currentBottomRightCorner = ViewTransform.BottomRightCorner;
      needComputeCorners = true;
    }
    int levelCount = _pyramidProvider!.GetLevelCount(
      _targetPosition.SettingsProfile, _targetPosition.Position);
    if (needComputeCorners || hasReset)
    {
      // The chosen level is the last one whose X and Y factors both stay at or below 1 / zoom. The
      // loop stops at the first level that exceeds it; for example, zoom 0.3 gives 3.33, and
      // factors 1, 2 and 4 select the level with factor 2.
      double targetResolution = 1.0 / ViewTransform.Zoom;
      _currentBestLevel = 0;
      if (_currentDisplayMode == DisplayModes.MultiTile)
      {
        for (int level = 0; level < levelCount; level++)
        {
          var factors = _pyramidProvider.GetLevelFactor(level);
          if (factors.X > targetResolution || factors.Y > targetResolution)
            break;
          _currentBestLevel = level;
        }
      }

      foreach (var tile in Tiles)
      {
        if (tile.Level == _currentBestLevel
            && IsTileInFieldOfView(tile))
        {
          _displayedTiles.Add(tile);
          _needUpdatePixelInfo = true;
        }
      }
    }

    // Delay image clearing if parent is loading
    var tilesToRemove = new List<ImageTileViewModel>();
    foreach (var displayedTile in _displayedTiles)
    {
      // Coarsest-level tiles are always kept, and tiles at the best level are kept while they stay
      // in view.
      if (displayedTile.Level == levelCount - 1)
        continue;
      if (needComputeCorners && !IsTileInFieldOfView(displayedTile))
      {
        tilesToRemove.Add(displayedTile);
        continue;
      }
      if (displayedTile.Level == _currentBestLevel)
        continue;
      // A tile that never loaded anything covers no area on screen, so it is dropped immediately.
      if (displayedTile.LoadedDatasetPosition == null)
      {
        tilesToRemove.Add(displayedTile);
        continue;
      }

      if (displayedTile.Level < _currentBestLevel) // Search for a loaded parent
      {
        var parent = GetParentTile(_targetPosition, displayedTile, _currentBestLevel);
        if (parent == null // No need to display a parent
            || parent.LoadedDatasetPosition == _targetPosition) // The parent is ready
          tilesToRemove.Add(displayedTile);
      }
      else // Search for a loaded child
      {
        var children = GetChildrenTile(_targetPosition, displayedTile, _currentBestLevel);
        var displayedChildren = _displayedTiles.Intersect(children).ToHashSet();
        if (displayedChildren.Count == 0 || // No need to display children
            displayedChildren.All(t => t.LoadedDatasetPosition == _targetPosition))
          // All children are loaded
          tilesToRemove.Add(displayedTile);
      }
    }

    foreach (var displayedTile in tilesToRemove)
    {
      displayedTile.ClearImage();
    }
    _displayedTiles.ExceptWith(tilesToRemove);
    if (tilesToRemove.Count != 0)
    {
      _needUpdatePixelInfo = true;
    }
  }

  /// <summary>
  /// Tile position and size are in pixels and are scaled by the pixel ratios into view coordinates.
  /// Tiles touching the view edge count as visible, and a view with no corners yet shows nothing.
  /// </summary>
  private bool IsTileInFieldOfView(ImageTileViewModel tile)
  {
    if (_currentDisplayMode == DisplayModes.SingleTile)
      return true;
    double tileTopLeftX = tile.Position.X * ViewTransform.PixelRatioX;
    double tileBottomRightX = (tile.Position.X + tile.Size.X) * ViewTransform.PixelRatioX;
    double tileTopLeftY = tile.Position.Y * ViewTransform.PixelRatioY;
    double tileBottomRightY = (tile.Position.Y + tile.Size.Y) * ViewTransform.PixelRatioY;
    if (!ViewTransform.TopLeftCorner.HasValue) return false;
    if (!ViewTransform.BottomRightCorner.HasValue) return false;
    if (tileBottomRightX < ViewTransform.TopLeftCorner.Value.X) return false;
    if (tileTopLeftX > ViewTransform.BottomRightCorner.Value.X) return false;
    if (tileBottomRightY < ViewTransform.TopLeftCorner.Value.Y) return false;
    if (tileTopLeftY > ViewTransform.BottomRightCorner.Value.Y) return false;
    return true;
  }

  /// <summary>
  /// Compares the mouse with tile bounds directly in pixel coordinates, with edges inclusive.
  /// </summary>
  private bool IsMouseInTile(ImageTileViewModel tile)
  {
    if (!_mouseCoords.HasValue) return false;
    double tileTopLeftX = tile.Position.X;
    double tileBottomRightX = tile.Position.X + tile.Size.X;
    double tileTopLeftY = tile.Position.Y;
    double tileBottomRightY = tile.Position.Y + tile.Size.Y;
    if (_mouseCoords.Value.X < tileTopLeftX) return false;
    if (_mouseCoords.Value.X > tileBottomRightX) return false;
    if (_mouseCoords.Value.Y < tileTopLeftY) return false;
    if (_mouseCoords.Value.Y > tileBottomRightY) return false;
    return true;
  }

  /// <summary>
  /// For contiguous tiles, the 1-based id is rescaled by the ratio of level factors; for example,
  /// tile 5 at factor 1 maps to parent (5 - 1) * 1 / 4 + 1 = 2 at factor 4. Separate tiles keep the
  /// same id across levels. Returns null when no tile with that key exists.
  /// </summary>
  private ImageTileViewModel? GetParentTile(DatasetPosition datasetPosition,
    ImageTileViewModel tile, int parentLevel)
  {
    Vector2I parentTileIndex;
    if (_currentMetadata!.HasContiguousTiles)
    {
      var oldFactors = _pyramidProvider!.GetLevelFactor(tile.Level).XY;
      var newFactors = _pyramidProvider.GetLevelFactor(parentLevel).XY;
      parentTileIndex = (tile.TileId - 1) * oldFactors / newFactors
                        + 1;
    }
    else
    {
      parentTileIndex = tile.TileId;
    }
    return _tileMap.GetValueOrDefault((parentLevel, parentTileIndex));
  }

  /// <summary>
  /// Returns only children present in _tileMap, so the set can be empty at the image edge.
  /// </summary>
  private IImmutableSet<ImageTileViewModel> GetChildrenTile(DatasetPosition datasetPosition,
    ImageTileViewModel tile, int childrenLevel)
  {
    var children = ImmutableHashSet.CreateBuilder<ImageTileViewModel>();
    if (_currentMetadata!.HasContiguousTiles)
    {
      var oldFactors = _pyramidProvider!.GetLevelFactor(tile.Level).XY;
      var newFactors = _pyramidProvider.GetLevelFactor(childrenLevel).XY;
      // The child range covers 0-based ids from (id-1)*old/new through id*old/new-1, written as
      // 1-based. For example, parent tile 2 at factor 4 going to factor 1 gives children 5 to 8.
      // The lookup skips ids past the edge that are absent from _tileMap.
      var startChild = (tile.TileId - 1) * oldFactors / newFactors
         + 1;
      var endChild = tile.TileId * oldFactors / newFactors;
      for (int y = startChild.Y; y <= endChild.Y; y++)
      {
        for (int x = startChild.X; x <= endChild.X; x++)
        {
          var tileIndex = (Vector2I)(x, y);
          var child = _tileMap.GetValueOrDefault(
            (childrenLevel, tileIndex));
          if (child != null)
          {
            children.Add(child);
          }
        }
      }
    }
    else
    { // In this case, there is always the same number of children and parent.
      var child = _tileMap.GetValueOrDefault(
        (childrenLevel, tile.TileId));
      if (child != null)
      {
        children.Add(child);
      }
    }
    return children.ToImmutable();
  }

  /// <summary>
  /// Only records the mouse position; intensities change on the next UpdatePixelInfo call.
  /// </summary>
  public void ShowPixelInfo(Vector2D mouseCoords)
  {
    _mouseCoords = mouseCoords; 
    _needUpdatePixelInfo = true;
  }

  public void HidePixelInfo()
  {
    _mouseCoords = null;
    _needUpdatePixelInfo = true;
  }

  /// <summary>
  /// When several displayed tiles contain the mouse, the one with the lowest level is used, since
  /// it has the finest resolution. Channels without a value in the returned dictionary, or all
  /// channels when no tile matches, have their intensity hidden.
  /// </summary>
  public void UpdatePixelInfo()
  {
    if (!_needUpdatePixelInfo) return;
    _needUpdatePixelInfo = false;
    if (_mouseCoords == null)
    {
      foreach (var channel in Channels)
      {
        channel.HidePixelIntensity();
      }
      return;
    }

    ImageTileViewModel? candidateTile = null;
    foreach (var tile in _displayedTiles)
    {
      if (!IsMouseInTile(tile)) continue;
      if (candidateTile == null || tile.Level < candidateTile.Level)
      {
        candidateTile = tile;
      }
    }
    var channelsIntensity = candidateTile?.GetChannelsIntensityAtCoords(_mouseCoords.Value)
                          ?? ImmutableDictionary<int, int>.Empty;
    foreach (var channel in Channels)
    {
      if (channelsIntensity.TryGetValue(channel.ChannelIndex, out var intensity))
      {
        channel.ShowPixelIntensity(intensity);
      }
      else
      {
        channel.HidePixelIntensity();
      }
    }
  }

  /// <summary>
  /// A tile that received new image data can change the intensity under the mouse, so the next
  /// UpdatePixelInfo reads it again.
  /// </summary>
  private void TileOnTileUpdated(object sender, EventArgs e)
  {
    _needUpdatePixelInfo = true;
  }
}
