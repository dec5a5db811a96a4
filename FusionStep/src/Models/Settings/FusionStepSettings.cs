/*
 * Holds the fusion step's settings, each kept in a private backing field that is read and written
 * only through the base class's GetProperty and SetProperty. Clone builds a fresh instance
 * carrying the current values and ModifiedVersion. CopyFrom overwrites this instance in place
 * instead.
 */
using System.ComponentModel;
using PostProcessingCommon.Models.Settings;

namespace FusionStep.Models.Settings;

public class FusionStepSettings : ProcessingStepSettings
{
    /// <summary>
    /// Callers using new must still set all four required properties in an object initializer, as
    /// Clone does.
    /// </summary>
    public FusionStepSettings() {}
    private string? _sourceAlignment;
    /// <summary>
    /// The attribute only advertises null as the default to code that reads it; the field starts
    /// null anyway.
    /// </summary>
    [DefaultValue(null)]
    public string? SourceAlignment
    {
        get => GetProperty(ref _sourceAlignment);
        set => SetProperty(ref _sourceAlignment, value);
    }
    
    private int _blendingDiameterXY;
    public required int BlendingDiameterXY
    {
        get => GetProperty(ref _blendingDiameterXY);
        set => SetProperty(ref _blendingDiameterXY, value);
    }
    
    private int _blendingDiameterZ;
    public required int BlendingDiameterZ
    {
        get => GetProperty(ref _blendingDiameterZ);
        set => SetProperty(ref _blendingDiameterZ, value);
        
    }
    
    private bool _interpolateXY;
    public required bool InterpolateXY
    {
        get => GetProperty(ref _interpolateXY);
        set => SetProperty(ref _interpolateXY, value);
    }
    
    private bool _interpolateZ;
    public required bool InterpolateZ
    {
        get => GetProperty(ref _interpolateZ);
        set => SetProperty(ref _interpolateZ, value);
    }
    
    public override object Clone() => new FusionStepSettings
    {
        Enabled = Enabled,
        SourceAlignment = SourceAlignment,
        BlendingDiameterXY = BlendingDiameterXY,
        BlendingDiameterZ = BlendingDiameterZ,
        InterpolateXY = InterpolateXY,
        InterpolateZ = InterpolateZ,
        ModifiedVersion = ModifiedVersion
    };

    /// <summary>
    /// Unlike Clone, this leaves this instance's ModifiedVersion as it was.
    /// </summary>
    public void CopyFrom(FusionStepSettings other)
    {
        Enabled = other.Enabled;
        SourceAlignment = other.SourceAlignment;
        BlendingDiameterXY = other.BlendingDiameterXY;
        BlendingDiameterZ = other.BlendingDiameterZ;
        InterpolateXY = other.InterpolateXY;
        InterpolateZ = other.InterpolateZ;
    }
}
