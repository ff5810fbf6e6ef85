using System.ComponentModel.DataAnnotations;
using Landeza.Shared.Resources;

namespace Landeza.Shared.User;

/// <summary>
/// A user's account details: an optional email and the user name.
/// </summary>
public class UserForm : BaseForm
{
    public string? Email { get; set; }

    [Required(ErrorMessageResourceName = nameof(ErrorsResource.Required), ErrorMessageResourceType = typeof(ErrorsResource))]
    [Display(Name = nameof(FieldsNameResource.Username), ResourceType = typeof(FieldsNameResource))]
    public string Username { get; set; } = string.Empty;
}
