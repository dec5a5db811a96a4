using System.Collections.Immutable;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.MemoryManager.Models;

namespace SoftwareCommon.Utilities.Tasks;

public static class TaskResultsUtils
{
    /// <summary>
    /// The strictest cache behaviour of the results, so data computed from them is kept as long as
    /// they are; Default without results.
    /// </summary>
    public static CacheBehavior GetMaxCacheBehavior(IImmutableList<DetailedTaskResult> results) =>
        results.Count == 0 ? CacheBehavior.Default : results.Max(r => r.CacheBehavior);
}
