namespace PelneNex;

/// <summary>
/// Kind of an <see cref="Axis"/>. The names are written to the archive JSON under the key <see cref="Keys.AxisCategory"/>.
/// </summary>
public enum AxisCategory
{
    /// <summary> Any or unspecified kind; the default, which is not written. </summary>
    A = 0,
    Position,
    Angle,
    Wavelength,
    Time,
    Other,

    /// <summary> Short name of <see cref="Time"/>. </summary>
    T = Time,
}
