using System.Collections.Immutable;
using ImageIO.Models.DatasetSize;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;

namespace PostProcessingCommon.Services.ExtendedTileImageProvider.Models;

/// <summary>
/// Represents the size information for an extended tiled dataset.
/// </summary>
public class ExtendedTileDatasetSize : ModifiableObject, IDatasetSize
{
    private readonly IDatasetSize _source;

    /// <summary>
    /// Initializes a new instance of the <see cref="ExtendedTileDatasetSize"/> class.
    /// </summary>
    /// <param name="source">The source dataset size information.</param>
    public ExtendedTileDatasetSize(IDatasetSize source)
    {
        // The source is kept by reference, so every query reflects its current state.
        _source = source;
    }

    /// <summary>
    /// Gets the number of time points in the dataset.
    /// </summary>
    public int TimePointCount => _source.TimePointCount;

    /// <summary>
    /// Gets the list of positions available in the dataset.
    /// </summary>
    public IImmutableList<string> Positions => _source.Positions;

    /// <summary>
    /// Gets the list of settings profiles available in the dataset.
    /// </summary>
    public IImmutableList<string> SettingsProfiles => _source.SettingsProfiles;

    /// <summary>
    /// Indicates whether the dataset has contiguous tiles.
    /// </summary>
    public bool HasContiguousTiles => false;

    /// <summary>
    /// Gets the positions available for a specific settings profile.
    /// </summary>
    /// <param name="settingsProfile">Filters the returned positions to those that were additionally imaged in the context of the given settings profile.</param>
    public IImmutableList<string> GetPositions(string settingsProfile)
    {
        // This and the following members pass straight through to the source, so positions,
        // profiles, tiles, channels, views and planes match it exactly.
        return _source.GetPositions(settingsProfile);
    }

    /// <summary>
    /// Gets the settings profiles available for a specific position.
    /// </summary>
    /// <param name="position">Filters the returned settings profiles to those that have been acquired at a given position</param>
    public IImmutableList<string> GetSettingsProfiles(string position)
    {
        return _source.GetSettingsProfiles(position);
    }

    /// <summary>
    /// Gets the tile IDs for a specific position and settings profile.
    /// </summary>
    /// <param name="position">The position.</param>
    /// <param name="settingsProfile">The settings profile.</param>
    /// <returns>A list of tile coordinates.</returns>
    public IImmutableList<Vector2I> GetTileIds(string position, string settingsProfile)
    {
        return _source.GetTileIds(position, settingsProfile);
    }

    /// <summary>
    /// Gets the tile count for a specific position and settings profile.
    /// </summary>
    /// <param name="position">The position.</param>
    /// <param name="settingsProfile">The settings profile.</param>
    /// <returns>The number of tiles in the X and Y dimensions.</returns>
    public Vector2I GetTileCount(string position, string settingsProfile)
    {
        return _source.GetTileCount(position, settingsProfile);
    }

    /// <summary>
    /// Gets the channels available for a specific settings profile.
    /// </summary>
    /// <param name="settingsProfile">The settings profile.</param>
    /// <returns>A list of channels.</returns>
    public IImmutableList<string> GetChannels(string settingsProfile)
    {
        return _source.GetChannels(settingsProfile);
    }

    /// <summary>
    /// Gets the view count for a specific settings profile.
    /// </summary>
    /// <param name="settingsProfile">The settings profile.</param>
    /// <returns>The number of views.</returns>
    public int GetViewCount(string settingsProfile)
    {
        return _source.GetViewCount(settingsProfile);
    }

    /// <summary>
    /// Gets the plane count for a specific position and settings profile.
    /// </summary>
    /// <param name="position">The position.</param>
    /// <param name="settingsProfile">The settings profile.</param>
    /// <returns>The number of planes.</returns>
    public int GetPlaneCount(string position, string settingsProfile)
    {
        return _source.GetPlaneCount(position, settingsProfile);
    }
}
