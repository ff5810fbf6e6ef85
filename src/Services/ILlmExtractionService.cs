/*
 * Declares an extraction contract that takes text and a target Type, with an availability flag and
 * warmup.
 */
using Landeza.Shared;

namespace Landeza.Server.Common.Services
{
    public interface ILlmExtractionService
    {
        bool IsAvailable { get; }

        Task<WebResult> Extract(string text, Type targetType, CancellationToken ct = default);

        Task Warmup(CancellationToken ct = default);
    }
}
