namespace SoftwareCommon.Models.Math;

/// <summary>
/// A 3-D real vector (stage coordinates in µm, shifts, image sizes). Arithmetic is component-wise;
/// converts from a <c>(double, double, double)</c> tuple.
/// </summary>
public readonly record struct Vector3D(double X, double Y, double Z)
{
    #region Methods

    public Vector3I Floor() => new((int)System.Math.Floor(X), (int)System.Math.Floor(Y), (int)System.Math.Floor(Z));
    public Vector3I Ceiling() => new((int)System.Math.Ceiling(X), (int)System.Math.Ceiling(Y), (int)System.Math.Ceiling(Z));

    /// <summary>
    /// Component-wise minimum.
    /// </summary>
    public Vector3D Min(Vector3D other) =>
        new(System.Math.Min(X, other.X), System.Math.Min(Y, other.Y), System.Math.Min(Z, other.Z));

    public override string ToString() => $"({X}, {Y}, {Z})";

    #endregion

    #region Operators

    public static Vector3D operator +(Vector3D a, Vector3D b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3D operator -(Vector3D a, Vector3D b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3D operator /(Vector3D a, Vector3D b) => new(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
    public static Vector3D operator /(Vector3D a, double b) => new(a.X / b, a.Y / b, a.Z / b);

    public static implicit operator Vector3D((double X, double Y, double Z) tuple) => new(tuple.X, tuple.Y, tuple.Z);

    #endregion
}
