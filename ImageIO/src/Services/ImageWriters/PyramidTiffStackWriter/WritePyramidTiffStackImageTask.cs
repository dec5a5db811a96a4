using System.Collections.Immutable;
using BitMiracle.LibTiff.Classic;
using ImageIO.Models;
using ImageIO.Services.ImageProviders;
using ImageIO.Services.ImageProviders.PyramidProvider;
using ImageIO.Services.ImageWriters.Services;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager;

namespace ImageIO.Services.ImageWriters.PyramidTiffStackWriter;

/// <summary>
/// Writes one pyramid image to disk.
/// </summary>
public class WritePyramidTiffStackImageTask : ITask
{
    private readonly PyramidTiffStackWriter _writer;

    private readonly IImageProvider _currentLevelProvider;

    private readonly DatasetPosition? _previousPlaneDependency;

    private readonly bool _needImagePreparation;

    /// <summary>
    /// Builds the previous-level requirements, prerequisites and plane ordering for one image.
    /// Level - 1 is read here, so level 0 is not valid for this task.
    /// </summary>
    public WritePyramidTiffStackImageTask(PyramidTiffStackWriter writer, int level,
        DatasetPosition datasetPosition,
        bool writeData)
    {
        _writer = writer;
        Level = level;
        DatasetPosition = datasetPosition;

        // Get valid dataset positions on the previous level
        _currentLevelProvider = writer.PyramidProvider.GetLevelProvider(level);
        var factor = writer.PyramidProvider.GetLevelFactor(level);
        var prevFactor = writer.PyramidProvider.GetLevelFactor(level - 1);
        // The per-axis ratio to the level below, e.g. factors 4 and 2 give 2, so one tile here
        // covers 2 x 2 tiles below.
        var relFactor = factor.XY / prevFactor.XY;

        var prevLevelDsBuilder = ImmutableArray.CreateBuilder<DatasetPosition>();
        if (_currentLevelProvider.DatasetSize.HasContiguousTiles)
        {
            var nPrevTiles = writer.PyramidProvider.GetLevelProvider(level - 1).DatasetSize.GetTileCount(
                datasetPosition.Position, datasetPosition.SettingsProfile);

            // Add the right tiles to the prev level requirement
            var firstPrevTile = (datasetPosition.TileId - 1) * relFactor + 1;
            var lastPrevTile = datasetPosition.TileId * relFactor;

            // Clamp to nearest
            lastPrevTile = lastPrevTile.Min(nPrevTiles);

            for (var ty = firstPrevTile.Y; ty <= lastPrevTile.Y; ty++)
            {
                for (var tx = firstPrevTile.X; tx <= lastPrevTile.X; tx++)
                {
                    var tileId = (Vector2I)(tx, ty);
                    var ds = datasetPosition with { TileId = tileId };
                    prevLevelDsBuilder.Add(ds);
                }
            }
        }
        else
        {
            // Only one prev level dataset
            prevLevelDsBuilder.Add(datasetPosition);
        }

        PreviousLevelDatasetPositions = prevLevelDsBuilder.ToImmutable();
        Id = new WritePyramidTiffStackImageTaskId(level, relFactor, writer.ExperimentDirectory, writer.OptionalModifier,
            datasetPosition);

        // Get image metadata
        var imageMetadata = _currentLevelProvider.GetImageMetadata(datasetPosition);

        // Make sure image has prepared memory prior to usage
        var preparedImageLength = TiffStackWriter.GetPreparedImageLength(writer.Compression,
            imageMetadata.HasContiguousTiles, imageMetadata.ImageSize);
        // A prepared length of 0 means the raw image from GetImage is written directly.
        _needImagePreparation = preparedImageLength != 0;

        if (writeData)
        {
            ITask imageTask = _needImagePreparation
                ? new PrepareWriteTiffStackImageTask(_currentLevelProvider, datasetPosition, preparedImageLength,
                    writer.Compression, Id)
                : _currentLevelProvider.GetImage(datasetPosition);
            Prerequisites = ImmutableList.Create(imageTask);
        }
        else
        {
            // Without data writing there is no prerequisite, and Execute passes a null image with
            // length 0.
            Prerequisites = ImmutableList.Create<ITask>();
        }

        // Determine whether we can execute it straight away
        if (!writer.Source.DatasetSize.HasContiguousTiles)
        {
            SequenceId = new WritePyramidTiffStackImageTaskId(level, relFactor, writer.ExperimentDirectory,
                writer.OptionalModifier, datasetPosition with { Plane = 1 });
            SequenceIndex = datasetPosition.Plane;
            if (datasetPosition.Plane > 1)
            {
                _previousPlaneDependency = datasetPosition with { Plane = datasetPosition.Plane - 1 };
            }
        }
        else
        {
            SequenceId = Id;
            SequenceIndex = 0;
        }
    }

