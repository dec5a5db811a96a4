/*
 * Immutable record grouping image size, tile count, tile ids, plane count and a list of TData.
 */
using System.Collections.Immutable;
using SoftwareCommon.Models.Math;

namespace FusionStep.Services.FusedImageProvider.Models;

internal record SPData
(
    Vector3I ImageSize,
    Vector2I TileCount,
    IImmutableList<Vector2I> TileIds,
    int PlaneCount,
    IImmutableList<TData> TimePointsData
);
