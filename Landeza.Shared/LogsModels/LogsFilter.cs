namespace Landeza.Shared.LogsModels;

/// <summary>
/// Selects the logs to delete: those older than <see cref="DeleteBeforeDate"/>.
/// </summary>
public class LogsFilter
{
    public DateTime DeleteBeforeDate { get; set; }
}
