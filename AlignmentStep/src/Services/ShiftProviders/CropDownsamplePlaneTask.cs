/*
 * Cuts the overlap region for one plane out of a loaded image and shrinks it in X and Y by an
 * integer factor, producing the byte array that a shift computation uses. The constructor makes
 * the provider's image-loading task the only prerequisite, so Execute reads the raw plane from the
 * first prerequisite result. The flag picks which of the two crop regions in the overlap info
 * applies to this image.
 */
using System.Collections.Immutable;
using AlignmentStep.Services.ShiftProviders.Utilities;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Utilities;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;

namespace AlignmentStep.Services.ShiftProviders;

/// <summary>
/// Represents a task to crop and downsample a pair of image planes for use in image shift computation.
/// </summary>
public class CropDownsamplePlaneTask : ITask
{
    private readonly IImageProvider _imageProvider;
    private readonly DatasetPosition _datasetPosition;
    private readonly OverlapInfo _overlapInfo;
    private readonly int _downsamplingFactorXY;
    private readonly bool _isImage1;

    public CropDownsamplePlaneTask(IImageProvider imageProvider, DatasetPosition datasetPosition, OverlapInfo overlapInfo, int downsamplingFactorXY, bool isImage1)
    {
        _imageProvider = imageProvider;
        _datasetPosition = datasetPosition;
        _overlapInfo = overlapInfo;
        _downsamplingFactorXY = downsamplingFactorXY;
        _isImage1 = isImage1;
        Id = new CropDownsamplePlaneTaskId(datasetPosition);
        Prerequisites = ImmutableList.Create(imageProvider.GetImage(datasetPosition));
    }

    public BaseUniqueId Id { get; }

    public IImmutableList<ITask> Prerequisites { get; }

    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount, MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        // When the flag is true the first image's region is used; otherwise the second image's
        // region is used.
        var cropRegion = _isImage1 ? _overlapInfo.CropRegion1 : _overlapInfo.CropRegion2;
        // Crop overlap regions from images
        var data = (byte[])prerequisitesResults[0].Data!;
        var imageMetadata = _imageProvider.GetImageMetadata(_datasetPosition);
        var width = cropRegion.Width;
        var height = cropRegion.Height;
        // Byte size of the cropped plane: for example, a 200 × 100 region at 2 bytes per pixel
        // needs 40,000 bytes.
        var cropSize = width * height * imageMetadata.ImageSize.BytesPerPixel;
        // A false return from the memory manager is reported as a cancelled task, so nothing is
        // cropped.
        if (!memoryManager.AllocateBuffer<byte>(cropSize, out var croppedData, out var croppedId, cancellationToken))
            return TaskResult.Failure("Task was cancelled.");
        // The source row stride is the full image width times bytes per pixel, so the region
        // bounds index into the uncropped plane.
        ImageUtils.Crop(data,
            croppedData,
            imageMetadata.ImageSize.Width * imageMetadata.ImageSize.BytesPerPixel,
            imageMetadata.ImageSize.BytesPerPixel,
            cropRegion.XFrom,
            cropRegion.XTo,
            cropRegion.YFrom,
            cropRegion.YTo);

        // Now downsample the cropped images
        var downsampledWidth = width / _downsamplingFactorXY;
        // Integer division drops any remainder: with a factor of 4, a 201-pixel-wide crop becomes
        // 50 pixels, and the last column is not used.
        var downsampledHeight = height / _downsamplingFactorXY;
        var downsampledDataLength = downsampledWidth * downsampledHeight * imageMetadata.ImageSize.BytesPerPixel;
        // The result's size is registered with the memory manager under this task's Id as
        // temporary data before the array is created.
        memoryManager.AllocateData(Id, downsampledDataLength, CacheBehavior.Temporary);
        var downsampledData = new byte[downsampledDataLength];
        // Reads the crop at its own width and height and writes rows of the downsampled width.
        ImageUtils.DownsampleLinear(croppedData, downsampledData, (width, height), imageMetadata.ImageSize.BytesPerPixel, _downsamplingFactorXY, downsampledWidth);
        return TaskResult.Success(downsampledData);
    }
}
