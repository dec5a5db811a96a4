using System.Text.Json;
using System.Text.Json.Nodes;

namespace SoftwareCommon.Utilities;

/// <summary>
/// Reads and writes JSON files and strings (indented, System.Text.Json). The <c>Try</c> methods
/// return an error message, or null on success.
/// </summary>
public static class Json
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    #region Loading

    /// <summary>
    /// Throws on malformed JSON.
    /// </summary>
    public static T LoadFromJsonString<T>(string json) => JsonSerializer.Deserialize<T>(json, Options)!;

    public static T LoadFromJsonFile<T>(string path) => LoadFromJsonString<T>(File.ReadAllText(path));

    /// <summary>
    /// Fails on malformed JSON and on a JSON null.
    /// </summary>
    public static string? TryLoadFromJsonString<T>(string json, out T value)
    {
        value = default!;
        return TryLoadFromJsonString(json, ref value);
    }

    /// <summary>
    /// As the <c>out</c> form, but <paramref name="value"/> keeps its value on failure;
    /// <paramref name="options"/> replaces the default serializer options.
    /// </summary>
    public static string? TryLoadFromJsonString<T>(string json, ref T value, JsonSerializerOptions? options = null)
    {
        try
        {
            var loaded = JsonSerializer.Deserialize<T>(json, options ?? Options);
            if (loaded == null)
                return "The JSON document holds no value.";

            value = loaded;
            return null;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            return ex.Message;
        }
    }

    public static string? TryLoadFromJsonFile<T>(string path, out T value)
    {
        value = default!;
        try
        {
            return TryLoadFromJsonString(File.ReadAllText(path), out value);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
    }

    #endregion

    #region Saving

    /// <summary>
    /// Writes to a temporary file first, so an interrupted save leaves the old file whole.
    /// </summary>
    public static void SaveToJsonFile<T>(string path, T value) => WriteFile(path, JsonSerializer.Serialize(value, Options));

    public static string? TrySaveToJsonFile<T>(string path, T value)
    {
        try
        {
            SaveToJsonFile(path, value);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Sets the top-level string property <paramref name="propertyName"/> of the JSON object in
    /// <paramref name="filePath"/>, keeping the rest of the file.
    /// </summary>
    public static void SetProperty(string filePath, string propertyName, string value)
    {
        var root = JsonNode.Parse(File.ReadAllText(filePath)) as JsonObject
                   ?? throw new JsonException($"{filePath} does not hold a JSON object.");
        root[propertyName] = value;
        WriteFile(filePath, root.ToJsonString(Options));
    }

    private static void WriteFile(string path, string json)
    {
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, json);
        File.Move(temporaryPath, path, true);
    }

    #endregion
}
