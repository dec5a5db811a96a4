/*
 * Builds one task per tile that compares view 1 with view 2 of the same tile, in a band of planes
 * around the tile's switching plane. The callback stores each returned shift by tile under a lock.
 * It hands the whole map to the alignment result once the number of completed callbacks reaches
 * the number of tasks.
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
/// Provides tasks for calculating the shifts between two views.
/// </summary>
public class ViewShiftProvider : ITaskProvider
{
    /// <summary>
    /// Number of planes added on each side of the switching plane.
    /// </summary>
    private const int PlaneRadius = 10;
    private readonly AlignmentResult _alignmentResult;
    /// <summary>
    /// Incremented only inside the lock, once per callback.
    /// </summary>
    private int _completedTaskCount;
    /// <summary>
    /// Keyed by tile ID only, because each tile has a single view-to-view shift.
    /// </summary>
    private readonly ImmutableDictionary<Vector2I, ImageShift>.Builder _shifts = ImmutableDictionary.CreateBuilder<Vector2I, ImageShift>();
    private readonly object _objectLock = new();

    public ViewShiftProvider(IImageProvider imageProvider, AlignmentResult alignmentResult, ViewAlignmentSettings viewAlignmentSettings, int timePoint, string settingsProfile, string position, int referenceChannel, string? debugDirectory)
    {
        _alignmentResult = alignmentResult;
        var tileIds = imageProvider.DatasetSize.GetTileIds(position, settingsProfile).OrderBy(t => t.Y).ThenBy(t => t.X).ToImmutableList();
        var planeCount = imageProvider.DatasetSize.GetPlaneCount(position, settingsProfile);
        var tasks = ImmutableArray.CreateBuilder<ITask>(tileIds.Count);
        foreach (var tileId in tileIds)
        {
            // The switching plane is looked up with a shift of 0.
            var switchingPlane = SwitchingPlaneUtils.GetSwitchingPlane(alignmentResult, timePoint, tileId, 0);
            // Example: a switching plane of 37.4 with 40 planes gives a start of 37 - 10 = 27. The
            // end is min(40, 38 + 10) = 40.
            var planeFrom = Math.Max(1, (int)Math.Floor(switchingPlane) - PlaneRadius);
            var planeTo = Math.Min(planeCount, (int)Math.Ceiling(switchingPlane) + PlaneRadius);
            var datasetPosition1 = new DatasetPosition(timePoint, settingsProfile, position, tileId, 0, 1, referenceChannel);
            // The same tile, time point and channel; only the view differs.
            var datasetPosition2 = datasetPosition1 with { View = 2 };
            var overlapInfo = ImageShiftUtils.ComputeOverlapInfo(imageProvider, datasetPosition1, datasetPosition2, viewAlignmentSettings.DownsamplingFactorXY, false);
            if (!overlapInfo.HasValue)
            {
                // One tile without overlap information stops construction of the whole provider.
                throw new InvalidOperationException("No overlap information could be computed between views.");
            }
            var task = new ComputeImageShiftTask(imageProvider, datasetPosition1, datasetPosition2, (planeFrom, planeTo),
                viewAlignmentSettings.DownsamplingFactorXY, viewAlignmentSettings.DownsamplingFactorZ, viewAlignmentSettings.InterpolateCorrelation, overlapInfo.Value, OnShiftComputed, debugDirectory);
            tasks.Add(task);
        }

        Tasks = tasks.ToImmutable();
    }

    public IImmutableList<ITask> Tasks { get; }

    private string? OnShiftComputed(DatasetPosition datasetPosition1, DatasetPosition datasetPosition2, ImageShift shift)
    {
        lock (_objectLock)
        {
            _completedTaskCount++;
            _shifts[datasetPosition1.TileId] = shift;
            // If another better thread has already set this position shift, don't overwrite it
            if (_shifts.TryGetValue(datasetPosition1.TileId, out var existingShift) && existingShift.Confidence > shift.Confidence)
                return null;
            // There is exactly one task per tile, so this match happens when the last tile's
            // callback arrives.
            if (_completedTaskCount == Tasks.Count)
            {
                // Publishes an immutable snapshot of all tile shifts for the time point.
                _alignmentResult.AddViewShifts(datasetPosition1.TimePoint, _shifts.ToImmutable());
            }
        }

        return null;
    }
}
