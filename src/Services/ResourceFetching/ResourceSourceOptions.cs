/*
 * Holds the candidate sources for one resource: a local path, an alternative URL, a primary URL
 * and per-OS primary variants.
 */
namespace Landeza.Server.Common.Services.ResourceFetching;

public class ResourceSourceOptions
{
    public string? PrimaryUrl { get; set; }
    public string? PrimaryUrlUbuntu { get; set; }
    public string? PrimaryUrlFedora { get; set; }
    public string? PrimaryUrlWindows { get; set; }
    
    public string? AlternativeUrl { get; set; }
    
    public string? LocalPath { get; set; }

    /// <summary>
    /// Maps the value of OSHelper.GetOS to its URL, which may be null when unset; any other value
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    public string? GetPrimaryUrl()
    {
        return OSHelper.GetOS() switch
        {
            OSEnum.Fedora => PrimaryUrlFedora,
            OSEnum.Ubuntu => PrimaryUrlUbuntu,
            OSEnum.Windows => PrimaryUrlWindows,
            _ => throw new ArgumentOutOfRangeException()
        };
    }

}
