/*
 * A log entry as sent to clients; exception, level, message and source may each be null.
 */
namespace Landeza.Shared.LogsModels;

/// <summary>
/// One server log entry.
/// </summary>
public class ViewLog
{
    public string Id { get; set; } = string.Empty;
    public string? Exception { get; set; }
    public string? Level { get; set; }
    public string? RenderedMessage { get; set; }
    public string? SourceContext { get; set; }
    public DateTime Timestamp { get; set; }
}
