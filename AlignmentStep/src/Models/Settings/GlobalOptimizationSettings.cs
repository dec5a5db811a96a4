/*
 * Holds the two minimum correlation thresholds for global optimization, one for views and one for
 * tiles. Both are required at initialization and are read and written through the base GetProperty
 * and SetProperty.
 */
using SoftwareCommon.Models.Core;
using System.Text.Json.Serialization;

namespace AlignmentStep.Models.Settings;

public class GlobalOptimizationSettings : ModifiableObject, ICloneable
{
    private double _minViewCorrelation;
    private double _minTileCorrelation;

    public required double MinViewCorrelation
    {
        get => GetProperty(ref _minViewCorrelation);

        set => SetProperty(ref _minViewCorrelation, value);
    }
        
    public required double MinTileCorrelation
    {
        get => GetProperty(ref _minTileCorrelation);
        
        set => SetProperty(ref _minTileCorrelation, value);
    }
    
    /// <summary>
    /// Copies both thresholds and ModifiedVersion into a new instance.
    /// </summary>
    public object Clone()
    {
        return new GlobalOptimizationSettings
        {
            MinViewCorrelation = MinViewCorrelation,
            MinTileCorrelation = MinTileCorrelation,
            ModifiedVersion = ModifiedVersion
        };
    }
    
    /// <summary>
    /// Copies only the two thresholds through their setters; ModifiedVersion is not taken from
    /// other.
    /// </summary>
    public void CopyFrom(GlobalOptimizationSettings other)
    {
        MinViewCorrelation = other.MinViewCorrelation;
        MinTileCorrelation = other.MinTileCorrelation;
    }
}
