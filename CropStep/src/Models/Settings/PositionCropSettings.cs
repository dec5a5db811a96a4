/*
 * Holds immutable crop values: a centre point, a start plane and sizes, compared by value.
 */
namespace CropStep.Models.Settings;

public record PositionCropSettings(
    int CenterX,
    int CenterY,
    int StartPlane,
    int Width,
    int Height,
    int PlaneCount);
