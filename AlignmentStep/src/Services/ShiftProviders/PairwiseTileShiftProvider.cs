/*
 * Builds shift-computation tasks for every pair of adjacent tiles in a position, for each view and
 * each chunk of planes. It then collects the results per view and hands each finished map to the
 * alignment result. Only the right and lower neighbours are paired, so each adjacent pair is
 * visited once, with the upper-left tile first. For each view, the planes searched are limited to
 * a band near the estimated switching plane. The task callback updates shared counts and shift
 * builders under a lock. It publishes a view's shifts when the completed count for that view
 * equals the count fixed in the constructor.
 */
using System.Collections.Immutable;
using AlignmentStep.Models;
using AlignmentStep.Models.Settings;
using AlignmentStep.Services.ShiftProviders.Utilities;
using AlignmentStep.Utilities;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.TaskOrchestrator;

namespace AlignmentStep.Services.ShiftProviders;

/// <summary>
/// Provides tasks for calculating the shifts between all neighboring tiles given a position.
/// </summary>
public class PairwiseTileShiftProvider : ITaskProvider
{
    /// <summary>
    /// Number of extra planes searched beyond the switching plane.
    /// </summary>
    private const int PlaneRadius = 10;
    private readonly IImageProvider _imageProvider;
    private readonly AlignmentResult _alignmentResult;
    /// <summary>
    /// The two views search different plane ranges, so each view counts its own tasks; the per-view
    /// completion check relies on this count.
    /// </summary>
    private readonly Dictionary<int, int> _taskCountPerView = new();
    /// <summary>
    /// One builder per view, keyed by the ordered pair of tile IDs (first tile, neighbour).
    /// </summary>
    private readonly Dictionary<int, ImmutableDictionary<(Vector2I, Vector2I), ImageShift>.Builder> _pairwiseShifts = new();
    /// <summary>
    /// Filled with zeros after all tasks are created, then incremented only by the callback.
    /// </summary>
    private Dictionary<int, int> _completedTaskCountPerView = new();
    /// <summary>
    /// A single lock covers both count maps and the builders, because the callback reads and writes
    /// all of them.
    /// </summary>
    private readonly object _objectLock = new();

    public PairwiseTileShiftProvider(IImageProvider imageProvider, AlignmentResult alignmentResult, TileAlignmentSettings tileAlignmentSettings, int timePoint, string settingsProfile, string position, int referenceChannel, string? debugDirectory)
    {
        _imageProvider = imageProvider;
        _alignmentResult = alignmentResult;
        // Views are numbered from 1. GetPlaneRange accepts only views 1 and 2, so a larger count
        // throws during construction.
        var viewCount = imageProvider.DatasetSize.GetViewCount(settingsProfile);
        for (var view = 1; view <= viewCount; view++)
        {
            _pairwiseShifts[view] = ImmutableDictionary.CreateBuilder<(Vector2I, Vector2I), ImageShift>();
            _taskCountPerView[view] = 0;
        }
        // Tiles are sorted by row, then by column. The same list is used for the neighbour
        // membership test.
        var tileIds = imageProvider.DatasetSize.GetTileIds(position, settingsProfile).OrderBy(t => t.Y).ThenBy(t => t.X).ToImmutableList();
        var tasks = ImmutableArray.CreateBuilder<ITask>();
        // For each neighboring tile pair, compute their shift for all requested planes
        foreach (var tileId in tileIds)
        {
            // The tile below and the tile to the right.
            foreach (var neighboringTileId in new Vector2I[] { (tileId.X, tileId.Y + 1), (tileId.X + 1, tileId.Y) })
            {
                // Is the neighboring tile part of the position?
                if (!tileIds.Contains(neighboringTileId))
                    continue;

                for (var view = 1; view <= viewCount; view++)
                {
                    var datasetPosition1 = new DatasetPosition(timePoint, settingsProfile, position, tileId, 0, view, referenceChannel);
                    // The same position with only the tile changed.
                    var datasetPosition2 = datasetPosition1 with { TileId = neighboringTileId };
                    // Get the z positions of the switching planes
                    var planeSwitches = GetPlaneSwitches(datasetPosition1, datasetPosition2, alignmentResult, imageProvider);
                    var planeCount = imageProvider.DatasetSize.GetPlaneCount(position, settingsProfile);
                    // Get a range of planes around the switching plane where we need to calculate the shifts
                    var fromTo = GetPlaneRange(planeSwitches, view, planeCount);
                    // Get the overlap regions between the two tiles
                    var overlapInfo = ImageShiftUtils.ComputeOverlapInfo(imageProvider, datasetPosition1, datasetPosition2, tileAlignmentSettings.DownsamplingFactorXY, true);
                    // A pair with no computable overlap stops construction of the whole provider.
                    if (!overlapInfo.HasValue)
                    {
                        throw new InvalidOperationException($"No overlap information could be computed for tiles {datasetPosition1.TileId} and {datasetPosition2.TileId}.");
                    }
                    // Now partition these planes into tasks
                    var planeRanges = ImageShiftUtils.GetPlaneRanges(overlapInfo.Value, fromTo, tileAlignmentSettings.DownsamplingFactorXY, tileAlignmentSettings.DownsamplingFactorZ);
                    foreach (var planeRange in planeRanges)
                    {
                        var task = new ComputeImageShiftTask(imageProvider, datasetPosition1, datasetPosition2, planeRange, tileAlignmentSettings.DownsamplingFactorXY, tileAlignmentSettings.DownsamplingFactorZ,
                            tileAlignmentSettings.InterpolateCorrelation, overlapInfo.Value, OnShiftComputed, debugDirectory);
                        tasks.Add(task);
                        // This count must include every task created for the view, or the
                        // completion check would never match.
                        _taskCountPerView[view]++;
                    }
                }
            }
        }
        for (var view = 1; view <= viewCount; view++)
        {
            _completedTaskCountPerView[view] = 0;
        }
        Tasks = tasks.ToImmutable();
    }

