using System.Collections.Immutable;
using SoftwareCommon.Models.Core;

namespace SoftwareCommon.Models.Tasks;

/// <summary>
/// One unit of work in a dependency graph, identified by value through <see cref="Id"/>: tasks with
/// equal ids are one task and share one result. The orchestrator runs the
/// <see cref="Prerequisites"/> first, then <see cref="Execute"/> with their results in the same
/// order, inside <c>MemoryManager.EnterTask(Id)</c>. It keeps the result as a
/// <see cref="DetailedTaskResult"/> with the cache behaviour registered for it
/// (<c>MemoryManager.TryGetDataInfo(Id, ...)</c>), lets go of it with <c>ReleaseData(Id, Id)</c> when
/// no owner or dependent needs it any more, and drops it when the memory manager reports it
/// unloaded (<c>DataUnloaded</c>) or the task failed (<c>RemoveData(Id)</c>).
/// </summary>
public interface ITask
{
    BaseUniqueId Id { get; }

    /// <summary>
    /// The tasks whose results <see cref="Execute"/> receives, in this order.
    /// </summary>
    IImmutableList<ITask> Prerequisites { get; }

    /// <summary>
    /// Tasks of one sequence (equal non-null ids) run one at a time in <see cref="SequenceIndex"/>
    /// order, for example planes written one after the other into one file.
    /// </summary>
    BaseUniqueId? SequenceId => null;

    int SequenceIndex => 0;

    /// <summary>
    /// The threads the task uses; 0 means it parallelises itself and gets the whole thread
    /// budget. Execute receives the count granted.
    /// </summary>
    int ThreadCount => 1;

    /// <summary>
    /// The share of the task's progress that its prerequisites account for.
    /// </summary>
    double PrerequisitesProgressRatio => 0.5;

    /// <summary>
    /// False while the task can't run yet even though its prerequisites are done (a file not yet
    /// on disk, another task of its group first); the orchestrator asks again later.
    /// </summary>
    bool CanExecute() => true;

    /// <summary>
    /// Called when the task has ended, or when the orchestrator drops it before it runs, so it can
    /// release the data it reserved (a later run starts afresh).
    /// </summary>
    void OnTaskReset(Services.MemoryManager.MemoryManager memoryManager)
    {
    }

    /// <summary>
    /// Computes the result. A task registers its result's size with
    /// <c>memoryManager.AllocateData(Id, size, behavior)</c> before creating it, and returns
    /// <see cref="TaskResult.Failure"/> when an allocation is cancelled.
    /// </summary>
    TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount,
        Services.MemoryManager.MemoryManager memoryManager, CancellationToken cancellationToken);
}

/// <summary>
/// A task with a typed result; seen as an <see cref="ITask"/>, its result is converted.
/// </summary>
public interface ITask<T> : ITask
{
    new TaskResult<T> Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount,
        Services.MemoryManager.MemoryManager memoryManager, CancellationToken cancellationToken);

    TaskResult ITask.Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount,
        Services.MemoryManager.MemoryManager memoryManager, CancellationToken cancellationToken) =>
        Execute(prerequisitesResults, threadCount, memoryManager, cancellationToken);
}
