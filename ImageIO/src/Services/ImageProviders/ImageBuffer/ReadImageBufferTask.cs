/*
 * Wraps the copy of one image out of an IImageBuffer as a task with no prerequisites, runnable
 * once the buffer reports an image at the position. The constructor fixes the task's identity from
 * the position, the buffer's name, its experiment version and the image version read at that
 * moment. Execute takes the image size from the buffer's metadata, reserves that many bytes under
 * the task's Id, and fills a new byte array from the buffer.
 */
using System.Collections.Immutable;
using ImageIO.Models;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;

namespace ImageIO.Services.ImageProviders.ImageBuffer;

public class GetBufferImageTask : ITask
{
    private readonly IImageBuffer _imageBuffer;
    private readonly DatasetPosition _datasetPosition;

    public GetBufferImageTask(IImageBuffer buffer, DatasetPosition datasetPosition)
    {
        _imageBuffer = buffer;
        _datasetPosition = datasetPosition;
        var bufferName = buffer.UniqueName;
        // The version is read once here, so this task's Id keeps that value even if the buffer's
        // image at this position changes later.
        var version = buffer.GetImageVersion(datasetPosition);
        Id = new GetBufferImageTaskId(datasetPosition, bufferName, buffer.ExperimentVersion, version);

        // Plane is set to 1 so that tasks differing only in plane get equal SequenceIds; planes 3
        // and 7 of one stack share a sequence id and differ only in SequenceIndex (3 and 7).
        var sequenceDatasetPosition = datasetPosition with { Plane = 1 };
        SequenceId = new GetBufferImageBaseSequenceId(sequenceDatasetPosition, bufferName, buffer.ExperimentVersion,
            version);
        SequenceIndex = datasetPosition.Plane;
    }

    public BaseUniqueId Id { get; }
    public BaseUniqueId SequenceId { get; }
    public int SequenceIndex { get; }

    public IImmutableList<ITask> Prerequisites => ImmutableList<ITask>.Empty;

    public bool CanExecute() => _imageBuffer.HasImage(_datasetPosition);

    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount,
        MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        var metadata = _imageBuffer.Metadata;
        if (metadata == null) return TaskResult.Failure("Image metadata is not available.");

        var imageSize = metadata.ImageSize;
        // Bytes for one plane, e.g. 512 × 512 × 2 = 524,288; computed in int arithmetic.
        var outputSize = imageSize.Width * imageSize.Height * imageSize.BytesPerPixel;
        // The reservation is recorded under this task's Id before the array is created.
        memoryManager.AllocateData(Id, outputSize);

        var outputBuffer = new byte[outputSize];
        // GetImage fills outputBuffer in place, and its boolean result decides success or failure.
        var success = _imageBuffer.GetImage(_datasetPosition, outputBuffer);
        if (!success)
            return TaskResult.Failure("Failed to get image from buffer.");

        return TaskResult.Success(outputBuffer);
    }
}

internal record GetBufferImageBaseSequenceId(
    DatasetPosition DatasetPosition,
    string BufferName,
    int ExperimentVersion,
    int ImageVersion) : BaseUniqueId
{
}

internal record GetBufferImageTaskId(
    DatasetPosition DatasetPosition,
    string BufferName,
    int ExperimentVersion,
    int ImageVersion) : BaseUniqueId
{
}
