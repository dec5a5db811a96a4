/*
 * Identifies a max-projection task only by its prerequisite task ids.
 */
using SoftwareCommon.Models.Core;

namespace ImageViewer.UI.ImageLayer;

internal record GetTileMaxProjectionTaskId(ImmutableEquatableList<BaseUniqueId> PrerequisiteIds) : BaseUniqueId;
