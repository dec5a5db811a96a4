using System.Collections.Immutable;

namespace SoftwareCommon.Models.Core;

/// <summary>
/// An immutable list that compares by its elements in order, so a record holding it keeps value
/// equality.
/// </summary>
public sealed class ImmutableEquatableList<T> : IEquatable<ImmutableEquatableList<T>>
{
    private readonly ImmutableArray<T> _items;

    public ImmutableEquatableList(ImmutableArray<T> items)
    {
        _items = items.IsDefault ? ImmutableArray<T>.Empty : items;
    }

    public bool Equals(ImmutableEquatableList<T>? other) =>
        other is not null && _items.AsSpan().SequenceEqual(other._items.AsSpan(), EqualityComparer<T>.Default);

    public override bool Equals(object? obj) => Equals(obj as ImmutableEquatableList<T>);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in _items)
            hash.Add(item);
        return hash.ToHashCode();
    }

    public static implicit operator ImmutableEquatableList<T>(ImmutableArray<T> items) => new(items);
}
