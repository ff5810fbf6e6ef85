using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Landeza.Server.Common.Extensions;
using Landeza.Shared;

namespace Landeza.Server.Common.Services;

/// <summary>
/// Singleton wrapper around a loaded <see cref="WhisperModel"/> that transcribes
/// 16 kHz mono PCM WAV audio. Creates a fresh processor per request; a semaphore caps
/// concurrent inference tasks.
/// </summary>
public class TranscriptionService : ITranscriptionService, IDisposable
{
    private readonly WhisperModel _model;
    private readonly ILogger<TranscriptionService> _logger;
    private readonly SemaphoreSlim _sem;

    public TranscriptionService(
        WhisperModel model,
        IOptionsMonitor<WhisperOptions> options,
        ILogger<TranscriptionService> logger)
    {
        _model = model;
        _logger = logger;
        // Read once at construction; a value of zero or below still allows one concurrent
        // transcription.
        _sem = CreateGate(options.CurrentValue.MaxConcurrent);
    }

    public bool IsAvailable => _model.IsLoaded;

    private static SemaphoreSlim CreateGate(int maxConcurrent)
    {
        int n = Math.Max(1, maxConcurrent);
        return new SemaphoreSlim(n, n);
    }

    public async Task<WebResult> Transcribe(
        Stream wavStream,
        string language,
        CancellationToken ct = default)
    {
        WebResult result = new();

        if (!_model.IsLoaded)
            return result.Invalidate(ErrUtility.ToCodedError(108001, "Whisper model unavailable: " + _model.LoadError),
                400, null);

        // Tracks whether the slot was taken so a cancelled wait does not release a slot it never
        // held.
        bool acquired = false;
        try
        {
            await _sem.WaitAsync(ct);
            acquired = true;

            // Blank language means automatic detection.
            string lang = string.IsNullOrWhiteSpace(language) ? "auto" : language;

            // Each request gets its own processor so languages are hot-swappable
            // without reloading the model.
            var builder = _model.Factory!.CreateBuilder()
                .WithTemperature(0f)
                .WithNoContext();
            builder = lang == "auto"
                ? builder.WithLanguageDetection()
                : builder.WithLanguage(lang);

            await using var processor = builder.Build();
            var sb = new StringBuilder();
            string? detected = null;
            await foreach (var seg in processor.ProcessAsync(wavStream, ct))
            {
                sb.Append(seg.Text);
                // The language of the first segment that reports one is kept; otherwise the
                // requested value is returned.
                detected ??= seg.Language;
            }

            result.Data = new TranscriptionResult
            {
                Text = sb.ToString().Trim(),
                Language = detected ?? lang
            };
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation during either the wait or decoding maps to code 108002; other errors
            // are logged and map to 108003.
            return result.Invalidate(ErrUtility.ToCodedError(108002, "Request cancelled."), 400, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Whisper transcription failed");
            return result.Invalidate(ErrUtility.ToCodedError(108003, "Transcription failed."), 400, ex);
        }
        finally
        {
            if (acquired) _sem.Release();
        }
    }

    /// <summary>
    /// Dummy transcription at startup so the first real request doesn't pay the
    /// cost of allocating the whisper context + exercising decode kernels.
    /// </summary>
    public async Task Warmup(CancellationToken ct = default)
    {
        if (!_model.IsLoaded) return;
        // One second of silence is enough to allocate the context and run decoding once; English
        // skips detection.
        using var wav = CreateSilentWav(seconds: 1);
        await Transcribe(wav, "en", ct);
    }

    /// <summary>Build a 16 kHz mono 16-bit PCM WAV header + zero-filled data.</summary>
    private static MemoryStream CreateSilentWav(int seconds)
    {
        const int sampleRate = 16000;
        const short channels = 1;
        const short bits = 16;
        const short blockAlign = channels * (bits / 8);
        // 16000 samples × 2 bytes × 1 second = 32000 bytes of data.
        int dataBytes = sampleRate * blockAlign * seconds;

        var ms = new MemoryStream(44 + dataBytes);
        using var bw = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true);
        // RIFF header
        bw.Write("RIFF"u8.ToArray());
        // The RIFF size counts everything after this field: 36 header bytes plus data, so 32036
        // for one second.
        bw.Write(36 + dataBytes);
        bw.Write("WAVE"u8.ToArray());
        // fmt chunk
        bw.Write("fmt "u8.ToArray());
        bw.Write(16);                     // chunk size
        bw.Write((short)1);               // PCM
        bw.Write(channels);
        bw.Write(sampleRate);
        bw.Write(sampleRate * blockAlign); // byte rate
        bw.Write(blockAlign);
        bw.Write(bits);
        // data chunk
        bw.Write("data"u8.ToArray());
        bw.Write(dataBytes);
        bw.Write(new byte[dataBytes]);     // zero-filled silence

        // Rewind so the processor reads from the header.
        ms.Position = 0;
        return ms;
    }

    public void Dispose() => _sem.Dispose();
}
