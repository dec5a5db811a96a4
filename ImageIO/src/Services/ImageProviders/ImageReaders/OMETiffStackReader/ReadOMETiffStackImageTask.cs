/*
 * Wraps the read of one image from an OMETiffStackReader as a task with no prerequisites, runnable
 * once the reader reports an image at the position. Its Id is built from the position, the
 * reader's experiment directory and its optional modifier. Execute asks the reader for metadata at
 * this position, reserves the image's byte size as file-backed memory under the Id, and has the
 * reader fill a new byte array.
 */
using System.Collections.Immutable;
using ImageIO.Models;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;

namespace ImageIO.Services.ImageProviders.ImageReaders.OMETiffStackReader;

public class ReadOMETiffStackImageTask : ITask
{
    private readonly OMETiffStackReader _reader;
    private readonly DatasetPosition _datasetPosition;

    public ReadOMETiffStackImageTask(OMETiffStackReader reader, DatasetPosition datasetPosition)
    {
        _reader = reader;
        _datasetPosition = datasetPosition;
        Id = new ReadOMETiffStackImageTaskId(datasetPosition, reader.ExperimentDirectory, reader.OptionalModifier);
    }

    public BaseUniqueId Id { get; }
    public IImmutableList<ITask> Prerequisites => ImmutableList<ITask>.Empty;

    public bool CanExecute() => _reader.HasImage(_datasetPosition);

    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount,
        MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        // Metadata is looked up for this position, so each image's own size sets the output
        // length.
        var metadata = _reader.GetImageMetadata(_datasetPosition);
        if (metadata == null) return TaskResult.Failure("Image metadata is not available.");

        var imageSize = metadata.ImageSize;
        // Bytes for one image, e.g. 1024 × 1024 × 2 = 2,097,152; computed in int arithmetic.
        var outputSize = imageSize.Width * imageSize.Height * imageSize.BytesPerPixel;
        // CacheBehavior.FileBacked is passed with this reservation.
        memoryManager.AllocateData(Id, outputSize, CacheBehavior.FileBacked);

        var outputBuffer = new byte[outputSize];
        // The reader receives the memory manager and cancellation token, and returns null on
        // success or an error value that is put into the failure message.
        var error = _reader.GetImage(_datasetPosition, outputBuffer, memoryManager, cancellationToken);
        if (error != null)
            return TaskResult.Failure($"Failed to get image from OME-TIFF stack reader: {error}");

        return TaskResult.Success(outputBuffer);
    }
}

internal record ReadOMETiffStackImageTaskId(
    DatasetPosition DatasetPosition,
    string ExperimentDirectory,
    string OptionalModifier) : BaseUniqueId
{
}
