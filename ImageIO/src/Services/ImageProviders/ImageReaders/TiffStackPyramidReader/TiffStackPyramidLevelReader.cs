/*
 * Serves one downsampled level of a pyramid stored as TIFF files. Metadata comes from the base
 * class. The first metadata request for a position also builds the file paths, through the pyramid
 * writer's path scheme, for every channel and view of that position's reference entry. Image
 * requests return one cached task per position. The task calls back into the internal GetImage,
 * which resolves the registered path and the offsets file and delegates the read to a shared
 * TiffStackReader.
 */
using System.Collections.Concurrent;
using ImageIO.Models;
using ImageIO.Services.ImageProviders.ImageReaders.Services;
using ImageIO.Services.ImageProviders.PyramidProvider;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.MemoryManager;

namespace ImageIO.Services.ImageProviders.ImageReaders.TiffStackPyramidReader
{
    public class TiffStackPyramidLevelReader : PyramidProvider.Pyramid2DProvider.Pyramid2DLevelProvider
    {
        private readonly ILogManager _logManager;
        private readonly TiffStackReader _tiffStackReader = new TiffStackReader();
        /// <summary>
        /// Keyed by reference position (tile (1,1) or plane 1), so all tiles or planes stored in
        /// one file share a single entry.
        /// </summary>
        private readonly Dictionary<DatasetPosition, string> _imageFile = new Dictionary<DatasetPosition, string>();
        private readonly object _objectLock = new();

        public TiffStackPyramidLevelReader(IImageProvider baseLevelProvider, Vector2I factor, string experimentDirectory, ILogManager logManager, string optionalModifier) : base(baseLevelProvider, null, factor)
        {
            ExperimentDirectory = experimentDirectory;
            OptionalModifier = optionalModifier;
            _logManager = logManager;
        }

        public string ExperimentDirectory { get; }

        public string OptionalModifier { get; }
        
        private readonly ConcurrentDictionary<DatasetPosition, ImageMetadata> _cachedMetadata = new();

        private readonly ConcurrentDictionary<DatasetPosition, SoftwareCommon.Models.Tasks.ITask> _cachedTasks = new();

        public override ImageMetadata GetImageMetadata(DatasetPosition datasetPosition)
        {
            if (_cachedMetadata.TryGetValue(datasetPosition, out var metadata))
            {
                return metadata;
            }

            var baseMetadata = base.GetImageMetadata(datasetPosition);

            if (baseMetadata == null)
            {
                return null;
            }

            // Only the reference position is used for file lookups, since one file holds every
            // tile or every plane.
            var referenceDatasetPosition = GetReferenceDatasetPosition(datasetPosition, baseMetadata.HasContiguousTiles);

            lock (_objectLock)
            {
                for (var channel = 0; channel < baseMetadata.ImageSize.Channels; channel++)
                {
                    for (var view = 1; view <= baseMetadata.ImageSize.Views; view++)
                    {
                        // Paths are registered for every channel and view of the reference
                        // position, so later requests for siblings find their entry already
                        // present.
                        referenceDatasetPosition = referenceDatasetPosition with
                        {
                            Channel = channel,
                            View = view
                        };
                        if (!_imageFile.ContainsKey(referenceDatasetPosition))
                        {
                            // The file name uses one scalar factor, the larger axis: factor (2,4)
                            // gives 4.
                            var downsampleFactor = Math.Max(Factor.X, Factor.Y);
                            var fileName = ImageWriters.PyramidTiffStackWriter.PyramidTiffStackWriter.GetFilePath(referenceDatasetPosition, baseMetadata, downsampleFactor, ExperimentDirectory, OptionalModifier);
                            _imageFile[referenceDatasetPosition] = fileName;
                        }
                    }
                }
            }

            // Null metadata returns before this line, so a missing level is looked up again on
            // every call.
            _cachedMetadata[datasetPosition] = baseMetadata;

            return baseMetadata;
        }

        public override SoftwareCommon.Models.Tasks.ITask GetImage(DatasetPosition datasetPosition)
        {
            // The same task object is handed out for repeated requests of one position.
            if (_cachedTasks.TryGetValue(datasetPosition, out var task))
            {
                return task;
            }

            var readTask = new ReadTiffStackPyramidImageTask(this, datasetPosition);
            _cachedTasks[datasetPosition] = readTask;
            return readTask;
        }

        internal string GetImage(DatasetPosition datasetPosition, byte[] imageData, MemoryManager memoryManager, CancellationToken cancellationToken)
        {
            var imageMetadata = GetImageMetadata(datasetPosition);
            if (imageMetadata == null)
            {
                return "Image metadata is not available.";
            }

            // The GetImageMetadata call above fills _imageFile for this reference position before
            // the lookup under the lock.
            var referenceDatasetPosition = GetReferenceDatasetPosition(datasetPosition, imageMetadata.HasContiguousTiles);
            string filePath;

            lock (_objectLock)
            {
                filePath = _imageFile[referenceDatasetPosition];
            }
            var offsetsPath = ImageWriters.PyramidTiffStackWriter.PyramidTiffStackWriter.GetTiffOffsetsPath(filePath, imageMetadata, ExperimentDirectory, OptionalModifier);
            var error = _tiffStackReader.ReadTiff(filePath, imageData, datasetPosition.TileId, datasetPosition.Plane, imageMetadata.HasContiguousTiles, imageMetadata.ImageSize, offsetsPath, memoryManager, cancellationToken);

            if (error != null)
            {
                _logManager.Error($"Could not load data at position: {datasetPosition}. {error}");
            }

            return error;
        }

        /// <summary>
        /// True only when metadata exists and a path is registered for the reference position; the
        /// file itself is not opened here.
        /// </summary>
        public override bool HasImage(DatasetPosition datasetPosition)
        {
            var imageMetadata = GetImageMetadata(datasetPosition);
            if (imageMetadata == null)
            {
                return false;
            }
            var referenceDatasetPosition = GetReferenceDatasetPosition(datasetPosition, imageMetadata.HasContiguousTiles);
            lock (_objectLock)
            {
                return _imageFile.ContainsKey(referenceDatasetPosition);
            }
        }

        /// <summary>
        /// For tiled data the file is identified by tile (1,1) with all else unchanged; otherwise
        /// plane 1 stands for every plane.
        /// </summary>
        private static DatasetPosition GetReferenceDatasetPosition(DatasetPosition datasetPosition, bool hasContiguousTiles)
        {
            if (hasContiguousTiles)
            {
                return datasetPosition with
                {
                    TileId = (1, 1)
                };
            }
            return datasetPosition with
            {
                Plane = 1
            };
        }
    }
}
