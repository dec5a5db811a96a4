namespace SoftwareCommon.Services;

/// <summary>
/// The folders the application keeps its own files in.
/// </summary>
public class PathManager
{
    /// <summary>
    /// The settings are kept in the user's local application data, in a folder named after the
    /// application.
    /// </summary>
    public PathManager(string applicationName)
    {
        AppSettingsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), applicationName);
    }

    #region Properties

    /// <summary>
    /// The folder of the application settings and of the default processing settings.
    /// </summary>
    public string AppSettingsDirectory { get; }

    #endregion
}
