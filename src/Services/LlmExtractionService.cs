using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using LLama;
using LLama.Common;
using LLama.Native;
using LLama.Sampling;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Landeza.Server.Common.Extensions;
using Landeza.Shared;
using Landeza.Shared.Json;

namespace Landeza.Server.Common.Services;

/// <summary>
/// Singleton wrapper around a loaded <see cref="LlmModel"/> that turns free text into a form
/// object. The prompt is <see cref="LlmOptions.PromptFormat"/> with {0} the system prompt (the text
/// of <see cref="LlmOptions.SystemPromptFile"/>), {1} the user's text and {2} the JSON schema of
/// the form; with UseGrammar the output is held to that schema. A semaphore caps concurrent
/// inferences.
/// </summary>
public class LlmExtractionService : ILlmExtractionService, IDisposable
{
    private readonly LlmModel _model;
    private readonly IOptionsMonitor<LlmOptions> _options;
    private readonly IHostEnvironment _env;
    private readonly ILogger<LlmExtractionService> _logger;
    private readonly SemaphoreSlim _sem;

    public LlmExtractionService(
        LlmModel model,
        IOptionsMonitor<LlmOptions> options,
        IHostEnvironment env,
        ILogger<LlmExtractionService> logger)
    {
        _model = model;
        _options = options;
        _env = env;
        _logger = logger;
        // Read once at construction; a value of zero or below still allows one concurrent
        // inference.
        int n = Math.Max(1, options.CurrentValue.MaxConcurrent);
        _sem = new SemaphoreSlim(n, n);
    }

    public bool IsAvailable => _model.IsLoaded;

    public async Task<WebResult> Extract(string text, Type targetType, CancellationToken ct = default)
    {
        WebResult result = new();

        if (!_model.IsLoaded)
            return result.Invalidate(ErrUtility.ToCodedError(107001, "LLM model unavailable: " + _model.LoadError),
                400, null);

        LlmOptions opt = _options.CurrentValue;
        bool acquired = false;
        try
        {
            await _sem.WaitAsync(ct);
            acquired = true;

            // The schema is exported with the options the output is read with, so the names match;
            // the form itself may not be null.
            JsonNode schema = JsonSchemaExporter.GetJsonSchemaAsNode(LandezaJson.Plain.GetTypeInfo(targetType),
                new JsonSchemaExporterOptions { TreatNullObliviousAsNonNullable = true });
            string systemPrompt = await File.ReadAllTextAsync(Path.Combine(_env.ContentRootPath, opt.SystemPromptFile), ct);
            string prompt = string.Format(CultureInfo.InvariantCulture, opt.PromptFormat, systemPrompt.Trim(), text, schema.ToJsonString());

            // A prompt that leaves no room for the answer is refused rather than cut.
            if (_model.Weights!.Tokenize(prompt, true, true, Encoding.UTF8).Length + opt.Sampling.MaxTokens > opt.ContextSize)
                return result.Invalidate(ErrUtility.ToCodedError(107004, "The text is too long to extract from."), 400, null);

            string output = await Infer(prompt, opt.Sampling.MaxTokens, opt.UseGrammar ? JsonSchemaToGbnf.Convert(schema) : null, opt, ct);
            foreach (string antiPrompt in opt.AntiPrompts)
            {
                int at = output.IndexOf(antiPrompt, StringComparison.Ordinal);
                if (at >= 0) output = output[..at];
            }

            try
            {
                result.Data = JsonSerializer.Deserialize(output, targetType, LandezaJson.Plain);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "LLM output is not a {Form}: {Output}", targetType.Name, output);
            }

            // Output cut off by MaxTokens, or not JSON at all, is a failed extraction.
            return result.Data is null
                ? result.Invalidate(ErrUtility.ToCodedError(107005, "The text could not be turned into the form. Try again."), 400, null)
                : result;
        }
        catch (OperationCanceledException)
        {
            return result.Invalidate(ErrUtility.ToCodedError(107002, "Request cancelled."), 400, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LLM extraction of {Form} failed", targetType.Name);
            return result.Invalidate(ErrUtility.ToCodedError(107003, "Extraction failed."), 400, ex);
        }
        finally
        {
            if (acquired) _sem.Release();
        }
    }

    /// <summary>
    /// One short inference, so the first real request doesn't pay for the first context.
    /// </summary>
    public async Task Warmup(CancellationToken ct = default)
    {
        if (!_model.IsLoaded) return;

        await _sem.WaitAsync(ct);
        try
        {
            await Infer("Hello", 4, null, _options.CurrentValue, ct);
        }
        finally
        {
            _sem.Release();
        }
    }

    /// <summary>
    /// Runs one inference on a fresh context and returns the generated text.
    /// </summary>
    private async Task<string> Infer(string prompt, int maxTokens, string? gbnf, LlmOptions opt, CancellationToken ct)
    {
        var contextParams = new ModelParams(string.Empty)
        {
            ContextSize = opt.ContextSize,
            FlashAttention = opt.FlashAttention ? true : null,
            TypeK = opt.QuantizeKvCache ? GGMLType.GGML_TYPE_Q8_0 : null,
            TypeV = opt.QuantizeKvCache ? GGMLType.GGML_TYPE_Q8_0 : null
        };
        using var pipeline = new DefaultSamplingPipeline
        {
            Temperature = opt.Sampling.Temperature,
            TopP = opt.Sampling.TopP,
            Grammar = gbnf is null ? null : new Grammar(gbnf, "root"),
            // The default optimization samples before the grammar is applied, which skews the choice.
            GrammarOptimization = DefaultSamplingPipeline.GrammarOptimizationMode.None
        };
        var inferenceParams = new InferenceParams
        {
            MaxTokens = maxTokens,
            AntiPrompts = opt.AntiPrompts,
            SamplingPipeline = pipeline
        };

        var output = new StringBuilder();
        await foreach (string piece in new StatelessExecutor(_model.Weights!, contextParams).InferAsync(prompt, inferenceParams, ct))
            output.Append(piece);
        // The executor ends early without throwing when cancelled.
        ct.ThrowIfCancellationRequested();
        return output.ToString();
    }

    public void Dispose() => _sem.Dispose();
}