    /// <summary>
    /// The unique ID of the task.
    /// </summary>
    public BaseUniqueId Id { get; }

    /// <summary>
    /// A unique ID of the sequence this tasks belongs to.
    /// </summary>
    public BaseUniqueId SequenceId { get; }

    /// <summary>
    /// The index this task has in the sequence.
    /// </summary>
    public int SequenceIndex { get; }

    /// <summary>
    /// Gets the prerequisites.
    /// </summary>
    public IImmutableList<ITask> Prerequisites { get; }

    /// <summary>
    /// Gets the pyramid level.
    /// </summary>
    public int Level { get; }

    /// <summary>
    /// Gets dataset position of the image.
    /// </summary>
    public DatasetPosition DatasetPosition { get; }

    /// <summary>
    /// Gets the list of dataset positions whose finished images are required on the previous pyramid layer.
    /// </summary>
    public IImmutableList<DatasetPosition> PreviousLevelDatasetPositions { get; }

    /// <summary>
    /// Returns an indicator of whether the task can be executed now.
    /// </summary>
    /// <returns>True if the task can be executed now, otherwise false.</returns>
    public bool CanExecute()
    {
        // Plane 1 and contiguous-tile images have no predecessor.
        if (_previousPlaneDependency == null)
        {
            return true;
        }

        return _writer.IsImageWritten(Level, _previousPlaneDependency);
    }


    /// <summary>
    /// Executes the task.
    /// </summary>
    /// <param name="prerequisitesResults">The results of the prerequisites.</param>
    /// <param name="threadCount">Specifies how many threads are allowed to execute any potentially
    /// parallel computations in the task.</param>
    /// <param name="memoryManager">Provides memory management functions.</param>
    /// <param name="cancellationToken">A cancellation token to signal the task should stop.</param>
    /// <returns>The result of the task. If successful, the task result must either
    /// include a data object (<see cref="SuccessfulTaskResult.Data" />, but it may also be
    /// null) or must include a task object. Result of all prerequisites is provided in the given
    /// task infos collection.</returns>
    public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount,
        MemoryManager memoryManager, CancellationToken cancellationToken)
    {
        // When there are multiple images at the same level for the same plane, more of them
        // may be finished even when they are already written. In that case, we don't need to
        // write the image again
        if (_writer.IsImageWritten(Level, DatasetPosition))
        {
            return TaskResult.Success();
        }

        // Get image from result of execution
        byte[]? image = null;
        var imageLength = 0;
        if (prerequisitesResults.Count > 0)
        {
            if (_needImagePreparation)
            {
                // The prepared result is an (array, length) pair, and the length can be less than
                // the array.
                var preparedImage = ((byte[], int))prerequisitesResults[0].Data!;
                (image, imageLength) = preparedImage;
            }
            else
            {
                image = (byte[])prerequisitesResults[0].Data!;
                imageLength = image.Length;
            }
        }

        // Get metadata
        var imageMetadata = _currentLevelProvider.GetImageMetadata(DatasetPosition);
        if (imageMetadata == null)
        {
            throw new InvalidOperationException("Source image metadata is null");
        }

        // Write image
        var result = _writer.WriteImage(image!, imageLength, imageMetadata, DatasetPosition, Level, memoryManager,
            cancellationToken);

        if (result != null)
        {
            return TaskResult.Failure(result);
        }

        return TaskResult.Success();
    }
}
