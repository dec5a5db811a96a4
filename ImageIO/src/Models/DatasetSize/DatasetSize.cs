/*
 * Builds a running summary of a dataset's shape by merging image metadata records one at a time
 * through AddImageMetadata. It collects positions and settings profiles in first-seen order,
 * cross-indexes them both ways, and stores per-pair tile ids, tile counts and plane counts, plus
 * per-profile channels and view counts. The getters and mutators all hold ObjectLock, and the
 * getters return empty or zero defaults for unseen keys. Clear empties the collections so a new
 * set of records can be merged.
 */
#pragma warning disable CS1591

using System.Collections.Immutable;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;

namespace ImageIO.Models.DatasetSize;

/// <summary>
///     A mutable implementation of <see cref="IDatasetSize" />.
/// </summary>
public class DatasetSize : ModifiableObject, IDatasetSize
{
    /// <summary>
    /// Keeps the same pairing as _settingsProfilesPerPosition but indexed from the other side;
    /// AddImageMetadata updates both so each lookup direction agrees.
    /// </summary>
    private readonly Dictionary<NullableKey<string>, ImmutableArray<string>> _positionsPerSettingsProfile = new();
    private readonly Dictionary<NullableKey<string>, ImmutableArray<string>> _settingsProfilesPerPosition = new();
    /// <summary>
    /// Keyed by (position, settings profile); getters build a fresh Tuple for lookup, which finds
    /// the stored entry because Tuple equality compares its items.
    /// </summary>
    private readonly Dictionary<Tuple<string, string>, ImmutableArray<Vector2I>> _tileIds = new();
    private readonly Dictionary<Tuple<string, string>, Vector2I> _tileCount = new();
    private readonly Dictionary<NullableKey<string>, IImmutableList<string>> _channels = new();
    private readonly Dictionary<NullableKey<string>, int> _viewCount = new();
    private readonly Dictionary<Tuple<string, string>, int> _planeCount = new();
    private int _timePointCount;
    private ImmutableArray<string> _positions = ImmutableArray<string>.Empty;
    private ImmutableArray<string> _settingsProfiles = ImmutableArray<string>.Empty;
    private bool _hasContiguousTiles;

        public int TimePointCount => GetProperty(ref _timePointCount);
        public IImmutableList<string> Positions => GetProperty(ref _positions);
        public IImmutableList<string> SettingsProfiles => GetProperty(ref _settingsProfiles);
        public bool HasContiguousTiles => GetProperty(ref _hasContiguousTiles);

        public IImmutableList<string> GetPositions(string settingsProfile)
        {
            lock (ObjectLock)
                return _positionsPerSettingsProfile.GetValueOrDefault(
                    settingsProfile, ImmutableArray<string>.Empty);
        }

        public IImmutableList<string> GetSettingsProfiles(string position)
        {
            lock (ObjectLock)
                return _settingsProfilesPerPosition.GetValueOrDefault(
                    position, ImmutableArray<string>.Empty);
        }

        public IImmutableList<Vector2I> GetTileIds(string position, string settingsProfile)
        {
            lock (ObjectLock)
            {
                // Item order must match the (Position, SettingsProfile) order used when
                // AddImageMetadata stores entries, or lookups miss.
                var key = Tuple.Create(position, settingsProfile);
                return _tileIds.GetValueOrDefault(key, ImmutableArray<Vector2I>.Empty);
            }
        }
        public Vector2I GetTileCount(string position, string settingsProfile)
        {
            lock (ObjectLock)
            {
                var key = Tuple.Create(position, settingsProfile);
                // An unseen position/profile pair yields a (0, 0) tile count rather than throwing.
                return _tileCount.GetValueOrDefault(key, (0, 0));
            }
        }

        public IImmutableList<string> GetChannels(string settingsProfile)
        {
            lock (ObjectLock)
                return _channels.GetValueOrDefault(
                    settingsProfile, ImmutableList<string>.Empty);
        }

        public int GetViewCount(string settingsProfile)
        {
            lock (ObjectLock)
                return _viewCount.GetValueOrDefault(settingsProfile, 0);
        }

        public int GetPlaneCount(string position, string settingsProfile)
        {
            lock (ObjectLock)
            {
                var key = Tuple.Create(position, settingsProfile);
                return _planeCount.GetValueOrDefault(key, 0);
            }
        }

