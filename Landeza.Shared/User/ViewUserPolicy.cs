/*
 * Groups a user's limits by feature in nested classes. Each nested property has the limit name
 * that DefaultPolicy carries after its feature prefix, for example
 * DiscussionPolicies.MaxAllowedFileSize and Discussion_MaxAllowedFileSize. Every group is created
 * on construction, so none of them is null on a new instance.
 */
namespace Landeza.Shared.User;

/// <summary>
/// A user's policies and limits per feature; property names follow the stored policy so it maps by name.
/// </summary>
public class ViewUserPolicy
{
    /// <summary>
    /// Policy names currently held by the user; empty by default.
    /// </summary>
    public List<string> LatestPolicies { get; set; } = [];
    public DateTime LastTimeUpdated { get; set; }
    public GeneralPol GeneralPolicies { get; set; } = new();
    public DiscussionsPol DiscussionPolicies { get; set; } = new();
    public PerspectiveExchangePol PerspectiveExchangePolicies { get; set; } = new();
    public TimelinesPol TimelinesPolicies { get; set; } = new();
    public WorkoutPol WorkoutPolicies { get; set; } = new();
    /// <summary>
    /// Both plan fields are nullable and stay null until set.
    /// </summary>
    public string? PlanKey { get; set; }
    public DateTime? PlanPeriodEnd { get; set; }

    public class GeneralPol
    {
        public int MaxAllowedGroups { get; set; }
    }

    public class DiscussionsPol
    {
        public short MaxAllowedUploadFiles { get; set; }
        public int MaxAllowedFileSize { get; set; }
        public int MaxMonthlyCreate { get; set; }
        /// <summary>
        /// Starts empty, not null.
        /// </summary>
        public List<string> ValidUploadFilesTypes { get; set; } = [];
    }

    public class PerspectiveExchangePol
    {
        public int MaxAllowedParticipants { get; set; }
        public int MaxMonthlyCreate { get; set; }
        public bool PrivateSessionsEnabled { get; set; }
    }

    public class TimelinesPol
    {
        public int MaxYearlyEvents { get; set; }
        public int MaxCategories { get; set; }
    }

    public class WorkoutPol
    {
        /// <summary>
        /// Typed long, like Workouts_MaxBackupSize in DefaultPolicy.
        /// </summary>
        public long MaxBackupSize { get; set; }
    }
}
