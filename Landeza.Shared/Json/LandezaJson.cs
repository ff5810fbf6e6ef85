using System.Text.Json;

namespace Landeza.Shared.Json;

/// <summary>
/// Shared JSON settings: web defaults (camelCase names, case-insensitive reading).
/// </summary>
public static class LandezaJson
{
    public static JsonSerializerOptions Plain { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Same as <see cref="Plain"/>, written indented.
    /// </summary>
    public static JsonSerializerOptions Indented { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };
}
