/*
 * Resets a password with a recovery code. Both fields are required, and their error messages and
 * display names come from the shared resources.
 */
using System.ComponentModel.DataAnnotations;
using Landeza.Shared.Resources;

namespace Landeza.Shared.User;

/// <summary>
/// Sets a new password with a recovery code received by email.
/// </summary>
public class NewPasswordForm : BaseForm
{
    /// <summary>
    /// The only checks declared here are that the code and password are present.
    /// </summary>
    [Required(ErrorMessageResourceName = nameof(ErrorsResource.Required), ErrorMessageResourceType = typeof(ErrorsResource))]
    [Display(Name = nameof(FieldsNameResource.RecoveryCode), ResourceType = typeof(FieldsNameResource))]
    public string RecoveryCode { get; set; } = string.Empty;

    [Required(ErrorMessageResourceName = nameof(ErrorsResource.Required), ErrorMessageResourceType = typeof(ErrorsResource))]
    [Display(Name = nameof(FieldsNameResource.NewPassword), ResourceType = typeof(FieldsNameResource))]
    public string NewPassword { get; set; } = string.Empty;
}
