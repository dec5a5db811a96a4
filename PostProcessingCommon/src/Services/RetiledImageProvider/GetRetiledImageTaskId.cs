/*
 * Value-equal cache key for a retiled tile: source image id, position and tile size.
 */
using ImageIO.Models;
using SoftwareCommon.Models.Core;

namespace PostProcessingCommon.Services.RetiledImageProvider;

internal record GetRetiledImageTaskId(
    BaseUniqueId SourceImageId,
    DatasetPosition DatasetPosition,
    int TileSize
) : BaseUniqueId;
