using System.Collections.Immutable;
using SoftwareCommon.Models.Math;
using ImmutableArray1 = System.Collections.Immutable.IImmutableList<SoftwareCommon.Models.Math.Vector2I>;
using ImmutableArray2 = System.Collections.Immutable.IImmutableList<FusionStep.Services.FusedImageProvider.Models.TData>;

namespace FusionStep.Services.FusedImageProvider.Models;

/// <summary>
/// ImageSize is three-dimensional, while TileCount and the TileIds entries are two-dimensional tile
/// positions.
/// </summary>
internal record SPData
(
    Vector3I ImageSize,
    Vector2I TileCount,
    ImmutableArray1 TileIds,
    int PlaneCount,
    ImmutableArray2 TimePointsData
);
