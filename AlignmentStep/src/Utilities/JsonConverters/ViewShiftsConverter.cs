using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlignmentStep.Models;
using SoftwareCommon.Models.Math;

namespace AlignmentStep.Utilities.JsonConverters;

/// <summary>
/// Stores per-tile view shifts. The outer key is an int, which System.Text.Json writes as a JSON
/// property name without help.
/// </summary>
public class ViewShiftsConverter :
    JsonConverter<Dictionary<int, IImmutableDictionary<Vector2I, ImageShift>>>
{
    public override void Write(
        Utf8JsonWriter writer,
        Dictionary<int, IImmutableDictionary<Vector2I, ImageShift>>? value,
        JsonSerializerOptions options)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // Create a mutable dictionary to store the serialized data
        Dictionary<int, Dictionary<string, double[]>> serializableDict = new();

        // Convert IImmutableDictionary to Dictionary
        foreach (var (outerKey, innerImmutableDict) in value)
        {
            // Convert inner IImmutableDictionary to Dictionary<string, double[]>
            Dictionary<string, double[]> innerDict = new();
            foreach (var (vector2I, shift) in innerImmutableDict)
            {
                // Format the Vector2I as a comma-separated tuple string
                var key = FormatTuple2(vector2I);
                // The order X, Y, Z, Confidence must match the order Read uses.
                innerDict[key] = new double[] { shift.X, shift.Y, shift.Z, shift.Confidence };
            }

            serializableDict[outerKey] = innerDict;
        }

        // Serialize to JSON
        JsonSerializer.Serialize(writer, serializableDict, options);
    }

    /// <summary>
    /// This is the reverse of Write. Any shift array without exactly four values is rejected.
    /// </summary>
    public override
        Dictionary<int, IImmutableDictionary<Vector2I, ImageShift>>?
        Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null; // Return null if the JSON is null
        }
        
        // Deserialize the JSON into the serializable dictionary format
        var serializableDict = JsonSerializer
            .Deserialize<Dictionary<int, Dictionary<string, double[]>>>(ref reader, options);

        // Convert the serializable dictionary into IImmutableDictionary
        var result = new Dictionary<int, IImmutableDictionary<Vector2I, ImageShift>>();
        // The null-forgiving operator relies on the null token check above.
        foreach (var (outerKey, innerSerializableDict) in serializableDict!)
        {
            // Convert inner Dictionary<string, double[]> to IImmutableDictionary<Vector2I, ImageShift>
            var innerDict = new Dictionary<Vector2I, ImageShift>();
            foreach (var (key, shift) in innerSerializableDict)
            {
                if (shift.Length != 4)
                {
                    throw new JsonException($"Expected an array of four values for view shift, got {shift.Length}.");
                }

                // Parse the key as a comma-separated (x, y) tuple string into a Vector2I
                Vector2I vector2I = ParseTuple2(key);
                // If two keys parse to the same tile, the later one overwrites the earlier.
                innerDict[vector2I] = new ImageShift(shift[0], shift[1], shift[2], shift[3]);
            }

            // A plain dictionary is filled first and then copied into an immutable one.
            result[outerKey] = innerDict.ToImmutableDictionary();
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
