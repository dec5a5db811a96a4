/*
 * Builds a maximum projection over a range of planes, tile by tile, into one buffer that is
 * cleared once and then shared. The constructor works out the plane range and the tiles to read,
 * and creates one ComputeMaxProjXYTask per tile and plane as prerequisites. At run time those
 * child tasks call back into this class: GetNextTileId gates them so that only one tile at a time
 * may execute, in _tileIds order. GetBuffer hands them the shared buffer, and
 * IncrementPlanesForTile advances to the next tile once all planes are counted. Execute then
 * copies the finished buffer out, and OnTaskReset drops the buffer and the progress. All shared
 * state sits under _objectLock.
 */
using System.Collections.Immutable;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using ImageIO.Models;

namespace ImageIO.Services.ImageProviders.MaxProjection;

internal class GetMaxProjXYTask : ITask
{
    /// <summary>
    /// Output byte size, e.g. 512 x 512 pixels x 2 bytes per pixel = 524288.
    /// </summary>
    private readonly int _maxProjLength;
    private readonly IImmutableList<Vector2I> _tileIds;
    /// <summary>
    /// Number of planes finished per tile, guarded by _objectLock like _nextTileIndex and the
    /// buffer fields.
    /// </summary>
    private readonly Dictionary<Vector2I, int> _tileStatus = new();
    private readonly object _objectLock = new();
    /// <summary>
    /// Index into _tileIds of the only tile whose plane tasks may run.
    /// </summary>
    private int _nextTileIndex = 0;
    private readonly int _planeCount;

    private byte[]? _buffer = null;
    /// <summary>
    /// A non-null value marks that the shared buffer has been allocated and reserved for this task.
    /// </summary>
    private BaseUniqueId? _bufferDataId = null;

    public GetMaxProjXYTask(IImageProvider sourceProvider, DatasetPosition datasetPosition, ImageSize maxProjImageSize, ImagePlaneType planeType)
    {
        _maxProjLength = maxProjImageSize.Width * maxProjImageSize.Height * maxProjImageSize.BytesPerPixel;
        // Plane count, tile grid and contiguity are taken from tile (1, 1).
        var imageMetadata = sourceProvider.GetImageMetadata(datasetPosition with { TileId = (1, 1) });

        // Compute the range of tiles for the first and last plane.
        int firstPlaneTileIdX = datasetPosition.TileId.X;
        int firstPlaneTileIdY = datasetPosition.TileId.Y;
        int lastPlaneTileIdX = datasetPosition.TileId.X;
        int lastPlaneTileIdY = datasetPosition.TileId.Y;
        int firstPlane = 1;
        int lastPlane = imageMetadata.ImageSize.Planes;
        // Without contiguous tiles, only the given tile is read, over planes 1..Planes.
        if (imageMetadata.HasContiguousTiles)
        {
            if (!maxProjImageSize.StandardTileSize.HasValue)
                throw new InvalidOperationException("Standard tile size is not defined for contiguous tiles.");

            switch (planeType)
            {
                case ImagePlaneType.XZ:
                    // E.g. with StandardTileSize 512 and TileId.Y 3, firstPlane = 2 * 512 + 1 =
                    // 1025 and lastPlane = 1025 + Height - 1, read from every Y tile of the given
                    // X column.
                    firstPlane = (datasetPosition.TileId.Y - 1) * maxProjImageSize.StandardTileSize.Value + 1;
                    lastPlane = firstPlane + maxProjImageSize.Height - 1;
                    firstPlaneTileIdY = 1;
                    lastPlaneTileIdY = imageMetadata.ImageSize.Tiles.Y;
                    break;
                case ImagePlaneType.ZY:
                    firstPlane = (datasetPosition.TileId.X - 1) * maxProjImageSize.StandardTileSize.Value + 1;
                    lastPlane = firstPlane + maxProjImageSize.Width - 1;
                    firstPlaneTileIdX = 1;
                    lastPlaneTileIdX = imageMetadata.ImageSize.Tiles.X;
                    break;
                default:
                    throw new InvalidOperationException($"Unsupported plane type: {planeType}");
            }
        }

        // Planes per tile: the depth given to each child and the count IncrementPlanesForTile
        // waits for.
        _planeCount = lastPlane - firstPlane + 1;

        // Built from the first source image's task id and the plane type, so equal inputs give
        // equal Ids.
        Id = new GetMaxProjXYTaskId(
            sourceProvider.GetImage(datasetPosition with { TileId = (firstPlaneTileIdX, firstPlaneTileIdY), Plane = firstPlane }).Id,
            planeType);

        ImmutableArray<ITask>.Builder prerequisitesBuilder = ImmutableArray.CreateBuilder<ITask>();
        ImmutableList<Vector2I>.Builder tileIdsBuilder = ImmutableList.CreateBuilder<Vector2I>();
        // X outer, Y inner: this is the order in which tiles are unlocked.
        for (int tileIdX = firstPlaneTileIdX; tileIdX <= lastPlaneTileIdX; ++tileIdX)
        {
            for (int tileIdY = firstPlaneTileIdY; tileIdY <= lastPlaneTileIdY; ++tileIdY)
            {
                Vector2I tileId = (tileIdX, tileIdY);
                tileIdsBuilder.Add(tileId);
                for (int plane = firstPlane; plane <= lastPlane; ++plane)
                {
                    // Gather pre-requisites;
                    DatasetPosition imageDatasetPosition = datasetPosition with { TileId = tileId, Plane = plane };
                    ITask sourceImageTask = sourceProvider.GetImage(imageDatasetPosition);
                    ImageSize sourceImageSize = sourceProvider.GetImageMetadata(imageDatasetPosition).ImageSize;
                    // The plane is passed 0-based relative to firstPlane.
                    ComputeMaxProjXYTask task = new ComputeMaxProjXYTask(sourceImageTask, this, sourceImageSize, tileId,_planeCount, plane - firstPlane, planeType);
                    prerequisitesBuilder.Add(task);
                }
            }
        }
        Prerequisites = prerequisitesBuilder.ToImmutable();
        _tileIds = tileIdsBuilder.ToImmutable();
    }

