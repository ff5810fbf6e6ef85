using System.Reflection;

namespace Landeza.Shared;

/// <summary>
/// Configuration a client needs to talk to this server.
/// </summary>
public class ClientConfiguration
{
    /// <summary>
    /// The informational version of this library, or "1.0.0" when it has none.
    /// </summary>
    private static readonly string LibraryVersion =
        typeof(ClientConfiguration).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "1.0.0";

    public string[] SupportedLanguages { get; set; } = [];
    public string? BackendBaseAddress { get; set; }
    public string? FrontendBaseAddress { get; set; }
    public string? AboutLink { get; set; }
    public bool IsOnlineSynced { get; set; }
    public bool IsTranscriptionEnabled { get; set; }
    public bool IsExtractionEnabled { get; set; }

    /// <summary>
    /// Defaults to the version of the shared library.
    /// </summary>
    public string Version { get; set; } = LibraryVersion;
}
