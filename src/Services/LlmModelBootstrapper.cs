/*
 * Downloads or copies the LLM model file to its resolved path when the host starts, using the
 * injected resource fetcher. StartAsync fills the placeholders in the source URLs, adds the
 * local-path fallback, and passes destination, a one-hour timeout and a 1 MiB buffer to
 * ProvisionAsync. Failures are logged, not thrown.
 */
using System.IO;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Landeza.Server.Common.Extensions;
using Landeza.Server.Common.Services.ResourceFetching;

namespace Landeza.Server.Common.Services;

/// <summary>
/// Ensures the GGUF LLM file exists on startup by provisioning it from the configured
/// primary or alternative URL (or a local path fallback). Runs as an <see cref="IHostedService"/>.
/// Reads <see cref="LlmOptions"/> at each operation so hot-reload of the options file
/// works without restart.
/// </summary>
public class LlmModelBootstrapper : IHostedService
{
    private readonly IResourceFetcher _fetcher;
    private readonly IHostEnvironment _env;
    private readonly IOptionsMonitor<LlmOptions> _options;
    private readonly ILogger<LlmModelBootstrapper> _logger;

    public LlmModelBootstrapper(
        IResourceFetcher fetcher,
        IHostEnvironment env,
        IOptionsMonitor<LlmOptions> options,
        ILogger<LlmModelBootstrapper> logger)
    {
        _fetcher = fetcher;
        _env = env;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Each access reads the monitor's current value, so ModelPath and ExpandTemplate see reloaded
    /// settings.
    /// </summary>
    private LlmOptions Options => _options.CurrentValue;

    /// <summary>Resolved LLM model file path.</summary>
    public string ModelPath => string.IsNullOrWhiteSpace(Options.ModelPath)
        ? Path.Combine(ModelDirectory, Options.ModelFile)
        : Options.ModelPath!;

    /// <summary>
    /// Used only when ModelPath is blank. With ModelFile m.gguf and no ModelDir, the model path
    /// becomes &lt;content root&gt;/Data/llm-models/m.gguf.
    /// </summary>
    private string ModelDirectory => !string.IsNullOrWhiteSpace(Options.ModelDir)
        ? Options.ModelDir!
        : Path.Combine(_env.ContentRootPath, "Data", "llm-models");

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            var primaryUrl = ExpandTemplate(Options.Source?.PrimaryUrl);
            var alternativeUrl = ExpandTemplate(Options.Source?.AlternativeUrl);
            var source = new ResourceSourceOptions
            {
                PrimaryUrl = primaryUrl,
                AlternativeUrl = alternativeUrl,
                LocalPath = Options.Source?.LocalPath
            };
            var opts = new ResourceFetchOptions
            {
                Label = $"LLM model '{Options.ModelFile}'",
                DestinationPath = ModelPath,
                Timeout = TimeSpan.FromHours(1),
                BufferSize = 1024 * 1024
            };
            await _fetcher.ProvisionAsync(source, opts, cancellationToken);
            // FileInfo.Length throws if no file exists at ModelPath, and the catch below logs that
            // case.
            _logger.LogInformation("LLM model ready at {Path} ({Size:N0} bytes)", ModelPath, new FileInfo(ModelPath).Length);
        }
        catch (Exception ex)
        {
            // The exception is swallowed after logging, so StartAsync completes and host startup
            // continues.
            _logger.LogError(ex, "Failed to ensure LLM model at {Path}", ModelPath);
        }
    }

    private string? ExpandTemplate(string? template)
    {
        // A null or blank template is returned unchanged.
        if (string.IsNullOrWhiteSpace(template))
            return template;
        // Replacement is ordinal. With ModelRepo org/repo and ModelFile m.gguf, the template
        // {ModelRepo}/{ModelFile} becomes org/repo/m.gguf, and a null setting empties its
        // placeholder.
        return template
            .Replace("{ModelRepo}", Options.ModelRepo ?? string.Empty, StringComparison.Ordinal)
            .Replace("{ModelFile}", Options.ModelFile ?? string.Empty, StringComparison.Ordinal);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
