/*
 * Keeps acquired frames in a fixed ring of preallocated byte arrays and maps each dataset position
 * to the slot that holds it. Initialize must run before frames are written: it sets the current
 * metadata, decides which run state survives a live continuation, and prepares the max-projection
 * buffers and optional pyramid provider. WriteImage reserves a slot under the lock, copies pixel
 * rows outside it, then publishes the position, counts and versions. Readers look frames up by
 * position, and SetSave marks positions saved so their slots may be reused. One lock object guards
 * all shared state, and the version counters let callers detect changes.
 */
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders.PyramidProvider.Pyramid2DProvider;
using ImageIO.Utilities;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using System.Runtime.InteropServices;

namespace ImageIO.Services.ImageProviders.ImageBuffer;

public class ImageBuffer : IImageBuffer
{
	/// <summary>
	/// Starts at -1 and rises by one each time Initialize is called with a new experiment.
	/// </summary>
	public int ExperimentVersion
	{
		get
		{
            lock (_objectLock)
            {
				return _experimentVersion; 

			}
		}
	}

	/// <summary>
	/// Rises by one for every frame WriteImage stores, so a changed value means new data arrived.
	/// </summary>
	public int ImageAcquisitionVersion
	{
		get
		{
            lock (_objectLock)
            {
				return _imageAcquisitionVersion;
			}
		}
	}

	/// <summary>
	/// Rises by one on every SetSave call.
	/// </summary>
	public int ImageSavedVersion
	{
		get
		{
            lock (_objectLock)
            {
				return _imageSavedVersion;
			}
		}
	}

	public ImageBuffer(int bufferLengthPerChannelView, int maxChannelCount, int maxViewCount, int maxWidth, int maxHeight, int maxPlaneCount,  int bytesPerPixel)
	{
		// Slots are sized for the largest frame, so any smaller frame fits. Example: 2048x1024 at
		// 2 bytes gives 4,194,304 bytes, and with 100 planes XZ gives 409,600 and ZY gives
		// 204,800.
		var frameSize = maxWidth * maxHeight * bytesPerPixel;
		var xzPlaneSize = maxWidth * maxPlaneCount * bytesPerPixel;
		var zyPlaneSize = maxHeight * maxPlaneCount * bytesPerPixel;

		// MaxX collapses X and so holds a ZY plane of height by planes; MaxY holds an XZ plane;
		// MaxZ holds a full XY frame.
		_maxProjImageBuffers["MaxX"] = new(maxChannelCount, maxViewCount, zyPlaneSize, ImagePlaneType.ZY);
		_maxProjImageBuffers["MaxY"] = new(maxChannelCount, maxViewCount, xzPlaneSize, ImagePlaneType.XZ);
		_maxProjImageBuffers["MaxZ"] = new(maxChannelCount, maxViewCount, frameSize, ImagePlaneType.XY);

		// Ring size in slots. Example: 10 per channel-view, 3 channels and 2 views give 60 slots
		// of frameSize bytes each.
		int bufferLength = bufferLengthPerChannelView * maxChannelCount * maxViewCount;
		for (int i = 0; i < bufferLength; i++)
			_bufferData.Add(new byte[frameSize]);

		ImageArrived = new ManualResetEventSlim(false);
	}

	public IDatasetSize DatasetSize => _discoveredDatasetSize;

	public string UniqueName => "DefaultImageBuffer";

	public ImageMetadata Metadata
	{
		get
		{
			lock (_objectLock)
			{
				return _metadata;
			}
		}
	}

	public ManualResetEventSlim ImageArrived { get; }

