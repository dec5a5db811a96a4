using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;
using System.Text.Json.Nodes;

namespace ProcessingController.Services.SettingsConverter
{
    /// <summary>
    /// Upgrades 3.0.0 settings to 3.1.0 by adding the max-projection and optional-data input
    /// sections.
    /// </summary>
    public class ProcessingSettingsConverterV3_1_0 : IUserSettingsConverter
    {
        /// <summary>
        /// Gets target version
        /// </summary>
        public Version TargetVersion { get => new Version(3, 1, 0); }

        /// <summary>
        /// Convert settings from previous version to new version
        /// </summary>
        /// <param name="jsonSettings">settings of previous version</param>
        /// <param name="convertedJsonSettings">converted settings, contains an updated version tag</param>
        /// <param name="logManager">Log Manager</param>
        /// <returns>Error message, or null if conversion is successful</returns>
        public string? Convert(string jsonSettings, out string? convertedJsonSettings, ILogManager? logManager = null)
        {
            // Set before the try so the out parameter is null whenever the error message is
            // returned.
            convertedJsonSettings = null;

            // Add throws if either key is already present, so an input that already has these
            // sections fails instead of being changed.
            try
            {
                // load json in a dynamic object
                JsonObject? settings = Json.LoadFromJsonString<JsonObject>(jsonSettings);

                // convert

                // add the settings for input max projection
                settings.Add("InputMaxProjection", GetInputMaxProjectionSettings());

                // add the settings for input optional data
                settings.Add("InputOptionalData", GetInputOptionalDataSettings());

                // serialize to json text
                convertedJsonSettings = System.Text.Json.JsonSerializer.Serialize(settings);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return null;
        }

        /// <summary>
        /// Both new input sections start disabled, so upgraded files keep their earlier behaviour.
        /// </summary>
        JsonNode GetInputMaxProjectionSettings()
        {
            return JsonValue.Create(new Dictionary<string, object>()
            {
                        { "Enabled", false }
            })!;
        }

        JsonNode GetInputOptionalDataSettings()
        {
            return JsonValue.Create(new Dictionary<string, object>()
            {
                        { "Enabled", false }
            })!;
        }

        public Version? GetVersion(string jsonSettings)
        {
            // The version is stored in the same "Version" string field as in 3.0.0, so reading it
            // is delegated to that converter.
            return new ProcessingSettingsConverterV3_0_0().GetVersion(jsonSettings);
        }
    }
}
