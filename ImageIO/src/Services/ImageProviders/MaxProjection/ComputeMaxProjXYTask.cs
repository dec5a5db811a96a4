/*
 * Projects one source image plane of one tile into the output buffer shared by a GetMaxProjXYTask.
 * The parent decides which tile may run, and it hands out that shared buffer. An instance waits
 * until its tile is the parent's current tile. It then reads its source image from its only
 * prerequisite and folds the image into the shared buffer at plane offset _z. Last, it reports to
 * the parent, which counts finished planes per tile and moves on to the next tile.
 */
using System.Collections.Immutable;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using ImageIO.Models;

namespace ImageIO.Services.ImageProviders.MaxProjection;

internal class ComputeMaxProjXYTask : ITask
{
    private readonly GetMaxProjXYTask _parentTask;
    private readonly ImageSize _imageSize;
    private readonly Vector2I _tileId;
    private readonly int _depth;
    private readonly int _z;
    private readonly ImagePlaneType _planeType;

    public ComputeMaxProjXYTask(ITask sourceImageTask, GetMaxProjXYTask parentTask, ImageSize imageSize, Vector2I tileId, int depth, int z, ImagePlaneType planeType)
    {
        _parentTask = parentTask;
        _imageSize = imageSize;
        _tileId = tileId;
        _depth = depth;
        _z = z;
        _planeType = planeType;
        Id = new ComputeMaxProjXYTaskId(parentTask.Id, tileId, z);
        SequenceId = new ComputeMaxProjXYSequenceId(parentTask.Id, tileId);
        SequenceIndex = z;
        Prerequisites = [sourceImageTask];
    }

    public BaseUniqueId Id { get; }
    public BaseUniqueId SequenceId { get; }
    public int SequenceIndex { get; }
    public IImmutableList<ITask> Prerequisites { get; }

    /// <summary>
    /// Only the parent's current tile may run; once every tile is counted, GetNextTileId returns
    /// null and no instance can execute.
    /// </summary>
    public bool CanExecute()
    {
        return _parentTask.GetNextTileId() == _tileId;
    }

    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount, MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        // Every instance gets the same buffer from the parent; null means the memory manager did
        // not supply it, which is reported as cancellation.
        byte[]? buffer = _parentTask.GetBuffer(memoryManager, cancellationToken);
        if (buffer == null)
        {
            return TaskResult.Failure("Task was cancelled.");
        }

        // Execute the task:
        byte[] inputBuffer = (byte[])prerequisitesResults[0].Data!;
        // _z is 0-based (plane minus the parent's first plane) and _depth is the parent's plane
        // count; both are passed straight to the projection routine.
        switch (_planeType)
        {
            case ImagePlaneType.XZ:
                MaxProjectionUtils.MaxProjectYImage(buffer, inputBuffer, _imageSize.Width, _imageSize.Height, _depth, _z, _imageSize.BytesPerPixel);
                break;
            case ImagePlaneType.ZY:
                MaxProjectionUtils.MaxProjectXImage(buffer, inputBuffer, _imageSize.Width, _imageSize.Height, _depth, _z, _imageSize.BytesPerPixel);
                break;
            default:
                throw new InvalidOperationException($"Unsupported plane type: {_planeType}");
        }

        // Must come after the projection, because reaching the plane count here unlocks the next
        // tile.
        _parentTask.IncrementPlanesForTile(_tileId);
        return TaskResult.Success();
    }
}

/// <summary>
/// One plane of one tile under a parent; the sequence id groups a tile's planes, indexed by z.
/// </summary>
internal record ComputeMaxProjXYTaskId(BaseUniqueId ParentId, Vector2I TileId, int Plane) : BaseUniqueId;
internal record ComputeMaxProjXYSequenceId(BaseUniqueId ParentId, Vector2I TileId) : BaseUniqueId;
