/*
 * Tests of the shared building blocks: change counts that climb an owner chain, a memory manager
 * that caches, unloads and pools buffers per task, JSON file helpers, arithmetic parsing and
 * validation of numbers, and a scalable quadratic model. Each test builds its own objects, so no
 * state is shared between tests. The memory manager tests trace byte totals against a fixed limit,
 * so their allocation and release order sets every expected number.
 */
using System.Collections.Immutable;
using System.Text.Json;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.MemoryManager.Models;
using SoftwareCommon.Utilities;
using Xunit;

namespace PostProcessing.Tests;

public class SoftwareCommonTests
{
    #region ModifiableObject

    /// <summary>
    /// Routes one int through GetProperty and SetProperty so that a test can count changes; a set
    /// with an equal value leaves every version unchanged.
    /// </summary>
    private class Node : ModifiableObject
    {
        private int _value;

        public int Value
        {
            get => GetProperty(ref _value);
            set => SetProperty(ref _value, value);
        }
    }

    [Fact]
    public void ModifiableObject_ChangeBumpsItsVersionAndItsOwnersChain_UntilDetached()
    {
        var root = new Node();
        var parent = new Node();
        var child = new Node();
        // The chain runs child, then parent, then root, so a change to child also bumps the
        // versions of parent and root.
        parent.SetOwner(root);
        child.SetOwner(parent);

        child.Value = 5;
        Assert.Equal((1, 1, 1), (child.ModifiedVersion, parent.ModifiedVersion, root.ModifiedVersion));

        // Setting the same value is no change.
        child.Value = 5;
        Assert.Equal(1, root.ModifiedVersion);

        // Detaching with null cuts the chain: child's second change takes it to 2 while parent and
        // root stay at 1.
        child.SetOwner(null);
        child.Value = 6;
        Assert.Equal((2, 1, 1), (child.ModifiedVersion, parent.ModifiedVersion, root.ModifiedVersion));
    }

    #endregion

    #region MemoryManager

    /// <summary>
    /// As a record, two ids compare by Name.
    /// </summary>
    private record DataId(string Name) : BaseUniqueId;

    [Fact]
    public void MemoryManager_UnloadsReleasedDataInCacheOrder_WhenRoomIsNeeded()
    {
        // The 30 + 30 + 30 + 10 bytes below fill the 100-byte limit exactly, so nothing is
        // unloaded while they are allocated.
        var manager = new MemoryManager(100);
        var unloaded = new List<BaseUniqueId>();
        manager.DataUnloaded += unloaded.Add;
        DataId slow = new("slow"), weak = new("weak"), held = new("held"), temporary = new("temporary");

        manager.AllocateData(slow, 30, CacheBehavior.Slow);
        manager.AllocateData(weak, 30, CacheBehavior.Weak);
        manager.AllocateData(held, 30);
        manager.AllocateData(temporary, 10, CacheBehavior.Temporary);
        // The second argument is the holder; each data id is released here as its own holder.
        manager.ReleaseData(slow, slow);
        manager.ReleaseData(weak, weak);
        Assert.Empty(unloaded);

        // Temporary data goes as soon as its last holder lets go.
        manager.ReleaseData(temporary, temporary);
        Assert.Equal([temporary], unloaded);

        // 40 more bytes need one released result to go: the weak one before the slow one; held
        // data stays.
        manager.AllocateData(new DataId("new"), 40);
        Assert.Equal([temporary, weak], unloaded);
        Assert.Equal(100, manager.UsedSize);
        // The unloaded weak data can no longer be reserved; slow is still registered, so held
        // becomes its holder and it stops being unloadable.
        Assert.False(manager.ReserveData(weak, held));
        Assert.True(manager.ReserveData(slow, held));

        // With nothing left to unload, data is still registered over the limit.
        manager.AllocateData(new DataId("over"), 50);
        Assert.Equal(150, manager.UsedSize);
        Assert.Equal(2, unloaded.Count);
    }

