/*
 * Reports the size of a downsampled dataset. Counts that do not change, such as time points,
 * positions, profiles and channels, come straight from the source. Tile ids, tile counts and plane
 * counts come from SPData built by GetSPData for each position and settings profile pair and kept
 * in _spData. Reading ModifiedVersion checks the source's version and empties that cache when the
 * source has changed.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using ImageIO.Models.DatasetSize;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;

namespace DownsampleStep.Services.DownsampledImageProvider.Models;

public partial class DownsampledDatasetSize : ModifiableObject, IDatasetSize
{
    #region Constructors
    public DownsampledDatasetSize(Vector3I downsamplingFactors, IDatasetSize sourceDatasetSize)
    {
        _downsamplingFactors = downsamplingFactors;
        _sourceDatasetSize = sourceDatasetSize;
    }
    #endregion Constructors

    #region Properties
    public int TimePointCount => _sourceDatasetSize.TimePointCount;

    public IImmutableList<string> Positions => _sourceDatasetSize.Positions;

    public IImmutableList<string> SettingsProfiles => _sourceDatasetSize.SettingsProfiles;

    public bool HasContiguousTiles => _sourceDatasetSize.HasContiguousTiles;

    /// <summary>
    /// Reading the version is also when the cache is checked for staleness against the source.
    /// </summary>
    public override int ModifiedVersion
    {
        get
        {
            lock (ObjectLock)
            {
                // On the first read the stored version is null, so it differs from any source
                // version; for example, null against 5 clears the empty cache and calls OnModified
                // once.
                if (_sourceDatasetSize?.ModifiedVersion != _sourceDatasetVersion)
                {
                    _sourceDatasetVersion = _sourceDatasetSize?.ModifiedVersion;
                    // Cached tile and plane data from an older source version is dropped.
                    _spData.Clear();
                    OnModified();
                }
            }
            return base.ModifiedVersion;
        }
    }
    #endregion Properties


    #region Methods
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
        // A profile not used at this position gets an empty list, so no SPData is built for that
        // pair.
        if (!GetSettingsProfiles(position).Contains(settingsProfile))
        {
            return [];
        }
        return GetSPData(position, settingsProfile).TileIds;
    }

    public Vector2I GetTileCount(string position, string settingsProfile)
    {
        if (!GetSettingsProfiles(position).Contains(settingsProfile))
        {
            // An unknown pair reports a tile count of (0,0).
            return (0, 0);
        }
        return GetSPData(position, settingsProfile).TileCount;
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
        if (!GetSettingsProfiles(position).Contains(settingsProfile))
        {
            // An unknown pair reports 0 planes.
            return 0;
        }
        return GetSPData(position, settingsProfile).PlaneCount;
    }
    #endregion Methods


    #region Fields
    private readonly Vector3I _downsamplingFactors;
    private readonly IDatasetSize _sourceDatasetSize;
    /// <summary>
    /// Source version seen at the last check, or null before the first one; it is read and written
    /// under ObjectLock.
    /// </summary>
    private int? _sourceDatasetVersion;

    // Cached data
    private readonly Dictionary<(string position, string settingsProfile), SPData> _spData = [];
    #endregion Fields
}
