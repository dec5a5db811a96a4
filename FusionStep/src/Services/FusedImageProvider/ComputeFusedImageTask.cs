/*
 * Builds one fused output tile by resampling and blending the source images that overlap it. The
 * constructor takes the metadata of the first source as valid for all sources. For each source
 * position it picks the one or two source planes around its fractional Z, and drops sources
 * outside the plane range or given no weight by the view switch. It records where each requested
 * image sits in Prerequisites. Execute receives the loaded images in that order, computes pixel
 * ranges and interpolation and blending weights, sums every source into one float buffer and
 * converts it to the tile's byte format.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using FusionStep.Models.Settings;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;

namespace FusionStep.Services.FusedImageProvider;

public partial class ComputeFusedImageTask : ITask
{
    private readonly ImageBoundary _imageBoundary;
    private readonly Vector3I _tileShift;
    private readonly ImageMetadata _tileMetadata;
    private readonly ImageSize? _sourceImageSize;
    private readonly FusionStepSettings _settings;
    private readonly IImmutableDictionary<DatasetPosition, ImageBoundary> _sourceBoundaries;
    private readonly IImmutableDictionary<DatasetPosition, double> _sourcePlanes;
    /// <summary>
    /// Per source position, the indexes of its first and second plane images in Prerequisites, and
    /// so in the results Execute receives; second is -1 for single-plane sources, which then reuse
    /// the first plane.
    /// </summary>
    private readonly Dictionary<DatasetPosition, (int first, int second)> _sourceToPrerequisiteIndex = new();
    /// <summary>
    /// Z weight of each source in two-view data; only factors above zero are stored, since sources
    /// with no weight are skipped.
    /// </summary>
    private readonly Dictionary<DatasetPosition, float> _zBlendingFactor = new();

    public ComputeFusedImageTask(IImageProvider sourceProvider, ImageBoundary imageBoundary, Vector3I tileShift,
                                 ImageMetadata tileMetadata, double z, FusionStepSettings settings,
                                 IImmutableDictionary<DatasetPosition, ImageBoundary> sourceBoundaries,
                                 IImmutableDictionary<DatasetPosition, double> sourcePlanes,
                                 IImmutableDictionary<Vector2I, double> viewSwitchZ)
    {
        _imageBoundary = imageBoundary;
        _tileShift = tileShift;
        _sourceBoundaries = sourceBoundaries;
        _sourcePlanes = sourcePlanes;
        _tileMetadata = tileMetadata;
        _settings = settings;
        // Capacity for two plane images per source, the most the loop adds.
        var prerequisites = ImmutableArray.CreateBuilder<ITask>(sourceBoundaries.Count * 2);
        var prerequisitesList = new List<BaseUniqueId>();
        // The first source's metadata stands for all sources: its size, plane count, view count
        // and Z stack direction are used for every position.
        var sourceMetadata = sourceBoundaries.Count != 0
            ? sourceProvider.GetImageMetadata(sourceBoundaries.Keys.First())
            : null;
        _sourceImageSize = sourceMetadata?.ImageSize;
        // False when there are no sources, because the lifted comparison with a null size yields
        // false.
        var isThreeDimensional = _sourceImageSize?.Planes > 1;
        foreach (var datasetPosition in sourceBoundaries.Keys)
        {
            // Planes count from 1: a plane of 3.4 truncates to 3, so planes 3 and 4 are read.
            // Values such as 0.7 or -0.5 truncate to 0 and skip the source, as does a second plane
            // past the last one.
            var plane1P = (int)Math.Truncate(sourcePlanes[datasetPosition]);
            var plane2P = plane1P + 1;
            if (plane1P < 1) continue;
            if (isThreeDimensional && plane2P > sourceMetadata!.ImageSize.Planes) continue;
            // Reached only when a source exists, so the metadata is set here; with two views each
            // position is weighted by how far z lies from its tile's view switch.
            if (_sourceImageSize!.Views == 2)
            {
                var zFactor = GetZBlendingFactor(z, viewSwitchZ[datasetPosition.TileId], settings.BlendingDiameterZ,
                                                 datasetPosition.View, sourceMetadata!.ZStackDirection);
                // A source whose view gets no weight at this z is not loaded at all.
                if (zFactor <= 0)
                    continue;
                _zBlendingFactor.Add(datasetPosition, zFactor);
            }

            // Taken before adding, so it is the image's index in Prerequisites.
            var t1Index = prerequisites.Count;
            var t1 = sourceProvider.GetImage(datasetPosition with {Plane = plane1P});
            prerequisites.Add(t1);
            prerequisitesList.Add(t1.Id);
            var t2Index = -1;
            if (isThreeDimensional)
            {
                t2Index = prerequisites.Count;
                var t2 = sourceProvider.GetImage(datasetPosition with {Plane = plane2P});
                prerequisites.Add(t2);
                prerequisitesList.Add(t2.Id);
            }

            _sourceToPrerequisiteIndex.Add(datasetPosition, (t1Index, t2Index));
        }

        Prerequisites = prerequisites.ToImmutable();
        // The id combines the tile shift and size, the source boundaries, planes and view
        // switches, the blending and interpolation settings, and the first prerequisite's id,
        // which is default when no source qualifies.
        Id = new ComputeFusedImageTaskId(tileShift, tileMetadata.ImageSize.Width, tileMetadata.ImageSize.Height,
                                         new ImmutableEquatableDictionary<DatasetPosition, ImageBoundary>(
                                             sourceBoundaries),
                                         new ImmutableEquatableDictionary<DatasetPosition, double>(sourcePlanes),
                                         // A single view has no view switch (null).
                                         new ImmutableEquatableDictionary<Vector2I, double>(
                                             viewSwitchZ ?? ImmutableDictionary<Vector2I, double>.Empty),
                                         settings.BlendingDiameterXY,
                                         settings.BlendingDiameterZ, settings.InterpolateXY, settings.InterpolateZ,
                                         prerequisitesList.FirstOrDefault());
    }

    public BaseUniqueId Id { get; }

    public IImmutableList<ITask> Prerequisites { get; }

    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount,
                              MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        // Per source position, fills the destination pixel range ([0] and [1] bound X, [2] and [3]
        // bound Y), the source start pixel and eight interpolation weights.
        ComputeDstPixelBoundaries(out var dstPixelBoundaries, out var dstBoundaries, out var srcBoundaries,
                                  out var interpWeights);
        // The weights are changed in place before the loop reads them.
        AdaptInterpWeights(interpWeights, _settings.InterpolateXY, _settings.InterpolateZ);
        var blendingWeights = ComputeBlendingWeights(dstPixelBoundaries, dstBoundaries, memoryManager,
                                                     cancellationToken);
        if (cancellationToken.IsCancellationRequested)
            return TaskResult.Failure("Task was cancelled.");
        Span<float> buf = default;
        BaseUniqueId bufId = default!;
        // One float per tile pixel holds the weighted sum; a false return is reported as
        // cancellation.
        if (!memoryManager.AllocateBuffer(_tileMetadata.ImageSize.Width * _tileMetadata.ImageSize.Height,
                                          ref buf, ref bufId, cancellationToken))
            return TaskResult.Failure("Task was cancelled.");
        // The sources are added up into the buffer, which may be a reused one.
        buf.Clear();
        foreach (var sourcePosition in _sourceToPrerequisiteIndex.Keys)
        {
            var planeIndex = _sourceToPrerequisiteIndex[sourcePosition].first;
            var nextPlaneIndex = _sourceToPrerequisiteIndex[sourcePosition].second;
            // The indexes recorded by the constructor are used directly, so results must arrive in
            // Prerequisites order; single-plane sources pass the same data as both planes.
            var planeData = (byte[]) prerequisitesResults[planeIndex].Data!;
            var nextData = nextPlaneIndex == -1
                ? planeData
                : (byte[]) prerequisitesResults[nextPlaneIndex].Data!;
            var w = interpWeights[sourcePosition];
            var dstMinX = dstPixelBoundaries[sourcePosition][0];
            var dstMinY = dstPixelBoundaries[sourcePosition][2];
            // Sizes are differences of the range ends; for example, an X range from 100 to 356
            // gives 256 columns.
            var dstWidth = dstPixelBoundaries[sourcePosition][1] - dstMinX;
            var dstHeight = dstPixelBoundaries[sourcePosition][3] - dstMinY;
            var srcStart = srcBoundaries[sourcePosition];
            ImageUtils.WriteInterpolatedPlaneWithBlend(planeData, nextData, buf,
                                                       dstMinX, dstMinY,
                                                       srcStart[0], srcStart[1],
                                                       dstWidth, dstHeight,
                                                       _sourceImageSize!.Width, _sourceImageSize.Height,
                                                       _tileMetadata.ImageSize.Width,
                                                       _tileMetadata.ImageSize.BytesPerPixel,
                                                       w, blendingWeights[sourcePosition].Span, dstWidth);
        }

        var dataLength = _tileMetadata.ImageSize.Width * _tileMetadata.ImageSize.Height *
                         _tileMetadata.ImageSize.BytesPerPixel;
        // Reserves the output size in the memory manager under this task's Id, with weak caching,
        // before the array is created.
        memoryManager.AllocateData(Id, dataLength, CacheBehavior.Weak);
        var output = new byte[dataLength];
        // Converts the summed floats to the tile's bytes per pixel.
        ImageUtils.FloatToByte(buf, output, _tileMetadata.ImageSize.BytesPerPixel);
        return TaskResult.Success(output);
    }

    /// <summary>
    /// Returns a view's weight in [0, 1] at plane z. The signed distance from the switch plane,
    /// along the stack direction, favours view 1 when positive; view 2 uses the negated distance,
    /// so the two weights add up to 1. Example with diameter 10, switch 100, z 103 and direction 1:
    /// diff is 3, view 1 gets 0.5 + 0.3 = 0.8 and view 2 gets 0.2. Five planes past the switch the
    /// weights reach 1 and 0.
    /// </summary>
    private static float GetZBlendingFactor(double z, double viewSwitchZ, int blendingDiameterZ, int view,
                                            int zStackDirection)
    {
        // positive: good for view 1, negative: good for view 2
        var diff = (float) ((z - viewSwitchZ) * zStackDirection);
        if (view == 2)
            diff = -diff;

        // A zero diameter makes a hard switch; exactly at the switch plane view 1 takes the whole
        // weight, so every plane still belongs to one view.
        if (blendingDiameterZ == 0)
        {
            if (diff == 0)
                return view == 1 ? 1 : 0;
            return diff > 0 ? 1 : 0;
        }

        return Math.Clamp(0.5f + diff / blendingDiameterZ, 0, 1);
    }

    /// <summary>
    /// Reads each eight-entry array as two planes of four corner weights: entries 0 to 3 are the
    /// first plane and 4 to 7 the second, with the corner index y * 2 + x. Turning interpolation
    /// off moves all weight to the nearest corner or plane and keeps the total.
    /// </summary>
    private static void AdaptInterpWeights(Dictionary<DatasetPosition, double[]> interpWeights, bool interpolateXY,
                                           bool interpolateZ)
    {
        foreach (var p in interpWeights.Keys)
        {
            var w = interpWeights[p];
            // Plane totals are taken before the XY step; that step keeps them unchanged, so the Z
            // step can still use them.
            var sum1 = w[0] + w[1] + w[2] + w[3];
            var sum2 = w[4] + w[5] + w[6] + w[7];
            if (!interpolateXY)
            {
                var sumX1 = w[0] + w[2] + w[4] + w[6];
                var sumX2 = w[1] + w[3] + w[5] + w[7];
                var sumY1 = w[0] + w[1] + w[4] + w[5];
                var sumY2 = w[2] + w[3] + w[6] + w[7];
                // The column and row holding more weight win, and ties go to 0. Example: plane
                // weights 0.45, 0.15, 0, 0 and 0.3, 0.1, 0, 0 give x = 0 and y = 0, and become 0.6
                // at index 0 and 0.4 at index 4.
                var x = sumX1 >= sumX2 ? 0 : 1;
                var y = sumY1 >= sumY2 ? 0 : 1;
                for (var i = 0; i < w.Length; i++)
                    w[i] = 0;
                w[y * 2 + x] = sum1;
                w[4 + y * 2 + x] = sum2;
            }

            if (!interpolateZ)
            {
                var z = sum1 >= sum2 ? 0 : 1;
                // The offset is +4 when the first plane wins and -4 when the second wins, pointing
                // from each kept entry to its twin in the other plane. Continuing the example,
                // entry 0 becomes 1.0 and entries 4 to 7 are cleared.
                var offset = ((-z * 2 + 1) * 4);
                for (var i = 0; i < w.Length; i++)
                    if (i / 4 == z)
                        w[i] += w[i + offset];
                for (var i = 0; i < w.Length; i++)
                    if (i / 4 != z)
                        w[i] = 0;
            }
        }
    }
}
