namespace SoftwareCommon.Models.Tasks;

/// <summary>
/// The order in which the orchestrator runs pending tasks: higher first.
/// </summary>
public enum TaskPriority
{
    Background,
    Low,
    High,
}
