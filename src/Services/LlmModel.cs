using LLama;

namespace Landeza.Server.Common.Services;

/// <summary>
/// Singleton holding the loaded LLamaSharp weights for fast per-request contexts.
/// </summary>
public sealed class LlmModel : IDisposable
{
    public LLamaWeights? Weights { get; init; }
    /// <summary>
    /// A null Weights means loading failed or was skipped; LoadError then carries the reason.
    /// </summary>
    public bool IsLoaded => Weights != null;
    public string? LoadError { get; init; }

    // Number of GPU layers the weights were loaded with.
    public int GpuLayersUsed { get; init; }

    /// <summary>
    /// Disposing releases the native weights; no context created from them may be used afterwards.
    /// </summary>
    public void Dispose() => Weights?.Dispose();
}

/// <summary>
/// Singleton holding the loaded Whisper factory for speech-to-text transcription.
/// </summary>
public sealed class WhisperModel : IDisposable
{
    public Whisper.net.WhisperFactory? Factory { get; init; }
    /// <summary>
    /// Mirrors LlmModel: a null Factory marks the model unavailable.
    /// </summary>
    public bool IsLoaded => Factory != null;
    public string? LoadError { get; init; }

    public void Dispose() => Factory?.Dispose();
}
