using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraviNia.Shared;

/// <summary>The JSON settings shared by the client and the server: camelCase names, enums as strings.</summary>
public static class Json
{
    /// <summary>
    /// Case-insensitive reading and the case-insensitive enum converter let either side read names
    /// in any case; nulls are left out when writing.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
    };

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}
