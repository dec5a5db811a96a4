/*
 * Identity for a Z max projection: first plane's task and last plane.
 */
using ImageIO.Models.DatasetSize;
using SoftwareCommon.Models.Core;

namespace ImageIO.Services.ImageProviders.MaxProjection;

internal record GetMaxProjZTaskId(BaseUniqueId FirstPlaneTaskId, int LastPlane) : BaseUniqueId;
