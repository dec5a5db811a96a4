/*
 * Builds preview canvases as tasks, by placing one tile's pixel data onto a zeroed byte array of a
 * fixed final size. BaseShiftPreviewImageProvider gives each provider instance an Id from a static
 * counter. The tasks put that Id into their own task id, next to the dataset position, so results
 * from different providers get different keys. Each task's constructor reads the tile metadata and
 * asks the source provider for the image tasks it needs as prerequisites. Execute receives their
 * results in that order, registers the result size with the memory manager and fills the canvas.
 * ComputeImage1ChannelTask copies a whole plane at an integer offset, while
 * ComputeImage2ChannelTask handles fractional offsets and fractional planes by blending two
 * neighbouring planes.
 */
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;
using System.Collections.Immutable;

namespace AlignmentStep.Services.ShiftPreviewImageProvider;

public abstract class BaseShiftPreviewImageProvider : IImageProvider
{
    /// <summary>
    /// Shared by every subclass instance; it is only increased, in the constructor.
    /// </summary>
    private static int _counter;

    protected BaseShiftPreviewImageProvider()
    {
        // The counter is increased before it is read, so the first provider created gets Id 1 and
        // the next gets 2.
        Id = _counter += 1;
    }

    protected int Id { get; }

    public abstract IDatasetSize DatasetSize { get; }

    /// <summary>
    /// Returns null for every key.
    /// </summary>
    public object? GetOptionalData(string optionalKey)
    {
        return null;
    }

    public abstract ImageMetadata GetImageMetadata(DatasetPosition datasetPosition);
    public abstract ITask? GetImage(DatasetPosition datasetPosition);
    public abstract bool HasImage(DatasetPosition datasetPosition);
}

public class ComputeImage1ChannelTask : ITask<byte[]>
{
    // Final image dimensions
    private readonly int _finalImageWidth;
    private readonly int _finalImageHeight;

    // Initial coordinate
    private readonly int _startX;
    private readonly int _startY;

    private readonly ImageMetadata _imageMetadata;

    /// <summary>
    /// startX and startY are the canvas column and row where the source's first pixel lands;
    /// previewProviderId only goes into the task id.
    /// </summary>
    public ComputeImage1ChannelTask(int previewProviderId, IImageProvider imageProvider, DatasetPosition datasetPosition, int finalImageWidth, int finalImageHeight, int startX, int startY)
    {
        _finalImageWidth = finalImageWidth;
        _finalImageHeight = finalImageHeight;
        _startX = startX;
        _startY = startY;

        _imageMetadata = imageProvider.GetImageMetadata(datasetPosition);
        Id = new ComputeImage1ChannelTaskId(previewProviderId, datasetPosition.TimePoint, datasetPosition.TileId, datasetPosition.View, datasetPosition.Plane);

        // Planes are numbered from 1. A plane outside 1..Planes gets no prerequisite, and Execute
        // then returns an all-zero canvas of the final size.
        if (datasetPosition.Plane >= 1 && datasetPosition.Plane <= _imageMetadata.ImageSize.Planes)
        {
            var imageTask = imageProvider.GetImage(datasetPosition);
            Prerequisites = [imageTask];
        }
        else
        {
            Prerequisites = [];
        }
    }

    public BaseUniqueId Id { get; }
    public IImmutableList<ITask> Prerequisites { get; }

    public TaskResult<byte[]> Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount, MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        var bytesPerPixel = _imageMetadata.ImageSize.BytesPerPixel;
        var resultImageSize = _finalImageWidth * _finalImageHeight * bytesPerPixel;

        // The size is registered under this task's Id before the array is created, including when
        // the canvas stays all zero.
        memoryManager.AllocateData(Id, resultImageSize, CacheBehavior.Slow);

        var resultImage = new byte[resultImageSize];

        if (prerequisitesResults.Count != 0)
        {
            var sourceImage = (byte[])prerequisitesResults[0].Data;

            var initialRowStride = _imageMetadata.ImageSize.Width * bytesPerPixel;
            var finalRowStride = _finalImageWidth * bytesPerPixel;
            // Rows are clipped at the canvas's right edge. Example: final width 1000, startX 300
            // and source width 800 give min(700, 800) = 700 pixels per row.
            var copyLength = Math.Min(_finalImageWidth - _startX, _imageMetadata.ImageSize.Width) * bytesPerPixel;
            // Rows that would fall below the canvas bottom are left out in the same way.
            var rowCount = Math.Min(_finalImageHeight - _startY, _imageMetadata.ImageSize.Height);

            for (var j = 0; j < rowCount; j++)
            {
                var yIndex = j + _startY;

                var indexSource = j * initialRowStride;
                // Source row j goes to canvas row j + startY, starting startX pixels in.
                var indexResult = (yIndex * finalRowStride) + (_startX * bytesPerPixel);

                Buffer.BlockCopy(sourceImage, indexSource, resultImage, indexResult, copyLength);
            }
        }

