using System.Collections.Immutable;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;

namespace ImageIO.Models.DatasetSize;

/// <summary>
/// The part of a source dataset size that a filter lets through: the first time points, the
/// allowed settings profiles and, per profile, the allowed positions and channels. A profile with
/// no dictionary entry keeps all its positions or channels. Tiles, views and planes pass through.
/// </summary>
public class FilteredDatasetSize : ModifiableObject, IDatasetSize
{
    private readonly IDatasetSize _source;
    private readonly int? _timePointCount;
    private readonly IImmutableSet<string> _allowedSettingsProfiles;
    private readonly IImmutableDictionary<string, IImmutableSet<string>> _allowedPositionsPerSettingsProfile;
    private readonly IImmutableDictionary<string, IImmutableSet<string>> _allowedChannelsPerSettingsProfile;
    private int? _sourceVersion;

    public FilteredDatasetSize(
        IDatasetSize source,
        int? timePointCount,
        IImmutableSet<string> allowedSettingsProfiles,
        IImmutableDictionary<string, IImmutableSet<string>> allowedPositionsPerSettingsProfile,
        IImmutableDictionary<string, IImmutableSet<string>> allowedChannelsPerSettingsProfile)
    {
        _source = source;
        _timePointCount = timePointCount;
        _allowedSettingsProfiles = allowedSettingsProfiles;
        _allowedPositionsPerSettingsProfile = allowedPositionsPerSettingsProfile;
        _allowedChannelsPerSettingsProfile = allowedChannelsPerSettingsProfile;
    }

    /// <summary>
    /// Follows the source: a change of the source's version bumps this one.
    /// </summary>
    public override int ModifiedVersion
    {
        get
        {
            lock (ObjectLock)
            {
                var sourceVersion = _source.ModifiedVersion;
                if (sourceVersion != _sourceVersion)
                {
                    _sourceVersion = sourceVersion;
                    OnModified();
                }
            }
            return base.ModifiedVersion;
        }
    }

    public int TimePointCount => _timePointCount ?? _source.TimePointCount;

    public IImmutableList<string> Positions =>
        _source.Positions.Where(position => GetSettingsProfiles(position).Count > 0).ToImmutableList();

    public IImmutableList<string> SettingsProfiles =>
        _source.SettingsProfiles.Where(_allowedSettingsProfiles.Contains).ToImmutableList();

    public bool HasContiguousTiles => _source.HasContiguousTiles;

    public IImmutableList<string> GetPositions(string settingsProfile) =>
        Filter(_source.GetPositions(settingsProfile), settingsProfile, _allowedPositionsPerSettingsProfile);

    public IImmutableList<string> GetSettingsProfiles(string position) =>
        _source.GetSettingsProfiles(position).Where(profile => GetPositions(profile).Contains(position)).ToImmutableList();

    public IImmutableList<Vector2I> GetTileIds(string position, string settingsProfile) =>
        _source.GetTileIds(position, settingsProfile);

    public Vector2I GetTileCount(string position, string settingsProfile) =>
        _source.GetTileCount(position, settingsProfile);

    public IImmutableList<string> GetChannels(string settingsProfile) =>
        Filter(_source.GetChannels(settingsProfile), settingsProfile, _allowedChannelsPerSettingsProfile);

    public int GetViewCount(string settingsProfile) => _source.GetViewCount(settingsProfile);

    public int GetPlaneCount(string position, string settingsProfile) => _source.GetPlaneCount(position, settingsProfile);

    /// <summary>
    /// Keeps the source order. A profile that is not allowed keeps nothing.
    /// </summary>
    private IImmutableList<string> Filter(IImmutableList<string> values, string settingsProfile,
        IImmutableDictionary<string, IImmutableSet<string>> allowedPerSettingsProfile)
    {
        if (!_allowedSettingsProfiles.Contains(settingsProfile))
            return ImmutableList<string>.Empty;
        return allowedPerSettingsProfile.TryGetValue(settingsProfile, out var allowed)
            ? values.Where(allowed.Contains).ToImmutableList()
            : values;
    }
}
