/*
 * Describes one fused-image computation as a record of its inputs: tile shift, size, per-source
 * boundaries and planes, view-switch depths, blending and interpolation settings, and a
 * prerequisite task id, all compared member by member.
 */
using ImageIO.Models;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;

namespace FusionStep.Services.FusedImageProvider;

internal record ComputeFusedImageTaskId(
    Vector3I TileShift,
    int Width,
    int Height,
    ImmutableEquatableDictionary<DatasetPosition, ImageBoundary> SourceBoundaries,
    ImmutableEquatableDictionary<DatasetPosition, double> SourcePlanes,
    ImmutableEquatableDictionary<Vector2I, double> ViewSwitchZ,
    int BlendingDiameterXY,
    int BlendingDiameterZ,
    bool InterpolateXY,
    bool InterpolateZ,
    BaseUniqueId FirstPrerequisiteTaskId) : BaseUniqueId;
