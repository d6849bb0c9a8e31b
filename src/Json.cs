/*
 * Serializes and reads the plugin's wire and save objects with Newtonsoft.Json, sharing one
 * settings object in both directions.
 */
using Newtonsoft.Json;

namespace WantedExtensions;

internal static class Json
{
    /// <summary>
    /// TypeNameHandling.None ignores embedded type names, and MaxDepth 32 makes deeper nesting
    /// throw while reading.
    /// </summary>
    private static readonly JsonSerializerSettings Settings = new()
    {
        TypeNameHandling = TypeNameHandling.None, MaxDepth = 32
    };

    internal static string Write(object value, bool pretty = false)
        => JsonConvert.SerializeObject(value, pretty ? Formatting.Indented : Formatting.None, Settings);

    internal static T? Read<T>(string text)
        => JsonConvert.DeserializeObject<T>(text, Settings);
}
