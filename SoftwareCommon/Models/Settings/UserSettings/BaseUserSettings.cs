using SoftwareCommon.Models.Core;

namespace SoftwareCommon.Models.Settings.UserSettings;

/// <summary>
/// The root of a settings file that is saved and loaded as JSON (with its version converted on
/// load); the settings it owns report their changes to it.
/// </summary>
public abstract class BaseUserSettings : ModifiableObject, ICloneable
{
    public abstract object Clone();
}
