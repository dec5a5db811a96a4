using AlignmentStep.Models;
using AlignmentStep.Utilities;
using SoftwareCommon.Services;

namespace AlignmentStep.Services.AlignedImageProvider;

/// <summary>
/// Provides access to alignment results for multiple position and settings profile combinations.
/// This class caches loaded alignment results.
/// </summary>
public class AlignmentResultsProvider
{
    private readonly AppServices? _services;
    private readonly string _experimentDirectory;
    /// <summary>
    /// Keyed by (settings profile, position); entries are never evicted, and failed loads are not
    /// stored, so they are retried on every call.
    /// </summary>
    private readonly Dictionary<Tuple<string, string>, AlignmentResults> _loadedAlignmentResults = [];

    /// <summary>
    /// Initializes a new instance of the <see cref="AlignmentResultsProvider"/> class.
    /// </summary>
    /// <param name="experimentDirectory">The experiment directory.</param>
    /// <param name="services">The application services.</param>
    public AlignmentResultsProvider(
        string experimentDirectory,
        AppServices? services)
    {
        _experimentDirectory = experimentDirectory;
        _services = services;
    }

    /// <summary>
    /// Gets alignment results for a given position and settings profile.
    /// </summary>
    /// <param name="settingsProfile">The settings profile.</param>
    /// <param name="position">The position.</param>
    /// <param name="results">The alignment results.</param>
    /// <returns>The error message, or null if the operation succeeded.</returns>
    public string? GetAlignmentResults(
        string settingsProfile,
        string position,
        out AlignmentResults? results)
    {
        var key = Tuple.Create(settingsProfile, position);

        // A cached hit returns null as success with the stored results, without touching the
        // experiment directory.
        if (_loadedAlignmentResults.TryGetValue(key, out results))
            return null;

        var error = AlignmentResultsUtils.GetAlignmentResults(
            _services,
            _experimentDirectory,
            settingsProfile,
            position,
            out results);

        if (error != null)
            return error;

        // Results are non-null whenever the loader reports no error; that is the condition the
        // null-forgiving operator relies on.
        _loadedAlignmentResults[key] = results!;
        return null;
    }
}
