/*
 * Value-equality key of tile X, tile Y and view, used in TData.
 */
namespace FusionStep.Services.FusedImageProvider.Models;

public readonly record struct TileId3
(
    int TileX,
    int TileY,
    int View
);