        return TaskResult.Success(resultImage);
    }
}

/// <summary>
/// Record equality compares every field, so two tasks for the same provider and position get equal
/// ids.
/// </summary>
internal record ComputeImage1ChannelTaskId(int PreviewProviderId, int TimePoint, Vector2I TileId, int View, int Plane)
    : BaseUniqueId;


public class ComputeImage2ChannelTask : ITask<byte[]>
{
    // Final image dimensions
    private readonly int _finalImageWidth;
    private readonly int _finalImageHeight;

    // Initial coordinate
    private readonly double _startX;
    private readonly double _startY;

    // Z coordinate of the plane
    private readonly double _plane;

    private readonly ImageMetadata _imageMetadata;

    /// <summary>
    /// Unlike the integer task, plane, startX and startY may be fractional.
    /// </summary>
    public ComputeImage2ChannelTask(int previewProviderId, IImageProvider imageProvider, DatasetPosition datasetPosition, double plane, int finalImageWidth, int finalImageHeight, double startX, double startY)
    {
        _finalImageWidth = finalImageWidth;
        _finalImageHeight = finalImageHeight;
        _startX = startX;
        _startY = startY;
        _plane = plane;

        _imageMetadata = imageProvider.GetImageMetadata(datasetPosition);
        Id = new ComputeImage2ChannelTaskId(previewProviderId, datasetPosition.TimePoint, datasetPosition.TileId, datasetPosition.View, plane);

        var plane1 = (int)Math.Truncate(plane);
        var plane2 = plane1 + 1;
        // Example: plane 3.25 gives plane1 3, plane2 4 and a mid plane; plane 3.0 fetches plane 3
        // only.
        var isMidPlane = (plane - plane1) != 0.0;

        var prerequisitesBuilder = ImmutableArray.CreateBuilder<ITask>();

        if (plane1 >= 1)
        {
            // A mid plane beyond the last whole plane, or below plane 1, gets no prerequisites and
            // yields an all-zero canvas. A whole plane above Planes is treated the same way.
            if ((isMidPlane ? plane2 : plane1) <= _imageMetadata.ImageSize.Planes)
            {
                prerequisitesBuilder.Add(imageProvider.GetImage(datasetPosition with { Plane = plane1 }));
                if (isMidPlane)
                {
                    prerequisitesBuilder.Add(imageProvider.GetImage(datasetPosition with { Plane = plane2 }));
                }
            }
        }

        // Order matters: Execute reads the lower plane at index 0 and the upper plane at index 1.
        Prerequisites = prerequisitesBuilder.ToImmutable();
    }

    public BaseUniqueId Id { get; }
    public IImmutableList<ITask> Prerequisites { get; }

    public TaskResult<byte[]> Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount, MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        var bytesPerPixel = _imageMetadata.ImageSize.BytesPerPixel;
        var resultImageSize = _finalImageWidth * _finalImageHeight * bytesPerPixel;

        memoryManager.AllocateData(Id, resultImageSize, CacheBehavior.Slow);

        var resultImage = new byte[resultImageSize];

        // With no prerequisites, the zeroed canvas is returned unchanged.
        if (prerequisitesResults.Count != 0)
        {
            var sourceImagePlaneL = (byte[])prerequisitesResults[0].Data;
            // Plane1 can be the same as Plane2 in case the plane is not a mid
            var sourceImagePlaneH = prerequisitesResults.Count == 1 ? sourceImagePlaneL : (byte[])prerequisitesResults[1].Data;

            // The start rounded up becomes a pixel offset. The rest goes into the weights as a
            // negated sub-pixel shift (the fraction of -start), so that both add up to the start.
            var translationX = (int)Math.Ceiling(_startX);
            // Ceiling rounds toward positive infinity: startX 2.3 gives 3, and startX -1.5 gives
            // -1.
            var translationY = (int)Math.Ceiling(_startY);

            // The same plane value that chose plane1 and plane2 is passed to the weights.
            var weights = ImageUtils.CalculateInterpolationWeights(-_startX, -_startY, _plane);
            // The whole source extent is given as last indices Width - 1 and Height - 1, with the
            // source size and the canvas width as the destination stride; no canvas height is
            // passed.
            ImageUtils.WriteInterpolatedPlane(
                sourceImagePlaneL,
                sourceImagePlaneH,
                resultImage,
                translationX,
                translationY,
                0,
                0,
                _imageMetadata.ImageSize.Width - 1,
                _imageMetadata.ImageSize.Height - 1,
                _imageMetadata.ImageSize.Width,
                _imageMetadata.ImageSize.Height,
                _finalImageWidth,
                bytesPerPixel,
                weights);
        }

        return TaskResult.Success(resultImage);
    }
}
