using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Landeza.Server.Common.Services;

/// <summary>
/// Fires one throwaway warm-up call at startup so the first real LLM request
/// doesn't pay the cold-start cost.
/// </summary>
public class LlmWarmupService : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<LlmWarmupService> _logger;

    public LlmWarmupService(IServiceProvider services, ILogger<LlmWarmupService> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Resolved here rather than injected so the hosted service does not force construction
            // of the extraction service during host startup.
            var llm = _services.GetRequiredService<ILlmExtractionService>();
            // Yield returns control to the host at once so startup is not held up by the warm-up.
            await Task.Yield();
            var sw = Stopwatch.StartNew();
            await llm.Warmup(stoppingToken);
            _logger.LogInformation("LLM warm-up completed in {Ms} ms", sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "LLM warm-up failed (non-fatal)");
        }
    }
}

/// <summary>
/// Fires one throwaway warm-up transcription at startup so the first real
/// transcription request doesn't pay the cold-start cost. Mirrors
/// <see cref="LlmWarmupService"/>.
/// </summary>
public class WhisperWarmupService : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<WhisperWarmupService> _logger;

    public WhisperWarmupService(IServiceProvider services, ILogger<WhisperWarmupService> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Same pattern as LlmWarmupService: resolve late, yield, then warm up.
            var service = _services.GetRequiredService<ITranscriptionService>();
            await Task.Yield();
            var sw = Stopwatch.StartNew();
            await service.Warmup(stoppingToken);
            _logger.LogInformation("Whisper warm-up completed in {Ms} ms", sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Whisper warm-up failed (non-fatal)");
        }
    }
}
