/*
 * Settings for the input optional-data step: three opt-in flags for pyramids, histograms and TIFF
 * offsets, each read and written through the base class's GetProperty and SetProperty helpers.
 * Clone builds a new instance that includes ModifiedVersion. CopyFrom overwrites this instance's
 * Enabled value and flags in place and does not assign ModifiedVersion.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using PostProcessingCommon.Models.Settings;

namespace ProcessingController.Models.Settings;

public class InputOptionalDataStepSettings : ProcessingStepSettings
{
    private bool _pyramids;
    private bool _histograms;
    private bool _tiffOffsets;

    /// <summary>
    /// DefaultValue(false) only records the default. The backing field already starts as false, as
    /// do the fields for the other two flags.
    /// </summary>
    [DefaultValue(false)]
    public bool Pyramids
    {
        get => GetProperty(ref _pyramids);
        set => SetProperty(ref _pyramids, value);
    }

    [DefaultValue(false)]
    public bool Histograms
    {
        get => GetProperty(ref _histograms);
        set => SetProperty(ref _histograms, value);
    }

    [DefaultValue(false)]
    public bool TiffOffsets
    {
        get => GetProperty(ref _tiffOffsets);
        set => SetProperty(ref _tiffOffsets, value);
    }

    public override object Clone()
    {
        return new InputOptionalDataStepSettings
        {
            Enabled = Enabled,
            Pyramids = Pyramids,
            Histograms = Histograms,
            TiffOffsets = TiffOffsets,
            ModifiedVersion = ModifiedVersion
        };
    }

    public void CopyFrom(InputOptionalDataStepSettings other)
    {
        Enabled = other.Enabled;
        Pyramids = other.Pyramids;
        Histograms = other.Histograms;
        TiffOffsets = other.TiffOffsets;
    }
}
