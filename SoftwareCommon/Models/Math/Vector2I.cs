namespace SoftwareCommon.Models.Math;

/// <summary>
/// A 2-D integer vector (tile ids, tile counts, pixel sizes, level factors). Arithmetic is
/// component-wise; <c>default</c> is (0, 0). Converts both ways to an <c>(int, int)</c> tuple and
/// widens implicitly to <see cref="Vector2D"/>.
/// </summary>
public readonly record struct Vector2I(int X, int Y)
{
    #region Methods

    /// <summary>
    /// Component-wise minimum.
    /// </summary>
    public Vector2I Min(Vector2I other) => new(System.Math.Min(X, other.X), System.Math.Min(Y, other.Y));

    /// <summary>
    /// Each component becomes 1 when it is positive and 0 otherwise.
    /// </summary>
    public Vector2I Binarize() => new(X > 0 ? 1 : 0, Y > 0 ? 1 : 0);

    public override string ToString() => $"({X}, {Y})";

    #endregion

    #region Operators

    public static Vector2I operator +(Vector2I a, Vector2I b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2I operator -(Vector2I a, Vector2I b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2I operator *(Vector2I a, Vector2I b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2I operator /(Vector2I a, Vector2I b) => new(a.X / b.X, a.Y / b.Y);
    public static Vector2I operator +(Vector2I a, int b) => new(a.X + b, a.Y + b);
    public static Vector2I operator -(Vector2I a, int b) => new(a.X - b, a.Y - b);
    public static Vector2I operator *(Vector2I a, int b) => new(a.X * b, a.Y * b);
    public static Vector2I operator /(Vector2I a, int b) => new(a.X / b, a.Y / b);
    public static Vector2D operator /(Vector2I a, double b) => new(a.X / b, a.Y / b);

    public static implicit operator Vector2I((int X, int Y) tuple) => new(tuple.X, tuple.Y);
    public static implicit operator (int, int)(Vector2I vector) => (vector.X, vector.Y);
    public static implicit operator Vector2D(Vector2I vector) => new(vector.X, vector.Y);

    #endregion
}
