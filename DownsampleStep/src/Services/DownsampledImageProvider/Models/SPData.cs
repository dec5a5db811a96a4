using System.Collections.Immutable;
using SoftwareCommon.Models.Math;

namespace DownsampleStep.Services.DownsampledImageProvider.Models;

/// <summary>
/// Downsampled layout of one (position, settings profile): tile grid, 1-based tile ids and plane
/// count.
/// </summary>
internal record SPData(
    Vector2I TileCount,
    IImmutableList<Vector2I> TileIds,
    int PlaneCount);
