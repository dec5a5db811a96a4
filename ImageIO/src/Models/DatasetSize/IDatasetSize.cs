using System.Collections.Immutable;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;

namespace ImageIO.Models.DatasetSize;

/// <summary>
/// The extent of a dataset: time points, settings profiles, positions, tiles, channels, views and
/// planes. Time points, planes and views count from 1, channels from 0.
/// </summary>
public interface IDatasetSize : IModifiable
{
    int TimePointCount { get; }
    IImmutableList<string> Positions { get; }
    IImmutableList<string> SettingsProfiles { get; }
    bool HasContiguousTiles { get; }

    IImmutableList<string> GetPositions(string settingsProfile);
    IImmutableList<string> GetSettingsProfiles(string position);
    IImmutableList<Vector2I> GetTileIds(string position, string settingsProfile);
    Vector2I GetTileCount(string position, string settingsProfile);
    IImmutableList<string> GetChannels(string settingsProfile);
    int GetViewCount(string settingsProfile);
    int GetPlaneCount(string position, string settingsProfile);

    /// <summary>
    /// True when the time point, settings profile, position and tile are in the dataset, the keys
    /// that image metadata is stored under. Plane, view and channel are not checked.
    /// </summary>
    bool IsDatasetPositionValidForMetadata(DatasetPosition datasetPosition) =>
        datasetPosition.TimePoint >= 1 && datasetPosition.TimePoint <= TimePointCount &&
        GetPositions(datasetPosition.SettingsProfile).Contains(datasetPosition.Position) &&
        GetTileIds(datasetPosition.Position, datasetPosition.SettingsProfile).Contains(datasetPosition.TileId);

    /// <summary>
    /// Also checks plane, view and channel. A null channel (all channels) is valid only when
    /// <paramref name="allowAllChannels"/> is set.
    /// </summary>
    bool IsDatasetPositionValid(DatasetPosition datasetPosition, bool allowAllChannels) =>
        IsDatasetPositionValidForMetadata(datasetPosition) &&
        datasetPosition.Plane >= 1 &&
        datasetPosition.Plane <= GetPlaneCount(datasetPosition.Position, datasetPosition.SettingsProfile) &&
        datasetPosition.View >= 1 && datasetPosition.View <= GetViewCount(datasetPosition.SettingsProfile) &&
        (datasetPosition.Channel is { } channel
            ? channel >= 0 && channel < GetChannels(datasetPosition.SettingsProfile).Count
            : allowAllChannels);
}
