/*
 * Computes the maximum projection along Z of planes firstPlane..lastPlane as a tree of tasks.
 * Ranges of GroupCount or more planes are split into child tasks of this same class, while smaller
 * ranges read each plane image directly. At run time each node folds every prerequisite result,
 * whether source planes or child projections, into a new zero-filled array of the output size.
 */
using System.Collections.Immutable;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using ImageIO.Models;

namespace ImageIO.Services.ImageProviders.MaxProjection;

internal class GetMaxProjZTask : ITask
{
    private const int GroupCount = 10;
    private readonly ImageSize _maxProjImageSize;

    public GetMaxProjZTask(IImageProvider sourceProvider, DatasetPosition datasetPosition, int firstPlane, int lastPlane, ImageSize maxProjImageSize)
    {
        _maxProjImageSize = maxProjImageSize;
        // The Id combines the first plane's task id with lastPlane, so it identifies the whole
        // range.
        BaseUniqueId firstPlaneTaskId = sourceProvider.GetImage(datasetPosition with { Plane = firstPlane }).Id;
        Id = new GetMaxProjZTaskId(firstPlaneTaskId, lastPlane);
        
        ImmutableArray<ITask>.Builder prerequisitesBuilder = ImmutableArray.CreateBuilder<ITask>();
        int depth = lastPlane - firstPlane + 1;
        // Fewer than GroupCount planes are read directly. Groups of 1 plane therefore always
        // end in a leaf.
        if (depth < GroupCount)
        {
            // If the number of planes is less than the group count, we gather each plane directly.
            for (int plane = firstPlane; plane <= lastPlane; ++plane)
            {
                ITask imageTask = sourceProvider.GetImage(datasetPosition with { Plane = plane });
                prerequisitesBuilder.Add(imageTask);
            }
        }
        else
        {
            // Else, split the planes.
            int nbPlanesPerGroup = depth / GroupCount;
            for (int plane = firstPlane; plane <= lastPlane; plane += nbPlanesPerGroup)
            {
                int endPlane = Math.Min(plane + nbPlanesPerGroup - 1, lastPlane);
                ITask planeGroupTask = new GetMaxProjZTask(
                    sourceProvider,
                    datasetPosition,
                    plane,
                    endPlane,
                    _maxProjImageSize);
                prerequisitesBuilder.Add(planeGroupTask);
            }
        }
        Prerequisites = prerequisitesBuilder.ToImmutable();
    }

    public BaseUniqueId Id { get; }
    public IImmutableList<ITask> Prerequisites { get; }

    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount, MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        // Width x height x bytes per pixel; every prerequisite result is read with these same
        // dimensions.
        int maxProjLength = _maxProjImageSize.Width * _maxProjImageSize.Height * _maxProjImageSize.BytesPerPixel;
        
        memoryManager.AllocateData(Id, maxProjLength);
        
        // A new array starts at zero, so the first fold copies the first result in.
        byte[] data = new byte[maxProjLength];

        foreach (var result in prerequisitesResults)
        {
            byte[] buffer = (byte[])result.Data!;
            MaxProjectionUtils.MaxProjectZImage(data, buffer, _maxProjImageSize.Width, _maxProjImageSize.Height, _maxProjImageSize.BytesPerPixel);
        }

        return TaskResult.Success(data);
    }
}
