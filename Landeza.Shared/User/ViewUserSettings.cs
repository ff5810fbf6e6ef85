/*
 * A user's preferences, with optional limits and plan details.
 */
using System.ComponentModel.DataAnnotations;
using Landeza.Shared.Resources;

namespace Landeza.Shared.User;

/// <summary>
/// A user's preferences, with the limits and plan that apply to the user.
/// </summary>
public class ViewUserSettings
{
    /// <summary>
    /// The only field marked as required.
    /// </summary>
    [Required(ErrorMessageResourceName = nameof(ErrorsResource.Required), ErrorMessageResourceType = typeof(ErrorsResource))]
    public string LanguageId { get; set; } = string.Empty;

    /// <summary>
    /// The theme defaults match those in LoginForm: colour index 179 for both themes, following the
    /// system theme.
    /// </summary>
    public short LightThemeIndexColour { get; set; } = 179;
    public short DarkThemeIndexColour { get; set; } = 179;
    public bool PreferSystemTheming { get; set; } = true;
    public bool ThemeIsDarkMode { get; set; }
    public bool DeleteClientDataOnLogout { get; set; } = true;

    /// <summary>
    /// Null means no limits were attached.
    /// </summary>
    public DefaultPolicy? Limits { get; set; }
    public string? PlanKey { get; set; }
    public DateTime? PlanPeriodEnd { get; set; }
}
