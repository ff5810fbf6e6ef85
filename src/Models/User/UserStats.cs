/*
 * Tracks one user's history as two lists. IP entries each hold an occurrence type and a UTC time.
 * Data points each capture ban and deletion state, policy names and named counts at their UTC
 * creation time.
 */
using MongoDB.Entities;

namespace Landeza.Server.Common.Models.User;

public class UserStats : Entity
{
    public List<UserStatsIPPoint> IPs { get; set; } = [];
    public List<UserStatsDataPoint> DataPoints { get; set; } = [];
    public string UserId { get; set; }
    public string UserName { get; set; }
    public DateTime UserCreationDate { get; set; }
}

public class UserStatsIPPoint
{
    public string IP { get; set; }
    public string OccurrenceType { get; set; }
    public DateTime OccurrenceDate { get; set; } = DateTime.UtcNow;
}

public class UserStatsDataPoint
{
    public bool IsBanned { get; set; }
    public DateTime? UserDeletionDate { get; set; }
    public bool IsDeleted { get; set; }
    public List<string> Policies { get; set; } = [];
    /// <summary>
    /// Maps each count name to a long tally and starts empty.
    /// </summary>
    public Dictionary<string, long> Counts { get; set; } = new();
    public DateTime DataPointCreationDate { get; set; } = DateTime.UtcNow;
}
