using System;
using System.Collections.Immutable;
using SoftwareCommon.Models.Math;

namespace DownsampleStep.Services.DownsampledImageProvider.Models;

public partial class DownsampledDatasetSize
{
    #region Methods
    /// <summary>
    /// Built lazily and cached under the object lock, because ModifiedVersion can clear the cache
    /// concurrently.
    /// </summary>
    private SPData GetSPData(string position, string settingsProfile)
    {
        lock (ObjectLock)
        {
            if (_spData.TryGetValue((position, settingsProfile), out var spData))
            {
                return spData;
            }

            // Contiguous tiles are merged factor x factor into one output tile, so e.g. 5 source
            // tiles with factor 2 give 3; otherwise every source tile stays a tile of its own.
            var tileCount = _sourceDatasetSize.GetTileCount(position, settingsProfile);
            if (HasContiguousTiles)
            {
                tileCount = new Vector2I(
                    (int)Math.Ceiling((double)tileCount.X / _downsamplingFactors.X),
                    (int)Math.Ceiling((double)tileCount.Y / _downsamplingFactors.Y));
            }

            var tileIds = ImmutableArray.CreateBuilder<Vector2I>(tileCount.X * tileCount.Y);
            // Tile ids are 1-based (X, Y) and ordered row by row.
            for (var tileY = 1; tileY <= tileCount.Y; tileY++)
            {
                for (var tileX = 1; tileX <= tileCount.X; tileX++)
                {
                    tileIds.Add((tileX, tileY));
                }
            }

            // The planes are rounded down, since an output plane always reads a full group of Z
            // factor source planes.
            spData = new SPData(
                tileCount,
                tileIds.ToImmutable(),
                _sourceDatasetSize.GetPlaneCount(position, settingsProfile) / _downsamplingFactors.Z);

            _spData[(position, settingsProfile)] = spData;
            return spData;
        }
    }
    #endregion Methods
}
