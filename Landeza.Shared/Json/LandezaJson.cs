using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Landeza.Shared.Json;

/// <summary>
/// Shared JSON settings: web defaults (camelCase names, case-insensitive reading).
/// </summary>
public static class LandezaJson
{
    public static JsonSerializerOptions Plain { get; } = new(JsonSerializerDefaults.Web) { TypeInfoResolver = new DefaultJsonTypeInfoResolver() };

    /// <summary>
    /// Same as <see cref="Plain"/>, written indented.
    /// </summary>
    public static JsonSerializerOptions Indented { get; } = new(JsonSerializerDefaults.Web) { TypeInfoResolver = new DefaultJsonTypeInfoResolver(), WriteIndented = true };
}
