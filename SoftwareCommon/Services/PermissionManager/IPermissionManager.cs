namespace SoftwareCommon.Services.PermissionManager;

/// <summary>
/// Tells which features the user may use, by permission name (for example "Deblur").
/// </summary>
public interface IPermissionManager
{
    /// <summary>
    /// Whether the program runs under a service user.
    /// </summary>
    bool IsService { get; }

    bool HasPermission(string permission);

    void SetPermission(string permission, bool value);
}
