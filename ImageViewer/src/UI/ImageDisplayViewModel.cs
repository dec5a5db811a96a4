/*
 * Drives one image display: it keeps a dataset position (time point, settings profile, position,
 * tile, plane, view), checks it against the provider's dataset size, can follow the live
 * acquisition buffer, picks single-tile or multi-tile display, and formats pixel info and converts
 * between image pixels and stage coordinates. Property setters mostly raise change notifications
 * and set the flags _needDatasetPositionCheck and _needDisplayModeCheck. Update() is the driver
 * that reads those flags in a fixed order and then hands the result to the image layer.
 * OnModelChanged loads the provider, buffer and position from the model.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.ImageBuffer;
using ImageIO.Services.ImageProviders.PyramidProvider;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Services;
using SoftwareCommon.UI.Core;
using SoftwareCommon.Utilities;
using ImageViewer.Models;
using ImageViewer.UI.ImageLayer;

namespace ImageViewer.UI
{
	public class ImageDisplayViewModel : BaseEditionViewModel<ImageDisplay>
	{
		/// <summary>
		/// Set only in OnModelChanged, and only when the model's provider is an
		/// ImageBufferAwareProvider; a non-null buffer is what enables following the acquisition.
		/// </summary>
		private IImageBuffer? _imageBuffer;
		/// <summary>
		/// Cached reference and ModifiedVersion of the provider's dataset size, so
		/// UpdateDatasetSize can detect both a replaced object and an in-place change.
		/// </summary>
		private IDatasetSize? _datasetSize;
		private int? _datasetSizeVersion;
		/// <summary>
		///     Indicates that the DatasetSize have changed and FollowAcquisition position might need to be updated.
		///     The position may not be updated if FollowAcquisition is off or the current position is already
		///     the latest acquired plane.
		/// </summary>
		private bool _needDatasetPositionCheck;
		/// <summary>
		/// Recomputed by CheckPyramid on every Update and read by UpdateDisplayMode.
		/// </summary>
		private bool _hasPyramid;

		private IImageProvider? _imageProvider;
		private IImageProvider? _sourceImageProvider;
		private string? _firstAlternativeProviderIdentifier;
		private ImageMetadata? _metadata;
		private DatasetPosition _datasetPosition;
		/// <summary>
		/// Starts at -1, so a buffer reporting any other version is seen as new on the first
		/// CheckImageBuffer.
		/// </summary>
		private int _bufferImageAcquisitionVersion = -1;
		/// <summary>
		/// Starts true so the first Update that has a dataset size evaluates the display mode.
		/// </summary>
		private bool _needDisplayModeCheck = true;
		/// <summary>
		/// Remembers the user's last choice made while both modes were allowed; UpdateDisplayMode
		/// restores it when both become allowed again.
		/// </summary>
		private DisplayModes _preferredDisplayMode = DisplayModes.MultiTile;
		private DisplayModes _displayMode = DisplayModes.MultiTile;

		private bool _canDisplayFullImage;
		private bool _canDisplayPartialImage;

		/// <summary>
		/// One-based pixel coordinates under the mouse, filled by ShowPixelInfo.
		/// </summary>
		private Vector2I _mouseCoordinates = new(1, 1);
		private bool _showCoordinates;

		private IImmutableList<string> _positions = ImmutableList<string>.Empty;
		private IImmutableList<string> _settingsProfiles = ImmutableList<string>.Empty;
		private IImmutableList<Vector2I> _tileIds = ImmutableList<Vector2I>.Empty;

		private bool _followTimePoint = true;
		private bool _followPlane;
		private bool _isHistogramVisible;

		public ImageDisplayViewModel(ImageDisplay imageDisplay, AppServices services) : base(imageDisplay)
		{
			ViewTransform = new ViewTransformViewModel();
			Image         = new ImageLayerViewModel(imageDisplay, ViewTransform, services);
			_datasetPosition     = imageDisplay.DatasetPosition;

			MoveToView1Command           = new ViewModelCommand(MoveToView1);
			MoveToView2Command           = new ViewModelCommand(MoveToView2);
			SwitchFollowTimePointCommand = new ViewModelCommand(SwitchFollowTimePoint);
			SwitchFollowPlaneCommand     = new ViewModelCommand(SwitchFollowPlane);
		}

		public ImageLayerViewModel          Image                       { get; }
		/// <summary>
		/// A new provider can change the tile layout, so the display mode is re-evaluated on the
		/// next Update.
		/// </summary>
		public IImageProvider?              ImageProvider               { get => _imageProvider; private set { if (_imageProvider == value) return; SetProperty(ref _imageProvider, value); _needDisplayModeCheck = true; } }
		public IImageProvider?              SourceImageProvider         { get => _sourceImageProvider; private set { if (_sourceImageProvider == value) return; SetProperty(ref _sourceImageProvider, value); } }
		public string?                      FirstAlternativeProviderIdentifier { get => _firstAlternativeProviderIdentifier; set { if (_firstAlternativeProviderIdentifier == value) return; SetProperty(ref _firstAlternativeProviderIdentifier, value); } }

		public DisplayModes DisplayMode
		{
			get => _displayMode;
			// Entering MultiTile resets TileId to the smallest tile. UpdateDisplayMode sets
			// CanDisplayFullImage and CanDisplayPartialImage before it assigns DisplayMode. So
			// when only one mode is allowed, a forced change does not overwrite the stored
			// preference.
			set
			{
				if (_displayMode == value) return;
				SetProperty(ref _displayMode, value);
				OnPropertyChanged(nameof(CanEditTileId));
				OnPropertyChanged(nameof(IsTileMiniMapVisible));
				OnPropertyChanged(nameof(IsDisplayingFullImage));
				if (DisplayMode == DisplayModes.MultiTile)
					DatasetPosition = DatasetPosition with { TileId = FirstTile };
				if (CanDisplayFullImage && CanDisplayPartialImage)
					_preferredDisplayMode = DisplayMode;
			}
		}

		/// <summary>
		///     Binding for a checkbox
		/// </summary>
		public bool IsDisplayingFullImage
		{
			// True in MultiTile, or in SingleTile when there is only one tile: TileCount (1,1)
			// gives true, TileCount (3,1) in SingleTile gives false.
			get => DisplayMode == DisplayModes.MultiTile || TileCount is not ({ X: > 1 } or { Y: > 1 });
			// A request the current capabilities do not allow is ignored. Checking the box picks
			// MultiTile only when there is more than one tile.
			set
			{
				if (value && CanDisplayFullImage)
					DisplayMode = TileCount is { X: > 1 } or { Y: > 1 } ? DisplayModes.MultiTile : DisplayModes.SingleTile;
				if (!value && CanDisplayPartialImage)
					DisplayMode = DisplayModes.SingleTile;
			}
		}

		public DatasetPosition DatasetPosition
		{
			get => _datasetPosition;
			// The setter writes the model first, raises a notification for each component that
			// changed, refreshes the lists that depend on it, and requests a position check for
			// the next Update.
			private set
			{
				if (_datasetPosition.Equals(value)) return;
				Model.DatasetPosition = value;
				var old = _datasetPosition;
				SetProperty(ref _datasetPosition, value);
				if (old.TimePoint != DatasetPosition.TimePoint)
					OnPropertyChanged(nameof(TimePoint));
				if (old.SettingsProfile != DatasetPosition.SettingsProfile)
				{
					OnPropertyChanged(nameof(SettingsProfile));
					OnPropertyChanged(nameof(ViewCount));
					// Tile ids depend on the settings profile, and the number of tiles can change
					// the allowed display modes.
					UpdateTileIds();
					_needDisplayModeCheck = true;
				}
				if (old.Position != DatasetPosition.Position)
				{
					OnPropertyChanged(nameof(Position));
					// The settings profiles and tile ids available depend on the position.
					UpdateSettingsList();
					UpdateTileIds();
					_needDisplayModeCheck = true;
				}
				if (!Equals(old.TileId, DatasetPosition.TileId))
					OnPropertyChanged(nameof(TileId));
				if (old.Plane != DatasetPosition.Plane)
				{
					OnPropertyChanged(nameof(Plane));
					if (ShowCoordinates)
						OnPropertyChanged(nameof(PixelZ));
				}
				if (old.View != DatasetPosition.View)
					OnPropertyChanged(nameof(View));
				// UpdateDatasetPosition clears this flag after its own assignment, so its
				// corrections do not re-arm it.
				_needDatasetPositionCheck = true;
			}
		}

		public int    TimePoint       { get => DatasetPosition.TimePoint;   set => DatasetPosition = DatasetPosition with { TimePoint = value }; }
		/// <summary>
		/// A null settings profile or position is shown as a placeholder text. The stored value
		/// stays null.
		/// </summary>
		public string SettingsProfile { get => DatasetPosition.SettingsProfile ?? "N/A"; set => DatasetPosition = DatasetPosition with { SettingsProfile = value }; }
		public string Position        { get => DatasetPosition.Position ?? "Undefined"; set => DatasetPosition = DatasetPosition with { Position = value }; }
		public Vector2I TileId        { get => DatasetPosition.TileId;      set => DatasetPosition = DatasetPosition with { TileId = value }; }

		public int    Plane           { get => DatasetPosition.Plane; set { if (DatasetPosition.Plane == value) return; DatasetPosition = DatasetPosition with { Plane = value }; } }
		public int    View            { get => DatasetPosition.View;    set { if (DatasetPosition.View == value) return; DatasetPosition = DatasetPosition with { View = value }; } }

		/// <summary>
		/// Following the time point locks the time point. Following the plane locks settings,
		/// position, tile and plane. Lists with at most one entry cannot be edited, and a tile can
		/// be chosen only in SingleTile.
		/// </summary>
		public bool CanEditTimePoint           => !FollowTimePoint;
		public bool CanEditSettings            => !FollowPlane && SettingsProfiles.Count > 1;
		public bool CanEditPosition            => !FollowPlane && Positions.Count > 1;
		public bool CanEditTileId              => !FollowPlane && TileIds.Count > 1 && DisplayMode == DisplayModes.SingleTile;
		public bool CanEditPlane               => !FollowPlane;

		public bool CanDisplayPartialImage     { get => _canDisplayPartialImage; private set { if (_canDisplayPartialImage == value) return; SetProperty(ref _canDisplayPartialImage, value); } }
		public bool CanDisplayFullImage        { get => _canDisplayFullImage; private set { if (_canDisplayFullImage == value) return; SetProperty(ref _canDisplayFullImage, value); } }

		public ImageMetadata? Metadata
		{
			get => _metadata;
			// Notifies only the dependent properties that actually changed. A change in tile
			// layout requests a display mode check. Voxel sizes are re-notified only when the
			// pixel strings show sizes, not coordinates.
			set
			{
				if (Equals(_metadata, value)) return;
				var old = _metadata;
				SetProperty(ref _metadata, value);
				if (old?.TimeDelta != Metadata?.TimeDelta)
					OnPropertyChanged(nameof(TimeDelta));
				if (!Equals(old?.ImageSize.Tiles, Metadata?.ImageSize.Tiles))
				{
					OnPropertyChanged(nameof(TileCount));
					OnPropertyChanged(nameof(IsTileMiniMapVisible));
					OnPropertyChanged(nameof(IsDisplayingFullImage));
					_needDisplayModeCheck = true;
				}
				if (old?.ImageSize.Planes != Metadata?.ImageSize.Planes)
					OnPropertyChanged(nameof(PlaneCount));
				if (old?.ImageSize.Views != Metadata?.ImageSize.Views)
					OnPropertyChanged(nameof(ViewCount));
				if (ShowCoordinates == false)
				{
					if (old?.VoxelXSize != Metadata?.VoxelXSize)
						OnPropertyChanged(nameof(PixelX));
					if (old?.VoxelYSize != Metadata?.VoxelYSize)
						OnPropertyChanged(nameof(PixelY));
					if (old?.VoxelZSize != Metadata?.VoxelZSize)
						OnPropertyChanged(nameof(PixelZ));
				}
				// The plane type decides which axis is missing and which one stands for depth, so
				// all three strings change.
				if (old?.PlaneType != Metadata?.PlaneType)
				{
					OnPropertyChanged(nameof(PixelX));
					OnPropertyChanged(nameof(PixelY));
					OnPropertyChanged(nameof(PixelZ));
				}
				// New metadata can make the current plane or view out of range, so the position is
				// validated again.
				_needDatasetPositionCheck = true;
			}
		}

		public string     TimeDelta      => Metadata is { TimeDelta: {} t } ? Time.FormatDuration(Metadata.TimeDelta) : "N/A";
		/// <summary>
		/// Without metadata a single 1x1 tile, one plane and one view are assumed.
		/// </summary>
		public Vector2I   TileCount      => Metadata?.ImageSize.Tiles ?? new(1, 1);
		public int        PlaneCount     => _metadata?.ImageSize.Planes ?? 1;
		public int        ViewCount      => _metadata?.ImageSize.Views ?? 1;
		public int        TimePointCount => _datasetSize?.TimePointCount ?? 1;

		/// <summary>
		/// The position is saved before the list is replaced and assigned back afterwards. Any
		/// change to DatasetPosition made by handlers of the list notification is therefore undone;
		/// if nothing changed, the assignment returns early.
		/// </summary>
		public IImmutableList<string> SettingsProfiles { get => _settingsProfiles; private set { if (SettingsProfiles.SequenceEqual(value)) return; var position = DatasetPosition; SetProperty(ref _settingsProfiles, value); OnPropertyChanged(nameof(CanEditSettings)); DatasetPosition = position; } }
		public IImmutableList<string> Positions        { get => _positions; private set { if (Positions.SequenceEqual(value)) return; var position = DatasetPosition; SetProperty(ref _positions, value); OnPropertyChanged(nameof(CanEditPosition)); DatasetPosition = position; } }
		public IImmutableList<Vector2I> TileIds        { get => _tileIds; private set { if (TileIds.SequenceEqual(value)) return; SetProperty(ref _tileIds, value); OnPropertyChanged(nameof(CanEditTileId)); } }
		/// <summary>
		/// Smallest X, then smallest Y: {(2,1),(1,3),(1,2)} gives (1,2). An empty list gives (1,1).
		/// </summary>
		private Vector2I FirstTile => TileIds.Count == 0 ? new(1, 1) : TileIds.OrderBy(t => t.X).ThenBy(t => t.Y).First();

		/// <summary>
		/// Switches the three pixel strings between mouse coordinates and voxel sizes.
		/// </summary>
		private bool ShowCoordinates
		{
			get => _showCoordinates;
			set
			{
				if (value == _showCoordinates) return;
				SetProperty(ref _showCoordinates, value);
				OnPropertyChanged(nameof(PixelLabel));
				OnPropertyChanged(nameof(PixelX));
				OnPropertyChanged(nameof(PixelY));
				OnPropertyChanged(nameof(PixelZ));
			}
		}

		private Vector2I MouseCoordinates
		{
			get => _mouseCoordinates;
			set
			{
				if (Equals(value, _mouseCoordinates)) return;
				SetProperty(ref _mouseCoordinates, value);
				if (ShowCoordinates)
				{
					OnPropertyChanged(nameof(PixelX));
					OnPropertyChanged(nameof(PixelY));
					OnPropertyChanged(nameof(PixelZ));
				}
			}
		}

		public string PixelLabel => ShowCoordinates ? "Coordinates" : "Voxel size";
		/// <summary>
		/// ZY planes have no X axis and XZ planes have no Y axis. For those planes,
		/// PixelZ shows the in-plane axis that stands for depth.
		/// </summary>
		public string PixelX => ShowCoordinates ? (Metadata?.PlaneType == ImagePlaneType.ZY ? "N/A" : MouseCoordinates.X.ToString()) :
			Metadata == null ? "N/A" : Metadata.PlaneType == ImagePlaneType.ZY ? "N/A" : $"{Metadata.VoxelXSize:N3}μm";
		public string PixelY => ShowCoordinates ? (Metadata?.PlaneType == ImagePlaneType.XZ ? "N/A" : MouseCoordinates.Y.ToString()) :
			Metadata == null ? "N/A" : Metadata.PlaneType == ImagePlaneType.XZ ? "N/A" : $"{Metadata.VoxelYSize:N3}μm";
		/// <summary>
		/// For XZ planes the image Y axis is depth and for ZY the image X axis is; mouse (10,25) on
		/// an XZ plane shows "25", and size mode shows VoxelYSize. Other planes show the current
		/// plane number, or "N/A" for a single-plane stack.
		/// </summary>
		public string PixelZ => ShowCoordinates
			? ((Metadata?.PlaneType == ImagePlaneType.XZ)
				? MouseCoordinates.Y.ToString()
				: (Metadata?.PlaneType == ImagePlaneType.ZY)
					? MouseCoordinates.X.ToString()
					: PlaneCount == 1 ? "N/A" : Plane.ToString())
			: (Metadata?.PlaneType == ImagePlaneType.XZ)
				? $"{Metadata.VoxelYSize:N3}μm"
				: Metadata?.PlaneType == ImagePlaneType.ZY
					? $"{Metadata.VoxelXSize:N3}μm"
					: Metadata?.VoxelZSize == null ? "N/A" : $"{Metadata.VoxelZSize:N3}μm";

		public bool FollowTimePoint
		{
			// Reads false whenever there is no buffer, whatever the stored flag is. There is no
			// equality guard, so every assignment notifies and requests a position check.
			get => CanFollowAcquisition && _followTimePoint;
			set
			{
				SetProperty(ref _followTimePoint, value);
				OnPropertyChanged(nameof(CanEditTimePoint));
				// Following the plane implies following the time point. Turning time off turns
				// plane off, and turning plane on turns time on. Each cascade stops because the
				// second setter leaves the first flag unchanged.
				if (_followTimePoint == false)
					FollowPlane = false;
				_needDatasetPositionCheck = true;
			}
		}

		public bool FollowPlane
		{
			get => CanFollowAcquisition && _followPlane;
			set
			{
				SetProperty(ref _followPlane, value);
				OnPropertyChanged(nameof(CanEditSettings));
				OnPropertyChanged(nameof(CanEditPosition));
				OnPropertyChanged(nameof(CanEditTileId));
				OnPropertyChanged(nameof(CanEditPlane));
				if (_followPlane == true)
					FollowTimePoint = true;
				_needDatasetPositionCheck = true;
			}
		}

		public bool CanFollowAcquisition => _imageBuffer != null;

		public bool IsHistogramVisible         { get => _isHistogramVisible; set { if (_isHistogramVisible == value) return; SetProperty(ref _isHistogramVisible, value); } }
		public bool IsTileMiniMapVisible       => DisplayMode == DisplayModes.SingleTile && (TileCount.X > 1 || TileCount.Y > 1);
		public ViewTransformViewModel ViewTransform { get; }

		public ViewModelCommand MoveToView1Command           { get; }
		public ViewModelCommand MoveToView2Command           { get; }
		public ViewModelCommand SwitchFollowTimePointCommand { get; }
		public ViewModelCommand SwitchFollowPlaneCommand     { get; }

		public override void Update()
		{
			// The order matters. The buffer version is checked first so a new acquisition flags a
			// position check. The dataset size is refreshed before the position is validated
			// against it. Metadata is fetched for the final position, and the pyramid and display
			// mode checks read that metadata.
			base.Update();
			CheckImageBuffer();
			UpdateDatasetSize();
			UpdateDatasetPosition();
			UpdateMetadata();
			CheckPyramid();
			UpdateDisplayMode();
			if (Metadata != null)
				Image.Update(DatasetPosition, Metadata, DisplayMode);
		}

		private void CheckImageBuffer()
		{
			if (_imageBuffer == null)
				return;
			// A new acquisition version matters only while following; otherwise the shown position
			// stays.
			if (_bufferImageAcquisitionVersion != _imageBuffer.ImageAcquisitionVersion)
			{
				_bufferImageAcquisitionVersion = _imageBuffer.ImageAcquisitionVersion;
				if (FollowPlane || FollowTimePoint)
					_needDatasetPositionCheck = true;
			}
		}

		private void UpdateDatasetSize()
		{
			// Catches a replaced dataset size object and one that changed in place, detected
			// through ModifiedVersion.
			if (!ReferenceEquals(_datasetSize, ImageProvider?.DatasetSize) ||
				_datasetSize?.ModifiedVersion != _datasetSizeVersion)
			{
				_datasetSize        = ImageProvider?.DatasetSize;
				_datasetSizeVersion = _datasetSize?.ModifiedVersion;
				_needDatasetPositionCheck = true;
				_needDisplayModeCheck     = true;
				OnPropertyChanged(nameof(TimePointCount));
				UpdateSettingsList();
				UpdatePositions();
				UpdateTileIds();
			}
		}

		private void UpdateDatasetPosition()
		{
			if (!_needDatasetPositionCheck)
				return;
			var position = DatasetPosition;
			// FollowPlane is checked first because it also moves settings, position and plane.
			// When the buffer has nothing to report, the current position is kept.
			if (FollowPlane)
			{
				position = GetLatestPlaneDatasetPosition() ?? position;
			}
			else if (FollowTimePoint)
			{
				position = GetLatestTimePointDatasetPosition() ?? position;
			}
			// With no dataset size the comparison is also not true, so recovery is tried. Recovery
			// returns null in that case, and the position is left as is.
			if (_datasetSize?.IsDatasetPositionValid(position, true) != true)
				position = GetRecoveredPosition() ?? position;
			DatasetPosition = position;
			_needDatasetPositionCheck = false;
		}

		private void UpdateMetadata()
		{
			// Null metadata, such as with no provider, clears the image and the pixel info.
			Metadata = ImageProvider?.GetImageMetadata(DatasetPosition);
			if (Metadata == null)
			{
				ClearViewer();
				return;
			}
		}

		private void CheckPyramid()
		{
			var pyramids = ImageProvider?.GetOptionalData("Pyramids") as IPyramidProvider;
			// With no pyramid provider the lifted comparison is false. Non-contiguous tiles no
			// larger than 512x512 are also treated as if they had a pyramid.
			_hasPyramid = (pyramids?.GetLevelCount(DatasetPosition.SettingsProfile, DatasetPosition.Position) > 1);
			if (!_hasPyramid && Metadata is { HasContiguousTiles: false, ImageSize.Width: <= 512, ImageSize.Height: <= 512 })
				_hasPyramid = true;
			// A pyramid appearing while the full image is not allowed may now allow it.
			if (_hasPyramid && CanDisplayFullImage == false)
				_needDisplayModeCheck = true;
		}

		private void UpdateDisplayMode()
		{
			// Example with contiguous tiles (3,2) and a pyramid: full allowed, partial not, giving
			// MultiTile. Same without a pyramid: full not allowed, partial allowed, giving
			// SingleTile. With non-contiguous tiles and a pyramid both are allowed and the stored
			// preference wins. A single tile always ends in SingleTile.
			if (_datasetSize == null) return;
			if (!_needDisplayModeCheck) return;
			_needDisplayModeCheck = false;
			var      hasMultipleTile     = TileCount.X > 1 || TileCount.Y > 1;
			var      hasPyramids         = _hasPyramid && hasMultipleTile;
			CanDisplayFullImage = hasPyramids || !hasMultipleTile;
			if (_datasetSize.HasContiguousTiles)
				CanDisplayPartialImage = !CanDisplayFullImage;
			else
				CanDisplayPartialImage = hasMultipleTile;

			if (!CanDisplayPartialImage && hasMultipleTile)
				DisplayMode = DisplayModes.MultiTile;
			// Without pyramids this overrides the MultiTile set just above.
			if (!hasPyramids)
				DisplayMode = DisplayModes.SingleTile;

			if (CanDisplayFullImage && CanDisplayPartialImage)
				DisplayMode = _preferredDisplayMode;
		}

		private void UpdateSettingsList()
		{
			var settings = (_datasetSize?.GetSettingsProfiles(DatasetPosition.Position) ?? ImmutableList<string>.Empty);
			// Null profile names are dropped from the list.
			if (settings.Contains(null))
				settings = ImmutableList.Create(settings.Where(s => s != null).ToArray());
			SettingsProfiles = settings;
		}

		private void UpdatePositions()
		{
			Positions = _datasetSize?.Positions ?? ImmutableList<string>.Empty;
		}

		private void UpdateTileIds()
		{
			TileIds = _datasetSize?.GetTileIds(DatasetPosition.Position, DatasetPosition.SettingsProfile) ?? ImmutableList<Vector2I>.Empty;
		}

		private void ClearViewer()
		{
			Image.Clear();
			HidePixelInfo();
		}

		/// <summary>
		///     Get the first position from the dataset
		/// </summary>
		private DatasetPosition? GetRecoveredPosition()
		{
            if (_datasetSize == null || _datasetSize.TimePointCount == 0)
				return null;

			var position = DatasetPosition;
			if (position.TimePoint > _datasetSize.TimePointCount)
				position = position with { TimePoint = _datasetSize.TimePointCount };

			if (!_datasetSize.Positions.Contains(position.Position))
				position = position with { Position = _datasetSize.Positions[0] };

			var settings = _datasetSize.GetSettingsProfiles(position.Position);
			if (!settings.Contains(position.SettingsProfile) && settings.Count > 0)
				position = position with { SettingsProfile = settings[0] };

			var tileIds = _datasetSize.GetTileIds(position.Position, position.SettingsProfile);
			if ((DisplayMode == DisplayModes.MultiTile || !tileIds.Contains(position.TileId)) && tileIds.Count > 0)
				position = position with { TileId = tileIds.OrderBy(t => t.X).ThenBy(t => t.Y).First() };

			var metadata = ImageProvider.GetImageMetadata(position);
			if (metadata != null)
			{
				var planes = metadata.ImageSize.Planes;
				if (position.Plane > planes)
					position = position with { Plane = planes };
				var views = metadata.ImageSize.Views;
				if (position.View > views)
					position = position with { View = views };
				return position;
			}

			return null;
		}

		/// <summary>
		///     Get the current position in the dataset, selecting the last plane acquired
		///     Null is returned if no image have been acquired
		/// </summary>
		private DatasetPosition? GetLatestPlaneDatasetPosition()
		{
			var latestAcquired = _imageBuffer?.GetLastAcquired(View);
			latestAcquired = latestAcquired == null ? null : latestAcquired with { Channel = null };
			if (DisplayMode == DisplayModes.MultiTile)
				latestAcquired = latestAcquired == null ? null : latestAcquired with { TileId = FirstTile };
			return latestAcquired;
		}

		/// <summary>
		///     Get the current position in the dataset, selecting the last time point acquired
		///     Null is returned if no image have been acquired
		/// </summary>
		private DatasetPosition? GetLatestTimePointDatasetPosition()
		{
			if (_imageBuffer == null)
				return null;

			// Determine the latest time point based on the Saved status and whether all images of the acquisition were acquired
			var position = DatasetPosition;
			// In MultiTile the last tile, TileCount, is checked, so a time point counts only once
			// its last tile is there.
			if (DisplayMode == DisplayModes.MultiTile)
				position = position with { TileId = TileCount };
			if (_imageBuffer.Metadata == null)
				return null;
			var latestTimePoint = _imageBuffer.Metadata.TimePoint;
			var isComplete = false;
			// If the buffer is working on this position, its time point is used only when all
			// images are acquired; otherwise the previous one is used, never below 1. It then
			// steps back to the newest saved time point: buffer at 7, incomplete, 6 unsaved, 5
			// saved gives 5.
			if (_imageBuffer.Metadata?.IsMetadataForPosition(position with { TimePoint = latestTimePoint }) == true)
			{
				if (_imageBuffer.HasAcquiredAllImages())
					isComplete = true;
				else
					latestTimePoint = Math.Max(1, latestTimePoint - 1);
			}
			if (!isComplete)
				while (latestTimePoint > 1 && !_imageBuffer.IsSaved(position with { TimePoint = latestTimePoint }))
					latestTimePoint--;

			// The last tile was only used for the checks; the shown tile goes back to the smallest
			// one.
			if (DisplayMode == DisplayModes.MultiTile)
				position = position with { TileId = FirstTile };

			return position with { TimePoint = latestTimePoint };
		}

		/// <summary>
		///     Switch between view 1 and 2
		/// </summary>
		public void SwitchView()
		{
			// Cycles 1 to ViewCount: with two views, 1 goes to 2 and 2 goes to 1.
			if (View < ViewCount)
				View += 1;
			else
				View = 1;
		}

		private void MoveToView1()
		{
			View = 1;
		}

		private void MoveToView2()
		{
			View = 2;
		}

		/// <summary>
		///     Toggle the FollowTimePoint
		///     FollowTimePoint can be set to false by clicking on various property selector
		///     Call this function when the user click on the Follow TimePoint button
		/// </summary>
		public void SwitchFollowTimePoint()
		{
			FollowTimePoint = !FollowTimePoint;
		}

		/// <summary>
		///     Toggle the FollowPlane
		///     Call this function when the user click on the Follow Plane button.
		/// </summary>
		public void SwitchFollowPlane()
		{
			FollowPlane = !FollowPlane;
		}

		public void ShowPixelInfo(double mouseX, double mouseY)
		{
			// Bounds are checked in display units and then divided by the pixel ratio. Floor plus
			// one gives one-based pixels: 10.6 with ratio 2 gives 5.3 and then 6. The image layer
			// receives the value before flooring.
			if (ViewTransform.ImageSize == null || mouseX < 0 || mouseY < 0 || mouseX >= ViewTransform.ImageSize.Value.X || mouseY >= ViewTransform.ImageSize.Value.Y)
			{
				HidePixelInfo();
				return;
			}
			mouseX                   /= ViewTransform.PixelRatioX;
			mouseY                   /= ViewTransform.PixelRatioY;
			ShowCoordinates          =  true;
			var x                    =  (int) Math.Floor(mouseX) + 1;
			var y                    =  (int) Math.Floor(mouseY) + 1;
			MouseCoordinates         =  new(x, y);
			Image.ShowPixelInfo(new(mouseX, mouseY));
		}

		public void HidePixelInfo()
		{
			ShowCoordinates = false;
			Image.HidePixelInfo();
		}

		/// <summary>
		///     Return the stage coordinates of an image pixel
		///     Null is returned if no position is currently selected
		/// </summary>
		public Vector3D? ImageCoordsToStageCoords(Tuple<double, double>? imageCoords)
		{
			if (imageCoords == null || Metadata?.Coordinates == null)
				return null;
			var offsets = ImageCoordsToPhysicalOffsets(imageCoords);
			if (offsets == null)
				return null;
			// The stage position is the metadata coordinate minus the offset; the Z offset is
			// multiplied by ZStackDirection.
			var x = Metadata.Coordinates.X - offsets.Value.X;
			var y = Metadata.Coordinates.Y - offsets.Value.Y;
			var z = Metadata.Coordinates.Z - offsets.Value.Z * Metadata.ZStackDirection;
			return new(x, y, z);
		}

		/// <summary>
		///     Return the position of an image pixel, offset from the stage position
		///     Null is returned if no position is currently selected or if an information is not available
		/// </summary>
		public Vector3D? ImageCoordsToPhysicalOffsets(Tuple<double, double>? imageCoords)
		{
			if (imageCoords == null || Metadata?.ImageSize == null)
				return null;
			// X coordinate of the center of the image
			var xCenter = (Metadata.ImageSize.Width + 1) / 2.0;
			// Y coordinate of the center of the image
			var yCenter = (Metadata.ImageSize.Height + 1) / 2.0;
			// x is independent from the plane since we always have a field of view covering the whole brain width
			var x = (imageCoords.Item1 - xCenter) * Metadata.VoxelXSize;
			// y is independent from the plane since we always have a field of view covering the whole brain height
			var y = -(imageCoords.Item2 - yCenter) * Metadata.VoxelYSize;
			var z = PlaneToPhysicalZOffset();
			// The Z offset is null only without metadata.
			if (z == null)
				return null;
			return new(x, y, z.Value);
		}

		/// <summary>
		///     Compute the stage offset between the current plane and the center plane
		/// </summary>
		public double? PlaneToPhysicalZOffset()
		{
			if (Metadata?.ImageSize == null)
				return null;

			// Z coordinate of the center of the plane stack
			var zCenter = (Metadata.ImageSize.Planes - 1) / 2.0;
			return Metadata.VoxelZSize == null ? 0 : (Plane - 1 - zCenter) * Metadata.VoxelZSize.Value;
		}

		/// <summary>
		///     Return the image coordinates from physical offsets.
		///     Null is returned if no position is currently selected, no metadata are avaiable, or if a value is missing
		/// </summary>
		public Vector2D? PhysicalOffsetToImageCoords(Vector2D? offsets)
		{
			if (offsets == null || Metadata?.ImageSize == null)
				return null;
			// X coordinate of the center of the image
			var xCenter = (Metadata.ImageSize.Width + 1) / 2.0;
			// Y coordinate of the center of the image
			var yCenter = (Metadata.ImageSize.Height + 1) / 2.0;
			// Inverse of the X and Y part of ImageCoordsToPhysicalOffsets, so an offset of 21.75
			// with 0.5 voxel size and width 512 gives back 300.
			var x = offsets.Value.X / Metadata.VoxelXSize + xCenter;
			var y = -offsets.Value.Y / Metadata.VoxelYSize + yCenter;
			return new(x, y);
		}

		protected override void OnModelChanged()
		{
			base.OnModelChanged();
			// The provider is set first, which requests a display mode check. The buffer exists
			// only for buffer-aware providers. Assigning the model's own position changes nothing
			// when it equals the cached one.
			ImageProvider               = Model.ImageProvider;
			_imageBuffer                = (Model.ImageProvider as ImageBufferAwareProvider)?.ImageBuffer;
			SourceImageProvider         = Model.SourceImageProvider;
			FirstAlternativeProviderIdentifier = Model.AlternativeProviderIdentifiers.Count == 0 ? null : Model.AlternativeProviderIdentifiers[0];
			DatasetPosition             = Model.DatasetPosition;

			// The follow properties read the buffer's presence, so they are re-notified when the
			// buffer changes.
			OnPropertyChanged(nameof(CanFollowAcquisition));
			OnPropertyChanged(nameof(FollowPlane));
			OnPropertyChanged(nameof(FollowTimePoint));
		}
	}
}
