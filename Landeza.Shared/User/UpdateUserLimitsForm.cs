using System.ComponentModel.DataAnnotations;
using Landeza.Shared.Resources;

namespace Landeza.Shared.User;

/// <summary>
/// New limits for one user, set by an administrator.
/// </summary>
public class UpdateUserLimitsForm : BaseForm
{
    [Required(ErrorMessageResourceName = nameof(ErrorsResource.Required), ErrorMessageResourceType = typeof(ErrorsResource))]
    public string UserId { get; set; } = string.Empty;

    /// <summary>
    /// Recorded in the user's limit changelog; no entry is added when null.
    /// </summary>
    public string? ChangeReason { get; set; }

    public int General_MaxAllowedGroups { get; set; }
    public short Discussion_MaxAllowedUploadFiles { get; set; }
    public int Discussion_MaxAllowedFileSize { get; set; }
    public int Discussion_MaxMonthlyCreate { get; set; }
    public List<string> Discussion_ValidUploadFilesTypes { get; set; } = [];
    public int PerspectiveExchange_MaxAllowedParticipants { get; set; }
    public int PerspectiveExchange_MaxMonthlyCreate { get; set; }
    public bool PerspectiveExchange_PrivateSessionsEnabled { get; set; }
    public int Timelines_MaxYearlyEvents { get; set; }
    public int Timelines_MaxCategories { get; set; }
    public long Workout_MaxBackupSize { get; set; }
}
