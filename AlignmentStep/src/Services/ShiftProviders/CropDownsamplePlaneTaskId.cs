using ImageIO.Models;
using SoftwareCommon.Models.Core;
using BaseUniqueId = SoftwareCommon.Models.Core.BaseUniqueId;

namespace AlignmentStep.Services.ShiftProviders;

/// <summary>
/// Represents a task ID used for cropping and downsampling a single plane of a dataset
/// during image shift computation.
/// </summary>
internal record CropDownsamplePlaneTaskId(
    DatasetPosition DatasetPosition) : BaseUniqueId
{
    /// <summary>
    /// Same per-instance counter as the shift task id, making every crop id distinct even for one
    /// dataset position.
    /// </summary>
    private static int _counter;
    private readonly int _id = ++_counter;
}
