namespace SoftwareCommon.Models.Math;

/// <summary>
/// One view's shading model: the relative illumination over the image plane as the quadratic
/// surface <c>A0 + Ax·x + Ay·y + Axx·x² + Ayy·y² + Axy·x·y</c>, with x and y in pixels from the
/// image's first pixel. A pixel's intensity above the dark offset is the flat intensity times this
/// factor, so the correction divides by it. Its JSON form is an object with these six numbers,
/// for example <c>{"A0":1,"Ax":0,"Ay":0,"Axx":0,"Ayy":0,"Axy":0}</c>.
/// </summary>
public readonly record struct Quad2D(double A0, double Ax, double Ay, double Axx, double Ayy, double Axy)
{
    #region Methods

    /// <summary>
    /// The model for images down-sampled by <paramref name="factor"/>: pixel x of the down-sampled
    /// image lies at pixel x·factor.X of the full image (and the same along Y).
    /// </summary>
    public Quad2D Scale(Vector2I factor)
    {
        double fx = factor.X, fy = factor.Y;
        return new Quad2D(A0, Ax * fx, Ay * fy, Axx * fx * fx, Ayy * fy * fy, Axy * fx * fy);
    }

    /// <summary>
    /// True when the factor is 1 over the whole plane, so the correction changes nothing.
    /// </summary>
    public bool IsFlat() => A0 == 1 && Ax == 0 && Ay == 0 && Axx == 0 && Ayy == 0 && Axy == 0;

    /// <summary>
    /// Writes the factor of every pixel of an image of <paramref name="imageSize"/> pixels into
    /// <paramref name="values"/>, row by row.
    /// </summary>
    public void Evaluate(Vector2I imageSize, Span<float> values)
    {
        for (var y = 0; y < imageSize.Y; y++)
        {
            // The terms that depend only on y are summed once per row.
            var rowConstant = A0 + Ay * y + Ayy * y * y;
            var rowLinear = Ax + Axy * y;
            var row = values.Slice(y * imageSize.X, imageSize.X);
            for (var x = 0; x < row.Length; x++)
                row[x] = (float)(rowConstant + (rowLinear + Axx * x) * x);
        }
    }

    #endregion
}
