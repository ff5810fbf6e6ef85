using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Landeza.Server.Common.Extensions;
using Landeza.Server.Common.Services.ResourceFetching;

namespace Landeza.Server.Common.Services;

/// <summary>
/// Hosted-service that ensures the configured Whisper model is present
/// on disk before the app starts serving requests.
/// </summary>
/// <remarks>
/// Runs once at startup and never blocks app startup on fetch
/// failures — it just logs.
/// </remarks>
public class WhisperModelBootstrapper : IHostedService
{
    private readonly IResourceFetcher _fetcher;
    private readonly IHostEnvironment _env;
    private readonly IOptionsMonitor<WhisperOptions> _options;
    private readonly ILogger<WhisperModelBootstrapper> _logger;

    public WhisperModelBootstrapper(
        IResourceFetcher fetcher,
        IHostEnvironment env,
        IOptionsMonitor<WhisperOptions> options,
        ILogger<WhisperModelBootstrapper> logger)
    {
        _fetcher = fetcher;
        _env = env;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Read on every access, so each use sees the latest reloaded configuration.
    /// </summary>
    private WhisperOptions Options => _options.CurrentValue;

    /// <summary>
    /// Path where the model file lives (or will live after bootstrap).
    /// </summary>
    public string ModelPath
    {
        get
        {
            // An explicit ModelPath overrides both ModelDir and Model. Otherwise, with Model
            // "base" and no ModelDir, this gives {ContentRoot}/Data/whisper-models/ggml-base.bin.
            if (!string.IsNullOrWhiteSpace(Options.ModelPath))
            {
                return Options.ModelPath!;
            }
            return Path.Combine(ModelDirectory, $"ggml-{Options.Model}.bin");
        }
    }

    private string ModelDirectory
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Options.ModelDir))
            {
                return Options.ModelDir!;
            }
            return Path.Combine(_env.ContentRootPath, "Data", "whisper-models");
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Only the URLs are templated. LocalPath is passed through as configured.
            var primaryUrl = ExpandTemplate(Options.Source?.PrimaryUrl);
            var alternativeUrl = ExpandTemplate(Options.Source?.AlternativeUrl);
            var sources = new ResourceSourceOptions
            {
                PrimaryUrl = primaryUrl,
                AlternativeUrl = alternativeUrl,
                LocalPath = Options.Source?.LocalPath,
            };

            var fetchOpts = new ResourceFetchOptions
            {
                Label = $"Whisper model '{Options.Model}'",
                DestinationPath = ModelPath,
                // Models are multi-GB on `large-v*`. Leave the per-call
                // timeout generous; the HttpClient itself is unbounded.
                Timeout = TimeSpan.FromMinutes(15),
            };

            // Awaited inside StartAsync, so host startup waits for the whole download. Failures
            // are only logged below.
            await _fetcher.ProvisionAsync(sources, fetchOpts, cancellationToken);
            _logger.LogInformation(
                "Whisper model ready at {Path} ({Size:N0} bytes)",
                ModelPath,
                new FileInfo(ModelPath).Length);
        }
        catch (Exception ex)
        {
            // Hosted-service failure shouldn't take the whole app down:
            // operators may want visibility on Whisper unavailability
            // without other server functionality being blocked.
            _logger.LogError(ex, "Failed to ensure Whisper model at {Path}", ModelPath);
        }
    }

    /// <summary>
    /// Expands <c>{Model}</c> in URL templates so a single
    /// configuration entry can address any model name.
    /// </summary>
    private string? ExpandTemplate(string? template)
    {
        if (string.IsNullOrWhiteSpace(template))
        {
            // A null or blank template is returned unchanged, so the fetcher treats that tier as
            // not configured.
            return template;
        }
        // A null Model replaces "{Model}" with empty text. With Model "base", "ggml-{Model}.bin"
        // becomes "ggml-base.bin".
        return template.Replace("{Model}", Options.Model ?? string.Empty);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
