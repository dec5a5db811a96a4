using SoftwareCommon.Models.Core;

namespace PostProcessingCommon.Models.Settings;

/// <summary>
/// Represents the settings for a processing step.
/// </summary>
public abstract class ProcessingStepSettings : ModifiableObject, ICloneable
{
    private bool _isEnabled;

    /// <summary>
    /// Creates a clone of the current object.
    /// </summary>
    /// <returns>A cloned object.</returns>
    public abstract object Clone();

    /// <summary>
    /// Gets a value indicating whether the settings are enabled.
    /// When false, the step is not required to be executed.
    /// </summary>
    public required bool Enabled
    {
        get => GetProperty(ref _isEnabled);
        set => SetProperty(ref _isEnabled, value);
    }
}
