using System.Collections.Immutable;

namespace SoftwareCommon.Models.Core;

/// <summary>
/// An immutable dictionary that compares by its entries, in any order, so a record holding it
/// keeps value equality.
/// </summary>
public sealed class ImmutableEquatableDictionary<TKey, TValue> : IEquatable<ImmutableEquatableDictionary<TKey, TValue>>
    where TKey : notnull
{
    private readonly IImmutableDictionary<TKey, TValue> _items;

    public ImmutableEquatableDictionary(IImmutableDictionary<TKey, TValue> items)
    {
        _items = items;
    }

    public bool Equals(ImmutableEquatableDictionary<TKey, TValue>? other)
    {
        if (other is null || other._items.Count != _items.Count)
            return false;

        foreach (var (key, value) in _items)
        {
            if (!other._items.TryGetValue(key, out var otherValue) || !EqualityComparer<TValue>.Default.Equals(value, otherValue))
                return false;
        }

        return true;
    }

    public override bool Equals(object? obj) => Equals(obj as ImmutableEquatableDictionary<TKey, TValue>);

    /// <summary>
    /// Order-independent: the entries' hashes are combined by a sum.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = 0;
        foreach (var (key, value) in _items)
            hash += HashCode.Combine(key, value);
        return hash;
    }
}