        /// <summary>
        /// Merges one record into the summary; repeated records add nothing new, and each actual
        /// change raises a modification notification.
        /// </summary>
        public void AddImageMetadata(ImageMetadata metadata)
        {
            if (metadata is null)
                throw new ArgumentNullException(nameof(metadata));

            lock (ObjectLock)
            {
                // Shared key for the per-pair maps (tile ids, tile count, plane count) filled
                // further down.
                var imageKey = Tuple.Create(metadata.Position, metadata.SettingsProfile);

                // Keeps the largest TimePoint seen, so records with time points 0, 3 and 2 leave
                // the value at 3 regardless of arrival order.
                if (TimePointCount < metadata.TimePoint)
                    SetProperty(ref _timePointCount, metadata.TimePoint);

                // ImmutableArray.Add returns a new array, so a list already handed out through
                // Positions stays unchanged while this field is replaced.
                if (!_positions.Contains(metadata.Position))
                {
                    _positions = _positions.Add(metadata.Position);
                    // The field is assigned directly rather than through SetProperty, so
                    // OnModified is raised explicitly here and in the similar branches below.
                    OnModified();
                }

                if (!_settingsProfiles.Contains(metadata.SettingsProfile))
                {
                    _settingsProfiles = _settingsProfiles.Add(metadata.SettingsProfile);
                    OnModified();
                }

                var positions = _positionsPerSettingsProfile.GetValueOrDefault(
                    metadata.SettingsProfile, ImmutableArray<string>.Empty);
                if (!positions.Contains(metadata.Position))
                {
                    _positionsPerSettingsProfile[metadata.SettingsProfile] = positions.Add(metadata.Position);
                    OnModified();
                }

                var settingsProfiles = _settingsProfilesPerPosition.GetValueOrDefault(
                    metadata.Position, ImmutableArray<string>.Empty);
                if (!settingsProfiles.Contains(metadata.SettingsProfile))
                {
                    _settingsProfilesPerPosition[metadata.Position] = settingsProfiles.Add(metadata.SettingsProfile);
                    OnModified();
                }

                // Tile ids accumulate per pair without duplicates, in the order records first
                // report them.
                var tileIds = _tileIds.GetValueOrDefault(imageKey, ImmutableArray<Vector2I>.Empty);
                if (!tileIds.Contains(metadata.TileId))
                {
                    _tileIds[imageKey] = tileIds.Add(metadata.TileId);
                    OnModified();
                }

                // First record for a pair sets its tile count; later records for the same pair do
                // not overwrite it.
                if (!_tileCount.ContainsKey(imageKey))
                {
                    _tileCount[imageKey] = metadata.ImageSize.Tiles;
                    OnModified();
                }

                // Unlike the counts, this flag follows the most recent record, so mixed inputs
                // leave whatever the last one reported.
                if (_hasContiguousTiles != metadata.HasContiguousTiles)
                    SetProperty(ref _hasContiguousTiles, metadata.HasContiguousTiles);

                // Channel names, like the view count below, come from the first record seen for a
                // settings profile and are then fixed.
                if (!_channels.ContainsKey(metadata.SettingsProfile))
                {
                    _channels[metadata.SettingsProfile] = metadata.ChannelNames;
                    OnModified();
                }

                if (!_viewCount.ContainsKey(metadata.SettingsProfile))
                {
                    _viewCount[metadata.SettingsProfile] = metadata.ImageSize.Views;
                    OnModified();
                }

                // Plane count is fixed by the first record for each position/profile pair.
                if (!_planeCount.ContainsKey(imageKey))
                {
                    _planeCount[imageKey] = metadata.ImageSize.Planes;
                    OnModified();
                }
            }
        }

        /// <summary>
        /// Fields are reset directly instead of via SetProperty, and a single OnModified is raised
        /// at the end for the whole reset.
        /// </summary>
        public void Clear()
        {
            lock (ObjectLock)
            {
                _timePointCount = 0;
                _positions = ImmutableArray<string>.Empty;
                _settingsProfiles = ImmutableArray<string>.Empty;
                _positionsPerSettingsProfile.Clear();
                _settingsProfilesPerPosition.Clear();
                _tileIds.Clear();
                _tileCount.Clear();
                _channels.Clear();
                _viewCount.Clear();
                _planeCount.Clear();

                OnModified();
            }
        }
    }
#pragma warning restore
