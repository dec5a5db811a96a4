/*
 * Reports the dataset dimensions seen after cropping. Time points, positions, profiles, channels
 * and views are forwarded unchanged from the source dataset size. Tile layout and plane count for
 * each (profile, position) pair are derived from its crop settings and cached, and pairs without
 * crop settings take the source values. The cache is cleared only when ModifiedVersion is read and
 * the source reports a different version, so source changes show up after that read. Cache access
 * and invalidation both hold ObjectLock.
 */
using CropStep.Models.Settings;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace CropStep.Services.CroppedImageProvider.Models
{
    // Implemented as a ModifiableObject, as we may need to adjust in case the source dataset size changes
    public class CroppedDatasetSize : ModifiableObject, IDatasetSize
    {
        private readonly IImageProvider _sourceProvider;
        /// <summary>
        /// Starts null, so the first read of ModifiedVersion against a non-null source dataset size
        /// always counts as a change and clears the cache.
        /// </summary>
        private int? _sourceDatasetVersion;
        private readonly CropStepSettings _settings;
        /// <summary>
        /// Keyed by (settingsProfile, position) to match the keys of CropStepSettings.Positions,
        /// although the public methods take position first.
        /// </summary>
        private readonly Dictionary<(string, string), SPData> _spData = [];

        public CroppedDatasetSize(IImageProvider sourceProvider, CropStepSettings settings)
        {
            _sourceProvider = sourceProvider;
            _settings = settings;
        }

        public int TimePointCount => _sourceProvider.DatasetSize.TimePointCount;

        public IImmutableList<string> Positions => _sourceProvider.DatasetSize.Positions;

        public IImmutableList<string> SettingsProfiles => _sourceProvider.DatasetSize.SettingsProfiles;

        public bool HasContiguousTiles => _sourceProvider.DatasetSize.HasContiguousTiles;

        public override int ModifiedVersion
        {
            get
            {
                lock (ObjectLock)
                {
                    var sourceVersion = _sourceProvider.DatasetSize?.ModifiedVersion;
                    // If the source DatasetSize is null, sourceVersion is null and stays equal to
                    // the initial null, so nothing is cleared.
                    if (sourceVersion != _sourceDatasetVersion)
                    {
                        _sourceDatasetVersion = _sourceProvider.DatasetSize?.ModifiedVersion;
                        // Clearing forces GetSPData to rebuild each tile layout against the
                        // changed source, and OnModified signals the change to this object's own
                        // tracking.
                        _spData.Clear();
                        OnModified();
                    }
                }
                return base.ModifiedVersion;
            }
        }

        public IImmutableList<string> GetPositions(string settingsProfile)
        {
            return _sourceProvider.DatasetSize.GetPositions(settingsProfile);
        }

        public IImmutableList<string> GetSettingsProfiles(string position)
        {
            return _sourceProvider.DatasetSize.GetSettingsProfiles(position);
        }

        public IImmutableList<Vector2I> GetTileIds(string position, string settingsProfile)
        {
            // An unknown profile for this position yields an empty list without querying the
            // source; GetTileCount returns (0, 0) and GetPlaneCount returns 0 on the same check.
            if (!GetSettingsProfiles(position).Contains(settingsProfile))
            {
                return ImmutableList<Vector2I>.Empty;
            }
            return GetSPData(position, settingsProfile).TileIds;
        }

        public Vector2I GetTileCount(string position, string settingsProfile)
        {
            if (!GetSettingsProfiles(position).Contains(settingsProfile))
            {
                return (0, 0);
            }
            return GetSPData(position, settingsProfile).TileCount;
        }

        public IImmutableList<string> GetChannels(string settingsProfile)
        {
            return _sourceProvider.DatasetSize.GetChannels(settingsProfile);
        }


        public int GetViewCount(string settingsProfile)
        {
            return _sourceProvider.DatasetSize.GetViewCount(settingsProfile);
        }

        public int GetPlaneCount(string position, string settingsProfile)
        {
            if (!GetSettingsProfiles(position).Contains(settingsProfile))
            {
                return 0;
            }
            return GetSPData(position, settingsProfile).PlaneCount;
        }

        private SPData GetSPData(string position, string settingsProfile)
        {
            lock (ObjectLock)
            {
                var key = (settingsProfile, position);
                if (_spData.TryGetValue(key, out var spData))
                {
                    return spData;
                }

                // No crop configured for this pair, so the source tile layout and plane count pass
                // through unchanged.
                if (!_settings.Positions.TryGetValue(key, out PositionCropSettings cropSettings))
                {
                    spData = new SPData(
                        _sourceProvider.DatasetSize.GetTileCount(position, settingsProfile),
                        _sourceProvider.DatasetSize.GetTileIds(position, settingsProfile),
                        _sourceProvider.DatasetSize.GetPlaneCount(position, settingsProfile));
                }
                else
                {
                    // First throws if the source lists no tiles for this pair; the metadata is
                    // read only for the standard tile size.
                    var firstSourceTileId = _sourceProvider.DatasetSize.GetTileIds(position, settingsProfile).First();
                    var metadata = _sourceProvider.GetImageMetadata(new DatasetPosition(1, settingsProfile, position, firstSourceTileId, 1, 1, null));

                    var tileCountX = 1;
                    var tileCountY = 1;
                    // Non-contiguous data always becomes a single tile (1, 1).
                    if (HasContiguousTiles)
                    {
                        var standardTileSize = metadata.ImageSize.StandardTileSize;
                        if (!standardTileSize.HasValue)
                        {
                            throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
                        }

                        // The cast to double keeps the division from truncating: a width of 1000
                        // with standard tile size 512 gives Ceiling(1.95) = 2 tiles in X, and a
                        // height of 300 gives 1.
                        tileCountX = (int)Math.Ceiling((double)cropSettings.Width / standardTileSize.Value);
                        tileCountY = (int)Math.Ceiling((double)cropSettings.Height / standardTileSize.Value);
                    }

                    // Tile ids are 1-based (x, y) with X varying fastest, so a 2 x 1 grid yields
                    // (1,1), (2,1). This matches the (TileId - 1) * standardTileSize start used in
                    // CroppedImageProvider.
                    var tileIds = ImmutableArray.CreateBuilder<Vector2I>(tileCountX * tileCountY);
                    for (var i = 1; i <= tileCountY; i++)
                    {
                        for (var j = 1; j <= tileCountX; j++)
                        {
                            tileIds.Add((j, i));
                        }
                    }

                    spData = new SPData(
                        (tileCountX, tileCountY),
                        tileIds.ToImmutable(),
                        cropSettings.PlaneCount);
                }

                // The entry stays until a changed source version clears it in ModifiedVersion.
                _spData[key] = spData;
                return spData;
            }

        }
    }

    internal record SPData(
        Vector2I TileCount,
        IImmutableList<Vector2I> TileIds,
        int PlaneCount);
}
