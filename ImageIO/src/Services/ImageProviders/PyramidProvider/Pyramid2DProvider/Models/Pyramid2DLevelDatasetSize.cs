/*
 * Describes the size of one 2D pyramid level built over a base level whose tiles are contiguous.
 * Every query except tile ids and tile counts is forwarded to the base level. The tile grid is
 * computed from the base image's total size shrunk by the factor, and it is cached per position
 * and settings profile. The cache is cleared only when ModifiedVersion is read and the base
 * level's version has changed since the last read; that same read also raises this object's own
 * version.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;

namespace ImageIO.Services.ImageProviders.PyramidProvider.Pyramid2DProvider.Models;

public class Pyramid2DLevelDatasetSize : ModifiableObject, IDatasetSize
{
    private readonly IImageProvider _baseLevelProvider;
    private readonly IDatasetSize _baseLevelDatasetSize;
    /// <summary>
    /// Tile grid per (position, settings profile), filled lazily by GetTileInfo and guarded by
    /// ObjectLock.
    /// </summary>
    private readonly Dictionary<(string position, string settingsProfile), TileInfo> _tileInfo = [];
    /// <summary>
    /// Starts null, so the first read of ModifiedVersion always counts as a change and raises this
    /// object's version once.
    /// </summary>
    private int? _baseLevelVersion;

    private readonly Vector2I _factor;

    public Pyramid2DLevelDatasetSize(IImageProvider baseLevelProvider, Vector2I factor)
    {
        if (!baseLevelProvider.DatasetSize.HasContiguousTiles)
            throw new ArgumentException("Base level dataset size must have contiguous tiles.", nameof(baseLevelProvider));

        _baseLevelProvider = baseLevelProvider;
        _baseLevelDatasetSize = baseLevelProvider.DatasetSize;
        _factor = factor;
    }

    public int TimePointCount => _baseLevelDatasetSize.TimePointCount;
    public IImmutableList<string> Positions => _baseLevelDatasetSize.Positions;
    public IImmutableList<string> SettingsProfiles => _baseLevelDatasetSize.SettingsProfiles;
    public bool HasContiguousTiles => _baseLevelDatasetSize.HasContiguousTiles;

    public override int ModifiedVersion
    {
        get
        {
            lock (ObjectLock)
            {
                int? modifiedVersion = _baseLevelDatasetSize?.ModifiedVersion;
                if (modifiedVersion != _baseLevelVersion)
                {
                    _baseLevelVersion = _baseLevelDatasetSize?.ModifiedVersion;
                    // Cached grids may no longer match the base level, so they are dropped and
                    // rebuilt on next demand.
                    _tileInfo.Clear();
                    OnModified();
                }
            }

            return base.ModifiedVersion;
        }
    }

    public IImmutableList<string> GetPositions(string settingsProfile) => _baseLevelDatasetSize.GetPositions(settingsProfile);
    public IImmutableList<string> GetSettingsProfiles(string position) => _baseLevelDatasetSize.GetSettingsProfiles(position);
    public IImmutableList<Vector2I> GetTileIds(string position, string settingsProfile) => GetTileInfo(position, settingsProfile).TileIds;
    public Vector2I GetTileCount(string position, string settingsProfile) => GetTileInfo(position, settingsProfile).TileCount;
    public IImmutableList<string> GetChannels(string settingsProfile) => _baseLevelDatasetSize.GetChannels(settingsProfile);
    public int GetViewCount(string settingsProfile) => _baseLevelDatasetSize.GetViewCount(settingsProfile);
    public int GetPlaneCount(string position, string settingsProfile) => _baseLevelDatasetSize.GetPlaneCount(position, settingsProfile);

    private TileInfo GetTileInfo(string position, string settingsProfile)
    {
        lock (ObjectLock)
        {
            if (_tileInfo.TryGetValue((position, settingsProfile), out TileInfo tileInfo))
                return tileInfo;

            IImmutableList<Vector2I> tileIds = _baseLevelDatasetSize.GetTileIds(position, settingsProfile);
            // A position without tiles gets an empty 0 by 0 grid, which is cached like any other
            // result.
            if (tileIds.Count == 0)
            {
                tileInfo = new TileInfo((0, 0), ImmutableList<Vector2I>.Empty);
                _tileInfo[(position, settingsProfile)] = tileInfo;
                return tileInfo;
            }

            Vector2I tileId = tileIds[0];
            // Metadata of the first base tile supplies the total image size and standard tile size
            // for the whole grid.
            ImageMetadata? imageMetadata = _baseLevelProvider.GetImageMetadata(new DatasetPosition(1, settingsProfile, position, tileId, 1, 1, null));
            if (imageMetadata == null)
            {
                // Missing metadata also yields an empty grid, and that grid stays cached until the
                // base version changes.
                tileInfo = new TileInfo((0, 0), ImmutableList<Vector2I>.Empty);
                _tileInfo[(position, settingsProfile)] = tileInfo;
                return tileInfo;
            }

            if (imageMetadata.ImageSize.StandardTileSize == null)
            {
                throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");
            }

            // Total size is divided by the factor and by the tile size, then rounded up. For
            // example, 10000 by 6000 pixels at factor (2,2) with 512-pixel tiles gives 5000/512
            // and 3000/512, so a 10 by 6 grid.
            Vector2I newTileCount = ((Vector2I)(imageMetadata.ImageSize.TotalWidth, imageMetadata.ImageSize.TotalHeight) / _factor / (double)imageMetadata.ImageSize.StandardTileSize.Value).Ceiling();
            ImmutableArray<Vector2I>.Builder newTileIdsBuilder = ImmutableArray.CreateBuilder<Vector2I>(newTileCount.X * newTileCount.Y);
            // Ids are 1-based and listed row by row, with X varying fastest.
            for (int row = 1; row <= newTileCount.Y; row++)
            {
                for (int col = 1; col <= newTileCount.X; col++)
                {
                    newTileIdsBuilder.Add((col, row));
                }
            }

            tileInfo = new TileInfo(newTileCount, newTileIdsBuilder.ToImmutable());
            _tileInfo[(position, settingsProfile)] = tileInfo;
            return tileInfo;
        }
    }
}
