namespace ImageIO.Models;

/// <summary>
/// Plane an image lies in. XY (the default) is a plane of the stack; XZ and ZY are side
/// projections whose second in-plane axis stands for depth. Line and BScan are the plane types of
/// line-scan and B-scan data.
/// </summary>
public enum ImagePlaneType
{
    XY,
    XZ,
    ZY,
    Line,
    BScan,
}
