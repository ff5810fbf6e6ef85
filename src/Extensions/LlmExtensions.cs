/*
 * Adds an optional local language model to dependency injection. Without an Llm section, only a
 * disabled extraction service is registered. Otherwise it adds options, a bootstrapper that also
 * runs as a hosted service, a model singleton, the extraction service and a warmup service.
 * Building the model sets up the native backends, loads with the requested GPU layers and can
 * retry on CPU. On failure it returns a model carrying the error message instead of throwing, and
 * native log output is routed into the application logger.
 */
using LLama;
using LLama.Abstractions;
using LLama.Common;
using LLama.Native;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Landeza.Server.Common.Services;
using System;
using System.IO;

namespace Landeza.Server.Common.Extensions;

public static class LlmExtensions
{
    public static IServiceCollection AddLlm(this IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("Llm");
        if (!section.Exists())
        {
            services.AddSingleton<ILlmExtractionService, DisabledLlmExtractionService>();
            return services;
        }

        services.Configure<LlmOptions>(section);

        services.AddSingleton<LlmModelBootstrapper>();
        // The hosted service is the same singleton instance, so the bootstrapper the host starts
        // is the one BuildLlmModel later reads ModelPath from.
        services.AddHostedService(sp => sp.GetRequiredService<LlmModelBootstrapper>());

        // The factory runs when LlmModel is first resolved, not here at registration.
        services.AddSingleton<LlmModel>(BuildLlmModel);
        services.AddSingleton<ILlmExtractionService, LlmExtractionService>();
        services.AddHostedService<LlmWarmupService>();

        return services;
    }

    private static LlmModel BuildLlmModel(IServiceProvider sp)
    {
        var bootstrapper = sp.GetRequiredService<LlmModelBootstrapper>();

        var opt = sp.GetRequiredService<IOptions<LlmOptions>>().Value;
        var logger = sp.GetRequiredService<ILogger<LlmModel>>();

        // Backend choice is applied only while the native library is not yet loaded; CUDA and
        // Vulkan are enabled with automatic fallback.
        if (!NativeLibraryConfig.LLama.LibraryHasLoaded)
        {
            NativeLibraryConfig.All
                .WithCuda(true)
                .WithVulkan(true)
                .WithAutoFallback(true)
                .WithLogCallback((level, message) => LogNative(logger, level, message));
        }

        var path = bootstrapper.ModelPath;
        // A missing file is logged as size 0 instead of throwing; the load below then fails and is
        // handled by the catch blocks.
        var size = File.Exists(path) ? new FileInfo(path).Length : 0L;
        logger.LogInformation(
            "Loading LLM model: {Path} ({Size:N0} bytes), gpuLayers={Gpu}, ctx={Ctx}, flashAttention={Flash}, kvCache={Kv}",
            path, size, opt.GpuLayers, opt.ContextSize, opt.FlashAttention, opt.QuantizeKvCache ? "q8_0" : "f16");

        // Local function so both attempts share path and context size and differ only in GPU layer
        // count.
        LLamaWeights Load(int gpuLayers) =>
            LLamaWeights.LoadFromFile(new ModelParams(path)
            {
                ContextSize = opt.ContextSize,
                GpuLayerCount = gpuLayers
            });

        try
        {
            var weights = Load(opt.GpuLayers);
            logger.LogInformation("LLM model loaded ({Gpu} GPU layers requested)", opt.GpuLayers);
            return new LlmModel { Weights = weights, GpuLayersUsed = opt.GpuLayers };
        }
        catch (Exception ex) when (opt.AllowCpuFallback && opt.GpuLayers != 0)
        {
            // Reached only when CPU fallback is allowed and GPU layers were requested; with
            // GpuLayers 0 a retry would repeat the same load, so the general catch handles that
            // case.
            logger.LogWarning(ex, "LLM GPU load failed; retrying on CPU (gpuLayers=0)");
            try
            {
                var weights = Load(0);
                logger.LogWarning("LLM model loaded on CPU after GPU load failure");
                return new LlmModel { Weights = weights, GpuLayersUsed = 0 };
            }
            catch (Exception ex2)
            {
                logger.LogError(ex2, "LLM CPU load also failed; extraction will be unavailable");
                // Weights stays unset here; only LoadError is filled, with the CPU attempt's
                // message.
                return new LlmModel { LoadError = ex2.Message };
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "LLM model load failed; extraction will be unavailable");
            return new LlmModel { LoadError = ex.Message };
        }
    }

    private static void LogNative(ILogger logger, LLamaLogLevel level, string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        // Trailing CR/LF is removed so each native line logs as one entry, e.g. "ok\r\n" becomes
        // "ok".
        message = message.TrimEnd('\r', '\n');
        if (message.Length == 0) return;

        switch (level)
        {
            case LLamaLogLevel.Error:
                logger.LogError("[llama] {Message}", message);
                break;
            case LLamaLogLevel.Warning:
                logger.LogWarning("[llama] {Message}", message);
                break;
            case LLamaLogLevel.Info:
                logger.LogInformation("[llama] {Message}", message);
                break;
            // Native levels other than Error, Warning and Info are logged at Debug.
            default:
                logger.LogDebug("[llama] {Message}", message);
                break;
        }
    }
}
