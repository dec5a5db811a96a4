namespace SoftwareCommon.Services.MemoryManager.Models;

/// <summary>
/// How the memory manager may keep a task result once nothing holds it any more. The values are
/// ordered from the least to the most strict: a released result of a lower value is unloaded
/// first when room is needed, and the strictest behaviour of several results is the highest value.
/// </summary>
public enum CacheBehavior
{
    /// <summary>Unloaded as soon as nothing holds it.</summary>
    Temporary,
    /// <summary>A final result read once by its owner: unloaded as soon as nothing holds it.</summary>
    UnloadFinalResult,
    /// <summary>Kept only while room is free; the first to go.</summary>
    Weak,
    /// <summary>Read back cheaply from its file.</summary>
    FileBacked,
    /// <summary>Read from data already in memory.</summary>
    InMemory,
    /// <summary>The memory manager's default for computed results.</summary>
    Default,
    /// <summary>Intermediate data that several results are computed from.</summary>
    Data,
    /// <summary>Slow to compute again.</summary>
    Slow,
    /// <summary>Kept in the cache in preference to the results above.</summary>
    PreferCache,
    /// <summary>Kept in memory longer than any result above.</summary>
    DoNotSwap,
    /// <summary>Prepared for a user that needs all of it; the last to go.</summary>
    FullUser,
}
