/*
 * Serves the source images cut into square tiles of a new size. Metadata for each retiled tile is
 * derived from the first source tile of its position and profile, together with the tile grid from
 * RetiledDatasetSize, and is cached. GetImage then caches a GetRetiledImageTask built from that
 * metadata, and HasImage checks that every source tile the new tile overlaps exists. When the
 * source's standard tile size already equals the requested size, all three calls go straight to
 * the source. Pyramid levels and max projections found on the source are retiled the same way and
 * handed out through GetOptionalData.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.PyramidProvider;
using ImageIO.Utilities;
using PostProcessingCommon.Services.RetiledImageProvider.Models;
using PostProcessingCommon.Utilities;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;

namespace PostProcessingCommon.Services.RetiledImageProvider
{
    /// <summary>
    /// Provides images by retiling the source images to a new tile size.
    /// </summary>
    public class RetiledImageProvider : IImageProvider
    {
        private readonly IImageProvider _source;

        private readonly int _tileSize;

        /// <summary>
        /// Unset until CanSkipRetiling has sampled a source tile; once set, it is fixed for the
        /// life of the provider.
        /// </summary>
        private bool? _skipRetiling;

        private readonly IPyramidProvider _pyramidProvider;

        /// <summary>
        /// Keyed by the full dataset position and filled by a check followed by a store, so
        /// simultaneous first requests may each build a value and the later one is kept.
        /// Pass-through mode never touches these caches.
        /// </summary>
        private readonly ConcurrentDictionary<DatasetPosition, ImageMetadata>
            _cachedMetadata = new();

        private readonly ConcurrentDictionary<DatasetPosition, ITask> _cachedTasks = new();

        private readonly IImmutableDictionary<string, IImageProvider>
            _maxProjProviders;

        public RetiledImageProvider(
            IImageProvider source,
            int newTileSize)
        {
            if (newTileSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(newTileSize),
                    "New tile size must be greater than zero.");
            }

            _source = source;
            _tileSize = newTileSize;
            DatasetSize = new RetiledDatasetSize(source, newTileSize);

            // Retile pyramids if present
            if (source.GetOptionalData(
                    "Pyramids") is
                IPyramidProvider originalPyramidProvider)
            {
                // Each pyramid level is retiled to the same size by its own provider.
                _pyramidProvider = new MappedPyramidProvider(
                    originalPyramidProvider,
                    this,
                    (levelProvider, level) =>
                        new RetiledImageProvider(levelProvider, newTileSize));
            }

            // Retile max projections if present
            var builder =
                ImmutableDictionary.CreateBuilder<string,
                    IImageProvider>();

            foreach (var maxProjKey in MaxProjectionUtils.MaxProjectionKeys)
            {
                if (source.GetOptionalData(maxProjKey) is
                    IImageProvider sourceMaxProjProvider)
                {
                    builder[maxProjKey] = new RetiledImageProvider(
                        sourceMaxProjProvider, newTileSize);
                }
            }

            _maxProjProviders = builder.ToImmutable();
        }

        public IDatasetSize DatasetSize { get; }

        public ImageMetadata GetImageMetadata(DatasetPosition datasetPosition)
        {
            if (CanSkipRetiling())
                return _source.GetImageMetadata(datasetPosition);

            // Check if cached
            if (_cachedMetadata.TryGetValue(datasetPosition, out var cached))
            {
                return cached;
            }

            // Get source image metadata
            Vector2I? sourceTileId =
                _source.DatasetSize.GetTileIds(datasetPosition.Position,
                    datasetPosition.SettingsProfile).Cast<Vector2I?>()
                    .FirstOrDefault();

            // Casting to Vector2I? lets FirstOrDefault return null for a position with no source
            // tiles, instead of a default vector that would look like a real tile id.
            if (sourceTileId == null)
            {
                return null;
            }

            // Only the first source tile is read. Its whole-image totals and voxel sizes stand for
            // every retiled tile of the position.
            var sourceImageMetadata = _source.GetImageMetadata(datasetPosition with {TileId = sourceTileId.Value});

            if (sourceImageMetadata == null)
                return null;

            // Calculate tile size
            Vector2I computedTileSize =
                ImageGeometryUtils.ComputeTileSize(datasetPosition.TileId, _tileSize,
                    new Vector2I(sourceImageMetadata.ImageSize.TotalWidth,
                        sourceImageMetadata.ImageSize.TotalHeight)
                );

            // Update image metadata with new tile size
            var newImageSize = sourceImageMetadata.ImageSize with
            {
                Width = computedTileSize.X,
                Height = computedTileSize.Y,
                StandardTileSize = _tileSize,
                Tiles = DatasetSize.GetTileCount(datasetPosition.Position,
                    datasetPosition.SettingsProfile)
            };

            // Calculate new coordinates
            var sourceImageBoundary =
                ImageGeometryUtils.ComputeTotalImageBoundary(sourceImageMetadata);

            // Voxel sizes turn pixel extents into physical ones. The nominal step between tiles is
            // the voxel size times the tile size, and this tile's extent is its computed pixel
            // size times the voxel size.
            var newVoxelSize = new Vector2D(sourceImageMetadata.VoxelXSize,
                sourceImageMetadata.VoxelYSize);

            // The new coordinates are the centre of the boundary computed for this tile within the
            // source's total image boundary.
            var tileBoundary = ImageGeometryUtils.ComputeTileBoundary(
                datasetPosition.TileId, newVoxelSize * _tileSize,
                computedTileSize * newVoxelSize, sourceImageBoundary);

            // Create new image metadata with retiled size and coordinates
            var metadata = sourceImageMetadata with
            {
                TileId = datasetPosition.TileId,
                ImageSize = newImageSize,
                Coordinates = tileBoundary.Center,
                HasContiguousTiles = true
            };

            // Update software metadata

            metadata = MetadataUtils.UpdateSoftwareMetadata(metadata);

            _cachedMetadata[datasetPosition] = metadata;

            return metadata;
        }

        public ITask GetImage(DatasetPosition datasetPosition)
        {
            // If we can skip retiling, just pass through to the source provider.
            if (CanSkipRetiling())
            {
                // Pass-through returns the source task itself rather than a cached wrapper.
                return _source.GetImage(datasetPosition);
            }

            // Check if cached
            if (_cachedTasks.TryGetValue(datasetPosition, out var cached))
            {
                return cached;
            }

            // Get metadata
            var metadata = GetImageMetadata(datasetPosition);
            if (metadata == null)
            {
                return null;
            }

            // Create and store task
            var retiledImageTask = new GetRetiledImageTask(_source,
                datasetPosition, metadata);
            // One task per position is kept, so repeated requests share the same task object
            // unless two first requests race.
            _cachedTasks[datasetPosition] = retiledImageTask;
            return retiledImageTask;
        }

        public bool HasImage(DatasetPosition datasetPosition)
        {
            if (CanSkipRetiling())
                return _source.HasImage(datasetPosition);

            // Get source image metadata
            Vector2I? sourceTileId =
                _source.DatasetSize.GetTileIds(datasetPosition.Position,
                    datasetPosition.SettingsProfile).Cast<Vector2I?>()
                    .FirstOrDefault();

            // Without a source tile there is no image size to retile, so nothing is reported as
            // available.
            if (sourceTileId == null)
            {
                return false;
            }

            var sourceImageMetadata =
                _source.GetImageMetadata(datasetPosition with
                    {TileId = sourceTileId.Value});

            if (sourceImageMetadata == null)
            {
                return false;
            }

            // Get new image metadata
            var imageMetadata = GetImageMetadata(datasetPosition);

            // The new tile counts as available only if every source tile under its pixel range is;
            // a single missing source tile makes it unavailable.
            if (imageMetadata == null)
            {
                return false;
            }

            // Check if all necessary source tiles are available
            return GetOverlappingSourceTileIds(
                    datasetPosition.TileId, imageMetadata.ImageSize,
                    sourceImageMetadata.ImageSize)
                .All(srcTileId => _source.HasImage(
                    datasetPosition with {TileId = srcTileId}));
        }

        /// <summary>
        /// Maps a retiled tile to the 1-based ids of the source tiles whose pixels it covers, in
        /// row-major order.
        /// </summary>
        public static IImmutableList<Vector2I> GetOverlappingSourceTileIds(
            Vector2I retiledTileId, ImageSize retiledImageSize,
            ImageSize sourceImageSize)
        {
            // A source with no standard tile size is accepted only when it is one tile, since then
            // every pixel lies in tile (1,1).
            if (!sourceImageSize.StandardTileSize.HasValue &&
                sourceImageSize.Tiles != new Vector2I(1, 1))
            {
                throw new InvalidOperationException(
                    "Standard tile size is not defined for contiguous tiles and the image is not a single tile.");
            }

            // The start pixel is derived from the retiled standard size, so that size must be set;
            // GetImageMetadata sets it to the requested tile size.
            if (!retiledImageSize.StandardTileSize.HasValue)
            {
                throw new InvalidOperationException(
                    "Standard tile size is not defined for contiguous tiles.");
            }

            // Example: new tile (2,1) of 256x256 over source tiles of 200 spans X pixels 256-511
            // and Y pixels 0-255. floor(256/200)+1 = 2 and floor(511/200)+1 = 3 give columns 2-3,
            // Y gives rows 1-2, so the ids are (2,1), (3,1), (2,2), (3,2).
            int startX = (retiledTileId.X - 1) *
                         retiledImageSize.StandardTileSize.Value;
            int startY = (retiledTileId.Y - 1) *
                         retiledImageSize.StandardTileSize.Value;

            // The end is inclusive and uses this tile's own width and height, so a narrower last
            // tile does not pull in a source tile beyond its pixels.
            int endX = startX + retiledImageSize.Width - 1;
            int endY = startY + retiledImageSize.Height - 1;

            // Compute tile indices in the source image (1-based)
            int firstSourceTileX, firstSourceTileY;
            int lastSourceTileX, lastSourceTileY;

            if (sourceImageSize.StandardTileSize.HasValue)
            {
                firstSourceTileX =
                    (int) Math.Floor((double) startX /
                                     sourceImageSize.StandardTileSize.Value) +
                    1;
                firstSourceTileY =
                    (int) Math.Floor((double) startY /
                                     sourceImageSize.StandardTileSize.Value) +
                    1;

                lastSourceTileX =
                    (int) Math.Floor((double) endX /
                                     sourceImageSize.StandardTileSize.Value) +
                    1;
                lastSourceTileY =
                    (int) Math.Floor((double) endY /
                                     sourceImageSize.StandardTileSize.Value) +
                    1;
            }
            else
            {
                // Single tile source
                firstSourceTileX = 1;
                firstSourceTileY = 1;
                lastSourceTileX = 1;
                lastSourceTileY = 1;
            }

            var ids = ImmutableArray.CreateBuilder<Vector2I>();

            for (int y = firstSourceTileY; y <= lastSourceTileY; ++y)
            {
                for (int x = firstSourceTileX; x <= lastSourceTileX; ++x)
                {
                    ids.Add(new Vector2I(x, y));
                }
            }

            return ids.ToImmutable();
        }

        public object GetOptionalData(string optionalKey)
        {
            // Return retiled pyramid provider if requested
            if (optionalKey == "Pyramids" &&
                _pyramidProvider != null)
            {
                // A missing pyramid provider does not end the method here; the key then goes on to
                // the max-projection lookup.
                return _pyramidProvider;
            }

            // Return retiled max projection provider if requested
            if (_maxProjProviders.TryGetValue(optionalKey, out var value))
            {
                return value;
            }

            // No matching optional data
            return null;
        }

        /// <summary>
        /// Samples the first tile of the first position of the first profile and compares its
        /// standard tile size with the requested one, and that answer applies to every position and
        /// profile. When no profile, position, tile or metadata is found, it returns false without
        /// storing anything, so a later call samples again.
        /// </summary>
        private bool CanSkipRetiling()
        {
            if (!_skipRetiling.HasValue)
            {
                var profile = _source.DatasetSize.SettingsProfiles.FirstOrDefault();
                if (profile == null) return false;

                var position = _source.DatasetSize.GetPositions(profile)
                    .FirstOrDefault();
                if (position == null) return false;

                var firstTile = _source.DatasetSize
                    .GetTileIds(position, profile)
                    .Cast<Vector2I?>()
                    .FirstOrDefault();
                if (firstTile == null) return false;

                var md = _source.GetImageMetadata(new DatasetPosition(
                    1,
                    profile,
                    position,
                    firstTile.Value,
                    1,
                    1,
                    null));
                if (md == null)
                {
                    return false;
                }

                int? tileSize = md.ImageSize.StandardTileSize;
                // A single-tile image with no standard size gets its larger side as a tile size,
                // so it passes the check below instead of throwing.
                if (tileSize == null && md.ImageSize.Tiles == new Vector2I(1, 1))
                {
                    // Single tile images
                    tileSize = Math.Max(md.ImageSize.Width, md.ImageSize.Height);
                }

                // A multi-tile source with no standard tile size cannot be compared, so the sample
                // is treated as an error.
                if (tileSize == null)
                {
                    throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles and the image is not a single tile.");
                }

                // Compares the source's own StandardTileSize with the requested size. The result
                // is stored, so later calls return it without touching the source.
                _skipRetiling = md.ImageSize.StandardTileSize == _tileSize;
            }

            return _skipRetiling.Value;
        }
    }
}
