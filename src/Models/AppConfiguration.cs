/*
 * Holds general app settings: supported languages, allowed CORS origins, backend and frontend base
 * addresses, an about link, brand name and home path.
 */
namespace Landeza.Server.Common.Models;

public class AppConfiguration
{
    public string[] SupportedLanguages { get; set; } = [];
    public string[] CORSAllow { get; set; } = [];
    public string BackendBaseAddress { get; set; }
    public string FrontendBaseAddress { get; set; }
    public string AboutLink { get; set; }
    public string BrandName { get; set; }
    public string HomePath { get; set; }
}
