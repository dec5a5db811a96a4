using System.Collections.Immutable;
using System.Text.Json.Serialization;
using AlignmentStep.Utilities.JsonConverters;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;

namespace AlignmentStep.Models;

/// <summary>
/// Represents the alignment results.
/// </summary>
public class AlignmentResult : ModifiableObject, ICloneable
{
    /// <summary>
    /// Gets or sets the reference channel.
    /// </summary>
    public required int ReferenceChannel
    {
        get => GetProperty(ref _referenceChannel);
        set => SetProperty(ref _referenceChannel, value);
    }

    /// <summary>
    /// Gets the sharpness values for a given time point and view.
    /// </summary>
    /// <param name="timePoint">The time point. 1-based.</param>
    /// <param name="view">The view. 1-based.</param>
    /// <returns>The sharpness values of each tile, or null if not found.</returns>
    public IImmutableDictionary<Vector2I, double[]>? GetViewSharpness(int timePoint, int view)
    {
        // Time points and views are 1-based; 0 or a negative value throws rather than returning
        // null.
        if (timePoint < 1)
            throw new ArgumentOutOfRangeException(
                nameof(timePoint),
                "Time point must be greater than or equal to 1.");

        if (view < 1)
            throw new ArgumentOutOfRangeException(nameof(view), "View must be greater than or equal to 1.");

        lock (ObjectLock)
        {
            // The keyed map is read under the lock, but the returned immutable dictionary can be
            // used after the lock is released.
            return ViewSharpness.GetValueOrDefault((timePoint, view));
        }
    }

    /// <summary>
    /// Sets the sharpness values for a given time point and view.
    /// </summary>
    /// <param name="timePoint">The time point. 1-based.</param>
    /// <param name="view">The view. 1-based.</param>
    /// <param name="sharpness">The sharpness values of each tile.</param>
    public void AddViewSharpness(int timePoint, int view, IImmutableDictionary<Vector2I, double[]> sharpness)
    {
        if (timePoint < 1)
            throw new ArgumentOutOfRangeException(
                nameof(timePoint),
                "Time point must be greater than or equal to 1.");

        if (view < 1)
            throw new ArgumentOutOfRangeException(nameof(view), "View must be greater than or equal to 1.");

        lock (ObjectLock)
        {
            // Replaces any entry already stored for the same (time point, view) instead of merging
            // the tile values.
            ViewSharpness[(timePoint, view)] = sharpness;
            OnModified();
        }
    }

    /// <summary>
    /// Gets the view shifts for a given time point.
    /// </summary>
    /// <param name="timePoint">The time point. 1-based.</param>
    /// <returns>The view shifts, or null if not found.</returns>
    public IImmutableDictionary<Vector2I, ImageShift>? GetViewShifts(int timePoint)
    {
        if (timePoint < 1)
            throw new ArgumentOutOfRangeException(
                nameof(timePoint),
                "Time point must be greater than or equal to 1.");

        lock (ObjectLock)
        {
            return ViewShifts.GetValueOrDefault(timePoint);
        }
    }

    /// <summary>
    /// Gets the view shift for a given time point and tile.
    /// </summary>
    /// <param name="timePoint">The time point. 1-based.</param>
    /// <param name="tileId">The tile identifier. 1-based.</param>
    /// <returns>The view shift, or null if not found.</returns>
    public ImageShift? GetViewShift(int timePoint, Vector2I tileId)
    {
        var shifts = GetViewShifts(timePoint);
        if (shifts == null)
            return null;

        // Null both when the time point has no shifts and when that tile has none.
        return shifts.TryGetValue(tileId, out var shift) ? shift : null;
    }

    /// <summary>
    /// Sets the view shifts for a given time point.
    /// </summary>
    /// <param name="timePoint">The time point. 1-based.</param>
    /// <param name="shifts">The view shifts.</param>
    public void AddViewShifts(int timePoint, IImmutableDictionary<Vector2I, ImageShift> shifts)
    {
        if (timePoint < 1)
            throw new ArgumentOutOfRangeException(
                nameof(timePoint),
                "Time point must be greater than or equal to 1.");

        lock (ObjectLock)
        {
            ViewShifts[timePoint] = shifts;
            OnModified();
        }
    }

