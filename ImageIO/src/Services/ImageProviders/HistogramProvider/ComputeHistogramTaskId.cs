/*
 * Histogram task id. Record equality makes two ids equal whenever their source task ids match.
 */
using SoftwareCommon.Models.Core;

namespace ImageIO.Services.ImageProviders.HistogramProvider
{
    internal record ComputeHistogramTaskId(
        BaseUniqueId SourceImageTaskId)
        : BaseUniqueId;
}
