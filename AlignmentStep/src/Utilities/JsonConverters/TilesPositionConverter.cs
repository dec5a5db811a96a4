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
                string serializableTileKey = FormatTuple2(tileId);
                // The order X, Y, Z must match the order Read uses to rebuild the Vector3D.
                serializableNestedDict[serializableTileKey] = [tilePosition.X, tilePosition.Y, tilePosition.Z];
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
            foreach (var (tileKey, positionValues) in nestedSerializableDict)
            {
                // Parse position values into a Vector3D
                if (positionValues.Length != 3)
                {
                    throw new JsonException(
                        $"Expected an array of three double values for tile position, got {positionValues.Length}.");
                }

                Vector2I tileId = ParseTuple2(tileKey);
                // The double triple is converted explicitly into a Vector3D.
                var tilePosition = (Vector3D)(positionValues[0], positionValues[1], positionValues[2]);
                // If two keys parse to the same tile, the later one overwrites the earlier.
                nestedDictBuilder[tileId] = tilePosition;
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
