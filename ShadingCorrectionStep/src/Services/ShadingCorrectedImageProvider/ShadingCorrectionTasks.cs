/*
 * Defines the two tasks that shading-correct one image. The weight task turns the optional
 * correction factors into a per-pixel weight image of the source's size. The corrected-image task
 * takes that weight task and the source's image task as prerequisites, then combines both results.
 * Each task's id is a record of its inputs, so tasks built from equal inputs share one result.
 */
using ImageIO.Models;
using ImageIO.Models.DatasetSize;
using ImageIO.Services.ImageProviders;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;
using SoftwareCommon.Utilities.Tasks;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using System.Threading;

namespace ShadingCorrectionStep.Services.ShadingCorrectedImageProvider;

public partial class ComputeShadingCorrectedImageTask : ITask
{
    public ComputeShadingCorrectedImageTask(IImageProvider source, DatasetPosition datasetPosition, Quad2D? correctionFactors)
    {
        // A position without an image or without metadata throws here, so a task is never built
        // without its source.
        var getSourceImageTask = source.GetImage(datasetPosition) ?? throw new ArgumentException("Source image provider does not have an image at the given position.", nameof(source));
        _sourceImageMetadata = source.GetImageMetadata(datasetPosition)!;

        if (_sourceImageMetadata == null)
            throw new ArgumentException("Source image provider does not have metadata for the given position.", nameof(source));

        var weightImageTask = new ComputeShadingCorrectionWeightImageTask((_sourceImageMetadata.ImageSize.Width, _sourceImageMetadata.ImageSize.Height), correctionFactors);

        // The id holds the source image task's id and the factors, so a second task for the same
        // image and factors equals this one.
        Id = new ComputeShadingCorrectedImageTaskId(getSourceImageTask.Id, correctionFactors);

        Prerequisites = ImmutableList.Create<ITask>(weightImageTask, getSourceImageTask);
    }

    public BaseUniqueId Id { get; }
    public IImmutableList<ITask> Prerequisites { get; }


    public TaskResult Execute(
        IImmutableList<DetailedTaskResult> prerequisitesResults,
        int threadCount,
        MemoryManager memoryManager,
        CancellationToken cancellationToken)
    {
        // A missing dark offset is found only on execution and fails the task instead of throwing.
        if (_sourceImageMetadata.DarkOffset is null)
            return TaskResult.Failure("Cannot compute shading corrected image without dark offset information.");

        // The results follow the order of Prerequisites: the weight image first, then the source
        // image.
        var weightTaskResult = prerequisitesResults[0];
        var imageTaskResult = prerequisitesResults[1];

        var weightData = (float[])weightTaskResult.Data!;
        var imageData = (byte[])imageTaskResult.Data!;

        // The corrected buffer has the same byte count as the source and is registered under this
        // task's id, with the cache behaviour taken from the prerequisites' results.
        memoryManager.AllocateData(Id, imageData.Length, TaskResultsUtils.GetMaxCacheBehavior(prerequisitesResults));

        var correctedData = new byte[imageData.Length];
        // Only 2-byte pixels are corrected; any other depth throws NotSupportedException.
        if (_sourceImageMetadata.ImageSize.BytesPerPixel == 2)
        {
            ApplyCorrectionU16(weightData, imageData, correctedData);
        }
        else
        {
            throw new NotSupportedException($"Unsupported bytes per pixel: {_sourceImageMetadata.ImageSize.BytesPerPixel}");
        }

        return TaskResult.Success(correctedData);
    }

    private readonly ImageMetadata _sourceImageMetadata;
}

internal record ComputeShadingCorrectedImageTaskId(BaseUniqueId GetSourceImageId, Quad2D? CorrectionFactors) : BaseUniqueId;

public partial class ComputeShadingCorrectionWeightImageTask : ITask
{
    public ComputeShadingCorrectionWeightImageTask(Vector2I imageSize, Quad2D? correctionFactors)
    {
        _imageSize = imageSize;
        _correctionFactors = correctionFactors;

        // Equal sizes and factors give equal ids, so images of one size corrected with the same
        // factors share one weight image.
        Id = new ComputeShadingCorrectionWeightImageTaskId(imageSize, correctionFactors);
    }

    public BaseUniqueId Id { get; }
    public IImmutableList<ITask> Prerequisites => ImmutableList<ITask>.Empty;

    private readonly Vector2I _imageSize;
    private readonly Quad2D? _correctionFactors;
}

internal record ComputeShadingCorrectionWeightImageTaskId(Vector2I ImageSize, Quad2D? CorrectionFactors) : BaseUniqueId;
