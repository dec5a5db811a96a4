/*
 * Builds a new settings directory at version 3.0.0 and supplies the version reading and stamping
 * that later converters reuse. Convert writes an application settings JSON that holds only a
 * default cache limit. It then fills the processing settings file from the processing converter
 * run on an empty JSON object, and last writes the version into both files. Errors come back as
 * message text, either a non-null result from the processing converter or the message of any
 * exception; null means success. The version is read back only from the application settings file.
 */
using System.IO;
using System.Management;
using System.Text.Json;
using ProcessingController.Services.SettingsConverter;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Utilities;

namespace PostProcessing.Services.SettingsConverter;

public class SettingsConverter_V3_0_0 : SoftwareCommon.Services.SettingsConverter.ISettingsConverter
{
    #region Constants

    private const string ApplicationSettingsFile = "ApplicationSettings.json";
    private const string ProcessingSettingsFile = "ProcessingSettings.json";

    private const string VersionProperty = "Version";
    private const string MaxCacheSizeProperty = "MaxCacheSize";

    #endregion

    #region Fields

    /// <summary>
    /// Computed once, when the type is first used, as 70% of physical memory: for example, 16 GiB
    /// of RAM gives about 11.2 GiB. If the query returns no system object, GetTotalRam gives 0 and
    /// so does this default.
    /// </summary>
    private static readonly ulong DefaultMaxCacheSize = (ulong)(GetTotalRam() * 0.7);

    #endregion

    #region Properties

    public Version TargetVersion => new(3, 0, 0);

    #endregion

    #region Methods

    public string? Convert(string settingsDirectory, ILogManager? logManager = null)
    {
        try
        {
            logManager?.Debug("Create settings directory");
            // CreateDirectory does not fail when the directory already exists, so this step also
            // covers a directory that is present but empty.
            Directory.CreateDirectory(settingsDirectory);

            logManager?.Debug("Create application settings");
            string applicationSettingsFile = Path.Combine(settingsDirectory, ApplicationSettingsFile);
            // No Version entry is written here. UpdateVersion adds it at the end, so if a later
            // step fails, the file is left with no version and GetApplicationVersion reports null.
            var applicationSettings = new Dictionary<string, object>
            {
                [MaxCacheSizeProperty] = DefaultMaxCacheSize
            };
            Json.SaveToJsonFile(applicationSettingsFile, applicationSettings);

            logManager?.Debug("Create processing settings");
            string processingSettingsFile = Path.Combine(settingsDirectory, ProcessingSettingsFile);
            // The processing settings come from converting an empty JSON object. A non-null result
            // is an error message, and the method returns it before the processing file is
            // written.
            string? processingResult = new ProcessingSettingsConverterV3_0_0().Convert("{}", out string processingSettings, logManager);
            if (processingResult is not null)
            {
                return processingResult;
            }

            File.WriteAllText(processingSettingsFile, processingSettings);

            // Runs last, so both files are stamped only after both have been written.
            UpdateVersion(settingsDirectory, TargetVersion);
        }
        catch (Exception ex)
        {
            return ex.Message;
        }

        return null;
    }

    public Version? GetVersion(string settingsDirectory)
    {
        return GetApplicationVersion(settingsDirectory);
    }

    /// <summary>
    /// Returns null when the file is missing, when Version is absent or is not a JSON string, or
    /// when anything throws. That includes version text that Version cannot parse, such as "3.x".
    /// </summary>
    public static Version? GetApplicationVersion(string settingsDirectory)
    {
        try
        {
            string versionedConfigFile = Path.Combine(settingsDirectory, ApplicationSettingsFile);
            if (!File.Exists(versionedConfigFile))
            {
                return null;
            }

            var settings = Json.LoadFromJsonFile<Dictionary<string, object>>(versionedConfigFile);
            if (settings.TryGetValue(VersionProperty, out object? versionObject) && versionObject is JsonElement versionElement)
            {
                if (versionElement.ValueKind == JsonValueKind.String)
                {
                    return new Version(versionElement.ToString());
                }
            }
        }
        catch (Exception)
        {
            // ignored
        }

        return null;
    }

    /// <summary>
    /// Writes the same text, for example "3.1.0", into both files. Unlike Convert, this method lets
    /// exceptions reach the caller, so both callers run it inside their own try block.
    /// </summary>
    public static void UpdateVersion(string settingsDirectory, Version version)
    {
        string processingSettingsFile = Path.Combine(settingsDirectory, ProcessingSettingsFile);
        Json.SetProperty(Path.Combine(settingsDirectory, ApplicationSettingsFile), VersionProperty, version.ToString());
        Json.SetProperty(processingSettingsFile, VersionProperty, version.ToString());
    }

    private static ulong GetTotalRam()
    {
        // WMI query for total physical memory. The value of the first returned object is used, and
        // 0 is returned when the query yields no object.
        using var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
        using ManagementObjectCollection results = searcher.Get();
        foreach (ManagementBaseObject result in results)
        {
            return (ulong)result["TotalPhysicalMemory"];
        }

        return 0;
    }

    #endregion
}
