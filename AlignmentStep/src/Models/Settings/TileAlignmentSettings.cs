/*
 * Holds the tile alignment parameters: the downsampling factors in XY and in Z, and whether
 * correlation is interpolated. Both factors are required at initialization. InterpolateCorrelation
 * is optional and keeps the field's false when omitted.
 */
using System.ComponentModel;
using SoftwareCommon.Models.Core;
using System.Text.Json.Serialization;

namespace AlignmentStep.Models.Settings;

public class TileAlignmentSettings : ModifiableObject, ICloneable
{
    private int _downsamplingFactorXY;
    private int _downsamplingFactorZ;
    private bool _interpolateCorrelation;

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
    /// DefaultValue only declares false as the default; the bool field's own default is what an
    /// initializer that omits this property actually leaves.
    /// </summary>
    [DefaultValue(false)]
    public bool InterpolateCorrelation
    {
        get => GetProperty(ref _interpolateCorrelation);
       set => SetProperty(ref _interpolateCorrelation, value);
    }
    
    /// <summary>
    /// Builds a new instance with the same three values and the same ModifiedVersion.
    /// </summary>
    public object Clone()
    {
        return new TileAlignmentSettings
        {
            DownsamplingFactorXY = DownsamplingFactorXY,
            DownsamplingFactorZ = DownsamplingFactorZ,
            InterpolateCorrelation = InterpolateCorrelation,
            ModifiedVersion = ModifiedVersion
        };
    }
    
    /// <summary>
    /// Copies the three values through their setters; ModifiedVersion is not taken from other.
    /// </summary>
    public void CopyFrom(TileAlignmentSettings other)
    {
        DownsamplingFactorXY = other.DownsamplingFactorXY;
        DownsamplingFactorZ = other.DownsamplingFactorZ;
        InterpolateCorrelation = other.InterpolateCorrelation;
    }
}
