using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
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
/// object. Each request runs on its own stateless context; a semaphore caps concurrent
/// inferences.
/// </summary>
/// <remarks>
/// The prompt is <see cref="LlmOptions.PromptFormat"/> filled by <see cref="string.Format(IFormatProvider, string, object[])"/>
/// with {0} the system prompt (the text of <see cref="LlmOptions.SystemPromptFile"/>), {1} the
/// user's text and {2} the JSON schema of the target form; literal braces in the format are
/// written doubled.
/// </remarks>
public class LlmExtractionService : ILlmExtractionService, IDisposable
{
    private readonly LlmModel _model;
    private readonly IOptionsMonitor<LlmOptions> _options;
    private readonly IHostEnvironment _env;
    private readonly ILogger<LlmExtractionService> _logger;
    private readonly SemaphoreSlim _sem;

    /// <summary>
    /// Schema and grammar per form type; both depend only on the type and the fixed serializer
    /// options, so they are built once.
    /// </summary>
    private readonly ConcurrentDictionary<Type, FormSchema> _schemas = new();

    private readonly object _promptLock = new();
    private SystemPromptCache? _systemPrompt;

    /// <summary>
    /// The options the output is deserialized with; the schema is exported with the same ones
    /// so property names and number handling match.
    /// </summary>
    private static JsonSerializerOptions JsonOptions => LandezaJson.Plain;

