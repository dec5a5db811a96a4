/*
 * Keeps a name-keyed collection of alignment results and hands each one out by name. Each result
 * added through the Results init accessor or through CreateNewResult gets this object as owner.
 * Reads and writes take the inherited ObjectLock. CreateNewResult calls OnModified, and Clone
 * builds a new instance from clones of each result.
 */
using AlignmentStep.Models.Settings;
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Settings.UserSettings;
using SoftwareCommon.Services;

namespace AlignmentStep.Models;

public class AlignmentResults : BaseUserSettings
{
    private readonly Dictionary<string, AlignmentResult> _results = new();

    public AlignmentResults()
    {
    }

    [JsonInclude]
    private Dictionary<string, AlignmentResult> Results
    {
        get => _results;
        // Clone and JSON deserialization use this accessor through JsonInclude; owners are set on
        // the values of the newly assigned dictionary.
        init
        {
            _results = value;
            foreach (var x in _results.Values)
                x.SetOwner(this);
        }
    }

    [JsonIgnore]
    public IImmutableList<string> ResultNames
    {
        get
        {
            lock (ObjectLock)
            {
                // Returns an immutable copy, so callers can enumerate the names after the lock is
                // released.
                return _results.Keys.ToImmutableArray();
            }
        }
    }

    public AlignmentResult? GetResult(string? name)
    {
        if (name == null)
            return null;

        lock (ObjectLock)
        {
            return _results.GetValueOrDefault(name);
        }
    }

    public void CreateNewResult(string name)
    {
        lock (ObjectLock)
        {
            AlignmentResult result = new()
            {
                ReferenceChannel = 0
            };
            result.SetOwner(this);
            // An existing name is overwritten and its old result is replaced.
            _results[name] = result;
            OnModified();
        }
    }

    public override object Clone()
    {
        lock (ObjectLock)
        {
            // Each result is cloned on its own, and the Results init accessor then sets the new
            // container as owner.
            var clone = _results.ToDictionary(kvp => kvp.Key, kvp => (AlignmentResult) kvp.Value.Clone());
            return new AlignmentResults
            {
                Results = clone
            };
        }
    }
}
