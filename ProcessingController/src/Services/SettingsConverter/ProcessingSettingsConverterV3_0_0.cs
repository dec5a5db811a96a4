/*
 * Upgrades a stored processing settings JSON document to version 3.0.0. It parses the text into a
 * JsonObject, appends eight new top-level sections and serializes the result back to text. Each
 * section comes from a private helper with fixed default values, and the helpers share no state,
 * so their call order only sets the key order in the output. Convert reports failure by returning
 * the exception message instead of throwing. GetVersion reads the document's "Version" string and
 * returns null when that property is missing, is not a string or cannot be parsed.
 */
using CropStep.Models.Settings;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Utilities;
using System.Collections.Immutable;
using System.Text.Json.Nodes;

namespace ProcessingController.Services.SettingsConverter
{
    /// <summary>
    /// Holds no fields, so an instance can be created per call, as the 3.1.0 converter does when it
    /// delegates GetVersion.
    /// </summary>
    public class ProcessingSettingsConverterV3_0_0 : IUserSettingsConverter
    {
        #region IUserSettingsConverter implementations

        /// <summary>
        /// A new Version is created on each read, so compare it by value.
        /// </summary>
        public Version TargetVersion { get => new Version(3, 0, 0); }

        public string? Convert(string jsonSettings, out string? convertedJsonSettings, ILogManager? logManager = null)
        {
            // Set before the try so that every failure path, including a parse error, leaves the
            // out value null.
            convertedJsonSettings = null;

            // JsonObject.Add throws when a key already exists, so a document that already contains
            // any of these sections fails and returns that message. A null result from the loader
            // also ends in the catch.
            try
            {
                // load json in a dynamic object
                JsonObject? settings = Json.LoadFromJsonString<JsonObject>(jsonSettings);

                // convert

                // add the input settings
                settings.Add("Input", GetInputSettings());

                // add the shading correction settings
                settings.Add("ShadingCorrection", GetShadingCorrectionSettings());

                // add the alignment settings
                settings.Add("Alignment", GetAlignmentSettings());

                // add the fusion settings (default image source to the first output alignment, for previous version backward compatibility)
                settings.Add("Fusion", GetFusionSettings());

                // add the ICCDeblur settings
                settings.Add("ICCDeblur", GetICCDeblurSettings());

                // add the crop settings
                settings.Add("Crop", GetCropSettings());

                // add the Downsample settings
                settings.Add("Downsample", GetDownsampleSettings());

                // add the Output settings
                settings.Add("Output", GetOutputSettings());

                // serialize to json text
                convertedJsonSettings = System.Text.Json.JsonSerializer.Serialize(settings);
            }
            catch (Exception ex)
            {
                // Only the message text reaches the caller; the logManager argument is not used
                // anywhere in this method.
                return ex.Message;
            }

            // Null means success; convertedJsonSettings then holds the original keys followed by
            // the eight added sections.
            return null;
        }

        /// <summary>
        /// JsonValue.Create wraps the dictionary as a value; its entries are written as a nested
        /// object, and the empty list as [], only when Convert serializes the parent.
        /// </summary>
        JsonNode GetInputSettings()
        {
            return JsonValue.Create(new Dictionary<string, object>()
            {
                { "Enabled", true },
                { "SettingsProfiles", new List<object>() }
            })!;
        }

        JsonNode GetShadingCorrectionSettings()
        {
            return JsonValue.Create(new Dictionary<string, object>()
            {
                { "Enabled", true },
                { "FactorsFromMetadata", true }
            })!;
        }

        /// <summary>
        /// Nested dictionaries become nested objects: views are downsampled by 2 in XY and tiles by
        /// 4, while Z stays at 1 for both.
        /// </summary>
        JsonNode GetAlignmentSettings()
        {
            return JsonValue.Create(new Dictionary<string, object>()
            {
                { "Enabled", true },
                { "AlignmentName", "Alignment" },
                { "SettingsProfiles", new List<object>() },
                {
                    "ViewAlignment" , new Dictionary<string, object>()
                    {
                        { "DownsamplingFactorXY", 2},
                        { "DownsamplingFactorZ", 1},
                        { "SharpnessMaxFeatureSize", 100}
                    }
                },
                {
                    "TileAlignment", new Dictionary<string, object>()
                    {
                        { "DownsamplingFactorXY", 4},
                        { "DownsamplingFactorZ", 1}
                    }
                },
                {
                    "GlobalOptimization", new Dictionary<string, object>()
                    {
                        { "MinViewCorrelation", 0.3},
                        { "MinTileCorrelation", 0.7}
                    }
                }
            })!;
        }

        /// <summary>
        /// SourceAlignment uses the same "Alignment" text as AlignmentName in GetAlignmentSettings,
        /// which ties fusion to that alignment entry.
        /// </summary>
        JsonNode GetFusionSettings()
        {
            return JsonValue.Create(new Dictionary<string, object>()
                    {
                        { "Enabled", true },
                        { "SourceAlignment", "Alignment" },
                        { "BlendingDiameterXY", 10 },
                        { "BlendingDiameterZ", 0 },
                        { "InterpolateXY", false },
                        { "InterpolateZ", false }
                    })!;
        }

        JsonNode GetICCDeblurSettings()
        {
            return JsonValue.Create(new Dictionary<string, object>()
            {
                { "Enabled", true },
                { "SettingsProfiles", new List<object>() }
            })!;
        }

        /// <summary>
        /// SerializeToNode converts eagerly here, unlike the JsonValue.Create wrapping in the other
        /// helpers, so the empty immutable Positions map keyed by string pairs is turned into nodes
        /// when this method runs.
        /// </summary>
        JsonNode GetCropSettings()
        {
            return System.Text.Json.JsonSerializer.SerializeToNode(
                new Dictionary<string, object>()
                {
                    { "Enabled", false },
                    { "Positions", ImmutableDictionary<(string, string), PositionCropSettings>.Empty }
                })!;
        }

        /// <summary>
        /// A factor of 1 on both axes together with Enabled false leaves the resolution unchanged.
        /// </summary>
        JsonNode GetDownsampleSettings()
        {
            return JsonValue.Create(new Dictionary<string, object>()
            {
                { "Enabled", false },
                { "DownsamplingFactorXY", 1 },
                { "DownsamplingFactorZ", 1 }
            })!;
        }

        JsonNode GetOutputSettings()
        {
            return JsonValue.Create(new Dictionary<string, object>()
                    {
                        { "Enabled", true },
                        { "Path", @"C:\Temp" },
                        { "ExperimentSuffix", "_processed" },
                        { "Format", "OMETiffStack" },
                        { "Compression", "None" }
                    })!;
        }

        /// <summary>
        /// Also called by the 3.1.0 converter, so a change here affects both versions.
        /// </summary>
        public Version? GetVersion(string jsonSettings)
        {
            try
            {
                Dictionary<string, object>? settings = Json.LoadFromJsonString<Dictionary<string, object>>(jsonSettings);

                // Deserializing into Dictionary<string, object> leaves each value as a
                // JsonElement, hence the type check. A null settings result throws at TryGetValue
                // and is caught, which yields null.
                if (settings!.TryGetValue("Version", out object? value) && value is System.Text.Json.JsonElement)
                {
                    System.Text.Json.JsonElement el = (System.Text.Json.JsonElement)value;
                    // Only string values count, so a numeric Version such as 3 gives null.
                    if (el.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        // The Version parser needs two to four parts: "3.0.0" gives 3.0.0, but "3"
                        // throws and the catch returns null.
                        return new Version(el.ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
        #endregion IUserSettingsConverter implementations
    }
}
