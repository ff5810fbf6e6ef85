using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Landeza.Server.Common.Services.EmbeddedMongo;

/// <summary>
/// One line of mongod's log as read by <see cref="MongoLogLineParser"/>. A line that is not a
/// JSON log object keeps only <see cref="Raw"/>, at Debug level.
/// </summary>
public class MongoLogEvent
{
    public LogLevel Level { get; init; } = LogLevel.Information;

    /// <summary>The "c" field, e.g. NETWORK or STORAGE.</summary>
    public string? Component { get; init; }

    /// <summary>The "ctx" field: the thread or connection that logged, e.g. listener or conn12.</summary>
    public string? Context { get; init; }

    public string? Message { get; init; }

    /// <summary>The "attr" object, cloned so it outlives the parsed document.</summary>
    public JsonElement? Attributes { get; init; }

    public string Raw { get; init; } = string.Empty;
}
