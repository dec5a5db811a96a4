/*
 * Pairs a tile count per axis with the list of tile ids.
 */
using System.Collections.Immutable;
using SoftwareCommon.Models.Math;

namespace ImageIO.Services.ImageProviders.PyramidProvider.Pyramid2DProvider.Models;

internal record TileInfo(Vector2I TileCount, IImmutableList<Vector2I> TileIds);
