namespace SoftwareCommon.Models.Core;

/// <summary>
/// An object whose changes are detected by polling a version number.
/// </summary>
public interface IModifiable
{
    /// <summary>
    /// Changes whenever the object or one of the objects it owns is modified.
    /// </summary>
    int ModifiedVersion { get; }
}