    /// <summary>
    /// Gets the pairwise tile shifts for a given time point and view.
    /// </summary>
    /// <param name="timePoint">The time point. 1-based.</param>
    /// <param name="view">The view. 1-based.</param>
    /// <returns>The pairwise tile shifts, or null if not found.</returns>
    public IImmutableDictionary<(Vector2I, Vector2I), ImageShift>? GetPairwiseTileShifts(int timePoint, int view)
    {
        if (timePoint < 1)
            throw new ArgumentOutOfRangeException(
                nameof(timePoint),
                "Time point must be greater than or equal to 1.");

        if (view < 1)
            throw new ArgumentOutOfRangeException(nameof(view), "View must be greater than or equal to 1.");

        lock (ObjectLock)
        {
            return PairwiseTileShifts.GetValueOrDefault((timePoint, view));
        }
    }

    /// <summary>
    /// Gets the pairwise tile shifts for a given time point and view.
    /// </summary>
    /// <param name="timePoint">The time point. 1-based.</param>
    /// <param name="view">The view. 1-based.</param>
    /// <param name="tileId1">The first tile identifier. 1-based.</param>
    /// <param name="tileId2">The second tile identifier. 1-based.</param>
    /// <returns>The pairwise tile shift, or null if not found.</returns>
    public ImageShift? GetPairwiseTileShift(int timePoint, int view, Vector2I tileId1, Vector2I tileId2)
    {
        var shifts = GetPairwiseTileShifts(timePoint, view);
        if (shifts == null)
            return null;

        // Pairs are stored in one direction only; the stored order is tried first.
        if (shifts.TryGetValue((tileId1, tileId2), out var shift))
            return shift;

        // Falls back to the reverse pair and negates X, Y and Z while keeping the confidence, e.g.
        // a stored (1,1)->(1,2) shift of (5, -3, 0) gives (-5, 3, 0) for (1,2)->(1,1).
        if (shifts.TryGetValue((tileId2, tileId1), out shift))
            return new ImageShift(-shift.X, -shift.Y, -shift.Z, shift.Confidence);

        return null;
    }

    /// <summary>
    /// Sets the pairwise tile shifts for a given time point and view.
    /// </summary>
    /// <param name="timePoint">The time point. 1-based.</param>
    /// <param name="view">The view. 1-based.</param>
    /// <param name="shifts">The pairwise tile shifts.</param>
    public void AddPairwiseTileShifts(
        int timePoint,
        int view,
        IImmutableDictionary<(Vector2I, Vector2I), ImageShift> shifts)
    {
        if (timePoint < 1)
            throw new ArgumentOutOfRangeException(
                nameof(timePoint),
                "Time point must be greater than or equal to 1.");

        if (view < 1)
            throw new ArgumentOutOfRangeException(nameof(view), "View must be greater than or equal to 1.");

        lock (ObjectLock)
        {
            // Overwrites the whole pair set of this (time point, view); pairs from an earlier call
            // are dropped.
            PairwiseTileShifts[(timePoint, view)] = shifts;
            OnModified();
        }
    }

    /// <summary>
    /// Gets the tile positions for a given time point and view.
    /// </summary>
    /// <param name="timePoint">The time point. 1-based.</param>
    /// <param name="view">The view. 1-based.</param>
    /// <returns>The tile positions, or null if not found.</returns>
    public IImmutableDictionary<Vector2I, Vector3D>? GetTilePositions(int timePoint, int view)
    {
        if (timePoint < 1)
            throw new ArgumentOutOfRangeException(
                nameof(timePoint),
                "Time point must be greater than or equal to 1.");

        if (view < 1)
            throw new ArgumentOutOfRangeException(nameof(view), "View must be greater than or equal to 1.");

        lock (ObjectLock)
        {
            return TilePositions.GetValueOrDefault((timePoint, view));
        }
    }

