using System.Runtime.InteropServices;

namespace PelneNex.Common;

/// <summary>
/// Three 64-bit integer extents, counts or coordinates. The layout X, Y, Z (24 bytes) is written as is to stores.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Xyz : IEquatable<Xyz>
{
    public long X, Y, Z;

    public Xyz(long x, long y, long z) => (X, Y, Z) = (x, y, z);

    /// <summary> (0, 0, 0). </summary>
    public static Xyz Zero => new(0, 0, 0);

    /// <summary> (1, 1, 1). </summary>
    public static Xyz Unit => new(1, 1, 1);

    /// <summary> True when every component is positive. </summary>
    public readonly bool IsGtZero => X > 0 && Y > 0 && Z > 0;

    /// <summary> X * Y, the samples of one plane. </summary>
    public readonly long XY => X * Y;

    /// <summary> X * Y * Z, the samples of the volume. </summary>
    public readonly long XYZ => X * Y * Z;

    /// <summary> X + Y + Z. </summary>
    public readonly long Sum => X + Y + Z;

    /// <summary> Smaller value of each axis. </summary>
    public readonly Xyz GetMin(Xyz other) => new(Math.Min(X, other.X), Math.Min(Y, other.Y), Math.Min(Z, other.Z));

    /// <summary> Larger value of each axis. </summary>
    public readonly Xyz GetMax(Xyz other) => new(Math.Max(X, other.X), Math.Max(Y, other.Y), Math.Max(Z, other.Z));

    /// <summary> Division of each axis rounded up, e.g. the count of blocks of size <paramref name="divisor"/> covering this volume. </summary>
    public readonly Xyz DivUp(Xyz divisor) => new((X + divisor.X - 1) / divisor.X, (Y + divisor.Y - 1) / divisor.Y, (Z + divisor.Z - 1) / divisor.Z);

    /// <summary> Integer log 2 of each axis, rounded up. </summary>
    public readonly Xyz GetLog2Ceiling() => new(X.Log2Ceiling(), Y.Log2Ceiling(), Z.Log2Ceiling());

    /// <summary> 2 raised to each axis. </summary>
    public readonly Xyz GetExp2() => new(1L << (int)X, 1L << (int)Y, 1L << (int)Z);

    /// <summary> Linear index of <paramref name="position"/> in a grid of this size, X fastest. </summary>
    public readonly long GetIndex(Xyz position) => position.X + X * (position.Y + Y * position.Z);

    public static Xyz operator +(Xyz a, Xyz b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Xyz operator *(Xyz a, Xyz b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    public static Xyz operator *(Xyz a, long b) => new(a.X * b, a.Y * b, a.Z * b);
    public static Xyz operator /(Xyz a, long b) => new(a.X / b, a.Y / b, a.Z / b);
    public static bool operator ==(Xyz a, Xyz b) => a.Equals(b);
    public static bool operator !=(Xyz a, Xyz b) => !a.Equals(b);

    public readonly bool Equals(Xyz other) => X == other.X && Y == other.Y && Z == other.Z;
    public override readonly bool Equals(object? obj) => obj is Xyz other && Equals(other);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override readonly string ToString() => $"({X}, {Y}, {Z})";
}