    [Fact]
    public void MemoryManager_ReusesReleasedBuffers_AndFreesThoseATaskLeaves()
    {
        var manager = new MemoryManager(1000);
        Assert.True(manager.AllocateBuffer(16, out byte[] first, out var firstId, CancellationToken.None));
        first[0] = 7;
        manager.ReleaseBuffer(firstId);

        // The same array comes back for the same byte length, zeroed only when asked.
        Assert.True(manager.AllocateBuffer<int>(4, out Span<int> reused, out var reusedId, CancellationToken.None));
        Assert.Equal(7, reused[0]);
        manager.ReleaseBuffer(reusedId);
        // 4 floats are 16 bytes again; with clear set the reused array comes back zeroed.
        Assert.True(manager.AllocateBuffer<float>(4, out Span<float> cleared, out _, CancellationToken.None, clear: true));
        Assert.Equal(0, cleared[0]);

        // A buffer left by a task is given back when its scope ends, unless another task holds it.
        byte[]? kept = null;
        BaseUniqueId? keptId = null, leftId;
        var owner = new DataId("owner");
        using (manager.EnterTask(new DataId("task")))
        {
            // This 32-byte buffer is never released, so only the end of the task scope can free
            // it.
            manager.AllocateBuffer(32, out byte[] _, out leftId, CancellationToken.None);
            manager.AllocateBuffer(48, ref kept, ref keptId, CancellationToken.None, isCritical: true);
            // The owner's hold keeps the 48-byte buffer registered after the scope ends.
            manager.ReserveData(keptId!, owner);
        }

        Assert.False(manager.TryGetDataInfo(leftId, out _, out _));
        Assert.True(manager.TryGetDataInfo(keptId!, out var size, out _));
        Assert.Equal(48, size);
        // Dropping the last hold unregisters it.
        manager.ReleaseData(keptId!, owner);
        Assert.False(manager.TryGetDataInfo(keptId!, out _, out _));
    }

    [Fact]
    public void MemoryManager_BufferOverTheLimitWaitsForAnotherTask_AndFailsWhenCancelled()
    {
        // The other task holds 80 bytes, so 40 more would reach 120 and exceed the 100-byte limit.
        var manager = new MemoryManager(100);
        using var otherTaskHolds = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        var other = Task.Run(() =>
        {
            using (manager.EnterTask(new DataId("other")))
            {
                manager.AllocateBuffer(80, out byte[] _, out var id, CancellationToken.None);
                otherTaskHolds.Set();
                release.Wait(10000);
                manager.ReleaseBuffer(id);
            }
        });
        Assert.True(otherTaskHolds.Wait(10000));

        using (manager.EnterTask(new DataId("this")))
        {
            using var cancellation = new CancellationTokenSource(100);
            // The token cancels after 100 ms while the call is still waiting for room, so it
            // returns false.
            Assert.False(manager.AllocateBuffer(40, out byte[] _, out _, cancellation.Token));

            release.Set();
            using var patience = new CancellationTokenSource(10000);
            // Once the other task releases its 80 bytes, 40 fit within the limit.
            Assert.True(manager.AllocateBuffer(40, out byte[] _, out _, patience.Token));
        }

        Assert.True(other.Wait(10000));
        Assert.True(manager.UsedSize <= 100);
    }

    #endregion

    #region Json

    [Fact]
    public void Json_SavesLoadsAndSetsAPropertyOnAFile_AndRefusesAMalformedFile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var path = Path.Combine(folder, "settings.json");
            Json.SaveToJsonFile(path, new Dictionary<string, object> { ["Version"] = "3.0.0", ["Offsets"] = new[] { 8L, 16L } });
            // Changes one property in the saved file; the Offsets array must survive the rewrite.
            Json.SetProperty(path, "Version", "3.1.0");

            var loaded = Json.LoadFromJsonFile<Dictionary<string, JsonElement>>(path);
            Assert.Equal("3.1.0", loaded["Version"].GetString());
            Assert.Equal([8L, 16L], loaded["Offsets"].EnumerateArray().Select(o => o.GetInt64()));

            File.WriteAllText(path, "{ \"Version\": ");
            // A non-null return is the error, and the out value is null; a missing file is refused
            // the same way.
            Assert.NotNull(Json.TryLoadFromJsonFile(path, out Dictionary<string, object> refused));
            Assert.Null(refused);
            Assert.NotNull(Json.TryLoadFromJsonFile(Path.Combine(folder, "missing.json"), out Dictionary<string, object> _));

