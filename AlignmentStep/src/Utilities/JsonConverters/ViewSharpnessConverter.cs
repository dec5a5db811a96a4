using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using SoftwareCommon.Models.Math;

namespace AlignmentStep.Utilities.JsonConverters;

/// <summary>
/// Stores per-tile sharpness profiles with one value per z-slice. Arrays of any length are allowed.
/// </summary>
public class ViewSharpnessConverter :
    JsonConverter<Dictionary<(int, int), IImmutableDictionary<Vector2I, double[]>>>
{
    public override void Write(
        Utf8JsonWriter writer,
        Dictionary<(int, int), IImmutableDictionary<Vector2I, double[]>>? value,
        JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue(); // Write null if the value is null
            return;
        }

        Dictionary<string, Dictionary<string, double[]>> serializableDict = new();

        // Two-level dictionary: tuple of time/channel each to tile ID to sharpness values per z-slice
        foreach (var (keyTuple, nestedDict) in value)
        {
            // Convert outer key to a string:
            string serializableKeyTuple = FormatTuple2(keyTuple);

            // Convert the nested IImmutableDictionary to a serializable Dictionary<string, double[]>
            Dictionary<string, double[]> serializableNestedDict = new();
            foreach (var (tileId, tileSharpnessValues) in nestedDict)
            {
                string serializableTileKey = FormatTuple2(tileId);
                // The array is stored by reference, not copied, so changes made before the JSON is
                // written will appear in the output.
                serializableNestedDict[serializableTileKey] = tileSharpnessValues;
            }

            serializableDict[serializableKeyTuple] = serializableNestedDict; // Assign back into outer tuple key
        }

        // Serialize the dictionary to JSON
        JsonSerializer.Serialize(writer, serializableDict, options);
    }

    /// <summary>
    /// Unlike the other converters, this one has no length check, because profile length depends on
    /// the slice count.
    /// </summary>
    public override
        Dictionary<(int, int), IImmutableDictionary<Vector2I, double[]>>?
        Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null; // Return null if the JSON is null
        }

        // Deserialize the JSON into the intermediary serializable format
        var serializableDict = JsonSerializer
            .Deserialize<Dictionary<string, Dictionary<string, double[]>>>(ref reader, options);

        // Convert the Dictionary<string, Dictionary<string, double[]>> to Dictionary<(int, int), IImmutableDictionary<Vector2I, double[]>>
        var result = new Dictionary<(int, int), IImmutableDictionary<Vector2I, double[]>>();

        // Two-level dictionary: tuple of time/channel each to tile ID to sharpness values per z-slice
        foreach (var (keyTuple, nestedSerializableDict) in serializableDict!)
        {
            // Convert the outer key as a comma-separated "(x, y)" tuple string into an (int, int) tuple
            var outerKey = ParseTuple2(keyTuple);
            // These values rebuild the same (int, int) key that was parsed. The order of time
            // first and channel second must be kept.
            var outTime = outerKey.Item1;
            var outChannel = outerKey.Item2;

            // Re-assign the already deserialized nested dictionary to the new one
            var nestedDictBuilder = ImmutableDictionary.CreateBuilder<Vector2I, double[]>();

            foreach (var (tileKey, sharpnessValues) in nestedSerializableDict)
            {
                // Convert the nested key as a comma-separated "(x, y)" tuple string into an Vector2I
                Vector2I tileId = ParseTuple2(tileKey);
                // If two keys parse to the same tile, the later one overwrites the earlier.
                nestedDictBuilder[tileId] = sharpnessValues;
            }

            result[(outTime, outChannel)] = nestedDictBuilder.ToImmutable();
        }

        return result;
    }

    // Comma-separated tuple parsing utility
    private static (int, int) ParseTuple2(string s)
    {
        // Remove surrounding parentheses and split by comma
        var parts = s.Trim('(', ')').Split(',');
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
