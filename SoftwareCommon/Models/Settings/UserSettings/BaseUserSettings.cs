using SoftwareCommon.Models.Core;

namespace SoftwareCommon.Models.Settings.UserSettings;

/// <summary>
/// The root of a settings file that is saved and loaded as JSON (with its version converted on
/// load); the settings it owns report their changes to it.
/// </summary>
public abstract class BaseUserSettings : ModifiableObject, ICloneable
{
    /// <summary>
    /// The format version the settings were read with ("Version" in the file, stamped by the
    /// converters); saved back with them, so that a saved file is not converted again on load.
    /// </summary>
    public string? Version { get; set; }

    public abstract object Clone();
}
