using System.Runtime.InteropServices;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Services.MemoryManager.Models;

namespace SoftwareCommon.Services.MemoryManager;

/// <summary>
/// Keeps the memory that task results and scratch buffers take within a size limit.
/// <para>
/// Data: a task registers the byte size of its result with <see cref="AllocateData"/> under its
/// own id before it creates the array. The data is then held by that id until the owner of the
/// result (the task orchestrator) calls <c>ReleaseData(id, id)</c>; other holders are added with
/// <see cref="ReserveData"/> and removed with <see cref="ReleaseData"/>. Data that nothing holds
/// stays cached and counted, and is unloaded, in <see cref="CacheBehavior"/> order and then least
/// recently used first, when room is needed; <see cref="DataUnloaded"/> then tells the owner to drop
/// the result (its task has to run again). <see cref="CacheBehavior.Temporary"/> and
/// <see cref="CacheBehavior.UnloadFinalResult"/> data is unloaded as soon as its last holder lets go.
/// </para>
/// <para>
/// Buffers: <c>AllocateBuffer</c> hands out a scratch array under a new id, waiting while buffers
/// of other running tasks fill the limit (it is granted over the limit when no other task could
/// give one back), and returns false only when cancelled. A buffer is held by the
/// task that runs when it is allocated (see <see cref="EnterTask"/>), or by itself outside a task.
/// <see cref="ReleaseBuffer"/> gives it back; a buffer whose holders are all gone (the task's scope
/// ended, <see cref="ReleaseData"/> by the last holder) is given back too. Given-back arrays are
/// kept and handed out again for a request of the same byte length.
/// </para>
/// </summary>
public class MemoryManager
{
    #region Types

    private sealed class Entry
    {
        public long Size;
        public CacheBehavior Behavior;
        public byte[]? Buffer;
        public TaskScope? Scope;
        public long LastUse;
        public readonly HashSet<BaseUniqueId> Holders = [];
    }

    private sealed record BufferId(long Number) : BaseUniqueId;

    private sealed class TaskScope(MemoryManager manager, BaseUniqueId taskId, TaskScope? previous) : IDisposable
    {
        public readonly BaseUniqueId TaskId = taskId;
        public readonly List<BaseUniqueId> Buffers = [];
        public bool IsActive = true;

        public void Dispose()
        {
            manager._currentScope.Value = previous;
            lock (manager._lock)
            {
                IsActive = false;
                foreach (var bufferId in Buffers)
                    manager.RemoveHolder(bufferId, TaskId, null);
            }
        }
    }

    #endregion

    #region Fields

    private readonly object _lock = new();
    private readonly Dictionary<BaseUniqueId, Entry> _entries = [];
    private readonly Dictionary<int, Stack<byte[]>> _freeBuffers = [];
    private readonly AsyncLocal<TaskScope?> _currentScope = new();
    private readonly List<TaskScope?> _waitingScopes = [];
    private long _usedSize;
    private long _useCounter;
    private long _nextBufferNumber;

    #endregion

    public MemoryManager(long maxSize)
    {
        MaxSize = maxSize;
    }

    #region Properties

    /// <summary>
    /// The size limit in bytes.
    /// </summary>
    public long MaxSize { get; }

    /// <summary>
    /// The bytes counted now: registered data (held or cached), buffers in use and kept buffers.
    /// </summary>
    public long UsedSize
    {
        get
        {
            lock (_lock)
                return _usedSize;
        }
    }

    #endregion

    #region Events

    /// <summary>
    /// Raised, outside the manager's lock, with the id of cached data that was unloaded.
    /// </summary>
    public event Action<BaseUniqueId>? DataUnloaded;

    #endregion

    #region Data

    /// <summary>
    /// Registers <paramref name="size"/> bytes of result data under <paramref name="id"/>, held by
    /// <paramref name="id"/>, unloading cached data to make room. Never waits: a result over the
    /// limit is still registered.
    /// </summary>
    public void AllocateData(BaseUniqueId id, long size, CacheBehavior behavior = CacheBehavior.Default)
    {
        List<BaseUniqueId> unloaded = [];
        lock (_lock)
        {
            if (_entries.TryGetValue(id, out var entry))
                _usedSize -= entry.Size;
            else
                _entries[id] = entry = new Entry();

            // Held first, so that making room can't unload the entry itself.
            entry.Holders.Add(id);
            MakeRoom(size, unloaded);
            entry.Size = size;
            entry.Behavior = behavior;
            entry.LastUse = ++_useCounter;
            _usedSize += size;
        }

        RaiseUnloaded(unloaded);
    }

