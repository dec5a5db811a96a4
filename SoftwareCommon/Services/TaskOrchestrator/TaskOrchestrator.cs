using System.Collections.Concurrent;
using System.Collections.Immutable;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.LogManager;

namespace SoftwareCommon.Services.TaskOrchestrator;

/// <summary>
/// The application's scheduler. Owners (a view, a task runner) add the tasks they want under their
/// name, poll <see cref="GetTaskResult"/> and release the tasks when they are done with them.
/// <para>
/// Tasks are one task per <see cref="ITask.Id"/>: a task added again, by any owner or as a
/// prerequisite, joins the one already there and shares its result. Worker threads run the ready
/// tasks (prerequisites done, <see cref="ITask.CanExecute"/>, first of their sequence, threads
/// free) by priority, then in the order they were added. A failed prerequisite fails its
/// dependents with its message. A task that nothing needs any more is dropped, and cancelled if it
/// is running (and run again if it is added again before it ends).
/// </para>
/// <para>
/// Results: a task registers its result data in the <see cref="MemoryManager"/> under its id. The
/// result is held while the task is needed; after that the memory manager keeps the data cached
/// (by its <see cref="Services.MemoryManager.Models.CacheBehavior"/>), and a task added again while
/// it is cached gets it without running.
/// </para>
/// </summary>
public class TaskOrchestrator : IDisposable
{
    #region Types

    private enum NodeState
    {
        Pending,
        Running,
        Done,
    }

    private sealed class Node(ITask task, TaskPriority priority, long order)
    {
        public readonly ITask Task = task;
        public readonly long Order = order;
        public readonly List<Node> Prerequisites = [];
        public readonly List<Node> Dependents = [];
        public readonly List<string> Owners = [];
        public CancellationTokenSource Cancellation = new();
        public TaskPriority Priority = priority;
        public NodeState State;
        public int PendingPrerequisiteCount;
        public int ThreadCount;
        public DetailedTaskResult? Result;

        public BaseUniqueId Id => Task.Id;

        public bool IsNeeded => Owners.Count > 0 || Dependents.Count > 0;
    }

    /// <summary>
    /// The tasks of one sequence that are not done, by sequence index, and whether one runs.
    /// </summary>
    private sealed class Sequence
    {
        public readonly List<Node> Nodes = [];
        public bool IsRunning;
    }

    #endregion

    #region Constants

    /// <summary>
    /// How often idle workers ask the ready tasks again, since CanExecute can turn true without
    /// notice (a file written by another program).
    /// </summary>
    private const int PollIntervalMs = 50;

    #endregion

    #region Fields

    private readonly object _lock = new();
    private readonly MemoryManager.MemoryManager _memoryManager;
    private readonly ILogManager? _logManager;
    private readonly int _threadCount;
    private readonly Dictionary<BaseUniqueId, Node> _nodes = [];
    private readonly List<Node> _readyNodes = [];
    private readonly Dictionary<BaseUniqueId, Sequence> _sequences = [];
    /// <summary>
    /// Outside the lock: the memory manager reports unloads from task threads, which may hold a
    /// lock that a task's CanExecute takes under ours.
    /// </summary>
    private readonly ConcurrentDictionary<BaseUniqueId, DetailedTaskResult> _cachedResults = new();
    private int _usedThreadCount;
    private long _nextOrder;
    private bool _isDisposed;

    #endregion

    /// <param name="threadCount">The number of worker threads and the threads budget shared by the
    /// running tasks; 0 takes the processor count.</param>
    public TaskOrchestrator(MemoryManager.MemoryManager memoryManager, ILogManager? logManager = null, int threadCount = 0)
    {
        _memoryManager = memoryManager;
        _logManager = logManager;
        _threadCount = threadCount > 0 ? threadCount : Environment.ProcessorCount;
        _memoryManager.DataUnloaded += OnDataUnloaded;
        for (int i = 0; i < _threadCount; i++)
        {
            new Thread(RunWorker) { IsBackground = true, Name = $"Task orchestrator worker {i + 1}" }.Start();
        }
    }

    #region Methods

    /// <summary>
    /// Adds the task and its prerequisites for <paramref name="ownerName"/>, which releases it with
    /// <see cref="ReleaseTask"/> (once per call). A higher priority raises that of the task and its
    /// prerequisites.
    /// </summary>
    public void AddPendingTask(ITask task, string ownerName, TaskPriority priority)
    {
        AddPendingTasks([task], ownerName, priority);
    }

    /// <summary>
    /// Adds the tasks at once, so that a task shared by several of them can't run and be dropped
    /// before the last of them is added.
    /// </summary>
    internal void AddPendingTasks(IEnumerable<ITask> tasks, string ownerName, TaskPriority priority)
    {
        lock (_lock)
        {
            foreach (ITask task in tasks)
            {
                AddNode(task, priority).Owners.Add(ownerName);
            }

            Monitor.PulseAll(_lock);
        }
    }