	public void Initialize(ImageMetadata metadata, bool newExperiment, bool isLive, bool project, bool pyramid)
	{
		lock (_objectLock)
		{
			// Stored frames can be kept only when both the previous and this call are live.
			var continueLive = _isLive && isLive;

			bool needClearBufferLocation = false;
			if (continueLive)
			{
				// Frames are kept only if the first enumerated stored position still matches the
				// new metadata; an empty buffer forces a clear.
				if (_bufferLocation.Count == 0)
					needClearBufferLocation = true;
				else
				{
					var newContinueLiveTimePointPos = _bufferLocation.First().Key;
					needClearBufferLocation = !metadata.IsMetadataForPosition(newContinueLiveTimePointPos);
				}
				// A size change also clears, since slots hold rows laid out for the old size.
				if (!metadata.ImageSize.Equals(_metadata?.ImageSize))
					needClearBufferLocation = true;
			}

			if (!continueLive || needClearBufferLocation)
			{
				_bufferLocation.Clear();
				_datasetPositionHistory.Clear();
			}
			// Acquired and saved counts restart on every call, whatever mode follows.
			_acquiredImageCount = 0;
			_acquiredImageCountPerChannelView.Clear();
			_savedImageCountPerChannelView.Clear();

			if (newExperiment || isLive)
				_lastAcquired.Clear();

			if ((newExperiment && !continueLive) || needClearBufferLocation)
				_discoveredDatasetSize.Clear();

			// Saved marks from earlier time points need not be kept, because IsSaved reports any
			// earlier time point as saved.
			if (newExperiment || isLive || _metadata.TimePoint != metadata.TimePoint)
				_savedDatasetPositions.Clear();

			if (newExperiment)
			{
				_experimentVersion++;
				_dataVersion.Clear();
				_metadataCache.Clear();
			}

			// Counts only the channels whose availability flag is true.
			var channelCount = metadata.IsChannelAvailable.Select(c => c ? 1 : 0).Sum();

			_metadata = metadata;
			var key = new MetadataKey(metadata.TimePoint, metadata.SettingsProfile, metadata.Position, metadata.TileId);
			_metadataCache[key] = metadata;
			// Images expected for this call. Example: 50 planes, 2 channels and 2 views give 200;
			// HasAcquiredAllImages compares against this.
			_imageCount = metadata.ImageSize.Planes * channelCount * metadata.ImageSize.Views;
			_isLive = isLive;
			_project = project;
			_discoveredDatasetSize.AddImageMetadata(metadata);

			foreach (var maxProjImageBuffer in _maxProjImageBuffers.Values)
				maxProjImageBuffer.Initialize(metadata, newExperiment, project, pyramid);

			// The provider is created only on a new experiment; a later call with pyramid set
			// reuses it, and the null-conditional skips it if none exists.
			if (pyramid)
			{
				var numLevels = PyramidUtils.Get2DPyramidLevelCount(new SoftwareCommon.Models.Math.Vector2I(metadata.ImageSize.Width, metadata.ImageSize.Height));
				if (newExperiment)
					_imagePyramidProvider = PyramidUtils.Generate2DPyramidProvider(this, numLevels);
				_imagePyramidProvider?.SetLevelCount(metadata.SettingsProfile, metadata.Position, numLevels);
			}
			else
				_imagePyramidProvider = null;
		}
	}

	public string? WriteImage(int channelIndex, int viewIndex, nint data, int stride, bool flipVertically = false, int offsetLeft = 0, int offsetTop = 0)
	{
		// Signalled before any check, so it is set even when the write is refused as full.
		ImageArrived.Set();

		Tuple<int, int> currentChannelView = Tuple.Create(channelIndex, viewIndex);
		ImageSize frameSize;
		byte[] frameData;
		DatasetPosition datasetPosition;
		int currentCount;
		int sourceIndex;
		int sourceStride;
		int writeIndex;
		lock (_objectLock)
		{
			if (_acquiredImageCountPerChannelView.TryGetValue(currentChannelView, out int channelViewCount))
				currentCount = channelViewCount;
			else
				currentCount = 0;
			// The counter advances before the full check, so a refused frame still uses up its
			// plane number.
			_acquiredImageCountPerChannelView[currentChannelView] = currentCount + 1;

			// Plane and view are stored 1-based, channel 0-based. Example: the third frame for
			// channel 1, view index 0 becomes plane 3, view 1, channel 1.
			datasetPosition = new DatasetPosition(_metadata.TimePoint, _metadata.SettingsProfile, _metadata.Position, _metadata.TileId, currentCount + 1, viewIndex + 1, channelIndex);
#pragma warning disable S6561
			// The oldest position must go when its slot is the one about to be written, or, if it
			// has no slot yet, when the history already fills the ring.
			if (_datasetPositionHistory.FirstOrDefault() is { } oldestPosition && (_bufferLocation.TryGetValue(oldestPosition, out var oldestIndex) ? oldestIndex == _curIndex : _datasetPositionHistory.Count >= _bufferData.Count))
			{
				// An unsaved oldest frame is never overwritten; the write is refused and the
				// message returned.
				if (!_savedDatasetPositions.Contains(oldestPosition))
					return "Buffer is full.";

				_bufferLocation.Remove(oldestPosition);
				_datasetPositionHistory.Dequeue();
			}
#pragma warning restore S6561

			// Reserving the slot and advancing the index under the lock gives concurrent writers
			// distinct slots, so the copy can run unlocked.
			frameSize = _metadata.ImageSize;
			writeIndex = _curIndex;
			frameData = _bufferData[writeIndex];
			_datasetPositionHistory.Enqueue(datasetPosition);
			IncreaseCurrentBufferIndex();
		}

		// When flipping, reading starts at the last source row and steps backward. Example: height
		// 4, offsetTop 0, stride 100 reads rows at 300, 200, 100, 0.
		sourceIndex = flipVertically
			? ((frameSize.Height - 1 + offsetTop) * stride)
			: (offsetTop * stride);

		sourceStride = flipVertically
			? -1 * stride
			: stride;

		for (var y = 0; y < frameSize.Height; ++y)
		{
			// Each row copies width times bytes-per-pixel bytes, skipping offsetLeft pixels;
			// destination rows are packed with no padding.
			Marshal.Copy(data + sourceIndex + (offsetLeft * frameSize.BytesPerPixel), frameData, y * (frameSize.Width * frameSize.BytesPerPixel), (frameSize.Width * frameSize.BytesPerPixel));
			sourceIndex += sourceStride;
		}

		if (_project)
		{
			foreach (var maxProjImageBuffer in _maxProjImageBuffers.Values)
				maxProjImageBuffer.UpdateMaxProjection(datasetPosition, frameData);
		}

		lock (_objectLock)
		{
			// The position is published only after the copy, so HasImage and GetImage never see a
			// half-written frame.
			_bufferLocation[datasetPosition] = writeIndex;
			++_acquiredImageCount;
			_lastAcquired[viewIndex + 1] = datasetPosition;
			_imageAcquisitionVersion++;

			// Per-position versions are recorded only in live mode; elsewhere GetImageVersion
			// returns -1.
			if (_isLive)
				_dataVersion[datasetPosition] = _imageAcquisitionVersion;
		}

		return null;
	}