    private static readonly JsonSchemaExporterOptions SchemaOptions = new()
    {
        // Honours nullable annotations, so the form itself is required while string? members
        // may be null.
        TreatNullObliviousAsNonNullable = true
    };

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
        _sem = CreateGate(options.CurrentValue.MaxConcurrent);
    }

    public bool IsAvailable => _model.IsLoaded;

    private static SemaphoreSlim CreateGate(int maxConcurrent)
    {
        int n = Math.Max(1, maxConcurrent);
        return new SemaphoreSlim(n, n);
    }

    public async Task<WebResult> Extract(string text, Type targetType, CancellationToken ct = default)
    {
        WebResult result = new();

        if (!_model.IsLoaded)
            return result.Invalidate(ErrUtility.ToCodedError(107001, "LLM model unavailable: " + _model.LoadError),
                400, null);

        // Options are read per request so edits to the settings file apply without a restart,
        // except MaxConcurrent, which sized the gate.
        LlmOptions opt = _options.CurrentValue;

        FormSchema schema;
        try
        {
            schema = GetSchema(targetType, opt.UseGrammar);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException or ArgumentException)
        {
            _logger.LogError(ex, "LLM extraction: cannot describe {Type} as a JSON schema", targetType.Name);
            return result.Invalidate(ErrUtility.ToCodedError(107006, $"Form {targetType.Name} cannot be extracted."), 400, ex);
        }

        string prompt;
        try
        {
            prompt = string.Format(CultureInfo.InvariantCulture, opt.PromptFormat ?? string.Empty,
                ReadSystemPrompt(opt), text, schema.Json);
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "LLM extraction: the prompt settings (PromptFormat, SystemPromptFile) are not usable");
            return result.Invalidate(ErrUtility.ToCodedError(107007, "Extraction is misconfigured on this server."), 400, ex);
        }

        // Tracks whether the slot was taken so a cancelled wait does not release a slot it never
        // held.
        bool acquired = false;
        try
        {
            await _sem.WaitAsync(ct);
            acquired = true;

            LLamaWeights weights = _model.Weights!;
            var contextParams = CreateContextParams(opt);
            uint contextSize = contextParams.ContextSize ?? (uint)weights.ContextSize;
            int maxTokens = opt.Sampling.MaxTokens > 0 ? opt.Sampling.MaxTokens : -1;

            // The executor tokenizes the same way (BOS added, special tokens parsed); a prompt
            // that cannot fit together with the answer is refused rather than silently shifted
            // out of the context.
            int promptTokens = weights.Tokenize(prompt, true, true, Encoding.UTF8).Length;
            if (promptTokens + Math.Max(maxTokens, 1) > contextSize)
            {
                return result.Invalidate(ErrUtility.ToCodedError(107004, "The text is too long to extract from."), 400, null);
            }

            var sw = Stopwatch.StartNew();
            string raw = await Infer(weights, contextParams, prompt, maxTokens,
                opt.UseGrammar ? schema.Gbnf : null, opt, ct);
            // The executor ends early without throwing when the token is cancelled, so a cut
            // answer is reported as a cancellation, not as unparseable output.
            ct.ThrowIfCancellationRequested();

            string json = ExtractJson(StripAntiPrompts(raw, opt.AntiPrompts));
            object? data = null;
            Exception? parseError = null;
            try
            {
                data = JsonSerializer.Deserialize(json, targetType, JsonOptions);
            }
            catch (JsonException ex)
            {
                parseError = ex;
            }

            _logger.LogInformation(
                "LLM extraction of {Type}: {PromptTokens} prompt tokens, {Chars} output chars in {Ms} ms ({Outcome})",
                targetType.Name, promptTokens, raw.Length, sw.ElapsedMilliseconds, data is null ? "unparseable" : "ok");

            if (data is null)
            {
                _logger.LogDebug("LLM extraction output that did not parse as {Type}: {Raw}", targetType.Name, raw);
                return result.Invalidate(ErrUtility.ToCodedError(107005, "The text could not be turned into the form. Try again."),
                    400, parseError);
            }

            result.Data = data;
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation during either the wait or inference maps to code 107002; other errors
            // are logged and map to 107003.
            return result.Invalidate(ErrUtility.ToCodedError(107002, "Request cancelled."), 400, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LLM extraction of {Type} failed", targetType.Name);
            return result.Invalidate(ErrUtility.ToCodedError(107003, "Extraction failed."), 400, ex);
        }
        finally
        {
            if (acquired) _sem.Release();
        }
    }

    /// <summary>
    /// One short unconstrained inference at startup, so the first real request doesn't pay for
    /// the first context and the first decode.
    /// </summary>
    public async Task Warmup(CancellationToken ct = default)
    {
        if (!_model.IsLoaded) return;
        LlmOptions opt = _options.CurrentValue;

        await _sem.WaitAsync(ct);
        try
        {
            await Infer(_model.Weights!, CreateContextParams(opt), "Hello", 4, null, opt, ct);
        }
        finally
        {
            _sem.Release();
        }
    }

    /// <summary>Runs one inference on a fresh context and returns the generated text.</summary>
    private static async Task<string> Infer(
        LLamaWeights weights,
        ModelParams contextParams,
        string prompt,
        int maxTokens,
        string? gbnf,
        LlmOptions opt,
        CancellationToken ct)
    {
        using var pipeline = new DefaultSamplingPipeline
        {
            Temperature = opt.Sampling.Temperature,
            TopP = opt.Sampling.TopP,
            Grammar = gbnf is null ? null : new Grammar(gbnf, "root"),
            // The default optimization samples before checking the grammar, which skews the
            // choice; None applies the grammar to the whole vocabulary first.
            GrammarOptimization = DefaultSamplingPipeline.GrammarOptimizationMode.None
        };
        var inferenceParams = new InferenceParams
        {
            MaxTokens = maxTokens,
            AntiPrompts = opt.AntiPrompts ?? [],
            SamplingPipeline = pipeline
        };

        var executor = new StatelessExecutor(weights, contextParams);
        var sb = new StringBuilder();
        await foreach (var piece in executor.InferAsync(prompt, inferenceParams, ct))
            sb.Append(piece);
        return sb.ToString();
    }

    /// <summary>
    /// Context settings of one inference; the path is not used, since the weights are already
    /// loaded.
    /// </summary>
    private static ModelParams CreateContextParams(LlmOptions opt) => new(string.Empty)
    {
        // Zero means the model's own training context.
        ContextSize = opt.ContextSize > 0 ? opt.ContextSize : null,
        // False leaves the choice to llama.cpp, which turns it on where the backend supports it.
        FlashAttention = opt.FlashAttention ? true : null,
        TypeK = opt.QuantizeKvCache ? GGMLType.GGML_TYPE_Q8_0 : null,
        TypeV = opt.QuantizeKvCache ? GGMLType.GGML_TYPE_Q8_0 : null
    };

    private FormSchema GetSchema(Type targetType, bool needGrammar)
    {
        var schema = _schemas.GetOrAdd(targetType, static type =>
        {
            // Export needs a resolver; this fills in the default one exactly as the first
            // deserialization would.
            if (!JsonOptions.IsReadOnly)
                JsonOptions.MakeReadOnly(populateMissingResolver: true);
            var node = JsonSchemaExporter.GetJsonSchemaAsNode(JsonOptions, type, SchemaOptions);
            string? gbnf = null;
            Exception? gbnfError = null;
            try
            {
                gbnf = JsonSchemaToGbnf.Convert(node);
            }
            catch (NotSupportedException ex)
            {
                gbnfError = ex;
            }
            return new FormSchema(node.ToJsonString(), gbnf, gbnfError);
        });
        // A schema the grammar converter rejects still serves prompts without a grammar.
        if (needGrammar && schema.Gbnf is null)
            throw new NotSupportedException($"No grammar for {targetType.Name}.", schema.GbnfError);
        return schema;
    }

    /// <summary>
    /// Reads the system prompt file, cached until its path or modification time changes. A blank
    /// setting means an empty system prompt; a configured file that is missing is an error.
    /// </summary>
    private string ReadSystemPrompt(LlmOptions opt)
    {
        if (string.IsNullOrWhiteSpace(opt.SystemPromptFile))
            return string.Empty;

        string path = ResolvePath(opt.SystemPromptFile);
        if (!File.Exists(path))
            throw new FileNotFoundException("System prompt file not found.", path);
        DateTime modified = File.GetLastWriteTimeUtc(path);

        lock (_promptLock)
        {
            if (_systemPrompt is { } cached && cached.Path == path && cached.Modified == modified)
                return cached.Text;
            string text = File.ReadAllText(path).Trim();
            _systemPrompt = new SystemPromptCache(path, modified, text);
            _logger.LogInformation("LLM system prompt loaded from {Path} ({Chars} chars)", path, text.Length);
            return text;
        }
    }

    /// <summary>
    /// A relative path is looked up under the content root first, then next to the application's
    /// binaries.
    /// </summary>
    private string ResolvePath(string path)
    {
        if (Path.IsPathRooted(path))
            return path;
        string fromContentRoot = Path.Combine(_env.ContentRootPath, path);
        if (File.Exists(fromContentRoot))
            return fromContentRoot;
        string fromBase = Path.Combine(AppContext.BaseDirectory, path);
        return File.Exists(fromBase) ? fromBase : fromContentRoot;
    }

    /// <summary>
    /// The executor yields the stop text itself before it stops, so the answer ends at the first
    /// stop text found.
    /// </summary>
    private static string StripAntiPrompts(string output, string[]? antiPrompts)
    {
        if (antiPrompts is null) return output;
        foreach (string anti in antiPrompts)
        {
            if (string.IsNullOrEmpty(anti)) continue;
            int at = output.IndexOf(anti, StringComparison.Ordinal);
            if (at >= 0) output = output[..at];
        }
        return output;
    }

    /// <summary>
    /// Keeps the outermost JSON object of the answer, so text around it (possible without a
    /// grammar) is dropped, and escapes raw control characters inside strings, which the
    /// grammar allows but JSON does not.
    /// </summary>
    private static string ExtractJson(string output)
    {
        int start = output.IndexOf('{');
        int end = output.LastIndexOf('}');
        string json = start >= 0 && end > start ? output[start..(end + 1)] : output.Trim();

        StringBuilder? sb = null;
        bool inString = false, escaped = false;
        for (int i = 0; i < json.Length; i++)
        {
            char c = json[i];
            if (inString && c < ' ')
            {
                sb ??= new StringBuilder(json, 0, i, json.Length + 16);
                sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                escaped = false;
                continue;
            }
            sb?.Append(c);
            if (escaped) escaped = false;
            else if (inString && c == '\\') escaped = true;
            else if (c == '"') inString = !inString;
        }
        return sb?.ToString() ?? json;
    }

    public void Dispose() => _sem.Dispose();

    private sealed record FormSchema(string Json, string? Gbnf, Exception? GbnfError);

    private sealed record SystemPromptCache(string Path, DateTime Modified, string Text);
}
