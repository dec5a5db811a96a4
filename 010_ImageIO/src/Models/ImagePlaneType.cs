namespace ImageIO.Models;

/// <summary>
/// Plane an image lies in. XY (the default) is a plane of the stack; XZ and ZY are side
/// projections. Line and BScan are the plane types of line-scan and B-scan data. A sagittal plane
/// has no X axis and a coronal plane no Y axis: the missing in-plane axis stands for depth.
/// </summary>
public enum ImagePlaneType
{
    XY,
    XZ,
    ZY,
    Line,
    BScan,
    Coronal,
    Sagittal,
}
