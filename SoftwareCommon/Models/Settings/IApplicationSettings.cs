namespace SoftwareCommon.Models.Settings;

/// <summary>
/// The application-wide settings: the running version and the memory manager's size limit.
/// </summary>
public interface IApplicationSettings
{
    string Version { get; }

    /// <summary>
    /// The memory manager's size limit, in bytes.
    /// </summary>
    long MaxCacheSize { get; init; }
}
