/*
 * Presents a source dataset's size as seen after maximum projection. Each position has one plane,
 * and time points, positions, profiles, channels and views pass through unchanged. Tile grids are
 * computed per settings profile and position, with contiguous tiles redivided by the projected
 * image size. They are cached under ObjectLock, and that cache is cleared whenever reading
 * ModifiedVersion shows the source version has changed.
 */
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace ImageIO.Services.ImageProviders.MaxProjection.Models;

/// <summary>
/// Tile grid of one settings profile and position: its size and its tile ids in row-major order.
/// </summary>
internal record SPData(Vector2I TileCount, IImmutableList<Vector2I> TileIds);

internal class MaxProjDatasetSize : ModifiableObject, IDatasetSize
{
    private readonly IImageProvider _sourceProvider;
    private readonly IDatasetSize _sourceDatasetSize;
    /// <summary>
    /// Last source version seen; null until ModifiedVersion is first read, so the first read always
    /// clears and signals a change.
    /// </summary>
    private int? _sourceDatasetVersion;
    private readonly ImagePlaneType _planeType;

    /// <summary>
    /// Keyed by (settings profile, position); GetSPData fills it and ModifiedVersion empties it.
    /// </summary>
    private readonly Dictionary<(string SettingsProfile, string Position), SPData> _spData = new();

    public MaxProjDatasetSize(IImageProvider sourceProvider, ImagePlaneType planeType)
    {
        _sourceProvider = sourceProvider;
        _sourceDatasetSize = sourceProvider.DatasetSize;
        _planeType = planeType;
    }

    public override int ModifiedVersion
    {
        get
        {
            lock (ObjectLock)
            {
                // The cache is checked against the source only when this property is read;
                // GetSPData does no version check of its own.
                var sourceModifiedVersion = _sourceDatasetSize.ModifiedVersion;
                if (sourceModifiedVersion != _sourceDatasetVersion)
                {
                    _sourceDatasetVersion = _sourceDatasetSize?.ModifiedVersion;
                    _spData.Clear();
                    // Raises this object's own version, so readers of the projected size also see
                    // the change in the source.
                    OnModified();
                }
            }
            return base.ModifiedVersion;
        }
    }

    public int TimePointCount => _sourceDatasetSize.TimePointCount;

    public IImmutableList<string> Positions => _sourceDatasetSize.Positions;

    public IImmutableList<string> SettingsProfiles => _sourceDatasetSize.SettingsProfiles;

    public bool HasContiguousTiles => _sourceDatasetSize.HasContiguousTiles;

    public IImmutableList<string> GetPositions(string settingsProfile)
    {
        return _sourceDatasetSize.GetPositions(settingsProfile);
    }

    public IImmutableList<string> GetSettingsProfiles(string position)
    {
        return _sourceDatasetSize.GetSettingsProfiles(position);
    }

    public IImmutableList<Vector2I> GetTileIds(string position, string settingsProfile)
    {
        var data = GetSPData(position, settingsProfile);
        return data.TileIds;
    }

    public Vector2I GetTileCount(string position, string settingsProfile)
    {
        var data = GetSPData(position, settingsProfile);
        return data.TileCount;
    }

    public IImmutableList<string> GetChannels(string settingsProfile)
    {
        return _sourceDatasetSize.GetChannels(settingsProfile);
    }

    public int GetViewCount(string settingsProfile)
    {
        return _sourceDatasetSize.GetViewCount(settingsProfile);
    }

    public int GetPlaneCount(string position, string settingsProfile)
    {
        // A maximum projection collapses the stack into a single plane.
        return 1;
    }

    private SPData GetSPData(string position, string settingsProfile)
    {
        lock (ObjectLock)
        {
            // The key order is (profile, position), even though the parameters arrive as
            // (position, profile).
            var key = (settingsProfile, position);
            if (_spData.TryGetValue(key, out var result))
            {
                return result;
            }

            // Without contiguous tiles, the projected grid is the same as the source grid.
            var sourceTileCount = _sourceDatasetSize.GetTileCount(position, settingsProfile);

            // If we have contiguous tile Z, we may have more than 1 projection
            if (HasContiguousTiles)
            {
                // Get 1 dataset image metadata for the first tile
                var datasetPosition = new DatasetPosition(1, settingsProfile, position, (1, 1), 1, 1, 0);
                // Sizes the grid from the metadata of one fixed dataset position at tile (1, 1),
                // so the first tile must have metadata.
                var imageSize = _sourceProvider.GetImageMetadata(datasetPosition)?.ImageSize;
                if (imageSize == null)
                {
                    throw new InvalidOperationException($"Could not get image metadata for dataset position {datasetPosition}.");
                }

                // Returns the projected image's tile layout along the Z-carrying axis for this
                // plane type, and that layout replaces the source tile count.
                var projImageSize = MaxProjectionUtils.GetMaxProjectionImageSize(imageSize, HasContiguousTiles, _planeType);
                sourceTileCount = projImageSize.Tiles;
            }

            // Tile ids are 1-based and run along X first; for example, a count of (3, 2) gives
            // (1,1), (2,1), (3,1), (1,2), (2,2), (3,2).
            var tileIdsBuilder = ImmutableArray.CreateBuilder<Vector2I>(sourceTileCount.X * sourceTileCount.Y);
            for (var y = 1; y <= sourceTileCount.Y; y++)
            {
                for (var x = 1; x <= sourceTileCount.X; x++)
                {
                    tileIdsBuilder.Add((x, y));
                }
            }

            result = new SPData(sourceTileCount, tileIdsBuilder.ToImmutable());
            // Later calls for the same pair return this entry until a source version change clears
            // the cache.
            _spData[key] = result;
            return result;
        }
    }
}
