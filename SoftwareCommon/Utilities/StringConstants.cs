namespace SoftwareCommon.Utilities;

/// <summary>
/// Strings used to build names.
/// </summary>
public static class StringConstants
{
    public const string Underscore = "_";
}
