/*
 * Registers speech transcription when the Whisper section exists, or a disabled transcription
 * service otherwise. It first sets the native runtime search order from the CPU's capabilities. It
 * then binds options, caps Kestrel request bodies and multipart form size at MaxUploadBytes, and
 * adds a bootstrapper hosted service, a model singleton, the transcription service and a warmup
 * service. Building the model never throws: a load failure yields a model carrying the error
 * message.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Landeza.Server.Common.Services;
using System;
using System.Collections.Generic;
using System.IO;
using Whisper.net.LibraryLoader;

namespace Landeza.Server.Common.Extensions;

public static class WhisperExtensions
{
    public static IServiceCollection AddWhisper(this IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection("Whisper");
        if (!section.Exists())
        {
            services.AddSingleton<ITranscriptionService, DisabledTranscriptionService>();
            return services;
        }

        // Non-x86 machines and x86 machines with AVX2 get the full list, tried in order from GPU
        // backends down to plain CPU; x86 without AVX2 is limited to the no-AVX CPU build.
        if (!System.Runtime.Intrinsics.X86.X86Base.IsSupported
            || System.Runtime.Intrinsics.X86.Avx2.IsSupported)
        {
            // This is a process-wide static setting, so it must be in place before
            // BuildWhisperModel first loads the native library.
            Whisper.net.LibraryLoader.RuntimeOptions.RuntimeLibraryOrder = new List<RuntimeLibrary>
            {
                RuntimeLibrary.Cuda,
                RuntimeLibrary.Vulkan,
                RuntimeLibrary.CoreML,
                RuntimeLibrary.OpenVino,
                RuntimeLibrary.Cpu,
                RuntimeLibrary.CpuNoAvx
            };
        }
        else
        {
            Whisper.net.LibraryLoader.RuntimeOptions.RuntimeLibraryOrder = new List<RuntimeLibrary>
            {
                RuntimeLibrary.CpuNoAvx
            };
        }

        services.Configure<WhisperOptions>(section);

        // The Kestrel limit applies to every request on the server, not only uploads; e.g.
        // MaxUploadBytes 10000000 rejects any body over 10,000,000 bytes.
        services.AddOptions<KestrelServerOptions>()
            .Configure<IOptions<WhisperOptions>>((o, w) => o.Limits.MaxRequestBodySize = w.Value.MaxUploadBytes);
        services.AddOptions<FormOptions>()
            .Configure<IOptions<WhisperOptions>>((o, w) => o.MultipartBodyLengthLimit = w.Value.MaxUploadBytes);

        services.AddSingleton<WhisperModelBootstrapper>();
        services.AddHostedService(sp => sp.GetRequiredService<WhisperModelBootstrapper>());

        services.AddSingleton<WhisperModel>(BuildWhisperModel);
        services.AddSingleton<ITranscriptionService, TranscriptionService>();
        services.AddHostedService<WhisperWarmupService>();

        return services;
    }

    private static WhisperModel BuildWhisperModel(IServiceProvider sp)
    {
        var bootstrapper = sp.GetRequiredService<WhisperModelBootstrapper>();
        var logger = sp.GetRequiredService<ILogger<WhisperModel>>();
        var path = bootstrapper.ModelPath;
        try
        {
            var factory = Whisper.net.WhisperFactory.FromPath(path);
            // Size is read only after the factory loaded, so a missing path throws first and is
            // handled below.
            long size = File.Exists(path) ? new FileInfo(path).Length : 0;
            // LoadedLibrary reports which entry of the runtime order was actually loaded.
            logger.LogInformation("Whisper runtime loaded: {Runtime} (model: {Model}, {Size:N0} bytes)",
                Whisper.net.LibraryLoader.RuntimeOptions.LoadedLibrary, path, size);
            return new WhisperModel { Factory = factory };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Whisper model load failed: {Path}; transcription will be unavailable", path);
            return new WhisperModel { LoadError = ex.Message };
        }
    }
}
