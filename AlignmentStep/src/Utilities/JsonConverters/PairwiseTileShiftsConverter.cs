using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlignmentStep.Models;
using SoftwareCommon.Models.Math;

namespace AlignmentStep.Utilities.JsonConverters;

/// <summary>
/// Stores pairwise tile shifts in JSON. Tuple keys are written as strings because JSON object keys
/// must be strings.
/// </summary>
public class PairwiseTileShiftsConverter :
    JsonConverter<Dictionary<(int, int), IImmutableDictionary<(Vector2I Tile1, Vector2I Tile2), ImageShift>>>
{
    public override void Write(
        Utf8JsonWriter writer,
        Dictionary<(int, int), IImmutableDictionary<(Vector2I Tile1, Vector2I Tile2), ImageShift>>? value,
        JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue(); // Write null if the value is null
            return;
        }

        // Serializable form where each shift is stored as a single double []
        Dictionary<string, Dictionary<string, double[]>> serializableDict = new();

        // Nested dictionary: outer levels (timepoint, channel) * (Tile1, Tile2) * shift_offset, each is string combining tile pairs and ImageShift
        foreach (var (keyTuple, nestedDict) in value)
        {
            // Convert outer key to a string:
            var serializableKeyTuple = FormatTuple2(keyTuple);

            // Convert the IImmutableDictionary to a serializable Dictionary<string, double[]>
            Dictionary<string, double[]> serializableNestedDict = new();

            foreach (var (tilePair, shift) in nestedDict)
            {
                // Compose the nested key from a double-tuple of Vector2I tile positions into a string
                var serializableTilePairKey = FormatTuple4((tilePair.Tile1, tilePair.Tile2));

                // Each shift is stored as a fixed order of four values, X, Y, Z and Confidence,
                // and Read expects exactly that order.
                serializableNestedDict[serializableTilePairKey] = [shift.X, shift.Y, shift.Z, shift.Confidence];
            }

            serializableDict[serializableKeyTuple] = serializableNestedDict;
        }

        // Serialize the dictionary to JSON
        JsonSerializer.Serialize(writer, serializableDict, options);
    }

    /// <summary>
    /// This is the reverse of Write. Any malformed key or array causes an exception rather than
    /// skipping the entry.
    /// </summary>
    public override Dictionary<(int, int), IImmutableDictionary<(Vector2I Tile1, Vector2I Tile2), ImageShift>>? Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null; // Return null if the JSON is null
        }

        // Deserialize the JSON into the intermediary serializable format
        var serializableDict = JsonSerializer
            .Deserialize<Dictionary<string, Dictionary<string, double[]>>>(ref reader, options);

        // Convert the Dictionary<string, Dictionary<string, double[]>> to Dictionary<(int, int), IImmutableDictionary<(Vector2I, Vector2I), ImageShift>>
        var result = new Dictionary<(int, int), IImmutableDictionary<(Vector2I Tile1, Vector2I Tile2), ImageShift>>();

        // The null-forgiving operator assumes the token was not null. That was already checked
        // above.
        foreach (var (keyTuple, nestedSerializableDict) in serializableDict!)
        {
            // Convert the outer key as a comma-separated "(x, y)" tuple string into an (int, int) tuple
            var outerKey = ParseTuple2(keyTuple);

            // Directly create the nested dictionary as a series of tuple combinations mapped to shifts
            var nestedDictBuilder = ImmutableDictionary
                .CreateBuilder<(Vector2I Tile1, Vector2I Tile2), ImageShift>();

            foreach (var (tilePairKey, shift) in nestedSerializableDict)
            {
                // Parse the offsets keys as a nested comma-separated "((x, y), (x, y))" tuple of tuples string
                // and convert into an ((Vector2I Tile1, Vector2I Tile2)) tuple
                var parsedTilePair = ParseTuple4(tilePairKey);
                // The int tuples are converted to Vector2I here so the keys match the type used in
                // the dictionary.
                var tilePair = (
                    (Vector2I)parsedTilePair.Tile1Position,
                    (Vector2I)parsedTilePair.Tile2Position
                );

                // Parse shift values into an ImageShift
                if (shift.Length != 4)
                {
                    // A shift array with any other length is rejected.
                    throw new JsonException($"Expected an array of four values for tile shift, got {shift.Length}.");
                }

                var imageShift = new ImageShift(shift[0], shift[1], shift[2], shift[3]);
                // If two string keys parse to the same tile pair, the later one overwrites the
                // earlier.
                nestedDictBuilder[tilePair] = imageShift;
            }

            result[outerKey] = nestedDictBuilder.ToImmutable();
        }

        return result;
    }

    // Comma-separated, nested tuple of tuples string parsing utility
    private static ((int x, int y) Tile1Position, (int x, int y) Tile2Position) ParseTuple4(string s)
    {
        // Remove surrounding parentheses and split by comma
        var parts = s.Replace("(", "").Replace(")", "").Split(',');
        // This strips every parenthesis, not just the outer ones, so "((1, 2), (3, 4))" becomes
        // four parts. int.Parse accepts the leading spaces left by ", ".
        if (parts.Length != 4)
        {
            throw new FormatException($"Invalid tuple format: {s}. Expected format is '((a, b), (c, d))'.");
        }

        return ((int.Parse(parts[0]), int.Parse(parts[1])), (int.Parse(parts[2]), int.Parse(parts[3])));
    }

    /// <summary>
    /// This only trims the outer parentheses. int.Parse accepts the space that FormatTuple2 leaves
    /// after the comma.
    /// </summary>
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

    // Comma-separated, nested tuple of tuples string creation utility
    private static string FormatTuple4(((int, int) Tile1Position, (int, int) Tile2Position) tuple)
        => $"(({tuple.Tile1Position.Item1}, {tuple.Tile1Position.Item2}), " +
           $"({tuple.Tile2Position.Item1}, {tuple.Tile2Position.Item2}))";

    // Comma-separated tuple string creation utility
    private static string FormatTuple2((int, int) tuple) =>
        $"({tuple.Item1}, {tuple.Item2})";
}
