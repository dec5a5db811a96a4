namespace SoftwareCommon.Models.Core;

/// <summary>
/// A dictionary key that may hold null (for example "no settings profile"), compared by value.
/// </summary>
public readonly record struct NullableKey<T>(T? Value)
{
    public static implicit operator NullableKey<T>(T? value) => new(value);

    public override string ToString() => Value?.ToString() ?? "";
}
