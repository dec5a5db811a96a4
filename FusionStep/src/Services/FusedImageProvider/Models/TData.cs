/*
 * Record of an image boundary, source tile boundaries keyed by TileId3, and a double for each
 * Vector2I.
 */
using System.Collections.Immutable;
using ImageIO.Models;
using SoftwareCommon.Models.Math;

namespace FusionStep.Services.FusedImageProvider.Models;

internal record TData
(
    ImageBoundary ImageBoundary,
    IImmutableDictionary<TileId3, ImageBoundary> SourceTileBoundaries,
    IImmutableDictionary<Vector2I, double> ViewSwitchZ
);
