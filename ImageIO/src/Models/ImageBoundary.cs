/*
 * Describes an axis-aligned 3D box by its from and to bounds on each axis. Extents are absolute
 * differences, so a reversed axis still gives a positive size. The tuple conversions let callers
 * build or unpack it as six doubles in X, Y, Z order.
 */
using SoftwareCommon.Models.Math;

namespace ImageIO.Models;

public record struct ImageBoundary(
    double XFrom,
    double XTo,
    double YFrom,
    double YTo,
    double ZFrom,
    double ZTo)
{
    /// <summary>
    /// Gives -1 when Z rises from ZFrom to ZTo and 1 otherwise, equal bounds included. For example,
    /// ZFrom 0 and ZTo 10 give -1.
    /// </summary>
    public int ZStackDirection => ZFrom < ZTo ? -1 : 1;
    public double Width => Math.Abs(XTo - XFrom);
    public double Height => Math.Abs(YTo - YFrom);
    public double Depth => Math.Abs(ZTo - ZFrom);

    public Vector3D Center => (
        (XFrom + XTo) / 2d,
        (YFrom + YTo) / 2d,
        (ZFrom + ZTo) / 2d);
    
    public Vector3D Size => (
        Width,
        Height,
        Depth);

    public static implicit operator ImageBoundary((double XFrom, double XTo, double YFrom, double YTo, double ZFrom, double ZTo) tuple) =>
        new(tuple.XFrom, tuple.XTo, tuple.YFrom, tuple.YTo, tuple.ZFrom, tuple.ZTo);

    public static implicit operator (double XFrom, double XTo, double YFrom, double YTo, double ZFrom, double ZTo)(ImageBoundary boundary) => (
        boundary.XFrom,
        boundary.XTo,
        boundary.YFrom,
        boundary.YTo,
        boundary.ZFrom,
        boundary.ZTo);
}
