/*
 * Holds the cropping step's settings: the inherited enabled flag plus an immutable map from
 * (settings profile, position) to crop settings, serialized through a custom converter. Clone and
 * CopyFrom share the map reference instead of copying entries, which works because the dictionary
 * cannot be changed in place.
 */
using CropStep.Utilities;
using PostProcessingCommon.Models.Settings;
using System.Text.Json.Serialization;
using System.Collections.Immutable;

namespace CropStep.Models.Settings
{
    /// <summary>
    /// Contains all settings of the cropping step.
    /// </summary>
    public class CropStepSettings : ProcessingStepSettings
    {
        [JsonInclude]
        [JsonConverter(typeof(PositionsConverter))]
        public required IImmutableDictionary<(string settingsProfile, string position), PositionCropSettings> Positions
        {
            get => GetProperty(ref _positions);
            set => SetProperty(ref _positions, value);
        }

        public override object Clone()
        {
            return new CropStepSettings()
            {
                Enabled = Enabled,
                Positions = Positions,
                ModifiedVersion = ModifiedVersion
            };
        }

        /// <summary>
        /// Copies Enabled and Positions only; unlike Clone, ModifiedVersion is not carried over.
        /// </summary>
        public void CopyFrom(CropStepSettings other)
        {
            Enabled = other.Enabled;
            Positions = other.Positions;
        }

        private IImmutableDictionary<(string, string), PositionCropSettings> _positions = ImmutableDictionary<(string, string), PositionCropSettings>.Empty;
    }
}
