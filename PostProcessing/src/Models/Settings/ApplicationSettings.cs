/*
 * Application settings that report the entry assembly's version as text and carry a required cache
 * size limit.
 */
using System.Reflection;
using SoftwareCommon.Models.Settings;

namespace PostProcessing.Models.Settings;

public class ApplicationSettings : IApplicationSettings
{
    #region Properties

    public string Version => Assembly.GetEntryAssembly()!.GetName().Version!.ToString();
    public required long MaxCacheSize { get; init; }

    #endregion
}
