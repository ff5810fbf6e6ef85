using Landeza.Shared;

namespace Landeza.Server.Common.Services;

/// <summary>
/// No-op transcription service registered when the feature is off in settings.
/// </summary>
public sealed class DisabledTranscriptionService : ITranscriptionService
{
    /// <summary>
    /// Callers check this before use, so the stub never needs to do real work.
    /// </summary>
    public bool IsAvailable => false;

    /// <summary>
    /// Always fails with code 105001 and status 400; the stream and language are ignored and never
    /// read or disposed here.
    /// </summary>
    public Task<WebResult> Transcribe(Stream wavStream, string? language, CancellationToken ct = default)
        => Task.FromResult(new WebResult().Invalidate(ErrUtility.ToCodedError(105001, "Transcription is not enabled on this server."), 400));

    /// <summary>
    /// Nothing to load, so warmup completes at once and never throws.
    /// </summary>
    public Task Warmup(CancellationToken ct = default) => Task.CompletedTask;
}

/// <summary>
/// No-op extraction service registered when the feature is off in settings.
/// </summary>
public sealed class DisabledLlmExtractionService : ILlmExtractionService
{
    public bool IsAvailable => false;

    /// <summary>
    /// Always fails with code 105002 and status 400 regardless of text or target type.
    /// </summary>
    public Task<WebResult> Extract(string text, Type targetType, CancellationToken ct = default)
        => Task.FromResult(new WebResult().Invalidate(ErrUtility.ToCodedError(105002, "Extraction is not enabled on this server."), 400));

    public Task Warmup(CancellationToken ct = default) => Task.CompletedTask;
}