	/// <summary>
	/// Wraps to zero at the ring end. Example: with 60 slots, index 59 advances to 0.
	/// </summary>
	void IncreaseCurrentBufferIndex()
	{
		_curIndex++;
		if (_curIndex == _bufferData.Count)
			_curIndex = 0;
	}

	/// <summary>
	/// Tries the current metadata first, then the cache by time point, profile, position and tile;
	/// returns null if neither matches.
	/// </summary>
	public ImageMetadata? GetImageMetadata(DatasetPosition datasetPosition)
	{
        lock (_objectLock)
        {
			if (_metadata?.IsMetadataForPosition(datasetPosition) ?? false)
				return _metadata;
			var key = new MetadataKey(datasetPosition.TimePoint, datasetPosition.SettingsProfile, datasetPosition.Position, datasetPosition.TileId);
			return _metadataCache.GetValueOrDefault(key);
        }
	}

	public ITask GetImage(DatasetPosition datasetPosition)
	{
		return new GetBufferImageTask(this, datasetPosition);
	}

	public object? GetOptionalData(string optionalKey)
	{
		// Unknown projection keys give null, as do keys matching nothing.
		if (MaxProjectionUtils.MaxProjectionKeys.Contains(optionalKey))
			return _maxProjImageBuffers.GetValueOrDefault(optionalKey);
		if (optionalKey == "Pyramids")
			return _imagePyramidProvider;
		return null;
	}

	public int GetImageVersion(DatasetPosition datasetPosition)
    {
		lock (_objectLock)
            return _dataVersion.GetValueOrDefault(datasetPosition, -1);
	}

	public bool HasImage(DatasetPosition datasetPosition)
	{
        lock (_objectLock)
        {
			return _bufferLocation.ContainsKey(datasetPosition);
        }
	}

	/// <summary>
	/// Returns false when the position is not held; the copy length comes from the current
	/// metadata, not from the slot size.
	/// </summary>
	public bool GetImage(DatasetPosition datasetPosition, byte[] imageData)
	{
		lock (_objectLock)
		{
			if (!_bufferLocation.TryGetValue(datasetPosition, out int index))
				return false;

			// The caller may have allocated the buffer with larger stride so ensure the size is at least the size in metadata.
			var expectedSize = Metadata.ImageSize.Width * Metadata.ImageSize.Height * Metadata.ImageSize.BytesPerPixel;
			if (imageData.Length < expectedSize)
				throw new ArgumentException("Image data array is not big enough.", nameof(imageData));

			Buffer.BlockCopy(_bufferData[index], 0, imageData, 0, expectedSize);

			return true;
		}
	}

	/// <summary>
	/// Sums over view indices 0 to Views-1 of the current metadata.
	/// </summary>
	public int GetAcquiredImageCount(int channel)
	{
		lock (_objectLock)
		{
			var imageCountForChannel = 0;
			for (var view = 0; view < _metadata.ImageSize.Views; view++)
			{
				var key = Tuple.Create(channel, view);
				if (_acquiredImageCountPerChannelView.TryGetValue(key, out var count))
					imageCountForChannel += count;
			}
			return imageCountForChannel;
		}
	}

