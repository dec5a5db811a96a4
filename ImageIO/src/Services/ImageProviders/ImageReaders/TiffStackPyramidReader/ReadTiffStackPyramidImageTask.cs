/*
 * Reads one image of a pyramid level from a TIFF stack as a task with no prerequisites. The task
 * reads the image metadata, reserves the image's byte count with the memory manager, and then has
 * the level reader fill a new buffer, which becomes the task's result.
 */
using ImageIO.Models;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;
using SoftwareCommon.Utilities;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;

namespace ImageIO.Services.ImageProviders.ImageReaders.TiffStackPyramidReader;

/// <summary>
/// Includes the level factor, experiment directory and optional modifier, so the same dataset
/// position at different pyramid levels or experiments gets different ids.
/// </summary>
internal record ReadPyramidTiffStackImageTaskId(DatasetPosition DatasetPosition, Vector2I Factor, string ExperimentDirectory, string? OptionalModifier) : BaseUniqueId;

internal class ReadTiffStackPyramidImageTask : ITask
{
    /// <summary>
    /// Level reader that supplies the metadata, the availability check and the pixel data for this
    /// task.
    /// </summary>
    private readonly TiffStackPyramidLevelReader _reader;
    private readonly DatasetPosition _datasetPosition;

    public ReadTiffStackPyramidImageTask(TiffStackPyramidLevelReader reader, DatasetPosition datasetPosition)
    {
        _reader = reader;
        _datasetPosition = datasetPosition;
        // The id is built from the reader's own factor, directory and modifier, so it matches the
        // key the reader was created with.
        Id = new ReadPyramidTiffStackImageTaskId(datasetPosition, reader.Factor, reader.ExperimentDirectory, reader.OptionalModifier);
    }

    public BaseUniqueId Id { get; }

    public IImmutableList<ITask> Prerequisites => ImmutableList.Create<ITask>();

    public bool CanExecute()
    {
        // The task can run only once the level reader reports an image at this position.
        return _reader.HasImage(_datasetPosition);
    }

    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount, MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        var metadata = _reader.GetImageMetadata(_datasetPosition);
        if (metadata == null)
        {
            // This check comes before any memory is reserved, so a missing image allocates
            // nothing.
            return TaskResult.Failure("Image metadata is not available.");
        }

        var imageSize = metadata.ImageSize;
        // Uncompressed byte size of one plane: for example 1024 × 1024 pixels at 2 bytes per pixel
        // gives 2,097,152 bytes.
        var bytesNeeded = imageSize.Width * imageSize.Height * imageSize.BytesPerPixel;
        // The allocation is registered under this task's id before the buffer is created, so the
        // memory manager accounts for it in memory.
        memoryManager.AllocateData(Id, bytesNeeded, CacheBehavior.InMemory);

        var imageData = new byte[bytesNeeded];
        // A null message means the buffer was filled; any other value is the reason for failure.
        var failureMessage = _reader.GetImage(_datasetPosition, imageData, memoryManager, cancellationToken);
        if (failureMessage != null)
        {
            return TaskResult.Failure("Failed to get image from pyramid TIFF stack reader: " + failureMessage);
        }

        // The filled byte array is the task's result.
        return TaskResult.Success(imageData);
    }
}
