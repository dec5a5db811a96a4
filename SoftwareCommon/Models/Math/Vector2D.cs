/*
 * Real-valued 2-D vector whose arithmetic, including vector-by-vector multiply and divide, works
 * component by component; Floor and Ceiling map it onto the integer grid of Vector2I.
 */
namespace SoftwareCommon.Models.Math;

/// <summary>
/// A 2-D real vector (screen and image coordinates, zoom, overlaps, voxel sizes). Arithmetic is
/// component-wise; converts from a <c>(double, double)</c> tuple.
/// </summary>
public record struct Vector2D(double X, double Y)
{
    #region Methods

    /// <summary>
    /// Math.Floor rounds toward negative infinity before the int cast, so (-0.5, 1.5) gives (-1,
    /// 1), where a bare cast would give (0, 1).
    /// </summary>
    public Vector2I Floor() => new((int)System.Math.Floor(X), (int)System.Math.Floor(Y));
    public Vector2I Ceiling() => new((int)System.Math.Ceiling(X), (int)System.Math.Ceiling(Y));

    public override string ToString() => $"({X}, {Y})";

    #endregion

    #region Operators

    public static Vector2D operator -(Vector2D a) => new(-a.X, -a.Y);
    public static Vector2D operator +(Vector2D a, Vector2D b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2D operator -(Vector2D a, Vector2D b) => new(a.X - b.X, a.Y - b.Y);
    /// <summary>
    /// Component-wise product, not a dot product: (2, 3) * (4, 5) is (8, 15).
    /// </summary>
    public static Vector2D operator *(Vector2D a, Vector2D b) => new(a.X * b.X, a.Y * b.Y);
    /// <summary>
    /// A zero component in b gives infinity or NaN there, as with any double division, not an
    /// exception.
    /// </summary>
    public static Vector2D operator /(Vector2D a, Vector2D b) => new(a.X / b.X, a.Y / b.Y);
    public static Vector2D operator +(Vector2D a, double b) => new(a.X + b, a.Y + b);
    public static Vector2D operator *(Vector2D a, double b) => new(a.X * b, a.Y * b);
    public static Vector2D operator /(Vector2D a, double b) => new(a.X / b, a.Y / b);

    public static implicit operator Vector2D((double X, double Y) tuple) => new(tuple.X, tuple.Y);

    #endregion
}
