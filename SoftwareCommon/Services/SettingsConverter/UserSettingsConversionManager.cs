using System.Collections.Immutable;
using System.Text.Json.Nodes;
using SoftwareCommon.Services.LogManager;

namespace SoftwareCommon.Services.SettingsConverter;

/// <summary>
/// Brings a user settings file up to the current format by running, in version order, every
/// converter whose target version is newer than the version written in the file. A file without a
/// version goes through all of them.
/// </summary>
public class UserSettingsConversionManager
{
    #region Constants

    private const string VersionProperty = "Version";

    #endregion

    #region Fields

    private readonly ImmutableList<IUserSettingsConverter> _converters;

    #endregion

    public UserSettingsConversionManager(ImmutableList<IUserSettingsConverter> converters)
    {
        _converters = converters.Sort((a, b) => a.TargetVersion.CompareTo(b.TargetVersion));
    }

    #region Methods

    public bool NeedConversion(string filePath)
    {
        return GetPendingConverters(File.ReadAllText(filePath)).Any();
    }

    /// <summary>
    /// Reads the file and converts its text; the file itself is left as it is. After each converter
    /// the document's version is set to that converter's target version.
    /// </summary>
    /// <returns>Null with the converted (or unchanged) JSON text, otherwise the error message.</returns>
    public string? Convert(string filePath, out string jsonString, ILogManager? logManager)
    {
        jsonString = string.Empty;
        try
        {
            string json = File.ReadAllText(filePath);
            foreach (IUserSettingsConverter converter in GetPendingConverters(json))
            {
                logManager?.Debug($"Converting the settings of {filePath} to version {converter.TargetVersion}.");
                string? error = converter.Convert(json, out string? convertedJson, logManager);
                if (error != null)
                {
                    return error;
                }

                JsonNode document = JsonNode.Parse(convertedJson!)!;
                document[VersionProperty] = converter.TargetVersion.ToString();
                json = document.ToJsonString();
            }

            jsonString = json;
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// The newest converter reads the version, since it knows every earlier format.
    /// </summary>
    private IEnumerable<IUserSettingsConverter> GetPendingConverters(string json)
    {
        if (_converters.IsEmpty)
        {
            return [];
        }

        Version? version = _converters[^1].GetVersion(json);
        return _converters.Where(converter => version == null || converter.TargetVersion > version);
    }

    #endregion
}
