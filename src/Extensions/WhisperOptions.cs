/*
 * Holds the settings bound from the Whisper configuration section: model name and storage,
 * concurrency, upload size limit and download source.
 */
using Landeza.Server.Common.Services.ResourceFetching;

namespace Landeza.Server.Common.Extensions;

public class WhisperOptions
{
    public string Model { get; set; } = null!;
    public string ModelDir { get; set; } = null!;

    public string? ModelPath { get; set; }
    public int MaxConcurrent { get; set; }
    /// <summary>
    /// Used as both Kestrel's request body limit and the multipart form limit.
    /// </summary>
    public long MaxUploadBytes { get; set; }

    public ResourceSourceOptions Source { get; set; } = new();
}
