/*
 * Describes the dataset after retiling to a square tile size. Time points, positions, profiles,
 * channels, views and planes are read straight from the source provider, while tile ids and tile
 * counts are recomputed from the whole image size. Those tile values are computed on first request
 * for each position and profile pair and kept in two concurrent dictionaries, which one helper
 * fills together. Tiles are always reported as contiguous.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;

namespace PostProcessingCommon.Services.RetiledImageProvider.Models
{
    public class RetiledDatasetSize : ModifiableObject, IDatasetSize
    {
        public int TimePointCount => _sourceProvider.DatasetSize.TimePointCount;
        public IImmutableList<string> Positions => _sourceProvider.DatasetSize.Positions;

        public IImmutableList<string> SettingsProfiles => _sourceProvider.DatasetSize
            .SettingsProfiles;

        /// <summary>
        /// Retiled tiles are placed edge to edge on one grid over the whole image, so they always
        /// abut.
        /// </summary>
        public bool HasContiguousTiles => true;

        public IImmutableList<string> GetPositions(string settingsProfile) =>
            _sourceProvider.DatasetSize.GetPositions(settingsProfile);

        public IImmutableList<string>
            GetSettingsProfiles(string position) =>
            _sourceProvider.DatasetSize.GetSettingsProfiles(position);

        public IImmutableList<Vector2I> GetTileIds(string position,
            string settingsProfile)
        {
            var key = (position, settingsProfile);
            // ConcurrentDictionary, like the providers' caches; concurrent first calls may both
            // compute the same values.
            if (!_tileIds.ContainsKey(key))
            {
                ComputeTileInfos(position, settingsProfile);
            }

            // ComputeTileInfos stores a value for every key it is given, including positions the
            // profile does not list, so this lookup finds one after the call.
            return _tileIds[key];
        }

        public Vector2I
            GetTileCount(string position, string settingsProfile)
        {
            var key = (position, settingsProfile);
            // Shares the computation with GetTileIds; whichever is called first fills both
            // dictionaries for the key.
            if (!_tileCount.ContainsKey(key))
            {
                ComputeTileInfos(position, settingsProfile);
            }

            return _tileCount[key];
        }

        public IImmutableList<string> GetChannels(string settingsProfile) =>
            _sourceProvider.DatasetSize.GetChannels(settingsProfile);

        public int GetViewCount(string settingsProfile) =>
            _sourceProvider.DatasetSize.GetViewCount(settingsProfile);

        public int GetPlaneCount(string position, string settingsProfile) =>
            _sourceProvider.DatasetSize.GetPlaneCount(position, settingsProfile);

        private void ComputeTileInfos(string position, string settingsProfile)
        {
            var key = (position, settingsProfile);

            // A position not listed for this profile gets a zero count and an empty id list,
            // without asking the source for metadata.
            if (!GetPositions(settingsProfile).Contains(position))
            {
                _tileCount[key] = new Vector2I(0, 0);
                _tileIds[key] = ImmutableList.Create<Vector2I>();
                return;
            }

            // Get original tile ids and count
            var originalTileIds =
                _sourceProvider.DatasetSize.GetTileIds(position, settingsProfile);

            // Get size of the tile boundary from source provider
            var firstMetadata = _sourceProvider.GetImageMetadata(new DatasetPosition(
                1,
                settingsProfile,
                position,
                originalTileIds.First(),
                1,
                1,
                null));

            // Calculate number of tiles with new size
            int tileCountX = (int)Math.Ceiling((double)firstMetadata.ImageSize.TotalWidth / _tileSize);
            // The totals come from one source tile's metadata: the first listed tile, with the
            // other position fields fixed at 1 and the last set to null. The grid is derived from
            // these alone.
            int tileCountY = (int)Math.Ceiling((double)firstMetadata.ImageSize.TotalHeight / _tileSize);

            // Calculate new tile ids
            var tileIds = ImmutableArray.CreateBuilder<Vector2I>(tileCountX * tileCountY);

            // Example: a total width of 1000 with tile size 256 gives ceil(3.906) = 4 columns, a
            // height of 500 gives 2 rows, and ids run row by row from (1,1) to (4,2). Only 232
            // pixels of width remain for the fourth column.
            for (int y = 1; y <= tileCountY; ++y)
            {
                for (int x = 1; x <= tileCountX; ++x)
                {
                    tileIds.Add(new Vector2I(x, y));
                }
            }

            _tileCount[key] = new Vector2I(tileCountX, tileCountY);
            _tileIds[key] = tileIds.ToImmutable();
        }

        /// <summary>
        /// The whole provider is kept, not just its DatasetSize, because the helper also reads
        /// image metadata from it.
        /// </summary>
        private readonly IImageProvider _sourceProvider;
        private readonly int _tileSize;

        private readonly ConcurrentDictionary<(string, string), Vector2I>
            _tileCount = new();

        private readonly ConcurrentDictionary<(string, string), IImmutableList<Vector2I>>
            _tileIds = new();

        public RetiledDatasetSize(IImageProvider sourceProvider, int newTileSize)
        {
            // A size of zero or less could not produce a usable tile count, so it is rejected
            // before any field is set.
            if (newTileSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(newTileSize),
                    "New tile size must be greater than zero.");
            }

            _sourceProvider = sourceProvider;
            _tileSize = newTileSize;
        }
    }
}