    public IImmutableList<ITask> Tasks { get; }

    /// <summary>
    /// Converts each tile's view Z shift from physical units into planes. The voxel Z size defaults
    /// to 1, and the sign follows the reverse of the stack direction. Returns null when the time
    /// point has no view shifts.
    /// </summary>
    private static (double Tile1, double Tile2)? GetPlaneSwitches(DatasetPosition datasetPosition1, DatasetPosition datasetPosition2, AlignmentResult alignmentResult, IImageProvider imageProvider)
    {
        // Compute switching plane based on view 1 switching plane and the approximate view shift
        var tileShifts = alignmentResult.GetViewShifts(datasetPosition1.TimePoint);
        if (tileShifts is null)
            return null;
        var imageMetadata = imageProvider.GetImageMetadata(datasetPosition1);
        // Example: a Z shift of 5.0 with a voxel size of 0.5 and a stack direction of 1 gives -10
        // planes.
        var tile1ZShift = tileShifts[datasetPosition1.TileId].Z / imageMetadata.VoxelZSize.GetValueOrDefault(1) * -imageMetadata.ZStackDirection;
        var tile2ZShift = tileShifts[datasetPosition2.TileId].Z / imageMetadata.VoxelZSize.GetValueOrDefault(1) * -imageMetadata.ZStackDirection;
        var switchingPlane1 = SwitchingPlaneUtils.GetSwitchingPlane(alignmentResult, datasetPosition1.TimePoint, datasetPosition1.TileId, tile1ZShift);
        var switchingPlane2 = SwitchingPlaneUtils.GetSwitchingPlane(alignmentResult, datasetPosition2.TimePoint, datasetPosition2.TileId, tile2ZShift);
        // In second view everything would be shifted by tile1ZShift/tile2ZShift so we need to adjust accordingly
        if (datasetPosition1.View == 2)
        {
            switchingPlane1 += tile1ZShift;
            switchingPlane2 += tile2ZShift;
        }
        return (switchingPlane1, switchingPlane2);
    }

    /// <summary>
    /// View 1 searches from plane 1 up to the lower switching plane, rounded up, plus the radius.
    /// View 2 searches from the higher switching plane, rounded down, minus the radius, to the last
    /// plane. Example: switches at 40.3 and 42.7 with 100 planes give (1, 51) for view 1 and (32,
    /// 100) for view 2.
    /// </summary>
    private static (int PlaneFrom, int PlaneTo) GetPlaneRange((double Tile1, double Tile2)? planeSwitches,
        int view, int planeCount)
    {
        // Without switching information, every plane is searched.
        if (!planeSwitches.HasValue)
            return (1, planeCount);
        switch (view)
        {
            case 1:
                var viewPlane = (int)Math.Ceiling(Math.Min(planeSwitches.Value.Tile1, planeSwitches.Value.Tile2));
                viewPlane = Math.Min(planeCount, viewPlane + PlaneRadius);
                return (1, viewPlane);
            case 2:
                viewPlane = (int)Math.Floor(Math.Max(planeSwitches.Value.Tile1, planeSwitches.Value.Tile2));
                viewPlane = Math.Max(1, viewPlane - PlaneRadius);
                return (viewPlane, planeCount);
            default:
                throw new ArgumentOutOfRangeException(nameof(view), view, "View must be 1 or 2.");
        }
    }

    /// <summary>
    /// Called once per finished task; possibly from several threads, since the shared state is
    /// locked.
    /// </summary>
    private string? OnShiftComputed(DatasetPosition datasetPosition1, DatasetPosition datasetPosition2, ImageShift shift)
    {
        lock (_objectLock)
        {
            _completedTaskCountPerView[datasetPosition1.View]++;
            var shifts = _pairwiseShifts[datasetPosition1.View];
            // The stored shift stays only if its confidence is strictly higher. On a tie, the
            // newer shift replaces it.
            if (!(shifts.TryGetValue((datasetPosition1.TileId, datasetPosition2.TileId), out var existingShift) && existingShift.Confidence > shift.Confidence))
                shifts[(datasetPosition1.TileId, datasetPosition2.TileId)] = shift;
            // A view with no tasks never gets a callback, so nothing is published for it.
            if (_completedTaskCountPerView[datasetPosition1.View] == _taskCountPerView[datasetPosition1.View])
            {
                // Publishes an immutable snapshot of this view's pair shifts for the time point.
                _alignmentResult.AddPairwiseTileShifts(datasetPosition1.TimePoint, datasetPosition1.View, shifts.ToImmutable());
            }
        }
        return null;
    }
}