	public bool HasAcquiredAllImages()
	{
        lock (_objectLock)
        {
			return _imageCount == _acquiredImageCount;
        }
    }

    /// <summary>
    /// The view here is 1-based, matching how WriteImage stores it.
    /// </summary>
    public DatasetPosition? GetLastAcquired(int view)
    {
        lock (_objectLock)
        {
			if (_lastAcquired.TryGetValue(view, out var lastAcquired))
				return lastAcquired;
			return null;
		}
	}

	public bool IsSaved(DatasetPosition datasetPosition)
	{
        lock (_objectLock)
        {
			// Any earlier time point counts as saved without a lookup.
			if (datasetPosition.TimePoint < _metadata.TimePoint)
				return true;
			return _savedDatasetPositions.Contains(datasetPosition);
		}
	}

	public void SetSave(DatasetPosition datasetPosition)
	{
		lock (_objectLock)
		{
			_savedDatasetPositions.Add(datasetPosition);
			// Also save without channel as key to indicate this position is saved in all channels
			_savedDatasetPositions.Add(datasetPosition with { Channel = null });
			// The saved count rises only for frames still in the ring, and again on each repeated
			// call for the same position.
			if (_bufferLocation.ContainsKey(datasetPosition))
			{
				// View is converted back to 0-based to match the acquired-count keys.
				var key = Tuple.Create(datasetPosition.Channel!.Value, datasetPosition.View - 1);
				if (!_savedImageCountPerChannelView.ContainsKey(key))
					_savedImageCountPerChannelView[key] = 0;
				_savedImageCountPerChannelView[key] += 1;
			}
			_imageSavedVersion++;
		}
	}

	public int GetSavedImageCount(int channel)
    {
        lock (_objectLock)
        {
			var imageCountForChannel = 0;
			for (var view = 0; view < _metadata.ImageSize.Views; view++)
			{
				var key = Tuple.Create(channel, view);
				if (_savedImageCountPerChannelView.TryGetValue(key, out var count))
					imageCountForChannel += count;
			}
			return imageCountForChannel;
		}
    }


    /// <summary>
    /// Fixed slots allocated once in the constructor; slots are overwritten, never added later.
    /// </summary>
    readonly List<byte[]> _bufferData = [];
	readonly Dictionary<DatasetPosition, int> _bufferLocation = []; //find buffer_id given dataset position
	readonly Dictionary<DatasetPosition, int> _dataVersion = []; // stores a version number of DatasetPosition for the purpose of notifying controls that data have changed
	/// <summary>
	/// Positions in write order, oldest first; WriteImage consults its head to decide eviction.
	/// </summary>
	readonly Queue<DatasetPosition> _datasetPositionHistory = [];

	/// <summary>
	/// Holds each saved position both with its channel and with a null channel.
	/// </summary>
	readonly HashSet<DatasetPosition> _savedDatasetPositions = [];
	readonly Dictionary<int, DatasetPosition> _lastAcquired = []; //per view, store the datasetposition of the last acquired image

	/// <summary>
	/// Keyed by channel and 0-based view index.
	/// </summary>
	readonly Dictionary<Tuple<int, int>, int> _acquiredImageCountPerChannelView = []; //NumAcquiredImage is channel-specific
	readonly Dictionary<Tuple<int, int>, int> _savedImageCountPerChannelView = []; //NumSavedImage is channel-specific

	/// <summary>
	/// Next slot WriteImage will fill.
	/// </summary>
	int _curIndex;
	int _imageCount;
	int _acquiredImageCount;

	bool _project;

	readonly Dictionary<string, MaxProjImageBuffer> _maxProjImageBuffers = [];
	Pyramid2DProvider? _imagePyramidProvider;
	readonly DatasetSize _discoveredDatasetSize = new(); //available in non-live mode. In Live mode, it's a running accumulation of what have been acquired so far. Reset on new experiment.
	/// <summary>
	/// Lets GetImageMetadata answer for positions from earlier Initialize calls in the same
	/// experiment.
	/// </summary>
	readonly Dictionary<MetadataKey, ImageMetadata> _metadataCache = [];

	readonly object _objectLock = new();
	int _experimentVersion = -1;
	int _imageAcquisitionVersion = -1;
	int _imageSavedVersion = -1;
	bool _isLive;
	/// <summary>
	/// Null until the first Initialize.
	/// </summary>
	ImageMetadata _metadata;
}

/// <summary>
/// Record value equality lets it serve as the metadata cache key.
/// </summary>
internal record MetadataKey(int TimePoint, string SettingsProfile, string Position, Vector2I TileId);
