/*
 * Upgrades an existing settings directory to version 3.1.0. It passes the current processing
 * settings text through the 3.1.0 processing converter and writes the result back. The application
 * settings file changes only in its version, which is stamped into both files through the 3.0.0
 * converter's helpers; reading the version is shared the same way. Errors come back as message
 * text, and null means success.
 */
using System.IO;
using ProcessingController.Services.SettingsConverter;
using SoftwareCommon.Services;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Utilities;

namespace PostProcessing.Services.SettingsConverter;

public class SettingsConverter_V3_1_0 : SoftwareCommon.Services.SettingsConverter.ISettingsConverter
{
    #region Constants

    private const string ProcessingSettingsFile = "ProcessingSettings.json";

    #endregion

    #region Properties

    public Version TargetVersion => new(3, 1, 0);

    #endregion

    #region Methods

    public string? Convert(string settingsDirectory, ILogManager? logManager = null)
    {
        try
        {
            logManager?.Debug("Convert processing settings");
            string processingSettingsFile = Path.Combine(settingsDirectory, ProcessingSettingsFile);
            string originalProcessingSettings = File.ReadAllText(processingSettingsFile);

            string? processingResult = new ProcessingSettingsConverterV3_1_0().Convert(originalProcessingSettings, out string processingSettings, logManager);
            if (processingResult is not null)
            {
                return processingResult;
            }

            // The file is overwritten only after the converter succeeds, so a failed conversion
            // leaves the original text in place and the old version stamp untouched.
            File.WriteAllText(processingSettingsFile, processingSettings);

            SettingsConverter_V3_0_0.UpdateVersion(settingsDirectory, TargetVersion);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }

        return null;
    }

    public Version? GetVersion(string settingsDirectory)
    {
        return SettingsConverter_V3_0_0.GetApplicationVersion(settingsDirectory);
    }

    #endregion
}
