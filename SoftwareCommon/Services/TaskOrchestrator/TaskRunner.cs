using System.Collections.Immutable;
using SoftwareCommon.Models.Tasks;

namespace SoftwareCommon.Services.TaskOrchestrator;

/// <summary>
/// Runs a list of tasks, with their prerequisites, at one priority through the application's task
/// orchestrator, and tells how many are done and the first error. The caller polls
/// <see cref="WaitForCompletion"/> to show progress and to check for cancellation; disposing the
/// runner releases the tasks, which cancels those still running.
/// </summary>
public class TaskRunner : IDisposable
{
    #region Constants

    private const int PollIntervalMs = 50;

    #endregion

    #region Fields

    private static int _instanceCount;

    private readonly string _ownerName;
    private readonly IImmutableList<ITask> _tasks;
    private readonly TaskOrchestrator _orchestrator;
    private readonly TaskPriority _priority;
    private readonly bool[] _isTaskCompleted;
    private bool _isStarted;
    private bool _isReleased;

    #endregion

    public TaskRunner(string name, IImmutableList<ITask> tasks, AppServices services, TaskPriority priority)
    {
        // Runners may share a name, so each owns its tasks under its own.
        _ownerName = $"{name} #{Interlocked.Increment(ref _instanceCount)}";
        _tasks = tasks;
        _orchestrator = services.TaskOrchestrator;
        _priority = priority;
        _isTaskCompleted = new bool[tasks.Count];
    }

    #region Properties

    public int TaskCount => _tasks.Count;

    public int CompletedTaskCount { get; private set; }

    /// <summary>
    /// The error message of the first failed task, or null.
    /// </summary>
    public string? Error { get; private set; }

    #endregion

    #region Methods

    public void Start()
    {
        _orchestrator.AddPendingTasks(_tasks, _ownerName, _priority);
        _isStarted = true;
    }

    /// <summary>
    /// Waits at most <paramref name="timeoutMs"/> for all tasks to be done or one to fail.
    /// Cancellation releases the tasks.
    /// </summary>
    /// <returns>True when the run is over (see <see cref="Error"/>); false while tasks remain or
    /// after cancellation.</returns>
    public bool WaitForCompletion(int timeoutMs, CancellationToken cancellationToken)
    {
        long endTime = Environment.TickCount64 + timeoutMs;
        while (!_isReleased)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                ReleaseTasks();
                return false;
            }

            if (_isStarted && UpdateCompletion())
            {
                ReleaseTasks();
                return true;
            }

            long remainingMs = endTime - Environment.TickCount64;
            if (remainingMs <= 0)
            {
                return false;
            }

            cancellationToken.WaitHandle.WaitOne((int)Math.Min(remainingMs, PollIntervalMs));
        }

        return Error != null || CompletedTaskCount == TaskCount;
    }

    public void Dispose()
    {
        ReleaseTasks();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Counts the done tasks and keeps the first error; returns whether the run is over.
    /// </summary>
    private bool UpdateCompletion()
    {
        for (int i = 0; i < _tasks.Count; i++)
        {
            DetailedTaskResult? result = _isTaskCompleted[i] ? null : _orchestrator.GetTaskResult(_tasks[i].Id);
            if (result == null)
            {
                continue;
            }

            _isTaskCompleted[i] = true;
            CompletedTaskCount++;
            Error ??= result.ErrorMessage;
        }

        return Error != null || CompletedTaskCount == TaskCount;
    }

    private void ReleaseTasks()
    {
        if (!_isStarted || _isReleased)
        {
            return;
        }

        _isReleased = true;
        foreach (ITask task in _tasks)
        {
            _orchestrator.ReleaseTask(task.Id, _ownerName);
        }
    }

    #endregion
}
