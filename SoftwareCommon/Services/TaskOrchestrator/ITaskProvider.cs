using System.Collections.Immutable;
using SoftwareCommon.Models.Tasks;

namespace SoftwareCommon.Services.TaskOrchestrator;

/// <summary>
/// Gives the tasks of a job (writing, alignment...), to be run through a <see cref="TaskRunner"/>.
/// </summary>
public interface ITaskProvider
{
    /// <summary>
    /// The tasks to run; their prerequisites run with them.
    /// </summary>
    IImmutableList<ITask> Tasks { get; }
}
