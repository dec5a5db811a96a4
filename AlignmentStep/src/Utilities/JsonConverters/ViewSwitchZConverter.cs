using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using SoftwareCommon.Models.Math;

namespace AlignmentStep.Utilities.JsonConverters;

/// <summary>
/// Stores the handover depth for each tile under an int key, with one plain double per tile.
/// </summary>
public class ViewSwitchZConverter :
    JsonConverter<Dictionary<int, IImmutableDictionary<Vector2I, double>>>
{
    public override void Write(
        Utf8JsonWriter writer,
        Dictionary<int, IImmutableDictionary<Vector2I, double>>? value,
        JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // Create a mutable dictionary to store the serialized data
        Dictionary<int, Dictionary<string, double>> serializableDict = new();

        // Convert IImmutableDictionary to Dictionary
        foreach (var (outerKey, innerImmutableDict) in value)
        {
            // Convert inner IImmutableDictionary<Vector2I, double> to Dictionary<string, double>
            Dictionary<string, double> innerDict = new();
            foreach (var (vector2I, switchZ) in innerImmutableDict)
            {
                // Format the Vector2I as a comma-separated tuple string
                var key = FormatTuple2(vector2I);
                // The value is the fractional switching plane, for example 5.5, and it is written
                // without rounding.
                innerDict[key] = switchZ;
            }

            serializableDict[outerKey] = innerDict;
        }

        // Serialize to JSON
        JsonSerializer.Serialize(writer, serializableDict, options);
    }

    /// <summary>
    /// This is the reverse of Write. Only the string tile keys need parsing.
    /// </summary>
    public override 
        Dictionary<int, IImmutableDictionary<Vector2I, double>>?
        Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null; // Return null if the JSON is null
        }

        // Deserialize the JSON into the serializable dictionary format
        var serializableDict = JsonSerializer
            .Deserialize<Dictionary<int, Dictionary<string, double>>>(ref reader, options);

        // Convert the serializable dictionary into Dictionary<int, IImmutableDictionary<Vector2I, double>>
        var result = new Dictionary<int, IImmutableDictionary<Vector2I, double>>();
        // The null-forgiving operator relies on the null token check above.
        foreach (var (outerKey, innerSerializableDict) in serializableDict!)
        {
            // Convert inner Dictionary<string, double> to IImmutableDictionary<Vector2I, double>
            var innerDict = new Dictionary<Vector2I, double>();
            foreach (var (key, switchZ) in innerSerializableDict)
            {
                // Parse the key as a comma-separated (x, y) tuple string into a Vector2I
                Vector2I vector2I = ParseTuple2(key);
                // If two keys parse to the same tile, the later one overwrites the earlier.
                innerDict[vector2I] = switchZ;
            }

            result[outerKey] = innerDict.ToImmutableDictionary();
        }

        return result;
    }

    // Comma-separated tuple parsing utility
    private static (int, int) ParseTuple2(string s)
    {
        // Remove surrounding parentheses and split by comma
        var parts = s.Trim('(', ')').Split(',');
        // A key without exactly one comma is rejected. A number that cannot be parsed makes
        // int.Parse throw.
        if (parts.Length != 2)
        {
            throw new FormatException($"Invalid tuple format: {s}. Expected format is '(a, b)'.");
        }

        return (int.Parse(parts[0]), int.Parse(parts[1]));
    }

    // Comma-separated tuple string creation utility
    private static string FormatTuple2((int, int) tuple) =>
        $"({tuple.Item1}, {tuple.Item2})";
}
