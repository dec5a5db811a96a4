/*
 * Wraps a source image provider whose tiles abut one another and serves each tile enlarged by
 * pixels from its neighbours, up to a fixed distance. Metadata for a tile comes from the source
 * tile's metadata with a new size and new coordinates, and it is cached per dataset position.
 * GetImage reads that metadata first, then builds and caches a GetExtendedTileTask that does the
 * pixel work from the source's 3x3 neighbourhood. Pyramid levels and max projections found on the
 * source are wrapped the same way at construction, so callers that fetch them through
 * GetOptionalData also get extended tiles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.PyramidProvider;
using ImageIO.Utilities;
using PostProcessingCommon.Services.ExtendedTileImageProvider.Models;
using PostProcessingCommon.Services.ExtendedTileImageProvider.Utilities;
using PostProcessingCommon.Utilities;
using SoftwareCommon.Models.Tasks;

namespace PostProcessingCommon.Services.ExtendedTileImageProvider
{
    /// <summary>
    /// Provides extended tiles for an image by fetching neighboring pixels and filling in missing boundaries.
    /// </summary>
    public class ExtendedTileImageProvider : IImageProvider
    {
        private readonly IImageProvider _source;

        /// <summary>
        /// Margin in pixels taken from each neighbouring tile. It is passed unchanged to nested
        /// providers and to every task.
        /// </summary>
        private readonly int _distance;

        /// <summary>
        /// Stays null when the source offers no pyramids, and GetOptionalData then returns null for
        /// the pyramid key.
        /// </summary>
        private readonly IPyramidProvider _pyramidProvider;

        /// <summary>
        /// Both caches are keyed by the full dataset position. A miss is checked and filled in two
        /// separate steps, so concurrent first calls for one position may each build a value, and
        /// the later write is the one kept.
        /// </summary>
        private readonly ConcurrentDictionary<DatasetPosition, ImageMetadata>
            _cachedMetadata = new();

        private readonly ConcurrentDictionary<DatasetPosition, ITask> _cachedTasks = new();

        private readonly IImmutableDictionary<string, IImageProvider>
            _maxProjProviders;

        public ExtendedTileImageProvider(
            IImageProvider source,
            int distance)
        {
            // Finding neighbours by tile id offset only works when source tiles abut each other,
            // so any other source is rejected before any state is set.
            if (!source.DatasetSize.HasContiguousTiles)
            {
                throw new ArgumentException(
                    "Source image provider must have contiguous tiles.",
                    nameof(source));
            }

            _source = source;
            _distance = distance;

            DatasetSize = new ExtendedTileDatasetSize(source.DatasetSize);

            // Extend pyramids if present
            if (source.GetOptionalData(
                    "Pyramids") is
                IPyramidProvider originalPyramidProvider)
            {
                // The mapping provider wraps each pyramid level's provider in its own extended
                // provider with the same distance, with this provider acting for the base level.
                _pyramidProvider = new MappedPyramidProvider(
                    originalPyramidProvider,
                    this,
                    (levelProvider, level) =>
                        new ExtendedTileImageProvider(levelProvider,
                            distance));
            }
            
            // Extend max projections if present
            var builder =
                ImmutableDictionary.CreateBuilder<string,
                    IImageProvider>();

            // Only keys the source actually answers are stored, so any other key falls through to
            // null in GetOptionalData.
            foreach (var maxProjKey in MaxProjectionUtils.MaxProjectionKeys)
            {
                if (source.GetOptionalData(maxProjKey) is
                    IImageProvider sourceMaxProjProvider)
                {
                    builder[maxProjKey] = new ExtendedTileImageProvider(
                        sourceMaxProjProvider, distance);
                }
            }

            _maxProjProviders = builder.ToImmutable();
        }

        public IDatasetSize DatasetSize { get; }

        public ImageMetadata GetImageMetadata(
            DatasetPosition datasetPosition)
        {
            // Check if cached
            if (_cachedMetadata.TryGetValue(datasetPosition, out var cached))
            {
                return cached;
            }

            // Get source image metadata
            var sourceMetadata = _source.GetImageMetadata(datasetPosition);

            // A source without this tile yields null, and nothing is cached for it, so a later
            // call asks the source again.
            if (sourceMetadata == null)
                return null;

            (var extendedImageSize, var extendedCoordinates) =
                ExtendedTileUtils.GetExtendedImageSizeAndCoordinates(
                    sourceMetadata.ImageSize, sourceMetadata.Coordinates,
                    sourceMetadata.VoxelXSize,
                    datasetPosition.TileId, _distance);

            // Extended tiles share pixels with their neighbours, so the result is flagged as not
            // contiguous. Size and coordinates come from the helper, and all other fields are
            // copied from the source tile.
            sourceMetadata = sourceMetadata with
            {
                HasContiguousTiles = false,
                ImageSize = extendedImageSize,
                Coordinates = extendedCoordinates
            };
            sourceMetadata =
                MetadataUtils.UpdateSoftwareMetadata(sourceMetadata);

            _cachedMetadata[datasetPosition] = sourceMetadata;
            return sourceMetadata;
        }

        public ITask GetImage(DatasetPosition datasetPosition)
        {
            // Check if cached
            if (_cachedTasks.TryGetValue(datasetPosition, out var extendedTile))
            {
                return extendedTile;
            }

            // Get metadata
            var metadata = GetImageMetadata(datasetPosition);
            // Null metadata means the source has no such tile, so no task is created. Otherwise
            // metadata.ImageSize is the extended size, which the task uses both for its buffer and
            // for its neighbour bounds.
            if (metadata == null)
            {
                return null;
            }

            // Create and cache task
            extendedTile = new GetExtendedTileTask(_source,
                datasetPosition, _distance,
                metadata.ImageSize);
            _cachedTasks[datasetPosition] = extendedTile;
            return extendedTile;
        }

        public bool HasImage(DatasetPosition datasetPosition)
        {
            // The source's metadata is used only for its tile grid. The tile itself is checked as
            // the centre pass of the loop below.
            var metadata = _source.GetImageMetadata(datasetPosition);

            if (metadata == null)
                return false;

            // Check that all 3x3 neighbors exist
            for (int dy = -1; dy <= 1; ++dy)
            {
                for (int dx = -1; dx <= 1; ++dx)
                {
                    var tileId = new SoftwareCommon.Models.Math.Vector2I(
                        datasetPosition.TileId.X + dx,
                        datasetPosition.TileId.Y + dy);

                    // Tile ids are 1-based, and neighbours off the grid are skipped. In a grid at
                    // least two tiles wide and high, a corner tile therefore needs 4 source tiles,
                    // an edge tile 6 and an inner tile 9.
                    if (tileId.X < 1 || tileId.Y < 1)
                        continue;

                    if (tileId.X > metadata.ImageSize.Tiles.X ||
                        tileId.Y > metadata.ImageSize.Tiles.Y)
                        continue;

                    if (!_source.HasImage(datasetPosition with
                            {TileId = tileId}))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public object GetOptionalData(string optionalKey)
        {
            // Return extended pyramid provider if requested
            if (optionalKey == "Pyramids")
            {
                // May be null when the source had no pyramids.
                return _pyramidProvider;
            }

            // Return extended max projection provider if requested
            if (_maxProjProviders.TryGetValue(optionalKey, out var value))
            {
                return value;
            }

            // No matching optional data
            return null;
        }
    }
}
