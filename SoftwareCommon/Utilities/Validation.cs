namespace SoftwareCommon.Utilities;

/// <summary>
/// Checks of names typed by the user.
/// </summary>
public static class Validation
{
    private static readonly char[] InvalidFileNameChars = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    private static readonly string[] ReservedNames =
        ["CON", "PRN", "AUX", "NUL", .. Enumerable.Range(1, 9).SelectMany(i => new[] { $"COM{i}", $"LPT{i}" })];

    /// <summary>
    /// True when <paramref name="name"/> can name a file on Windows (and so everywhere): not
    /// empty, no reserved or control characters, no trailing dot or space, not a device name.
    /// </summary>
    public static bool IsValidFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name.EndsWith('.') || name.EndsWith(' '))
            return false;

        if (name.IndexOfAny(InvalidFileNameChars) >= 0 || name.Any(char.IsControl))
            return false;

        var baseName = name.Split('.')[0];
        return !ReservedNames.Contains(baseName, StringComparer.OrdinalIgnoreCase);
    }
}
