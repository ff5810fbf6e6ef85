using System.ComponentModel.DataAnnotations;
using Landeza.Shared.Resources;

namespace Landeza.Shared.User;

/// <summary>
/// Credentials for sign-up and login, with the theme the client currently shows.
/// </summary>
public class LoginForm : BaseForm
{
    [Required(ErrorMessageResourceName = nameof(ErrorsResource.Required), ErrorMessageResourceType = typeof(ErrorsResource))]
    [Display(Name = nameof(FieldsNameResource.Username), ResourceType = typeof(FieldsNameResource))]
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// The password policy is checked by the server, not here.
    /// </summary>
    [Required(ErrorMessageResourceName = nameof(ErrorsResource.Required), ErrorMessageResourceType = typeof(ErrorsResource))]
    [Display(Name = nameof(FieldsNameResource.Password), ResourceType = typeof(FieldsNameResource))]
    public string Password { get; set; } = string.Empty;

    public short LightThemeIndexColour { get; set; } = 179;
    public short DarkThemeIndexColour { get; set; } = 179;
    public bool PreferSystemTheming { get; set; } = true;
    public bool ThemeIsDarkMode { get; set; }
}
