/*
 * Identifies one image in a dataset by time point, settings profile, position, tile, plane, view
 * and an optional channel.
 */
using SoftwareCommon.Models.Math;

namespace ImageIO.Models;

public record DatasetPosition(
    int TimePoint,
    string SettingsProfile,
    string Position,
    Vector2I TileId,
    int Plane,
    int View,
    int? Channel);
