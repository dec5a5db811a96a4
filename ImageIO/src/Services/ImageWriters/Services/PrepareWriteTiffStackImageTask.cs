/*
 * Defines a task that loads one source image as its sole prerequisite. It then prepares the raw
 * bytes for a TIFF stack by passing them to TiffStackWriter.PrepareTiff with the chosen
 * compression and the source's tiling, size and Jetraw identifier. On success the result is the
 * prepared buffer paired with the compressed size; on failure it is the error text from
 * PrepareTiff.
 */
using System.Collections.Immutable;
using System.Threading;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;

namespace ImageIO.Services.ImageWriters.Services;

internal record PrepareWriteOMETiffStackImageTaskId(
    BaseUniqueId WriteTaskId) : BaseUniqueId;

internal class PrepareWriteTiffStackImageTask(IImageProvider sourceProvider, DatasetPosition datasetPosition,
    int preparedImageLength, CompressionMethod compressionMethod, BaseUniqueId writeTaskId) : ITask
{
    /// <summary>
    /// The id wraps the write task's id, tying this preparation to that write.
    /// </summary>
    public BaseUniqueId Id { get; } = new PrepareWriteOMETiffStackImageTaskId(writeTaskId);
    public IImmutableList<ITask> Prerequisites { get; } = ImmutableList.Create([sourceProvider.GetImage(datasetPosition)]);

    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount, MemoryManager memoryManager,
        CancellationToken cancellationToken)
    {
        var sourceMetadata = sourceProvider.GetImageMetadata(datasetPosition);

        // Index 0 is the image-loading task, the only prerequisite, and its data is the raw image
        // bytes.
        var imageBytes = (byte[])prerequisitesResults[0].Data!;

        memoryManager.AllocateData(Id, preparedImageLength + 4, CacheBehavior.FullUser); // Extra 4 for storing the compressed length

        var preparedImage = new byte[preparedImageLength];

        var errorMessage = TiffStackWriter.PrepareTiff(imageBytes, preparedImage, out var compressedSize,
            compressionMethod, sourceMetadata.HasContiguousTiles, sourceMetadata.ImageSize,
            sourceMetadata.JetrawIdentifier, memoryManager, cancellationToken);

        if (errorMessage is not null)
        {
            return TaskResult.Failure(errorMessage);
        }

        return TaskResult.Success((preparedImage, compressedSize));
    }
}
