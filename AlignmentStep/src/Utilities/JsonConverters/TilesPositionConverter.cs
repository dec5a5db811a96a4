using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using SoftwareCommon.Models.Math;

namespace AlignmentStep.Utilities.JsonConverters;

/// <summary>
/// Stores tile positions per (int, int) key, with each Vector3D written as three doubles in X, Y, Z
/// order.
/// </summary>
public class TilesPositionConverter :
    JsonConverter<Dictionary<(int, int), IImmutableDictionary<Vector2I, Vector3D>>>
{
    public override void Write(
        Utf8JsonWriter writer,
        Dictionary<(int, int), IImmutableDictionary<Vector2I, Vector3D>>? value,
        JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue(); // Write null if the value is null
            return;
        }

        Dictionary<string, Dictionary<string, double[]>> serializableDict = new();

        // Nested dictionary: tuple of time/channel each to tile ID to position
        foreach (var (keyTuple, nestedDict) in value)
        {
            // Convert outer key to a string:
            string serializableKeyTuple = FormatTuple2(keyTuple);

            // Convert the nested IImmutableDictionary to a serializable Dictionary<string, double[]>
            Dictionary<string, double[]> serializableNestedDict = new();
            foreach (var (tileId, tilePosition) in nestedDict)
            {
                string serializableOffsetTuple = FormatTuple2(tileId);
                // The order X, Y, Z must match the order Read uses to rebuild the Vector3D.
                serializableNestedDict[serializableOffsetTuple] = [tilePosition.X, tilePosition.Y, tilePosition.Z];
            }

            serializableDict[serializableKeyTuple] = serializableNestedDict; // Assign back into outer tuple key
        }

        // Serialize the dictionary to JSON
        JsonSerializer.Serialize(writer, serializableDict, options);
    }

    /// <summary>
    /// This is the reverse of Write. Any position array that does not have three values is
    /// rejected.
    /// </summary>
    public override
        Dictionary<(int, int), IImmutableDictionary<Vector2I, Vector3D>>?
        Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null; // Return null if the JSON is null
        }

        // Deserialize the JSON into the intermediary serializable format
        var serializableDict = JsonSerializer
            .Deserialize<Dictionary<string, Dictionary<string, double[]>>>(ref reader, options);

        // Convert the Dictionary<string, Dictionary<string, double[]>> to Dictionary<(int, int), IImmutableDictionary<Vector2I, Vector3D>>
        var result = new Dictionary<(int, int), IImmutableDictionary<Vector2I, Vector3D>>();

        // Nested dictionary: tuple of time/channel each to tile ID to position
        foreach (var (keyTuple, nestedSerializableDict) in serializableDict!)
        {
            // Convert the outer key as a comma-separated "(x, y)" tuple string into an (int, int) tuple
            var outerKey = ParseTuple2(keyTuple);

            // Directly create the nested dictionary as a series of tile IDs mapped to positions
            var nestedDictBuilder = ImmutableDictionary
                .CreateBuilder<Vector2I, Vector3D>();

            // The length check comes before key parsing, so a bad array is reported before a bad
            // key.
            foreach (var (offsetsTuple, offset) in nestedSerializableDict)
            {
                // Parse position values into a Vector3D
                if (offset.Length != 3)
                {
                    throw new JsonException(
                        $"Expected an array of three double values for tile position, got {offset.Length}.");
                }

                Vector2I offsetsTupleKey = ParseTuple2(offsetsTuple);
                // The double triple is converted explicitly into a Vector3D.
                var offsetTuple = (Vector3D)(offset[0], offset[1], offset[2]);
                // If two keys parse to the same tile, the later one overwrites the earlier.
                nestedDictBuilder[offsetsTupleKey] = offsetTuple;
            }

            result[outerKey] = nestedDictBuilder.ToImmutable();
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
