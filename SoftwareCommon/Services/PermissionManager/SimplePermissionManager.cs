/*
 * Keeps hand-set permissions in a dictionary under the inherited object lock and raises a
 * modification only when a stored value actually changes.
 */
using SoftwareCommon.Models.Core;

namespace SoftwareCommon.Services.PermissionManager;

/// <summary>
/// Permissions set by hand and kept in memory; a permission never set is not granted.
/// </summary>
public class SimplePermissionManager : ModifiableObject, IPermissionManager
{
    #region Fields

    private readonly Dictionary<string, bool> _permissions = [];

    #endregion

    public SimplePermissionManager(bool isService)
    {
        IsService = isService;
    }

    #region IPermissionManager implementation

    /// <inheritdoc/>
    public bool IsService { get; }

    /// <inheritdoc/>
    public bool HasPermission(string permission)
    {
        lock (ObjectLock)
        {
            return _permissions.GetValueOrDefault(permission);
        }
    }

    /// <inheritdoc/>
    public void SetPermission(string permission, bool value)
    {
        lock (ObjectLock)
        {
            // Setting false on a name never set counts as no change, so nothing is stored or
            // reported.
            if (_permissions.GetValueOrDefault(permission) == value)
            {
                return;
            }

            _permissions[permission] = value;
        }

        // Raised after the lock is left, so handlers never run while holding ObjectLock.
        OnModified();
    }

    #endregion
}
