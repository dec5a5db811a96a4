namespace SoftwareCommon.Models.Math;

/// <summary>
/// A 3-D integer vector (volumes, block ids, down-sampling and pyramid factors). Arithmetic is
/// component-wise; converts from an <c>(int, int, int)</c> tuple and widens to <see cref="Vector3D"/>.
/// </summary>
public readonly record struct Vector3I(int X, int Y, int Z)
{
    #region Properties

    public Vector2I XY => new(X, Y);

    #endregion

    #region Methods

    /// <summary>
    /// Component-wise minimum.
    /// </summary>
    public Vector3I Min(Vector3I other) =>
        new(System.Math.Min(X, other.X), System.Math.Min(Y, other.Y), System.Math.Min(Z, other.Z));

    public override string ToString() => $"({X}, {Y}, {Z})";

    #endregion

    #region Operators

    public static Vector3I operator +(Vector3I a, Vector3I b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3I operator -(Vector3I a, Vector3I b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3I operator *(Vector3I a, Vector3I b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    public static Vector3I operator /(Vector3I a, Vector3I b) => new(a.X / b.X, a.Y / b.Y, a.Z / b.Z);
    public static Vector3I operator +(Vector3I a, int b) => new(a.X + b, a.Y + b, a.Z + b);
    public static Vector3I operator -(Vector3I a, int b) => new(a.X - b, a.Y - b, a.Z - b);
    public static Vector3I operator *(Vector3I a, int b) => new(a.X * b, a.Y * b, a.Z * b);
    public static Vector3I operator /(Vector3I a, int b) => new(a.X / b, a.Y / b, a.Z / b);

    public static implicit operator Vector3I((int X, int Y, int Z) tuple) => new(tuple.X, tuple.Y, tuple.Z);
    public static implicit operator Vector3D(Vector3I vector) => new(vector.X, vector.Y, vector.Z);

    #endregion
}
