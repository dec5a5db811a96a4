/*
 * Holds the view alignment parameters: the downsampling factors in XY and in Z, a correlation
 * interpolation flag, and a maximum feature size for sharpness. It has the same properties as the
 * tile settings, plus SharpnessMaxFeatureSize. Clone and CopyFrom both list every property by
 * hand, so a new property has to be added to both.
 */
using System.ComponentModel;
using SoftwareCommon.Models.Core;
using System.Text.Json.Serialization;

namespace AlignmentStep.Models.Settings;

public class ViewAlignmentSettings : ModifiableObject, ICloneable
{
    private int _downsamplingFactorXY;
    private int _downsamplingFactorZ;
    private bool _interpolateCorrelation;
    private int _sharpnessMaxFeatureSize;

    public required int DownsamplingFactorXY
    {
        get => GetProperty(ref _downsamplingFactorXY);
        
        set => SetProperty(ref _downsamplingFactorXY, value);
    }
    
    public required int DownsamplingFactorZ
    {
        get => GetProperty(ref _downsamplingFactorZ);
        
        set => SetProperty(ref _downsamplingFactorZ, value);
    }

    /// <summary>
    /// This property is not required, so an initializer may omit it and it then stays false.
    /// </summary>
    [DefaultValue(false)]
    public bool InterpolateCorrelation
    {
        get => GetProperty(ref _interpolateCorrelation);
       set => SetProperty(ref _interpolateCorrelation, value);
    }
    
    public required int SharpnessMaxFeatureSize
    {
        get => GetProperty(ref _sharpnessMaxFeatureSize);
        
        set => SetProperty(ref _sharpnessMaxFeatureSize, value);
    }
    
    /// <summary>
    /// ModifiedVersion is copied as well, so the clone carries the same version value.
    /// </summary>
    public object Clone()
    {
        return new ViewAlignmentSettings
        {
            DownsamplingFactorXY = DownsamplingFactorXY,
            DownsamplingFactorZ = DownsamplingFactorZ,
            InterpolateCorrelation = InterpolateCorrelation,
            SharpnessMaxFeatureSize = SharpnessMaxFeatureSize,
            ModifiedVersion = ModifiedVersion
        };
    }
    
    /// <summary>
    /// Updates each of the four properties through its setter and leaves ModifiedVersion as it is.
    /// </summary>
    public void CopyFrom(ViewAlignmentSettings other)
    {
        DownsamplingFactorXY = other.DownsamplingFactorXY;
        DownsamplingFactorZ = other.DownsamplingFactorZ;
        InterpolateCorrelation = other.InterpolateCorrelation;
        SharpnessMaxFeatureSize = other.SharpnessMaxFeatureSize;
    }
}
