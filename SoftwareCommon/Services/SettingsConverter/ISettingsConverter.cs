using SoftwareCommon.Services.LogManager;

namespace SoftwareCommon.Services.SettingsConverter;

/// <summary>
/// Converts a whole settings folder from the previous format to <see cref="TargetVersion"/>.
/// </summary>
public interface ISettingsConverter
{
    Version TargetVersion { get; }

    /// <summary>
    /// Returns the error message, or null on success.
    /// </summary>
    string? Convert(string settingsDirectory, ILogManager? logManager = null);

    /// <summary>
    /// The version of the settings in the folder, or null when there are none.
    /// </summary>
    Version? GetVersion(string settingsDirectory);
}
