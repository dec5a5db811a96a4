using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;

namespace SoftwareCommon.Services;

/// <summary>
/// Loads and saves user settings files as JSON. Errors are returned as text instead of thrown.
/// </summary>
public class SettingsManager
{
    #region Methods

    /// <summary>
    /// Loads the settings saved in <paramref name="path"/>, converting them first to the current
    /// format when a conversion manager is given. A missing file is no error: the settings are then
    /// null.
    /// </summary>
    /// <returns>Null on success, otherwise the error message.</returns>
    public string? LoadUserSettings<T>(string path, out T? settings,
        UserSettingsConversionManager? conversionManager = null, ILogManager? logManager = null)
        where T : BaseUserSettings
    {
        settings = null;
        if (!File.Exists(path))
        {
            logManager?.Debug($"No settings file at {path}.");
            return null;
        }

        if (conversionManager == null)
        {
            return Json.TryLoadFromJsonFile(path, out settings);
        }

        string? error = conversionManager.Convert(path, out string jsonString, logManager);
        return error ?? Json.TryLoadFromJsonString(jsonString, out settings);
    }

    /// <summary>
    /// Saves the settings to <paramref name="path"/> under their lock, so that they are not written
    /// while they change.
    /// </summary>
    /// <param name="createDirectory">Whether the folder of the file is created when missing.</param>
    /// <returns>Null on success, otherwise the error message.</returns>
    public string? SaveSettings<T>(string path, T settings, bool createDirectory = true) where T : BaseUserSettings
    {
        try
        {
            if (createDirectory)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            }

            lock (settings.ObjectLock)
            {
                return Json.TrySaveToJsonFile(path, settings);
            }
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    #endregion
}