    public BaseUniqueId Id { get; }
    public IImmutableList<ITask> Prerequisites { get; }

    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount, MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        // Make sure we get within the lock an instance of the buffer that is reserved for this task.
        byte[]? buffer = GetBuffer(memoryManager, cancellationToken);
        if (buffer == null)
        {
            return TaskResult.Failure("Task was cancelled.");
        }

        // Output memory is registered under this task's Id before the copy is made.
        memoryManager.AllocateData(Id, _maxProjLength);

        // Copy the buffer content.
        byte[] data = new byte[_maxProjLength];
        // A fresh array is returned so the result does not alias the pooled buffer.
        buffer.AsSpan(0, _maxProjLength).CopyTo(data);
        
        return TaskResult.Success(data);
    }

    internal Vector2I? GetNextTileId()
    {
        lock (_objectLock)
        {
            if (_nextTileIndex >= _tileIds.Count)
            {
                return null;
            }

            return _tileIds[_nextTileIndex];
        }
    }

    internal void IncrementPlanesForTile(Vector2I tileId)
    {
        lock (_objectLock)
        {
            if (!_tileStatus.ContainsKey(tileId))
            {
                _tileStatus.Add(tileId, 0);
            }

            _tileStatus[tileId]++;
            // Equality fires once per tile, so _nextTileIndex advances exactly once for it.
            if (_tileStatus[tileId] == _planeCount)
            {
                _nextTileIndex++;
            }
        }
    }

    internal byte[]? GetBuffer(MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        lock (_objectLock)
        {
            // After the first successful call, every caller gets the same buffer.
            if (_bufferDataId != null)
            {
                return _buffer;
            }

            // Reserve the buffer for this task.
            bool gotBuffer = memoryManager.AllocateBuffer(
                _maxProjLength,
                ref _buffer,
                ref _bufferDataId,
                cancellationToken,
                isCritical: true);
            if (!gotBuffer)
            {
                return null;
            }

            // A pooled buffer keeps its last contents; the planes are folded into it by max.
            Array.Clear(_buffer!);
            // Ties the buffer to this task's Id until OnTaskReset releases it.
            memoryManager.ReserveData(
                _bufferDataId!,
                Id,
                cancellationToken: cancellationToken);
            return _buffer!;
        }
    }

    /// <summary>
    /// Does nothing if no buffer was taken; otherwise frees it and restarts from the first tile, so
    /// a rerun gets a newly cleared buffer.
    /// </summary>
    public void OnTaskReset(MemoryManager memoryManager)
    {
        lock (_objectLock)
        {
            if (_bufferDataId == null)
            {
                return;
            }

            memoryManager.ReleaseData(_bufferDataId!, Id);
            _bufferDataId = null;
            _buffer = null;
            _nextTileIndex = 0;
            _tileStatus.Clear();
        }
    }
}

internal record GetMaxProjXYTaskId(BaseUniqueId FirstPlaneTaskId, ImagePlaneType PlaneType) : BaseUniqueId;
