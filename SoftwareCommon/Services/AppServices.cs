using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.PermissionManager;

namespace SoftwareCommon.Services;

/// <summary>
/// The application's services, built once where the program starts and handed to the parts through
/// their constructors.
/// </summary>
public class AppServices
{
    #region Properties

    public required ILogManager LogManager { get; init; }

    public required PathManager PathManager { get; init; }

    public required SettingsManager SettingsManager { get; init; }

    /// <summary>
    /// Shows messages and questions to the user; safe to call from any thread.
    /// </summary>
    public required IPromptService PromptService { get; init; }

    public required MemoryManager.MemoryManager MemoryManager { get; init; }

    public required TaskOrchestrator.TaskOrchestrator TaskOrchestrator { get; init; }

    public required IPermissionManager PermissionManager { get; init; }

    #endregion
}
