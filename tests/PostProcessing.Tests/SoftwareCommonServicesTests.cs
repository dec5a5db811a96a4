/*
 * Exercises the shared services: TaskRunner and TaskOrchestrator over small recorded tasks,
 * UserSettingsConversionManager over converters that each add one section, and
 * SimplePermissionManager. TestTask appends its name to a shared queue when it runs, so the queue
 * shows which tasks ran and in what order. By default a TestTask's result data is its
 * prerequisites' data joined, then its own name. Ids are built from the name alone, so two task
 * objects with the same name count as one task to the runner and the orchestrator.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json.Nodes;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.PermissionManager;
using SoftwareCommon.Services.SettingsConverter;
using SoftwareCommon.Services.TaskOrchestrator;
using Xunit;

namespace PostProcessing.Tests;

public class SoftwareCommonServicesTests : ServicesTest
{
    /// <summary>
    /// A record compares by value, so two ids built from the same name are equal.
    /// </summary>
    private record TestTaskId(string Name) : BaseUniqueId;

    /// <summary>
    /// Records its run, returns what its body gives (by default its name joined to its
    /// prerequisites' data).
    /// </summary>
    private class TestTask(string name, ConcurrentQueue<string> log, params ITask[] prerequisites) : ITask
    {
        /// <summary>
        /// When set, replaces the default result and receives the run's cancellation token.
        /// </summary>
        public Func<CancellationToken, TaskResult>? Body { get; init; }
        /// <summary>
        /// When set, decides CanExecute; without it the task can always run.
        /// </summary>
        public Func<bool>? CanRun { get; init; }
        public BaseUniqueId Id { get; } = new TestTaskId(name);
        public IImmutableList<ITask> Prerequisites { get; } = prerequisites.ToImmutableList();
        public bool CanExecute() => CanRun?.Invoke() ?? true;

        public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount,
            MemoryManager memoryManager, CancellationToken cancellationToken)
        {
            // The name is recorded before the body runs, so a failing or throwing body still shows
            // in the log.
            log.Enqueue(name);
            // Prerequisite data is cast to string, so every prerequisite must return string data;
            // for example, left over read returns "readleft".
            return Body?.Invoke(cancellationToken)
                   ?? TaskResult.Success(string.Concat(prerequisitesResults.Select(r => (string)r.Data!)) + name);
        }
    }

    private readonly ConcurrentQueue<string> _log = new();

    /// <summary>
    /// Starts a background runner and fails the test unless it finishes within 5 seconds; the
    /// caller disposes the runner it gets back.
    /// </summary>
    private TaskRunner RunToEnd(params ITask[] tasks)
    {
        var runner = new TaskRunner("Test", tasks.ToImmutableList(), _services, TaskPriority.Background);
        runner.Start();
        Assert.True(runner.WaitForCompletion(5000, CancellationToken.None));
        return runner;
    }

    [Fact]
    public void TaskRunner_RunsPrerequisitesFirstOncePerIdAndCountsTasks()
    {
        var read = new TestTask("read", _log);
        var left = new TestTask("left", _log, read);
        // A second task object with the same id joins the first one.
        var right = new TestTask("right", _log, new TestTask("read", _log), left);

        using TaskRunner runner = RunToEnd(left, right);

        Assert.Null(runner.Error);
        // Counts only the two tasks handed to the runner, not their prerequisites.
        Assert.Equal(2, runner.TaskCount);
        Assert.Equal(2, runner.CompletedTaskCount);
        // The read task runs once although two objects carry its id, and always before the tasks
        // that need it.
        Assert.Equal(["read", "left", "right"], _log);
    }

    [Fact]
    public void TaskRunner_ReportsFailureOfTaskOrPrerequisite()
    {
        var failing = new TestTask("failing", _log) { Body = _ => TaskResult.Failure("Disk full.") };
        var dependent = new TestTask("dependent", _log, failing);

        using TaskRunner runner = RunToEnd(dependent);

        Assert.Equal("Disk full.", runner.Error);
        // The failing prerequisite stops its dependent from running at all.
        Assert.DoesNotContain("dependent", _log);

        using TaskRunner throwingRunner = RunToEnd(new TestTask("throwing", _log) { Body = _ => throw new IOException("No file.") });
        // An exception from a task becomes the runner's error message.
        Assert.Equal("No file.", throwingRunner.Error);
    }

    [Fact]
    public void TaskRunner_StopsOnCancellation()
    {
        using var started = new ManualResetEventSlim();
        using var ended = new ManualResetEventSlim();
        using var resume = new ManualResetEventSlim();
        bool isCancelled = false;
        var blocking = new TestTask("blocking", _log)
        {
            Body = token =>
            {
                // A later run, for the runner added further down, succeeds at once.
                if (started.IsSet)
                    return TaskResult.Success("blocking");
                started.Set();
                // WaitOne returns true only if the token is cancelled within 5 seconds, which
                // records whether cancellation reached the body.
                isCancelled = token.WaitHandle.WaitOne(5000);
                ended.Set();
                // Holds the cancelled run open, so the task is added again while that run is still
                // going.
                resume.Wait(5000);
                return TaskResult.Failure("Cancelled.");
            },
        };
        var dependent = new TestTask("dependent", _log, blocking);
        using var cancellation = new CancellationTokenSource();
        using var runner = new TaskRunner("Cancelled", [dependent], _services, TaskPriority.Background);

        runner.Start();
        Assert.True(started.Wait(5000));
        Assert.False(runner.WaitForCompletion(20, cancellation.Token));
        cancellation.Cancel();
        // Once the token is cancelled, waiting returns false rather than reporting completion.
        Assert.False(runner.WaitForCompletion(1000, cancellation.Token));

        Assert.True(ended.Wait(5000) && isCancelled);

        // Added again before its cancelled run ends, the task runs again for its new owner.
        using var again = new TaskRunner("Again", [blocking], _services, TaskPriority.Background);
        again.Start();
        resume.Set();
        Assert.True(again.WaitForCompletion(5000, CancellationToken.None));
        Assert.Null(again.Error);
        // The cancelled runner never counted a task as completed.
        Assert.Equal(0, runner.CompletedTaskCount);
        // The pause gives a late run of the dependent task time to show in the log.
        Thread.Sleep(100);
        Assert.DoesNotContain("dependent", _log);
    }

    [Fact]
    public void TaskOrchestrator_GivesOneResultForTasksWithEqualIds()
    {
        var first = new TestTask("tile", _log);
        var second = new TestTask("tile", _log);

        // The same id is added by two owners with different priorities.
        _services.TaskOrchestrator.AddPendingTask(first, "viewer", TaskPriority.High);
        _services.TaskOrchestrator.AddPendingTask(second, "histogram", TaskPriority.Low);
        Assert.True(SpinWait.SpinUntil(() => _services.TaskOrchestrator.GetTaskResult(second.Id) != null, 5000));

        Assert.Same(_services.TaskOrchestrator.GetTaskResult(first.Id), _services.TaskOrchestrator.GetTaskResult(second.Id));
        Assert.Equal("tile", _services.TaskOrchestrator.GetTaskResult(first.Id)!.Data);
        // One run served both owners.
        Assert.Equal(["tile"], _log);

        // The result stays until its last owner releases it.
        _services.TaskOrchestrator.ReleaseTask(first.Id, "viewer");
        Assert.NotNull(_services.TaskOrchestrator.GetTaskResult(first.Id));
        _services.TaskOrchestrator.ReleaseTask(first.Id, "histogram");
        Assert.Null(_services.TaskOrchestrator.GetTaskResult(first.Id));
    }

    [Fact]
    public void TaskOrchestrator_RunsOnWhenATaskHoldingALockThatCanExecuteTakesUnloadsCachedData()
    {
        // A cache of 100 units, so the 80 held by cached plus the 50 that allocating asks for
        // cannot fit together.
        var memoryManager = new MemoryManager(100);
        var orchestrator = new TaskOrchestrator(memoryManager, threadCount: 2);
        // The data stays under the task's id, which lets the manager unload it once the task's
        // result is released.
        var cached = new TestTask("cached", _log) { Body = _ => { memoryManager.AllocateData(new TestTaskId("cached"), 80); return TaskResult.Success(); } };
        var taskLock = new object();
        // Holds the lock while it asks for a buffer that only fits after cached data is unloaded.
        var allocating = new TestTask("allocating", _log)
        {
            Body = token => { lock (taskLock) { Thread.Sleep(200); memoryManager.AllocateBuffer(50, out byte[] _, out _, token); } return TaskResult.Success(); },
        };
        // Its CanExecute blocks on the same lock, so the scheduler waits inside CanExecute while
        // allocating holds it.
        var waiting = new TestTask("waiting", _log) { CanRun = () => { lock (taskLock) return true; } };

        orchestrator.AddPendingTask(cached, "test", TaskPriority.Low);
        Assert.True(SpinWait.SpinUntil(() => orchestrator.GetTaskResult(cached.Id) != null, 5000));
        // Releasing the only owner makes the cached data unloadable.
        orchestrator.ReleaseTask(cached.Id, "test");
        orchestrator.AddPendingTask(allocating, "test", TaskPriority.Low);
        // Waits until allocating has started running before the blocking task is added.
        Assert.True(SpinWait.SpinUntil(() => _log.Contains("allocating"), 5000));
        orchestrator.AddPendingTask(waiting, "test", TaskPriority.Low);

        // The buffer unloads the cached result while the scheduler waits for the lock in CanExecute.
        Task<bool> isWaitingDone = Task.Run(() => SpinWait.SpinUntil(() => orchestrator.GetTaskResult(waiting.Id) != null, 5000));
        Assert.True(isWaitingDone.Wait(6000) && isWaitingDone.Result);
        // This orchestrator is separate from the shared services, so the test disposes it itself.
        orchestrator.Dispose();
    }

    private class AddSectionConverter(Version targetVersion, string section) : IUserSettingsConverter
    {
        public Version TargetVersion => targetVersion;

        public string? Convert(string jsonSettings, out string? convertedJsonSettings, ILogManager? logManager = null)
        {
            JsonObject settings = JsonNode.Parse(jsonSettings)!.AsObject();
            // The section's value is the number of members before the add: {"Input":1} gains
            // "First":1.
            settings.Add(section, settings.Count);
            convertedJsonSettings = settings.ToJsonString();
            return null;
        }

        public Version? GetVersion(string jsonSettings)
        {
            string? version = (string?)JsonNode.Parse(jsonSettings)!["Version"];
            // A file without Version gives null.
            return version == null ? null : new Version(version);
        }
    }

    [Fact]
    public void UserSettingsConversionManager_ConvertsOldSettingsInVersionOrder()
    {
        // The converters are given out of version order; the manager applies them by version.
        var manager = new UserSettingsConversionManager(ImmutableList.Create<IUserSettingsConverter>(
            new AddSectionConverter(new Version(3, 1, 0), "Second"),
            new AddSectionConverter(new Version(3, 0, 0), "First")));
        string oldFile = Path.Combine(_dir, "old.json");
        string currentFile = Path.Combine(_dir, "current.json");
        File.WriteAllText(oldFile, """{"Input":1}""");
        File.WriteAllText(currentFile, """{"Version":"3.1.0","Input":1}""");

        // A file without a Version needs conversion.
        Assert.True(manager.NeedConversion(oldFile));
        Assert.Null(manager.Convert(oldFile, out string converted, null));
        // "Second" counts the version written after the first step.
        Assert.Equal("""{"Input":1,"First":1,"Version":"3.1.0","Second":3}""", converted);

        Assert.False(manager.NeedConversion(currentFile));
        Assert.Null(manager.Convert(currentFile, out string unchanged, null));
        // A current file is returned as its text, unchanged.
        Assert.Equal(File.ReadAllText(currentFile), unchanged);
    }

    [Fact]
    public void SimplePermissionManager_GrantsOnlyPermissionsSet()
    {
        var permissions = new SimplePermissionManager(true);
        // ModifiedVersion changes when a permission is set.
        int version = permissions.ModifiedVersion;

        permissions.SetPermission("Deblur", true);

        Assert.True(permissions.HasPermission("Deblur"));
        // A permission that was never set is refused.
        Assert.False(permissions.HasPermission("Fusion"));
        Assert.NotEqual(version, permissions.ModifiedVersion);
        permissions.SetPermission("Deblur", false);
        // Setting a permission to false takes it away again.
        Assert.False(permissions.HasPermission("Deblur"));
    }
}