    /// <summary>
    /// Adds <paramref name="byTaskId"/> to the holders of <paramref name="dataId"/>, so it is not
    /// unloaded. Returns false when the data is not (or no longer) registered, or when cancelled.
    /// </summary>
    public bool ReserveData(BaseUniqueId dataId, BaseUniqueId byTaskId, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            if (cancellationToken.IsCancellationRequested || !_entries.TryGetValue(dataId, out var entry))
                return false;

            entry.Holders.Add(byTaskId);
            entry.LastUse = ++_useCounter;
            return true;
        }
    }

    /// <summary>
    /// Removes <paramref name="byTaskId"/> from the holders of <paramref name="dataId"/>. When none
    /// is left, a buffer is given back, Temporary data is unloaded and other data stays cached.
    /// </summary>
    public void ReleaseData(BaseUniqueId dataId, BaseUniqueId byTaskId)
    {
        List<BaseUniqueId> unloaded = [];
        lock (_lock)
            RemoveHolder(dataId, byTaskId, unloaded);

        RaiseUnloaded(unloaded);
    }

    /// <summary>
    /// Forgets data whose result its owner dropped (or that failed), whoever holds it.
    /// </summary>
    public void RemoveData(BaseUniqueId dataId)
    {
        lock (_lock)
        {
            if (_entries.TryGetValue(dataId, out var entry))
                Remove(dataId, entry);
        }
    }

    /// <summary>
    /// The registered size and cache behaviour of <paramref name="dataId"/>, if it is registered.
    /// </summary>
    public bool TryGetDataInfo(BaseUniqueId dataId, out long size, out CacheBehavior behavior)
    {
        lock (_lock)
        {
            var found = _entries.TryGetValue(dataId, out var entry);
            size = entry?.Size ?? 0;
            behavior = entry?.Behavior ?? CacheBehavior.Default;
            return found;
        }
    }

    #endregion

    #region Buffers

    /// <summary>
    /// Runs the buffers allocated until the returned scope is disposed (on this thread and the
    /// work it starts) as held by <paramref name="taskId"/>; disposing it gives back those that
    /// nothing else holds. The orchestrator wraps each <c>ITask.Execute</c> in one.
    /// </summary>
    public IDisposable EnterTask(BaseUniqueId taskId)
    {
        var scope = new TaskScope(this, taskId, _currentScope.Value);
        _currentScope.Value = scope;
        return scope;
    }

    public bool AllocateBuffer(int length, out byte[] buffer, out BaseUniqueId id, CancellationToken cancellationToken)
    {
        return AllocateBytes(length, false, false, cancellationToken, out buffer, out id);
    }

    public bool AllocateBuffer(int length, out Memory<byte> buffer, out BaseUniqueId id, CancellationToken cancellationToken)
    {
        var success = AllocateBytes(length, false, false, cancellationToken, out var array, out id);
        buffer = array;
        return success;
    }

    /// <summary>
    /// A buffer of <paramref name="length"/> elements; <paramref name="clear"/> zeroes a reused one.
    /// </summary>
    public bool AllocateBuffer<T>(int length, out Span<T> buffer, out BaseUniqueId id, CancellationToken cancellationToken, bool clear = false)
        where T : unmanaged
    {
        var success = AllocateBytes(length * Marshal.SizeOf<T>(), clear, false, cancellationToken, out var array, out id);
        buffer = MemoryMarshal.Cast<byte, T>(array.AsSpan());
        return success;
    }

    /// <summary>
    /// Keeps the buffer that <paramref name="id"/> already names when it has
    /// <paramref name="length"/> bytes, else allocates one. A critical buffer never waits for
    /// room, since the tasks that would free it may need it to progress.
    /// </summary>
    public bool AllocateBuffer(int length, ref byte[]? buffer, ref BaseUniqueId? id, CancellationToken cancellationToken, bool isCritical = false)
    {
        if (TryKeepBuffer(id, length, out var kept))
        {
            buffer = kept;
            return true;
        }

        var success = AllocateBytes(length, false, isCritical, cancellationToken, out var array, out var newId);
        if (success)
            (buffer, id) = (array, newId);
        return success;
    }

    public bool AllocateBuffer<T>(int length, ref Span<T> buffer, ref BaseUniqueId id, CancellationToken cancellationToken)
        where T : unmanaged
    {
        var byteLength = length * Marshal.SizeOf<T>();
        if (!TryKeepBuffer(id, byteLength, out var array))
        {
            if (!AllocateBytes(byteLength, false, false, cancellationToken, out array, out var newId))
                return false;
            id = newId;
        }

        buffer = MemoryMarshal.Cast<byte, T>(array.AsSpan());
        return true;
    }

    /// <summary>
    /// Gives a buffer back, whoever holds it; null is ignored.
    /// </summary>
    public void ReleaseBuffer(BaseUniqueId? id)
    {
        if (id != null)
            RemoveData(id);
    }

    private bool TryKeepBuffer(BaseUniqueId? id, int byteLength, out byte[] buffer)
    {
        lock (_lock)
        {
            buffer = null!;
            if (id == null || !_entries.TryGetValue(id, out var entry) || entry.Buffer == null)
                return false;

            if (entry.Buffer.Length != byteLength)
            {
                Remove(id, entry);
                return false;
            }

            buffer = entry.Buffer;
            return true;
        }
    }

    private bool AllocateBytes(int byteLength, bool clear, bool isCritical, CancellationToken cancellationToken, out byte[] buffer, out BaseUniqueId id)
    {
        buffer = null!;
        id = null!;
        List<BaseUniqueId> unloaded = [];
        var scope = _currentScope.Value;
        try
        {
            lock (_lock)
            {
                if (_freeBuffers.TryGetValue(byteLength, out var free) && free.TryPop(out var reused))
                {
                    _usedSize -= byteLength;
                    if (clear)
                        Array.Clear(reused);
                    buffer = reused;
                }
                else
                {
                    // Waits while buffers of other running tasks fill the limit: they give them
                    // back when they end. When none would (they all wait too, or there are none),
                    // the limit can't be met and the buffer is granted over it.
                    _waitingScopes.Add(scope);
                    try
                    {
                        while (!MakeRoom(byteLength, unloaded) && !isCritical && OtherTasksHoldBuffers(scope))
                        {
                            if (cancellationToken.IsCancellationRequested)
                                return false;
                            Monitor.Wait(_lock, 50);
                        }
                    }
                    finally
                    {
                        _waitingScopes.Remove(scope);
                    }

                    if (cancellationToken.IsCancellationRequested)
                        return false;
                    buffer = new byte[byteLength];
                }

                id = new BufferId(++_nextBufferNumber);
                var entry = new Entry { Size = byteLength, Buffer = buffer, Scope = scope, Behavior = CacheBehavior.Temporary, LastUse = ++_useCounter };
                entry.Holders.Add(scope?.TaskId ?? id);
                _entries[id] = entry;
                _usedSize += byteLength;
                scope?.Buffers.Add(id);
                return true;
            }
        }
        finally
        {
            RaiseUnloaded(unloaded);
        }
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Drops kept buffers, then unloads cached data, until <paramref name="size"/> more bytes fit.
    /// Returns whether they fit. Called under the lock.
    /// </summary>
    private bool MakeRoom(long size, List<BaseUniqueId> unloaded)
    {
        while (_usedSize + size > MaxSize)
        {
            var free = _freeBuffers.Values.FirstOrDefault(s => s.Count > 0);
            if (free != null)
            {
                _usedSize -= free.Pop().Length;
                continue;
            }

            var victim = _entries.Where(e => e.Value.Holders.Count == 0)
                .OrderBy(e => e.Value.Behavior).ThenBy(e => e.Value.LastUse)
                .FirstOrDefault();
            if (victim.Key == null)
                return false;

            Remove(victim.Key, victim.Value);
            unloaded.Add(victim.Key);
        }

        return true;
    }

    /// <summary>
    /// Called under the lock; <paramref name="unloaded"/> is null when unloading Temporary data
    /// must not be reported.
    /// </summary>
    private void RemoveHolder(BaseUniqueId dataId, BaseUniqueId holder, List<BaseUniqueId>? unloaded)
    {
        if (!_entries.TryGetValue(dataId, out var entry) || !entry.Holders.Remove(holder) || entry.Holders.Count > 0)
            return;

        if (entry.Buffer != null || entry.Behavior <= CacheBehavior.UnloadFinalResult)
        {
            Remove(dataId, entry);
            if (entry.Buffer == null)
                unloaded?.Add(dataId);
        }
    }

    /// <summary>
    /// Called under the lock: forgets the entry and keeps its buffer for reuse.
    /// </summary>
    private void Remove(BaseUniqueId id, Entry entry)
    {
        _entries.Remove(id);
        if (entry.Buffer == null)
        {
            _usedSize -= entry.Size;
        }
        else
        {
            // The array stays counted while it is kept for reuse.
            if (!_freeBuffers.TryGetValue(entry.Buffer.Length, out var free))
                _freeBuffers[entry.Buffer.Length] = free = new Stack<byte[]>();
            free.Push(entry.Buffer);
        }

        Monitor.PulseAll(_lock);
    }

    private bool OtherTasksHoldBuffers(TaskScope? scope) =>
        _entries.Values.Any(e => e.Scope is { IsActive: true } && e.Scope != scope && !_waitingScopes.Contains(e.Scope));

    private void RaiseUnloaded(List<BaseUniqueId> unloaded)
    {
        foreach (var id in unloaded)
            DataUnloaded?.Invoke(id);
    }

    #endregion
}
