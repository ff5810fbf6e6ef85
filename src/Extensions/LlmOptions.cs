/*
 * Holds the settings bound from the Llm configuration section: where the model comes from and is
 * stored, GPU and context sizing, concurrency, prompt handling, sampling values and a download
 * source.
 */
using Landeza.Server.Common.Services.ResourceFetching;

namespace Landeza.Server.Common.Extensions;

public class LlmOptions
{
    public string ModelRepo { get; set; } = null!;
    public string ModelFile { get; set; } = null!;
    public string ModelDir { get; set; } = null!;

    public string? ModelPath { get; set; }

    /// <summary>
    /// 0 loads the model entirely on CPU and also rules out the CPU retry in BuildLlmModel.
    /// </summary>
    public int GpuLayers { get; set; }
    public uint ContextSize { get; set; }
    public int MaxConcurrent { get; set; }
    public string[] AntiPrompts { get; set; } = [];
    public string PromptFormat { get; set; } = null!;
    public string SystemPromptFile { get; set; } = null!;
    public bool UseGrammar { get; set; }
    public bool FlashAttention { get; set; }
    /// <summary>
    /// In the model loading code this only changes the logged cache type: true logs q8_0, false
    /// f16.
    /// </summary>
    public bool QuantizeKvCache { get; set; }
    /// <summary>
    /// Lets BuildLlmModel retry with 0 GPU layers after a failed GPU load.
    /// </summary>
    public bool AllowCpuFallback { get; set; }

    public LlmSamplingOptions Sampling { get; set; } = new();
    public ResourceSourceOptions Source { get; set; } = new();
}

public class LlmSamplingOptions
{
    public float Temperature { get; set; }
    public float TopP { get; set; }
    public int MaxTokens { get; set; }
}
