/*
 * Value-equality record that keys one two-channel compute task by preview provider, time point,
 * tile, view and plane.
 */
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;

namespace AlignmentStep.Services.ShiftPreviewImageProvider;

internal record ComputeImage2ChannelTaskId(int PreviewProviderId, int TimePoint, Vector2I TileId, int View, double Plane) : BaseUniqueId;
