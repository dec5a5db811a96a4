/*
 * Holds running maximum-intensity projections of an image stack along one plane orientation (XY,
 * XZ or ZY) and serves them as images. Initialize must run before each stack. It derives the
 * projected metadata, resets the counters, and gives each available channel/view pair a cleared
 * slot among the buffers the constructor preallocated. UpdateMaxProjection is then called for each
 * acquired source plane, folding it into its slot and bumping version counters. Readers copy a
 * slot out through GetImage. SetSave and IsSaved track which positions were written out. A single
 * lock guards the dictionaries and counters.
 */
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders.PyramidProvider.Pyramid2DProvider;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ImageIO.Services.ImageProviders.ImageBuffer
{
    public class MaxProjImageBuffer : IImageBuffer
    {
        private readonly ImagePlaneType _planeType;
        /// <summary>
        /// One preallocated array per channel/view slot. These are created only in the constructor
        /// and reused by every Initialize.
        /// </summary>
        private readonly List<byte[]> _bufferData = [];
        /// <summary>
        /// Maps a projected position (plane 1) to its index in _bufferData. It is rebuilt by each
        /// Initialize.
        /// </summary>
        private readonly Dictionary<DatasetPosition, int> _bufferLocation = [];
        /// <summary>
        /// Counts updates per position. It is 0 after Initialize and grows by one for each
        /// UpdateMaxProjection.
        /// </summary>
        private readonly Dictionary<DatasetPosition, int> _dataVersion = [];
        /// <summary>
        /// Never cleared, so saved marks outlive Initialize and new experiments.
        /// </summary>
        private readonly HashSet<DatasetPosition> _savedDatasetPositions = [];
        /// <summary>
        /// Keyed by view. Holds the projected position most recently updated for that view.
        /// </summary>
        private readonly Dictionary<int, DatasetPosition> _lastAcquired = [];
        private readonly Dictionary<int, int> _acquiredImageCountPerChannel = [];
        private readonly Dictionary<int, int> _savedImageCountPerChannel = [];
        /// <summary>
        /// Projected metadata of every stack initialized in the current experiment. It is cleared
        /// only when a new experiment starts.
        /// </summary>
        private readonly Dictionary<MetadataKey, ImageMetadata> _metadataCache = [];
        private readonly object _objectLock = new();
        private readonly DatasetSize _discoveredDatasetSize = new();
        /// <summary>
        /// Expected number of completed stacks: projected views × channels × planes.
        /// HasAcquiredAllImages compares against it.
        /// </summary>
        private int _imageCount;
        private int _acquiredImageCount = 0;
        private bool _canProject = false;
        /// <summary>
        /// The versions start at -1, so the first increment makes them 0.
        /// </summary>
        private int _experimentVersion = -1;
        private int _imageAcquisitionVersion = -1;
        private int _imageSavedVersion = -1;
        /// <summary>
        /// The source stack's dimensions, kept because _metadata describes the projected image
        /// rather than the incoming planes.
        /// </summary>
        private int _sourceImageWidth;
        private int _sourceImageHeight;
        private int _sourceImagePlaneCount;
        private Pyramid2DProvider? _imagePyramidProvider;
        private ImageMetadata? _metadata;

        /// <summary>
        /// Allocates maxChannelCount × maxViewCount buffers of maxImageSize bytes each. For
        /// example, 4 channels × 2 views × 8,388,608 bytes gives 64 MiB. Initialize throws if a
        /// stack needs more slots. Array.Clear there fails if a slot is smaller than one projected
        /// image.
        /// </summary>
        public MaxProjImageBuffer(
            int maxChannelCount,
            int maxViewCount,
            int maxImageSize,
            ImagePlaneType planeType)
        {
            _planeType = planeType;

            var imageInformationCount = maxChannelCount * maxViewCount;

            for (var i = 0; i < imageInformationCount; ++i)
                _bufferData.Add(new byte[maxImageSize]);
        }

        #region IImageProvider Properties

        public IDatasetSize DatasetSize => _discoveredDatasetSize;

        public string UniqueName => $"MaxProjBuffer_{_planeType}";

        #endregion

        #region IImageProvider Methods

        /// <summary>
        /// Projected metadata of the current stack. It is null until the first Initialize.
        /// </summary>
        public ImageMetadata? Metadata
        {
            get
            {
                lock (_objectLock)
                {
                    return _metadata;
                }
            }
        }

        public int ExperimentVersion
        {
            get
            {
                lock (_objectLock)
                    return _experimentVersion;
            }
        }

        public int ImageAcquisitionVersion
        {
            get
            {
                lock (_objectLock)
                    return _imageAcquisitionVersion;
            }
        }

        public int ImageSavedVersion
        {
            get
            {
                lock (_objectLock)
                    return _imageSavedVersion;
            }
        }

        /// <summary>
        /// Resets the buffer for a new source stack. When newExperiment is true, it also forgets
        /// earlier stacks, bumps ExperimentVersion and builds a new pyramid provider. When project
        /// is false, no slots are registered. pyramid only takes effect together with project.
        /// </summary>
        public void Initialize(
            ImageMetadata metadata,
            bool newExperiment,
            bool project,
            bool pyramid)
        {
            lock (_objectLock)
            {
                if (newExperiment)
                {
                    // Only a new experiment forgets earlier stacks. Otherwise their metadata stays
                    // reachable through _metadataCache in GetImageMetadata.
                    _discoveredDatasetSize.Clear();
                    _metadataCache.Clear();

                    ++_experimentVersion;
                }

                _sourceImageWidth = metadata.ImageSize.Width;
                _sourceImageHeight = metadata.ImageSize.Height;
                _sourceImagePlaneCount = metadata.ImageSize.Planes;
                // From here on, imageSize refers to the projected image, while the three fields
                // above hold the source image's dimensions.
                _metadata = MaxProjectionUtils.GetMaxProjectionMetadata(metadata, _planeType);

                var imageSize = _metadata.ImageSize;
                _discoveredDatasetSize.AddImageMetadata(_metadata);

                MetadataKey metadataKey = new(_metadata.TimePoint, _metadata.SettingsProfile, _metadata.Position, _metadata.TileId);
                _metadataCache[metadataKey] = _metadata;

                _imageCount = ((imageSize.Views * imageSize.Channels) * imageSize.Planes);

                // Create and add pyramids in case it's enabled by the experiment.
                _canProject = project;

                // Slots and versions from the previous stack are dropped. Positions not
                // re-registered below then report HasImage false and version -1.
                _bufferLocation.Clear();
                _dataVersion.Clear();

                _acquiredImageCount = 0;
                _acquiredImageCountPerChannel.Clear();
                _savedImageCountPerChannel.Clear();

                if (project && pyramid)
                {
                    // The level count comes from the projected width and height, not the source
                    // size.
                    var pyramidLevelCount = PyramidUtils.Get2DPyramidLevelCount(new(imageSize.Width, imageSize.Height));
                    // Only generate new pyramid generator and providers if new experiment
                    if (newExperiment)
                    {
                        _imagePyramidProvider = PyramidUtils.Generate2DPyramidProvider(this, pyramidLevelCount);
                    }

                    // If no provider exists, none is created here, for example when pyramids were
                    // off at the start of the experiment. In that case pyramids stay unavailable
                    // until the next new experiment.
                    _imagePyramidProvider?.SetLevelCount(
                            metadata.SettingsProfile,
                            metadata.Position,
                            pyramidLevelCount);
                }
                else
                {
                    _imagePyramidProvider = null;
                }

                // With projection off, no slots exist. HasImage returns false and
                // UpdateMaxProjection throws.
                if (!project)
                    return;

                // Bytes per projected image. For example, 2048 × 2048 × 2 gives 8,388,608 bytes
                // cleared per slot.
                var imageSizeBytes = imageSize.Width * imageSize.Height * imageSize.BytesPerPixel;
                var imageBufferIndex = 0;

                // Slots are numbered consecutively over available channels, then views. For
                // example, with channels 0 and 2 available and 2 views, channel 0 gets slots 0 and
                // 1 and channel 2 gets slots 2 and 3. Unavailable channels use no slots.
                for (var channel = 0; channel < imageSize.Channels; ++channel)
                {
                    // Both counters need a key per channel, because UpdateMaxProjection and
                    // SetSave increment them with indexers that throw on missing keys.
                    _acquiredImageCountPerChannel[channel] = 0;
                    _savedImageCountPerChannel[channel] = 0;

                    if (!metadata.IsChannelAvailable[channel])
                        continue;

                    for (var view = 1; view <= imageSize.Views; ++view)
                    {
                        // Each projected position uses plane 1. UpdateMaxProjection maps every
                        // source plane onto it.
                        var datasetPosition = new DatasetPosition(
                            metadata.TimePoint,
                            metadata.SettingsProfile,
                            metadata.Position,
                            metadata.TileId,
                            1, // Single plane, since it's a max projection
                            view,
                            channel);

                        _bufferLocation[datasetPosition] = imageBufferIndex;
                        _dataVersion[datasetPosition] = 0;

                        if (imageBufferIndex >= _bufferData.Count)
                            throw new InvalidOperationException("Buffer data index exceeds the maximum buffer size.");

                        // Zeroing sets the starting value for the running maximum and removes the
                        // previous stack's projection from the slot.
                        Array.Clear(_bufferData[imageBufferIndex], 0, imageSizeBytes);
                        imageBufferIndex++;
                    }
                }
            }
        }

        /// <summary>
        /// Folds one source plane into the projection for its channel and view. The plane is
        /// replaced by 1 to find the slot. That position must have been registered by Initialize,
        /// otherwise KeyNotFoundException is thrown. Projection must also be enabled.
        /// </summary>
        public void UpdateMaxProjection(
            DatasetPosition datasetPosition,
            byte[] image)
        {
            var maxProjDatasetPosition = datasetPosition with { Plane = 1 };
            ImageSize imageSize;
            byte[] bufferData;

            // Only the slot lookup runs under the lock. The pixel work below writes into
            // bufferData after the lock is released.
            lock (_objectLock)
            {
                if (!_canProject)
                    throw new InvalidOperationException("Maximum projection is not enabled for this buffer.");

                imageSize = _metadata!.ImageSize;
                bufferData = _bufferData[_bufferLocation[maxProjDatasetPosition]];
            }

            if (_planeType is ImagePlaneType.XY)
            {
                // For XY, each whole source plane is combined pixel by pixel into a projection of
                // the same width and height.
                MaxProjectionUtils.MaxProjectZImage(
                    bufferData,
                    image,
                    _sourceImageWidth,
                    _sourceImageHeight,
                    imageSize.BytesPerPixel);
            }
            else if (_planeType is ImagePlaneType.XZ)
            {
                // For XZ, the projected height is passed as the plane count, and Plane - 1
                // converts the 1-based plane number into a 0-based index.
                MaxProjectionUtils.MaxProjectYImage(
                    bufferData,
                    image,
                    _sourceImageWidth,
                    _sourceImageHeight,
                    imageSize.Height, // Number of planes for Y projection
                    datasetPosition.Plane - 1,
                    imageSize.BytesPerPixel);
            }
            else if (_planeType is ImagePlaneType.ZY)
            {
                // For ZY, the projected width serves as the plane count, again with a 0-based
                // plane index.
                MaxProjectionUtils.MaxProjectXImage(
                    bufferData,
                    image,
                    _sourceImageWidth,
                    _sourceImageHeight,
                    imageSize.Width, // Number of planes for X projection
                    datasetPosition.Plane - 1,
                    imageSize.BytesPerPixel);
            }
            else
            {
                throw new InvalidOperationException($"Unsupported plane type: {_planeType}");
            }

            lock (_objectLock)
            {
                ++_imageAcquisitionVersion;

                // A stack counts as acquired only when its last plane arrives. For example, with
                // 50 source planes only plane 50 increments the counters. A stack without its
                // final plane therefore never counts toward HasAcquiredAllImages.
                if (_sourceImagePlaneCount == datasetPosition.Plane)
                {
                    _acquiredImageCountPerChannel[maxProjDatasetPosition.Channel!.Value]++;
                    ++_acquiredImageCount;
                }

                {
                    // The version changes on every plane, not only the last, so GetImageVersion
                    // reflects partial projections.
                    int version = _dataVersion[maxProjDatasetPosition];
                    _dataVersion[maxProjDatasetPosition] = ++version;

                    _lastAcquired[maxProjDatasetPosition.View] = maxProjDatasetPosition;
                }
            }
        }

        /// <summary>
        /// Returns the current stack's metadata for matching positions. For other positions it
        /// returns cached metadata from this experiment, looked up by time point, profile, position
        /// and tile, so plane, view and channel are ignored. It returns null when projection is
        /// off.
        /// </summary>
        public ImageMetadata? GetImageMetadata(
            DatasetPosition datasetPosition)
        {
            lock (_objectLock)
            {
                if (!_canProject)
                    return null;

                if (_metadata?.IsMetadataForPosition(datasetPosition) == true)
                    return _metadata;

                MetadataKey metadataKey = new(
                    datasetPosition.TimePoint,
                    datasetPosition.SettingsProfile,
                    datasetPosition.Position,
                    datasetPosition.TileId);

                return _metadataCache.GetValueOrDefault(metadataKey);
            }
        }

        public ITask GetImage(DatasetPosition datasetPosition)
        {
            // No lock or HasImage check is done here, so a task is built for any position.
            return new GetBufferImageTask(this, datasetPosition);
        }

        public bool HasImage(DatasetPosition datasetPosition)
        {
            lock (_objectLock)
            {
                if (!_canProject)
                    return false;

                return _bufferLocation.ContainsKey(datasetPosition);
            }
        }

        public object? GetOptionalData(string optionalKey)
        {
            // Only the "Pyramids" key is answered, and this read does not take the lock.
            if (optionalKey == "Pyramids")
            {
                return _imagePyramidProvider;
            }

            return null;
        }

        #endregion

        #region IImageBuffer Methods

        /// <summary>
        /// Returns -1 for positions not registered by the latest Initialize, and 0 right after
        /// registration.
        /// </summary>
        public int GetImageVersion(DatasetPosition datasetPosition)
        {
            lock (_objectLock)
                return _dataVersion.GetValueOrDefault(datasetPosition, -1);
        }

        /// <summary>
        /// Copies the current projection of a registered position into the caller's array while
        /// holding the lock. It returns false for unknown positions. A larger array is allowed, and
        /// only the first width × height × bytes-per-pixel bytes are written.
        /// </summary>
        public bool GetImage(DatasetPosition datasetPosition, byte[] imageData)
        {
            lock (_objectLock)
            {
                if (!_bufferLocation.TryGetValue(datasetPosition, out var bufferLocation))
                    return false;

                // Reading Metadata takes _objectLock again, which Monitor allows on the same
                // thread.
                var imageSizeBytes = Metadata!.ImageSize.Width * Metadata.ImageSize.Height * Metadata.ImageSize.BytesPerPixel;

                if (imageData.Length < imageSizeBytes)
                    throw new ArgumentException("Image data array is not big enough.", nameof(imageData));

                Buffer.BlockCopy(_bufferData[bufferLocation], 0, imageData, 0, imageSizeBytes);
                return true;
            }
        }
        public int GetAcquiredImageCount(int channel)
        {
            lock (_objectLock)
                return _acquiredImageCountPerChannel.GetValueOrDefault(channel, 0);
        }

        public bool HasAcquiredAllImages()
        {
            // True once the number of stacks whose final plane has arrived equals _imageCount.
            lock (_objectLock)
                return _acquiredImageCount == _imageCount;
        }

        public DatasetPosition? GetLastAcquired(int view)
        {
            lock (_objectLock)
                return _lastAcquired.GetValueOrDefault(view);
        }

        /// <summary>
        /// Requires Initialize to have run. Positions from time points earlier than the current
        /// stack always count as saved. Otherwise only exact matches passed to SetSave count,
        /// including the channel.
        /// </summary>
        public bool IsSaved(DatasetPosition datasetPosition)
        {
            lock (_objectLock)
            {
                if (datasetPosition.TimePoint < _metadata!.TimePoint)
                    return true;

                return _savedDatasetPositions.Contains(datasetPosition);
            }
        }

        public void SetSave(DatasetPosition datasetPosition)
        {
            lock (_objectLock)
            {
                _savedDatasetPositions.Add(datasetPosition);
                // The channel-less variant is also marked, so IsSaved succeeds for the position
                // without a channel once any of its channels is saved.
                _savedDatasetPositions.Add(datasetPosition with { Channel = null });

                // Only positions with a slot add to the count, and each adds the projected plane
                // count. For example, with Planes = 3, saving one registered channel/view adds 3
                // to that channel.
                if (_bufferLocation.ContainsKey(datasetPosition))
                    _savedImageCountPerChannel[datasetPosition.Channel!.Value] += _metadata!.ImageSize.Planes;

                // Bumped on every save, even for positions without a slot.
                ++_imageSavedVersion;
            }
        }

        public int GetSavedImageCount(int channel)
        {
            lock (_objectLock)
                return _savedImageCountPerChannel.GetValueOrDefault(channel, 0);
        }

        #endregion
    }
}
