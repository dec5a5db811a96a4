/*
 * Value-equal cache key for a trimmed tile: source task id plus trim distance.
 */
using SoftwareCommon.Models.Core;

namespace PostProcessingCommon.Services.TrimmedTileImageProvider;

internal record GetTrimmedTileTaskId(BaseUniqueId SourceTaskId, int Distance) : BaseUniqueId;
