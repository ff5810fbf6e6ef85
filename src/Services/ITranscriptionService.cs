/*
 * Declares a transcription contract that takes a WAV stream and a language, with an availability
 * flag and warmup.
 */
using Landeza.Shared;

namespace Landeza.Server.Common.Services
{
    public interface ITranscriptionService
    {
        bool IsAvailable { get; }

        Task<WebResult> Transcribe(Stream wavStream, string language, CancellationToken ct = default);

        Task Warmup(CancellationToken ct = default);
    }
}
