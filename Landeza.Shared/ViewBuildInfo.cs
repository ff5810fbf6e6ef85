namespace Landeza.Shared;

/// <summary>
/// Build stamp of the running server; any field may be null when the build did not set it.
/// </summary>
public class ViewBuildInfo
{
    public string? Commit { get; set; }
    public string? Ref { get; set; }
    public string? BuiltAt { get; set; }
    public string? Version { get; set; }
}
