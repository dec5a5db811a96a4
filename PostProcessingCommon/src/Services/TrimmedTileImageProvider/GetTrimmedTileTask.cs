/*
 * Cuts the overlap off one source tile. The source image task is the only prerequisite, and
 * Execute crops its pixel buffer to the target size given at construction. Tiles past the first
 * column or row skip distance pixels on the left or top. The right and bottom trim follows from
 * the target width and height alone.
 */
using System.Collections.Immutable;
using ImageIO.Models;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;
using SoftwareCommon.Utilities.Tasks;

namespace PostProcessingCommon.Services.TrimmedTileImageProvider;

public class GetTrimmedTileTask : ITask
{
    private readonly DatasetPosition _datasetPosition;
    private readonly int _distance;
    private readonly ImageSize _imageSize;
    private readonly ImageSize _sourceImageSize;

    public GetTrimmedTileTask(
        ITask getSourceImageTask,
        ImageSize sourceImageSize,
        DatasetPosition datasetPosition,
        int distance,
        ImageSize imageSize)
    {
        _datasetPosition = datasetPosition;
        _distance = distance;
        _imageSize = imageSize;
        _sourceImageSize = sourceImageSize;
        // The key holds only the source task's id and the distance, so the target size and
        // position do not enter it.
        Id = new GetTrimmedTileTaskId(getSourceImageTask.Id, distance);
        Prerequisites = ImmutableList.Create(getSourceImageTask);
    }

    public BaseUniqueId Id { get; }

    public IImmutableList<ITask> Prerequisites { get; }

    public TaskResult Execute(
        IImmutableList<DetailedTaskResult> prerequisitesResults,
        int threadCount,
        MemoryManager memoryManager,
        CancellationToken cancellationToken)
    {
        // The raw source tile, read with the source image's width as its row length.
        byte[] imageData = (byte[])prerequisitesResults[0].Data;

        int desiredTileSize = _imageSize.Width * _imageSize.Height * _imageSize.BytesPerPixel;
        // Reserves the output size with the memory manager before the buffer is allocated.
        memoryManager.AllocateData(Id, desiredTileSize, TaskResultsUtils.GetMaxCacheBehavior(prerequisitesResults));

        byte[] trimmedData = new byte[_imageSize.Width * _imageSize.Height * _imageSize.BytesPerPixel];

        int xMin = 0;
        int yMin = 0;
        // Example: with distance 50, a 1024-wide source tile in column 2 trimmed to width 974
        // gives xMin 50 and xMax 1024, so only the left edge is cut; in column 1 xMin stays 0.
        if (_datasetPosition.TileId.X > 1)
        {
            xMin += _distance;
        }
        if (_datasetPosition.TileId.Y > 1)
        {
            yMin += _distance;
        }

        int xMax = xMin + _imageSize.Width;
        int yMax = yMin + _imageSize.Height;

        ImageUtils.Crop(
            imageData,
            trimmedData,
            _sourceImageSize.Width * _sourceImageSize.BytesPerPixel,
            _sourceImageSize.BytesPerPixel,
            xMin,
            xMax,
            yMin,
            yMax
        );

        return TaskResult.Success(trimmedData);
    }
}
