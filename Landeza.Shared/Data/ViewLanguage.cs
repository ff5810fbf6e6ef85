namespace Landeza.Shared.Data;

/// <summary>
/// A language as shown to clients: its native name and two-letter code.
/// </summary>
public class ViewLanguage
{
    public string Name { get; set; } = string.Empty;
    public string International2Code { get; set; } = string.Empty;
}
