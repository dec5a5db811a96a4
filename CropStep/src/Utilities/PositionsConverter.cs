/*
 * Serializes a dictionary keyed by pairs of names as a JSON object whose property names join the
 * two names with an underscore, and splits them back into pairs on read. A round trip works only
 * when neither name contains the separator, since Read accepts only keys that split into exactly
 * two parts.
 */
using CropStep.Models.Settings;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CropStep.Utilities;

public class PositionsConverter : JsonConverter<IImmutableDictionary<(string,
    string), PositionCropSettings>>
{
    private const string Separator = "_";

    public override void Write(Utf8JsonWriter writer,
        IImmutableDictionary<(string, string), PositionCropSettings> value,
        JsonSerializerOptions options)
    {
        var dictionary =
            new Dictionary<string, PositionCropSettings>();

        // Serialize as a regular dictionary
        foreach (var kvp in value)
        {
            // Distinct pairs can join to the same key: ("a_b", "c") and ("a", "b_c") both give
            // "a_b_c", and the later entry overwrites the earlier one.
            var key = kvp.Key.Item1 + Separator + kvp.Key.Item2;
            dictionary[key] = kvp.Value;
        }

        JsonSerializer.Serialize(writer, dictionary, options);
    }

    public override IImmutableDictionary<(string, string),
        PositionCropSettings>
        Read(ref Utf8JsonReader reader, Type typeToConvert,
            JsonSerializerOptions options)
    {
        // First, read the dictionary as a regular Dictionary<string,
        // PositionCropSettings>
        var dictionary =
            JsonSerializer.Deserialize<Dictionary<string,
                PositionCropSettings>>(
                ref reader, options);

        // A JSON null yields a null dictionary and is rejected here, while an empty object gives
        // an empty result.
        if (dictionary == null)
        {
            throw new JsonException(
                "Failed to deserialize positions data, null value encountered.");
        }

        var builder =
            ImmutableDictionary
                .CreateBuilder<(string, string),
                    PositionCropSettings>();

        // Convert each string key back into a tuple
        foreach (var (key, value) in dictionary)
        {
            var parts =
                key.Split(Separator, StringSplitOptions.None);
            // StringSplitOptions.None keeps empty parts, so "_pos" becomes ("", "pos"), while
            // "a_b_c" gives three parts and throws.
            if (parts.Length == 2)
                builder[(parts[0], parts[1])] = value;
            else
                throw new JsonException(
                    $"Invalid key format: {key}. Expected format: 'SettingsProfile{Separator}Position'.");
        }

        return builder.ToImmutable();
    }
}
