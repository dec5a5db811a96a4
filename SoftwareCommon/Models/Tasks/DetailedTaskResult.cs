using SoftwareCommon.Services.MemoryManager.Models;

namespace SoftwareCommon.Models.Tasks;

/// <summary>
/// A task result as the orchestrator keeps it and hands it to dependents and owners: the result,
/// whether the task was cancelled (a cancelled load is retried), the size of its data and the
/// cache behaviour it was registered with.
/// </summary>
public class DetailedTaskResult : TaskResult
{
    public DetailedTaskResult(TaskResult result, CacheBehavior cacheBehavior = CacheBehavior.Default, bool isCancelled = false)
        : base(result.Data, result.ErrorMessage)
    {
        CacheBehavior = cacheBehavior;
        IsCancelled = isCancelled;
    }

    public bool IsCancelled { get; }
    public CacheBehavior CacheBehavior { get; }

    /// <summary>
    /// The byte size of the data when it is an array, else 0.
    /// </summary>
    public int DataSize => Data is Array array ? Buffer.ByteLength(array) : 0;
}
