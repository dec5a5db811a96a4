/*
 * Holds one downsampling factor shared by X and Y and one for Z, with every read and write going
 * through the base class's GetProperty and SetProperty. Clone builds a new instance carrying the
 * same values, while CopyFrom overwrites this one from another.
 */
using PostProcessingCommon.Models.Settings;

namespace DownsampleStep.Models.Settings;

public class DownsampleStepSettings : ProcessingStepSettings
{
    /// <summary>
    /// One factor for both X and Y; 1 leaves the axis unchanged.
    /// </summary>
    private int _downsamplingFactorXY;
    public required int DownsamplingFactorXY
    {
        get => GetProperty(ref _downsamplingFactorXY);
        set => SetProperty(ref _downsamplingFactorXY, value);
    }

    /// <summary>
    /// One factor for Z; each output plane averages this many source planes.
    /// </summary>
    private int _downsamplingFactorZ;
    public required int DownsamplingFactorZ
    {
        get => GetProperty(ref _downsamplingFactorZ);
        set => SetProperty(ref _downsamplingFactorZ, value);
    }

    public override object Clone() => new DownsampleStepSettings
    {
        Enabled = Enabled,
        DownsamplingFactorXY = DownsamplingFactorXY,
        DownsamplingFactorZ = DownsamplingFactorZ,
        ModifiedVersion = ModifiedVersion
    };

    /// <summary>
    /// Copies the same values as Clone except ModifiedVersion.
    /// </summary>
    public void CopyFrom(DownsampleStepSettings other)
    {
        Enabled = other.Enabled;
        DownsamplingFactorXY = other.DownsamplingFactorXY;
        DownsamplingFactorZ = other.DownsamplingFactorZ;
    }
}
