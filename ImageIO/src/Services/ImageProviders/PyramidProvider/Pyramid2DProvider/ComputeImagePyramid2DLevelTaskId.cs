/*
 * Identifies a level task by the id of its first prerequisite task together with the level factor.
 */
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;

namespace ImageIO.Services.ImageProviders.PyramidProvider.Pyramid2DProvider;

internal record ComputeImagePyramid2DLevelTaskId(
    BaseUniqueId FirstPrerequisiteTaskId,
    Vector2I LevelFactor)
    : BaseUniqueId(FirstPrerequisiteTaskId);