            // The ref form keeps the value it had when the text is refused.
            IImmutableList<Quad2D> factors = [new(1, 0, 0, 0, 0, 0)];
            // Refused text leaves factors unchanged, while valid text replaces it.
            Assert.NotNull(Json.TryLoadFromJsonString("[{", ref factors));
            Assert.Null(Json.TryLoadFromJsonString("""[{"A0":2,"Ax":0.5,"Ay":0,"Axx":0,"Ayy":0,"Axy":0}]""", ref factors));
            Assert.Equal(new Quad2D(2, 0.5, 0, 0, 0, 0), factors.Single());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    #endregion

    #region Number

    [Fact]
    public void Number_ParsesArithmetic_AndValidatesDecimalsAndBounds()
    {
        // The parentheses bind first, so 2 * 512 = 1024 minus 1 gives 1023.
        Assert.Equal(1023, Number.ParseIntArithmetic("2 * 512 - (3 - 2)"));
        Assert.Equal(-0.75, Number.ParseDoubleArithmetic("-3/4"));
        // The integer form refuses 3/2 because it is not whole, as well as a trailing operator and
        // division by zero.
        Assert.False(Number.TryParseIntArithmetic("3/2", out _));
        Assert.False(Number.TryParseIntArithmetic("2*", out _));
        Assert.False(Number.TryParseIntArithmetic("1/0", out _));
        Assert.Throws<FormatException>(() => Number.ParseIntArithmetic("(1"));

        // 4*25 evaluates to 100, inside 1 to 100; 4*25+1 gives 101, which yields the range message
        // with the unit.
        Assert.Null(Number.ValidateArithmetic("4*25", "px", 0, 1, 100));
        Assert.Equal("Enter a value between 1px and 100px.", Number.ValidateArithmetic("4*25+1", "px", 0, 1, 100));
        // With no decimal count given, 1.5 is refused as not whole; 0.125 passes where three
        // decimals are allowed.
        Assert.Equal("Enter a whole number.", Number.ValidateArithmetic("1.5", minValue: 1, maxValue: 3));
        Assert.Null(Number.ValidateArithmetic("0.125", "µm", 3, 0.1, 4));
        Assert.NotNull(Number.ValidateArithmetic("x"));

        Assert.Null(Number.Validate("0.35", minValue: 0, maxValue: 1));
        Assert.Equal("Enter a value of at least 1px.", Number.Validate("0", "px", 0, lowerBound: 1));
        // Validate parses a plain number only, so an expression is refused.
        Assert.Equal("Enter a number.", Number.Validate("2*3"));
    }

    #endregion

    #region Quad2D

    [Fact]
    public void Quad2D_ScaledModelMatchesTheFullImageAtTheSamePlace_AndOnlyOneIsFlat()
    {
        var model = new Quad2D(0.9, 1e-3, -2e-3, 1e-6, 2e-6, -3e-6);
        var full = new float[40 * 30];
        model.Evaluate((40, 30), full);
        var scaled = new float[10 * 15];
        // Scaling by (4, 2) maps the 40 x 30 grid onto 10 x 15, one model pixel per 4 columns and
        // 2 rows.
        model.Scale((4, 2)).Evaluate((10, 15), scaled);

        // Pixel (x, y) of the down-sampled image lies at (4x, 2y) of the full one.
        for (var y = 0; y < 15; y++)
            for (var x = 0; x < 10; x++)
                Assert.Equal(full[2 * y * 40 + 4 * x], scaled[y * 10 + x], 5);

        // A constant stays flat after scaling.
        Assert.True(new Quad2D(1, 0, 0, 0, 0, 0).Scale((4, 4)).IsFlat());
        Assert.False(model.IsFlat());
        // Only Axy is left non-zero here, at -3e-6, and that alone makes the model not flat.
        Assert.False((model with { A0 = 1, Ax = 0, Ay = 0, Axx = 0, Ayy = 0 }).IsFlat());
    }

    #endregion
}
