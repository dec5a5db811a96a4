using SoftwareCommon.Models.Core;

namespace PostProcessingCommon.Services.ExtendedTileImageProvider;

/// <summary>
/// Represents the unique identifier for getting an extended tile.
/// </summary>
/// <param name="SourceImageId">The unique identifier of the source image.</param>
/// <param name="Distance">The distance parameter for extending the tile in pixels (total added on all sides).</param>
internal record GetExtendedTileTaskId(
    BaseUniqueId SourceImageId,
    int Distance) : BaseUniqueId;
