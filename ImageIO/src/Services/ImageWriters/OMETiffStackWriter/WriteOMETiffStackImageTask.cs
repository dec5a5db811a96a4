/*
 * Writes the image at one dataset position, and optionally its histogram, into an OME-TIFF stack
 * through the shared writer, as a schedulable task. The constructor builds the prerequisite list
 * (a preparation task or the source's image task, then a histogram task) and records where each
 * sits so Execute can find its result. Without contiguous tiles, all planes of a position share
 * the plane-1 sequence id, and CanExecute holds each plane back until the writer reports the
 * previous plane written. Execute unpacks the prerequisite results and passes them to the writer.
 */
using System.Collections.Immutable;
using ImageIO.Models;
using ImageIO.Services.ImageProviders.HistogramProvider;
using ImageIO.Services.ImageWriters.Services;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;

namespace ImageIO.Services.ImageWriters.OMETiffStackWriter;

public class WriteOMETiffStackImageTask : ITask
{
    private readonly OMETiffStackWriter _writer;
    private readonly DatasetPosition? _previousPlaneDependency;
    private readonly bool _needImagePreparation;
    private readonly int? _imagePrerequisiteIndex;
    private readonly int? _histogramPrerequisiteIndex;
    public WriteOMETiffStackImageTask(OMETiffStackWriter writer, DatasetPosition datasetPosition, bool getData,
        bool computeHistogram)
    {
        _writer = writer;
        DatasetPosition = datasetPosition;
        Id = new WriteOMETiffStackImageTaskId(writer.ExperimentDirectory, writer.OptionalModifier, datasetPosition);
        var imageMetadata = writer.Source.GetImageMetadata(datasetPosition);
        var length = Services.TiffStackWriter.GetPreparedImageLength(writer.Compression, imageMetadata.HasContiguousTiles,
            imageMetadata.ImageSize);
        // A prepared length of zero means the source image is written as it is; any other length
        // adds a preparation step that returns a buffer plus its used size.
        _needImagePreparation = length != 0;
        var builder = ImmutableArray.CreateBuilder<ITask>();
        if (getData)
        {
            ITask imageTask;
            if (_needImagePreparation)
                imageTask =
                    new PrepareWriteTiffStackImageTask(writer.Source, datasetPosition, length, writer.Compression, Id);
            else
                imageTask = writer.Source.GetImage(datasetPosition);
            // Each index is read before Add, so it matches that task's position in Prerequisites:
            // with both tasks, the image is 0 and the histogram is 1; with only the histogram, it
            // is 0.
            _imagePrerequisiteIndex = builder.Count;
            builder.Add(imageTask);
        }

        if (computeHistogram)
        {
            var histogramTask = new ComputeHistogramTask(writer.Source, datasetPosition);
            _histogramPrerequisiteIndex = builder.Count;
            builder.Add(histogramTask);
        }

        Prerequisites = builder.ToImmutable();
        if (!writer.Source.DatasetSize.HasContiguousTiles)
        {
            SequenceId =
                new WriteOMETiffStackImageTaskId(writer.ExperimentDirectory, writer.OptionalModifier,
                    datasetPosition with
                    {
                        Plane = 1
                    });
            // Plane gives the order within the shared sequence; plane 1 has no predecessor, so its
            // dependency stays null.
            SequenceIndex = datasetPosition.Plane;
            if (datasetPosition.Plane > 1)
                _previousPlaneDependency = datasetPosition with { Plane = datasetPosition.Plane - 1 };
        }
        else
        {
            // With contiguous tiles, each position forms its own sequence with no plane ordering.
            SequenceId = Id;
            SequenceIndex = 0;
        }
    }

    public BaseUniqueId Id { get; }
    public BaseUniqueId SequenceId { get; }
    public int SequenceIndex { get; }
    public IImmutableList<ITask> Prerequisites { get; }
    public DatasetPosition DatasetPosition { get; }

    public bool CanExecute()
    {
        if (_previousPlaneDependency == null)
            return true;
        // Returns false until the writer records plane N-1 as written.
        return _writer.IsImageWritten(_previousPlaneDependency);
    }

    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount,
        MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        var metadata = _writer.Source.GetImageMetadata(DatasetPosition);
        byte[]? imageData = null;
        var preparedImageSize = 0;
        if (_imagePrerequisiteIndex != null)
        {
            // Prepared results are a tuple whose size can be less than the buffer length;
            // unprepared data uses its full length.
            if (_needImagePreparation)
                (imageData, preparedImageSize) =
                    ((byte[] data, int size))prerequisitesResults[_imagePrerequisiteIndex.Value].Data!;
            else
            {
                imageData = (byte[])prerequisitesResults[_imagePrerequisiteIndex.Value].Data!;
                preparedImageSize = imageData.Length;
            }
        }

        long[]? histogram = null;
        if (_histogramPrerequisiteIndex != null)
            histogram = (long[])prerequisitesResults[_histogramPrerequisiteIndex.Value].Data!;
        // With no image prerequisite, null data and size 0 are passed. Channel must be set,
        // because .Value throws otherwise.
        var error = _writer.WriteImage(imageData, preparedImageSize, histogram, metadata, DatasetPosition.Plane,
            DatasetPosition.View, DatasetPosition.Channel!.Value, memoryManager, cancellationToken);
        if (error != null)
            return TaskResult.Failure(error);
        return TaskResult.Success(null);
    }
}

/// <summary>
/// Record equality over directory, modifier and position makes tasks for the same position share an
/// id; the plane-1 form serves as the shared sequence key.
/// </summary>
internal record WriteOMETiffStackImageTaskId(string ExperimentDirectory, string OptionalModifier,
    DatasetPosition DatasetPosition) : BaseUniqueId;
