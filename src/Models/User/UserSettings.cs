/*
 * Stores one user's UI preferences: language id, theme mode, light and dark colour indexes (both
 * default 179), system-theme preference, and whether client data is deleted on logout.
 */
using MongoDB.Entities;

namespace Landeza.Server.Common.Models.User;

public class UserSettings : Entity
{
    public string UserId { get; set; }
    public string LanguageId { get; set; }
    public bool ThemeIsDarkMode { get; set; }
    public short LightThemeIndexColour { get; set; } = 179;
    public short DarkThemeIndexColour { get; set; } = 179;
    public bool PreferSystemTheming { get; set; } = true;
    public bool DeleteClientDataOnLogout { get; set; } = true;
}
