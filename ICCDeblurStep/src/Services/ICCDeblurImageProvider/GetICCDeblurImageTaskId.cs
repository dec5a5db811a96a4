/*
 * Identifies a deblur result by its source image task, object size and downsampling factor.
 */
using SoftwareCommon.Models.Core;

namespace ICCDeblurStep.Services.ICCDeblurImageProvider;

internal record GetICCDeblurImageTaskId(BaseUniqueId SourceImageTaskId, double ObjectSize,
    int DownsamplingFactor) : BaseUniqueId;
