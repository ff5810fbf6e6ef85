namespace Landeza.Shared.User;

/// <summary>
/// Statistics of one user for administrators: account state, IP events, daily data points and limits.
/// </summary>
public class ViewUserStats
{
    public string? UserId { get; set; }
    public string? UserName { get; set; }
    public DateTime UserCreationDate { get; set; }
    public bool IsBanned { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime? DeletionDate { get; set; }
    public bool IsAdmin { get; set; }
    public List<ViewUserStatsIPPoint> IPs { get; set; } = [];
    public List<ViewUserStatsDataPoint> DataPoints { get; set; } = [];
    public List<string> CurrentPolicies { get; set; } = [];
    public DefaultPolicy? Limits { get; set; }
    public List<ViewLimitChange> LimitChanges { get; set; } = [];
    public string? PlanKey { get; set; }
    public DateTime? PlanPeriodEnd { get; set; }
}

/// <summary>
/// An IP address seen for a user, and on which kind of event (see <see cref="IPUsage"/>).
/// </summary>
public class ViewUserStatsIPPoint
{
    public string? IP { get; set; }
    public DateTime OccurrenceDate { get; set; }
    public string? OccurrenceType { get; set; }
}

/// <summary>
/// A snapshot of a user's state with named counters.
/// </summary>
public class ViewUserStatsDataPoint
{
    public DateTime DataPointCreationDate { get; set; }
    public bool IsBanned { get; set; }
    public bool IsDeleted { get; set; }
    public List<string> Policies { get; set; } = [];
    public DateTime? UserDeletionDate { get; set; }
    public Dictionary<string, long> Counts { get; set; } = [];
}

/// <summary>
/// A change of a user's limits and its reason.
/// </summary>
public class ViewLimitChange
{
    public string? Reason { get; set; }
    public DateTime ChangedOn { get; set; }
}
