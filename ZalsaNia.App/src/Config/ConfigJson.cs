using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalsaNia.App.Config;

/// <summary>
/// JSON serialization shared by the embedded default loader, the HTTP source, and the
/// cache store, so there is exactly one format. Strict parsing: unknown schema versions
/// and malformed documents parse as <c>null</c>; unknown properties inside a known schema
/// are ignored.
/// </summary>
internal static class ConfigJson
{
    /// <summary>Shared options: camelCase, case-insensitive read, indented write.</summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>Returns the parsed config, or <c>null</c> on malformed input or an unknown schema version.</summary>
    public static AppConfig? TryParse(string json)
    {
        // Empty or whitespace input is rejected up front, since the serializer would throw on it.
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            AppConfig? config = JsonSerializer.Deserialize<AppConfig>(json, Options);
            // The literal JSON null deserializes to a null config, and any schema version other
            // than 1 is rejected here.
            return config is not null && config.SchemaVersion == 1 ? config : null;
        }
        catch (JsonException)
        {
            // Only JsonException is caught; other exceptions propagate to the caller.
            return null;
        }
    }

    /// <summary>Serializes a config to the shared JSON form (used by the cache store).</summary>
    public static string Serialize(AppConfig config) => JsonSerializer.Serialize(config, Options);
}
