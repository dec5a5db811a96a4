/*
 * Wraps another dataset size and passes every query through to it unchanged. The one exception is
 * that tiles are always reported as contiguous, so the trimming provider's tiles count as
 * abutting. Tile ids and counts, channels, positions, profiles, views and planes all match the
 * source exactly.
 */
using System.Collections.Immutable;
using ImageIO.Models.DatasetSize;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;

namespace PostProcessingCommon.Services.TrimmedTileImageProvider.Models;

public class TrimmedTileDatasetSize : ModifiableObject, IDatasetSize
{
    private readonly IDatasetSize _source;

    public TrimmedTileDatasetSize(IDatasetSize source)
    {
        _source = source;
    }

    public int TimePointCount => _source.TimePointCount;

    public IImmutableList<string> Positions => _source.Positions;

    public IImmutableList<string> SettingsProfiles => _source.SettingsProfiles;

    // Trimmed tiles are always contiguous.
    public bool HasContiguousTiles => true;

    public IImmutableList<string> GetPositions(string settingsProfile) =>
        _source.GetPositions(settingsProfile);

    public IImmutableList<string> GetSettingsProfiles(string position) =>
        _source.GetSettingsProfiles(position);

    /// <summary>
    /// Trimming changes tile sizes but not the tile grid, so the same ids come back.
    /// </summary>
    public IImmutableList<Vector2I> GetTileIds(string position, string settingsProfile) =>
        _source.GetTileIds(position, settingsProfile);

    public Vector2I GetTileCount(string position, string settingsProfile) =>
        _source.GetTileCount(position, settingsProfile);

    public IImmutableList<string> GetChannels(string settingsProfile) =>
        _source.GetChannels(settingsProfile);

    public int GetViewCount(string settingsProfile) =>
        _source.GetViewCount(settingsProfile);

    public int GetPlaneCount(string position, string settingsProfile) =>
        _source.GetPlaneCount(position, settingsProfile);
}
