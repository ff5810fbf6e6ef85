using System.ComponentModel.DataAnnotations;
using Landeza.Shared.Resources;

namespace Landeza.Shared.User;

/// <summary>
/// Applies a purchased plan to a user until <see cref="PeriodEnd"/>; a period end already past
/// downgrades the user instead.
/// </summary>
public class ApplyPlanForm : BaseForm
{
    [Required(ErrorMessageResourceName = nameof(ErrorsResource.Required), ErrorMessageResourceType = typeof(ErrorsResource))]
    [Display(Name = nameof(FieldsNameResource.Username), ResourceType = typeof(FieldsNameResource))]
    public string UserName { get; set; } = string.Empty;

    public string? PlanKey { get; set; }
    public DateTime PeriodEnd { get; set; }
    public string? Source { get; set; }

    /// <summary>
    /// Recorded in the user's limit changelog; no entry is added when null.
    /// </summary>
    public string? Reason { get; set; }

    public DefaultPolicy Limits { get; set; } = new();
}
