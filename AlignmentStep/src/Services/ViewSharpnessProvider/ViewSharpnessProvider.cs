/*
 * Creates one sharpness task per tile, plane and view of a position and gathers their scores. Each
 * task calls OnSharpnessComputed, which stores its score under the tile and view. When the count
 * of stored scores reaches the number of tasks, the scores are grouped by view and written to the
 * alignment result. The lock in the callback guards the shared dictionary and counter across
 * concurrently finishing tasks.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using AlignmentStep.Models;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.TaskOrchestrator;
using System.Linq;
using SoftwareCommon.Utilities;

namespace AlignmentStep.Services.ViewSharpnessProvider
{
    /// <summary>
    /// Provides the tasks computing the sharpness of every plane of every tile and view, and stores the results
    /// in the alignment result once all of them are completed.
    /// </summary>
    public class ViewSharpnessProvider : ITaskProvider
    {
        /// <summary>
        /// Key is (tile, view); the array holds one score per plane, at index plane - 1.
        /// </summary>
        private readonly Dictionary<(Vector2I, int), double[]> _sharpnessValues = new();

        private readonly object _objectLock = new object();

        private readonly AlignmentResult _alignmentResult;
        private readonly int _timePoint;

        private int _completedTasksCount;


        public ViewSharpnessProvider(IImageProvider imageProvider, AlignmentResult alignmentResult, int timePoint, string settingsProfile, string position,
            int referenceChannel, int maxFeatureSize)
        {
            _alignmentResult = alignmentResult;
            _timePoint = timePoint;

            // Tiles are ordered by row then column, which fixes the order of the tasks.
            ImmutableList<Vector2I> tileIds = imageProvider.DatasetSize.GetTileIds(position, settingsProfile).OrderBy(t => t.Y).ThenBy(t => t.X).ToImmutableList();
            int planeCount = imageProvider.DatasetSize.GetPlaneCount(position, settingsProfile);

            // Capacity is tiles × planes × 2 views.
            ImmutableArray<ITask>.Builder tasksBuilder = ImmutableArray.CreateBuilder<ITask>(tileIds.Count * planeCount * 2);
            foreach (Vector2I tileId in tileIds)
            {
                for (int plane = 1; plane <= planeCount; plane++)
                {
                    for (int view = 1; view <= 2; view++)
                    {
                        DatasetPosition datasetPosition = new DatasetPosition(timePoint, settingsProfile, position, tileId, plane, view, referenceChannel);
                        ComputePlaneSharpnessMetricTask task = new ComputePlaneSharpnessMetricTask(imageProvider, datasetPosition, maxFeatureSize, OnSharpnessComputed);
                        tasksBuilder.Add(task);
                        _sharpnessValues[(tileId, view)] = new double[planeCount];
                    }
                }
            }

            Tasks = tasksBuilder.ToImmutable();
        }


        public IImmutableList<ITask> Tasks { get; }


        private string? OnSharpnessComputed(DatasetPosition datasetPosition, double sharpness)
        {
            lock (_objectLock)
            {
                // Plane numbers start at 1, hence the - 1.
                _sharpnessValues[(datasetPosition.TileId, datasetPosition.View)][datasetPosition.Plane - 1] = sharpness;

                _completedTasksCount++;
                // Only the call that completes the last task publishes the results; with no tiles
                // or planes no task exists and nothing is published.
                if (_completedTasksCount == Tasks.Count)
                {
                    // Combine the sharpness values for all tiles and view
                    for (int view = 1; view <= 2; view++)
                    {
                        ImmutableDictionary<Vector2I, double[]>.Builder sharpnessValues = ImmutableDictionary.CreateBuilder<Vector2I, double[]>();

                        // The per-plane arrays are handed over by reference, not copied.
                        foreach ((Vector2I, int) key in _sharpnessValues.Keys.Where(k => k.Item2 == view))
                            sharpnessValues[key.Item1] = _sharpnessValues[key];
                        _alignmentResult.AddViewSharpness(_timePoint, view, sharpnessValues.ToImmutable());
                    }
                }
            }

            // Always null, so storing a score never makes a task fail.
            return null;
        }
    }
}