    /// <summary>
    /// The result of a task added and not yet released, or null while it is not done.
    /// </summary>
    public DetailedTaskResult? GetTaskResult(BaseUniqueId id)
    {
        lock (_lock)
        {
            return _nodes.GetValueOrDefault(id)?.Result;
        }
    }

    public void ReleaseTask(BaseUniqueId id, string ownerName)
    {
        lock (_lock)
        {
            if (_nodes.TryGetValue(id, out Node? node) && node.Owners.Remove(ownerName))
            {
                Release(node);
            }
        }
    }

    /// <summary>
    /// Stops the workers once their current tasks end, and cancels the running tasks.
    /// </summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _isDisposed = true;
            foreach (Node node in _nodes.Values.Where(node => node.State == NodeState.Running))
            {
                node.Cancellation.Cancel();
            }

            Monitor.PulseAll(_lock);
        }

        _memoryManager.DataUnloaded -= OnDataUnloaded;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Called under the lock.
    /// </summary>
    private Node AddNode(ITask task, TaskPriority priority)
    {
        if (_nodes.TryGetValue(task.Id, out Node? node))
        {
            RaisePriority(node, priority);
            return node;
        }

        node = new Node(task, priority, _nextOrder++);
        _nodes[task.Id] = node;
        if (_cachedResults.TryRemove(task.Id, out DetailedTaskResult? cachedResult) && _memoryManager.ReserveData(task.Id, task.Id))
        {
            node.State = NodeState.Done;
            node.Result = cachedResult;
            return node;
        }

        foreach (ITask prerequisiteTask in task.Prerequisites)
        {
            Node prerequisite = AddNode(prerequisiteTask, priority);
            node.Prerequisites.Add(prerequisite);
            prerequisite.Dependents.Add(node);
            if (prerequisite.State != NodeState.Done)
            {
                node.PendingPrerequisiteCount++;
            }
        }

        if (task.SequenceId is { } sequenceId)
        {
            if (!_sequences.TryGetValue(sequenceId, out Sequence? sequence))
            {
                _sequences[sequenceId] = sequence = new Sequence();
            }

            int index = sequence.Nodes.FindLastIndex(other => other.Task.SequenceIndex <= task.SequenceIndex) + 1;
            sequence.Nodes.Insert(index, node);
        }

        DetailedTaskResult? failedPrerequisite = node.Prerequisites.Select(p => p.Result).FirstOrDefault(r => r is { IsSuccessful: false });
        if (failedPrerequisite != null)
        {
            // Fails without running; it stays until the caller links it to its owner or dependent.
            node.State = NodeState.Done;
            node.Result = new DetailedTaskResult(TaskResult.Failure(failedPrerequisite.ErrorMessage!), isCancelled: failedPrerequisite.IsCancelled);
            LeaveSequence(node);
            ReleasePrerequisites(node);
        }
        else if (node.PendingPrerequisiteCount == 0)
        {
            _readyNodes.Add(node);
        }

        return node;
    }

    private static void RaisePriority(Node node, TaskPriority priority)
    {
        if (node.Priority >= priority || node.State == NodeState.Done)
        {
            return;
        }

        node.Priority = priority;
        foreach (Node prerequisite in node.Prerequisites)
        {
            RaisePriority(prerequisite, priority);
        }
    }

    private void RunWorker()
    {
        while (true)
        {
            Node? node;
            lock (_lock)
            {
                while ((node = StartNextNode()) == null)
                {
                    if (_isDisposed)
                    {
                        return;
                    }

                    Monitor.Wait(_lock, PollIntervalMs);
                }
            }

            Execute(node);
        }
    }

    /// <summary>
    /// Called under the lock: takes the ready task of highest priority (then the earliest added)
    /// that can start now, and marks it running.
    /// </summary>
    private Node? StartNextNode()
    {
        if (_isDisposed)
        {
            return null;
        }

        Node? best = null;
        foreach (Node node in _readyNodes)
        {
            if (best != null && (node.Priority < best.Priority || (node.Priority == best.Priority && node.Order > best.Order)))
            {
                continue;
            }

            if (CanStart(node))
            {
                best = node;
            }
        }

        if (best == null)
        {
            return null;
        }

        _readyNodes.Remove(best);
        best.State = NodeState.Running;
        best.ThreadCount = GetThreadCount(best.Task);
        _usedThreadCount += best.ThreadCount;
        if (best.Task.SequenceId is { } sequenceId)
        {
            _sequences[sequenceId].IsRunning = true;
        }

        return best;
    }

    private bool CanStart(Node node)
    {
        if (node.Task.SequenceId is { } sequenceId)
        {
            Sequence sequence = _sequences[sequenceId];
            if (sequence.IsRunning || sequence.Nodes[0] != node)
            {
                return false;
            }
        }

        if (_usedThreadCount > 0 && _usedThreadCount + GetThreadCount(node.Task) > _threadCount)
        {
            return false;
        }

        try
        {
            return node.Task.CanExecute();
        }
        catch (Exception ex)
        {
            _logManager?.Error($"Task {node.Id} could not tell whether it can run.", ex);
            return true;
        }
    }

    /// <summary>
    /// A thread count of 0 (the task parallelises itself) takes the whole budget.
    /// </summary>
    private int GetThreadCount(ITask task)
    {
        int threadCount = task.ThreadCount;
        return threadCount <= 0 || threadCount > _threadCount ? _threadCount : threadCount;
    }

    private void Execute(Node node)
    {
        ImmutableList<DetailedTaskResult> prerequisitesResults = node.Prerequisites.Select(p => p.Result!).ToImmutableList();
        TaskResult result;
        try
        {
            using (_memoryManager.EnterTask(node.Id))
            {
                result = node.Task.Execute(prerequisitesResults, node.ThreadCount, _memoryManager, node.Cancellation.Token);
            }
        }
        catch (Exception ex)
        {
            _logManager?.Error($"Task {node.Id} failed.", ex);
            result = TaskResult.Failure(ex.Message);
        }

        lock (_lock)
        {
            _usedThreadCount -= node.ThreadCount;
            if (node.Task.SequenceId is { } sequenceId)
            {
                _sequences[sequenceId].IsRunning = false;
            }

            bool isCancelled = !result.IsSuccessful && node.Cancellation.IsCancellationRequested;
            if (isCancelled && node.IsNeeded && !_isDisposed)
            {
                // Released while it ran and added again since: it runs again for its new owners.
                _memoryManager.RemoveData(node.Id);
                node.Cancellation = new CancellationTokenSource();
                node.State = NodeState.Pending;
                _readyNodes.Add(node);
            }
            else
            {
                Complete(node, result, isCancelled);
            }

            Monitor.PulseAll(_lock);
        }
    }

    /// <summary>
    /// Called under the lock: stores the result, lets the task release what it holds, readies or
    /// fails the dependents and lets go of the prerequisites.
    /// </summary>
    private void Complete(Node node, TaskResult result, bool isCancelled)
    {
        _memoryManager.TryGetDataInfo(node.Id, out _, out var cacheBehavior);
        if (!result.IsSuccessful)
        {
            _memoryManager.RemoveData(node.Id);
        }

        node.Result = new DetailedTaskResult(result, cacheBehavior, isCancelled);
        node.State = NodeState.Done;
        _readyNodes.Remove(node);
        LeaveSequence(node);
        node.Task.OnTaskReset(_memoryManager);

        foreach (Node dependent in node.Dependents.ToList())
        {
            if (dependent.State != NodeState.Pending)
            {
                continue;
            }

            if (!result.IsSuccessful)
            {
                Complete(dependent, TaskResult.Failure(result.ErrorMessage!), isCancelled);
            }
            else if (--dependent.PendingPrerequisiteCount == 0)
            {
                _readyNodes.Add(dependent);
            }
        }

        ReleasePrerequisites(node);
        Release(node);
    }

    /// <summary>
    /// Called under the lock when a node may no longer be needed: a pending task is dropped with
    /// the prerequisites only it needed, a running one is cancelled (and dropped when it ends), and
    /// a done one hands its data over to the memory manager's cache.
    /// </summary>
    private void Release(Node node)
    {
        if (node.IsNeeded || _nodes.GetValueOrDefault(node.Id) != node)
        {
            return;
        }

        switch (node.State)
        {
            case NodeState.Running:
                node.Cancellation.Cancel();
                return;
            case NodeState.Pending:
                _readyNodes.Remove(node);
                LeaveSequence(node);
                node.Task.OnTaskReset(_memoryManager);
                ReleasePrerequisites(node);
                break;
            case NodeState.Done when node.Result!.IsSuccessful:
                // Cached while its data is still held, so that an unload reported later drops it.
                if (_memoryManager.TryGetDataInfo(node.Id, out _, out _))
                {
                    _cachedResults[node.Id] = node.Result;
                }

                _memoryManager.ReleaseData(node.Id, node.Id);
                break;
        }

        _nodes.Remove(node.Id);
    }

    private void ReleasePrerequisites(Node node)
    {
        foreach (Node prerequisite in node.Prerequisites)
        {
            if (prerequisite.Dependents.Remove(node))
            {
                Release(prerequisite);
            }
        }
    }

    private void LeaveSequence(Node node)
    {
        if (node.Task.SequenceId is { } sequenceId && _sequences.TryGetValue(sequenceId, out Sequence? sequence)
            && sequence.Nodes.Remove(node) && sequence.Nodes.Count == 0)
        {
            _sequences.Remove(sequenceId);
        }
    }

    /// <summary>
    /// The memory manager dropped cached data to make room: its task has to run again.
    /// </summary>
    private void OnDataUnloaded(BaseUniqueId id)
    {
        _cachedResults.TryRemove(id, out _);
    }

    #endregion
}
