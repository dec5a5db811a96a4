/*
 * Holds the deblur step's settings, which are the list of named profiles and whether to downsample
 * automatically. Clone builds a new instance from these values, and CopyFrom copies them into an
 * existing instance.
 */
using System.Collections.Immutable;
using System.ComponentModel;
using PostProcessingCommon.Models.Settings;
using SoftwareCommon.Utilities;

namespace ICCDeblurStep.Models.Settings;

public class ICCDeblurStepSettings : ProcessingStepSettings
{
    private IImmutableList<ICCDeblurSettingsProfile> _settingsProfiles;
    public required IImmutableList<ICCDeblurSettingsProfile> SettingsProfiles { get => GetProperty(ref _settingsProfiles); set => SetProperty(ref _settingsProfiles, value); }
    
    private bool _autoDownsample = true;
    [DefaultValue(true)]
    public bool AutoDownsample { get => GetProperty(ref _autoDownsample); set => SetProperty(ref _autoDownsample, value); }

    /// <summary>
    /// The profile list is immutable, so the original and the clone can share one reference.
    /// </summary>
    public override object Clone()
    {
        return new ICCDeblurStepSettings
        {
            Enabled = Enabled,
            SettingsProfiles = SettingsProfiles,
            AutoDownsample = AutoDownsample,
            ModifiedVersion = ModifiedVersion,
        };
    }

    public void CopyFrom(ICCDeblurStepSettings other)
    {
        Enabled = other.Enabled;
        SettingsProfiles = other.SettingsProfiles;
        AutoDownsample = other.AutoDownsample;
    }
}