    /// <summary>
    /// Sets the tile positions for a given time point and view.
    /// </summary>
    /// <param name="timePoint">The time point. 1-based.</param>
    /// <param name="view">The view. 1-based.</param>
    /// <param name="positions">The tile positions.</param>
    public void AddTilePositions(int timePoint, int view, IImmutableDictionary<Vector2I, Vector3D> positions)
    {
        if (timePoint < 1)
            throw new ArgumentOutOfRangeException(
                nameof(timePoint),
                "Time point must be greater than or equal to 1.");

        if (view < 1)
            throw new ArgumentOutOfRangeException(nameof(view), "View must be greater than or equal to 1.");

        lock (ObjectLock)
        {
            TilePositions[(timePoint, view)] = positions;
            OnModified();
        }
    }

    /// <summary>
    /// Gets the view Z switch point for each view.
    /// </summary>
    /// <param name="timePoint">The time point. 1-based.</param>
    /// <returns>The view Z switch point, or null if not found.</returns>
    public IImmutableDictionary<Vector2I, double>? GetViewSwitchZ(int timePoint)
    {
        if (timePoint < 1)
            throw new ArgumentOutOfRangeException(
                nameof(timePoint),
                "Time point must be greater than or equal to 1.");

        lock (ObjectLock)
        {
            return ViewSwitchZ.GetValueOrDefault(timePoint);
        }
    }

    /// <summary>
    /// Sets the view Z switch point for each view.
    /// </summary>
    /// <param name="timePoint">The time point. 1-based.</param>
    /// <param name="viewSwitchZ">The view Z switch point.</param>
    public void AddViewSwitchZ(int timePoint, IImmutableDictionary<Vector2I, double> viewSwitchZ)
    {
        if (timePoint < 1)
            throw new ArgumentOutOfRangeException(
                nameof(timePoint),
                "Time point must be greater than or equal to 1.");

        lock (ObjectLock)
        {
            // View switch depths are stored per time point and tile, not per view.
            ViewSwitchZ[timePoint] = viewSwitchZ;
            OnModified();
        }
    }

    /// <summary>
    /// Creates a copy of the object.
    /// </summary>
    /// <returns>The copied alignment result.</returns>
    public object Clone()
    {
        lock (ObjectLock)
        {
            // The outer maps are copied, but the immutable per-tile dictionaries and arrays in
            // them are shared between copies; the sharpness arrays stay mutable through either
            // object.
            return new AlignmentResult
            {
                ViewSharpness = ViewSharpness.ToDictionary(p => p.Key, p => p.Value),
                ViewShifts = ViewShifts.ToDictionary(p => p.Key, p => p.Value),
                PairwiseTileShifts = PairwiseTileShifts.ToDictionary(p => p.Key, p => p.Value),
                TilePositions = TilePositions.ToDictionary(p => p.Key, p => p.Value),
                ViewSwitchZ = ViewSwitchZ.ToDictionary(p => p.Key, p => p.Value),
                ReferenceChannel = _referenceChannel,
                ModifiedVersion = ModifiedVersion,
            };
        }
    }

    /// <summary>
    /// Private members are serialized only because of JsonInclude; each custom converter handles a
    /// tuple or vector key that JSON objects do not map directly.
    /// </summary>
    [JsonInclude]
    [JsonConverter(typeof(ViewSharpnessConverter))]
    private Dictionary<(int, int), IImmutableDictionary<Vector2I, double[]>> ViewSharpness { get; init; } = [];

    [JsonInclude]
    [JsonConverter(typeof(ViewShiftsConverter))]
    private Dictionary<int, IImmutableDictionary<Vector2I, ImageShift>> ViewShifts { get; init; } = [];

    [JsonInclude]
    [JsonConverter(typeof(PairwiseTileShiftsConverter))]
    private Dictionary<(int, int), IImmutableDictionary<(Vector2I, Vector2I), ImageShift>> PairwiseTileShifts { get; init; } = [];

    [JsonInclude]
    [JsonConverter(typeof(TilesPositionConverter))]
    private Dictionary<(int, int), IImmutableDictionary<Vector2I, Vector3D>> TilePositions { get; init; } = [];

    [JsonInclude]
    [JsonConverter(typeof(ViewSwitchZConverter))]
    private Dictionary<int, IImmutableDictionary<Vector2I, double>> ViewSwitchZ { get; init; } = [];

    /// <summary>
    /// The backing field sits outside the serialized properties; the required ReferenceChannel
    /// property carries its value.
    /// </summary>
    private int _referenceChannel;
}
