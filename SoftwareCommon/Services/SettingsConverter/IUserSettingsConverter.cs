using SoftwareCommon.Services.LogManager;

namespace SoftwareCommon.Services.SettingsConverter;

/// <summary>
/// Converts one user settings JSON document from the previous format to <see cref="TargetVersion"/>.
/// </summary>
public interface IUserSettingsConverter
{
    Version TargetVersion { get; }

    /// <summary>
    /// Returns the error message, or null with the converted document.
    /// </summary>
    string? Convert(string jsonSettings, out string? convertedJsonSettings, ILogManager? logManager = null);

    /// <summary>
    /// The version written in the document, or null when it has none.
    /// </summary>
    Version? GetVersion(string jsonSettings);
}
