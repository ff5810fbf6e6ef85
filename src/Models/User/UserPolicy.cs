/*
 * Stores a user's plan limits in five nested policy groups and converts them to and from the
 * shared DefaultPolicy type. GetPolicyLimits flattens the eleven nested values into a
 * DefaultPolicy, and SetPolicy writes the same eleven values back, so the two methods form a round
 * trip. SetPolicy is gated by ShouldResetOnUpgradeOrDowngrade and can append a changelog entry.
 * Neither method reads or writes the plan fields, Note, LatestPolicies or LastTimeUpdated. The
 * class is partial and marked for Mapster mapper generation.
 */
using MongoDB.Entities;
using Landeza.Shared.User;

namespace Landeza.Server.Common.Models.User;

[Mapster.GenerateMapper]
public partial class UserPolicy : Entity
{
    //Latest policies set
    public List<string> LatestPolicies { get; set; } = [];
    /// <summary>
    /// When this is false, SetPolicy returns at once: no limit changes and no changelog entry, even
    /// if a reason is passed.
    /// </summary>
    public bool ShouldResetOnUpgradeOrDowngrade { get; set; } = true;
    /// <summary>
    /// This is set at construction, and SetPolicy does not update it.
    /// </summary>
    public DateTime LastTimeUpdated { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Each nested group starts with its defaults, so GetPolicyLimits and SetPolicy can dereference
    /// the groups without null checks unless one is later set to null.
    /// </summary>
    public GeneralPol GeneralPolicies { get; set; } = new();
    public DiscussionsPol DiscussionPolicies { get; set; } = new();
    public PerspectiveExchangePol PerspectiveExchangePolicies { get; set; } = new();
    public TimelinesPol TimelinesPolicies { get; set; } = new();
    public WorkoutPol WorkoutPolicies { get; set; } = new();

    /// <summary>
    /// Entries are added only by SetPolicy when it is given a reason, and this class never removes
    /// any.
    /// </summary>
    public List<UserPolicyChange> Changelogs { get; set; } = [];
    public string Note { get; set; }

    public string PlanKey { get; set; }
    public DateTime? PlanPeriodEnd { get; set; }
    public string PlanSource { get; set; }

    /// <summary>
    /// Flattens the nested limits into one DefaultPolicy, prefixing each field with its group name.
    /// For example, DiscussionPolicies.MaxMonthlyCreate = 5 becomes Discussion_MaxMonthlyCreate =
    /// 5.
    /// </summary>
    public DefaultPolicy GetPolicyLimits()
    {
        return new DefaultPolicy
               {
                   General_MaxAllowedGroups                 = GeneralPolicies.MaxAllowedGroups,
                   Discussion_MaxAllowedFileSize            = DiscussionPolicies.MaxAllowedFileSize,
                   Discussion_MaxAllowedUploadFiles         = DiscussionPolicies.MaxAllowedUploadFiles,
                   Discussion_MaxMonthlyCreate              = DiscussionPolicies.MaxMonthlyCreate,
                   Discussion_ValidUploadFilesTypes         = DiscussionPolicies.ValidUploadFilesTypes,
                   PerspectiveExchange_MaxAllowedParticipants = PerspectiveExchangePolicies.MaxAllowedParticipants,
                   PerspectiveExchange_MaxMonthlyCreate     = PerspectiveExchangePolicies.MaxMonthlyCreate,
                   PerspectiveExchange_PrivateSessionsEnabled = PerspectiveExchangePolicies.PrivateSessionsEnabled,
                   Timelines_MaxYearlyEvents                  = TimelinesPolicies.MaxYearlyEvents,
                   Timelines_MaxCategories                    = TimelinesPolicies.MaxCategories,
                   Workouts_MaxBackupSize                     = WorkoutPolicies.MaxBackupSize
               };
    }

    /// <summary>
    /// Copies each limit from policy into the nested groups, the inverse of GetPolicyLimits, and
    /// then optionally logs why.
    /// </summary>
    public void SetPolicy(DefaultPolicy policy, string changeReason = null)
    {
        if (!ShouldResetOnUpgradeOrDowngrade)
        {
            return;
        }
        GeneralPolicies.MaxAllowedGroups    = policy.General_MaxAllowedGroups;
        DiscussionPolicies.MaxAllowedUploadFiles = policy.Discussion_MaxAllowedUploadFiles;
        DiscussionPolicies.MaxAllowedFileSize = policy.Discussion_MaxAllowedFileSize;
        DiscussionPolicies.MaxMonthlyCreate    = policy.Discussion_MaxMonthlyCreate;
        DiscussionPolicies.ValidUploadFilesTypes = policy.Discussion_ValidUploadFilesTypes;
        PerspectiveExchangePolicies.MaxAllowedParticipants    = policy.PerspectiveExchange_MaxAllowedParticipants;
        PerspectiveExchangePolicies.MaxMonthlyCreate     = policy.PerspectiveExchange_MaxMonthlyCreate;
        PerspectiveExchangePolicies.PrivateSessionsEnabled    = policy.PerspectiveExchange_PrivateSessionsEnabled;
        TimelinesPolicies.MaxYearlyEvents           = policy.Timelines_MaxYearlyEvents;
        TimelinesPolicies.MaxCategories             = policy.Timelines_MaxCategories;
        WorkoutPolicies.MaxBackupSize               = policy.Workouts_MaxBackupSize;

        // Only a non-null reason is logged. An empty string still adds an entry, and its ChangedOn
        // is the time of this call.
        if (changeReason != null)
        {
            Changelogs.Add(new UserPolicyChange
                           {
                               Reason = changeReason
                           });
        }
    }

    /// <summary>
    /// Holds one changelog entry; ChangedOn defaults to the UTC time of creation.
    /// </summary>
    public class UserPolicyChange
    {
        public string Reason { get; set; }
        public DateTime ChangedOn { get; set; } = DateTime.UtcNow;
    }

    public class GeneralPol
    {
        public int MaxAllowedGroups { get; set; }
    }

    public class DiscussionsPol
    {
        /// <summary>
        /// As a short, this caps the upload count at 32767, a narrower range than the int limits
        /// beside it.
        /// </summary>
        public short MaxAllowedUploadFiles { get; set; }
        public int MaxAllowedFileSize { get; set; }
        public int MaxMonthlyCreate { get; set; }
        /// <summary>
        /// Starts empty. SetPolicy replaces the whole list with the policy's value rather than
        /// merging into it.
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
        /// This is a long, unlike the other numeric limits, so values above int.MaxValue fit.
        /// </summary>
        public long MaxBackupSize { get; set; }
    }
}
