/*
 * Shows another dataset size narrowed to one settings profile and one position, with a single
 * view. Tile ids and tile count still come from the source; the plane count and channel names come
 * from the constructor. Any query naming another profile or position gets an empty list, a zero
 * count or a 0×0 tile count instead of an exception. ModifiedVersion follows the source: each read
 * compares the source's version with the last one seen and calls OnModified when they differ.
 */
using System.Collections.Immutable;
using ImageIO.Models.DatasetSize;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;

namespace AlignmentStep.Services.ShiftPreviewImageProvider.Models;

/// <summary>
/// A dataset size that represents a single view of one position and settings profile from another dataset size.
/// </summary>
internal class ViewsShiftPreviewDatasetSize : ModifiableObject, IDatasetSize
{
    private readonly IDatasetSize _source;
    private readonly string _settingsProfile;
    private readonly string _position;
    private readonly int _planeCount;
    private readonly IImmutableList<string> _channelNames;
    /// <summary>
    /// Last source version seen by ModifiedVersion. It is null until the first read, so that first
    /// read always counts as a change.
    /// </summary>
    private int? _sourceVersion;

    /// <summary>
    /// Initializes a new instance of the <see cref="ViewsShiftPreviewDatasetSize"/> class.
    /// </summary>
    /// <param name="source">The source dataset.</param>
    /// <param name="settingsProfile">The settings profile.</param>
    /// <param name="position">The position.</param>
    /// <param name="planeCount">The plane count.</param>
    /// <param name="channelNames">The channel names.</param>
    public ViewsShiftPreviewDatasetSize(
        IDatasetSize source,
        string settingsProfile,
        string position,
        int planeCount,
        IImmutableList<string> channelNames)
    {
        _source = source;
        _settingsProfile = settingsProfile;
        _position = position;
        _planeCount = planeCount;
        _channelNames = channelNames;
    }

    /// <inheritdoc />
    public int TimePointCount => _source.TimePointCount;

    /// <inheritdoc />
    public IImmutableList<string> Positions => [_position];

    /// <inheritdoc />
    public IImmutableList<string> SettingsProfiles => [_settingsProfile];

    /// <inheritdoc />
    public bool HasContiguousTiles => false;

    /// <inheritdoc />
    public override int ModifiedVersion
    {
        get
        {
            lock (ObjectLock)
            {
                // Example: the source now reports 5 and this object last saw 4. The value 5 is
                // stored and OnModified runs once; later reads see 5 again and leave this object's
                // version alone.
                if (_source.ModifiedVersion != _sourceVersion)
                {
                    _sourceVersion = _source.ModifiedVersion;
                    OnModified();
                }
            }

            // The base version is read after the lock is released, so it includes any change made
            // just above.
            return base.ModifiedVersion;
        }
    }

    /// <inheritdoc />
    public IImmutableList<string> GetPositions(string settingsProfile)
    {
        // A non-matching profile gets an empty list; the lookups below follow the same pattern.
        if (settingsProfile != _settingsProfile)
            return ImmutableList.Create<string>();

        return Positions;
    }

    /// <inheritdoc />
    public IImmutableList<string> GetSettingsProfiles(string position)
    {
        if (position != _position)
            return ImmutableList.Create<string>();

        return SettingsProfiles;
    }

    /// <inheritdoc />
    public IImmutableList<Vector2I> GetTileIds(string position, string settingsProfile)
    {
        if (position != _position || settingsProfile != _settingsProfile)
            return ImmutableList.Create<Vector2I>();

        // Unlike the view count, the tile layout is kept, so all of the source's tiles for this
        // profile and position appear.
        return _source.GetTileIds(position, settingsProfile);
    }

    /// <inheritdoc />
    public Vector2I GetTileCount(string position, string settingsProfile)
    {
        if (position != _position || settingsProfile != _settingsProfile)
            return new Vector2I(0, 0);

        // The tile count is forwarded to stay consistent with the forwarded tile ids.
        return _source.GetTileCount(position, settingsProfile);
    }

    /// <inheritdoc />
    public IImmutableList<string> GetChannels(string settingsProfile)
    {
        if (settingsProfile != _settingsProfile)
            return ImmutableList.Create<string>();

        return _channelNames;
    }

    /// <inheritdoc />
    public int GetViewCount(string settingsProfile)
    {
        if (settingsProfile != _settingsProfile)
            return 0;

        // The preview always reports one view, whatever the source's view count for this profile
        // is.
        return 1;
    }

    /// <inheritdoc />
    public int GetPlaneCount(string position, string settingsProfile)
    {
        if (position != _position || settingsProfile != _settingsProfile)
            return 0;

        // The plane count is the one given to the constructor, not the source's.
        return _planeCount;
    }
}
