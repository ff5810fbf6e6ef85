/*
 * A flat set of limits whose names are a feature prefix plus a limit name. ViewUserPolicy nests
 * the same limits, so Discussion_MaxMonthlyCreate corresponds to
 * DiscussionPolicies.MaxMonthlyCreate.
 */
namespace Landeza.Shared.User;

/// <summary>
/// The limits of a user, flattened as feature_limit.
/// </summary>
public class DefaultPolicy
{
    public int General_MaxAllowedGroups { get; set; }
    public short Discussion_MaxAllowedUploadFiles { get; set; }
    public int Discussion_MaxAllowedFileSize { get; set; }
    public int Discussion_MaxMonthlyCreate { get; set; }
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public List<string> Discussion_ValidUploadFilesTypes { get; set; } = [];
    public int PerspectiveExchange_MaxAllowedParticipants { get; set; }
    public int PerspectiveExchange_MaxMonthlyCreate { get; set; }
    public bool PerspectiveExchange_PrivateSessionsEnabled { get; set; }
    public int Timelines_MaxYearlyEvents { get; set; }
    public int Timelines_MaxCategories { get; set; }
    /// <summary>
    /// The only limit stored as a long.
    /// </summary>
    public long Workouts_MaxBackupSize { get; set; }
}
