/*
 * Changes the signed-in user's password. Both fields are required, and their error messages and
 * display names are resolved from the shared resources.
 */
using System.ComponentModel.DataAnnotations;
using Landeza.Shared.Resources;

namespace Landeza.Shared.User;

/// <summary>
/// Changes the signed-in user's password; the old one must match.
/// </summary>
public class UserPasswordForm : BaseForm
{
    /// <summary>
    /// Only presence is declared here; no length or strength rule is attached.
    /// </summary>
    [Required(ErrorMessageResourceName = nameof(ErrorsResource.Required), ErrorMessageResourceType = typeof(ErrorsResource))]
    [Display(Name = nameof(FieldsNameResource.OldPassword), ResourceType = typeof(FieldsNameResource))]
    public string OldPassword { get; set; } = string.Empty;

    [Required(ErrorMessageResourceName = nameof(ErrorsResource.Required), ErrorMessageResourceType = typeof(ErrorsResource))]
    [Display(Name = nameof(FieldsNameResource.NewPassword), ResourceType = typeof(FieldsNameResource))]
    public string NewPassword { get; set; } = string.Empty;
}
