/*
 * Exercises text extraction and audio transcription with the host configured from
 * appsettings.Media.json. Two Python scripts generate model files into a temporary directory only
 * once per test process, through a static Lazy task. Each test gets a factory built from the JSON
 * settings, with local model paths, its own provisioning directory and a 100000-byte upload limit,
 * plus a client of a newly signed-up user. Wav builds an in-memory audio upload of a chosen
 * length. The last test uses a factory without these settings to check that both features answer
 * as disabled.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Landeza.Shared;
using Landeza.Shared.User;
using Microsoft.Extensions.Configuration;

namespace Landeza.Server.Tests;

/// <summary>
/// Extraction and transcription with Landeza.Server/appsettings.Media.json on the placeholder
/// models of stubs/models, and both disabled without those sections.
/// </summary>
public class MediaTests(Mongod mongod) : IAsyncLifetime
{
    /// <summary>
    /// Static and Lazy, so the scripts run at most once per process and every instance awaits the
    /// same task and reuses its directory.
    /// </summary>
    private static readonly Lazy<Task<string>> Models = new(async () =>
    {
        string dir = Directory.CreateTempSubdirectory("landeza-models-").FullName;
        foreach (var (script, file) in new[] { ("make_gguf.py", "placeholder.gguf"), ("make_whisper_ggml.py", "placeholder-whisper.bin") })
        {
            using Process make = Process.Start("python3", [Path.Combine(Mongod.RepoRoot, "stubs", "models", script), Path.Combine(dir, file)]);
            await make.WaitForExitAsync();
        }
        return dir;
    });

    private LandezaFactory factory;
    private HttpClient client;

    public async ValueTask InitializeAsync()
    {
        string models = await Models.Value;
        string modelDir = Directory.CreateTempSubdirectory("landeza-provisioned-").FullName;
        Dictionary<string, string> settings = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(Mongod.RepoRoot, "Landeza.Server", "appsettings.Media.json")).Build()
            .AsEnumerable().Where(s => s.Value != null).ToDictionary();
        // Each model source points at a generated file, and ModelDir at a directory that is new
        // for each instance.
        settings["Llm:Source:LocalPath"] = Path.Combine(models, "placeholder.gguf");
        settings["Llm:ModelDir"] = modelDir;
        settings["Whisper:Source:LocalPath"] = Path.Combine(models, "placeholder-whisper.bin");
        settings["Whisper:ModelDir"] = modelDir;
        // Wav() is 44 + 32000 = 32044 bytes and fits; Wav(60000) is 44 + 120000 = 120044 bytes and
        // goes over.
        settings["Whisper:MaxUploadBytes"] = "100000";
        factory = new LandezaFactory(mongod, settings);
        client = factory.ClientWith((await factory.SignUp("media")).Token);
    }

    public ValueTask DisposeAsync() => factory.DisposeAsync();

    private static MultipartFormDataContent Upload(byte[] audio)
    {
        var content = new ByteArrayContent(audio);
        content.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        // The audio goes in a part named "audio" with file name speech.wav, and the language in a
        // text field named "language".
        return new MultipartFormDataContent { { content, "audio", "speech.wav" }, { new StringContent("en"), "language" } };
    }

    /// <summary>
    /// One second of a 440 Hz tone as 16 kHz mono 16-bit PCM WAV.
    /// </summary>
    private static byte[] Wav(int samples = 16000)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // The RIFF size is 36 plus the data size: 4 bytes for "WAVE", 24 for the fmt chunk and 8
        // for the data chunk header.
        writer.Write("RIFF"u8); writer.Write(36 + samples * 2); writer.Write("WAVEfmt "u8);
        // fmt chunk: size 16, format 1 (PCM), one channel, 16000 samples per second and 16000 × 2
        // = 32000 bytes per second.
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(16000); writer.Write(32000);
        // Block align 2 and 16 bits per sample; the data chunk holds two bytes per sample.
        writer.Write((short)2); writer.Write((short)16); writer.Write("data"u8); writer.Write(samples * 2);
        // Amplitude 8000 is about a quarter of the 16-bit range, so no sample clips.
        for (int i = 0; i < samples; i++) writer.Write((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16000)));
        writer.Flush();
        return stream.ToArray();
    }

    [Fact]
    public async Task Extract_fills_the_target_form_and_configuration_reports_both_enabled()
    {
        HttpResponseMessage response = await client.PostAsJsonAsync("/en/PubApi/Llm/Extract",
            new ExtractionRequest { Text = "My name is Ana and my mail is ana@example.org", TargetForm = "userform" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Only checks that the body parses as a UserForm; the placeholder model's output content
        // is not checked.
        Assert.NotNull(await response.Content.ReadFromJsonAsync<UserForm>());

        ClientConfiguration configuration = (await client.GetFromJsonAsync<ClientConfiguration>("/en/PubApi/Data/Configuration/web"))!;
        Assert.True(configuration.IsExtractionEnabled);
        Assert.True(configuration.IsTranscriptionEnabled);
    }

    [Fact]
    public async Task Extract_refuses_empty_text_and_missing_or_unknown_forms()
    {
        // Whitespace-only text, a missing target form and a type that is not an extraction target
        // each give their own code.
        await AccountTests.AssertRefused(await client.PostAsJsonAsync("/en/PubApi/Llm/Extract", new ExtractionRequest { Text = " ", TargetForm = "UserForm" }), HttpStatusCode.BadRequest, 102003);
        await AccountTests.AssertRefused(await client.PostAsJsonAsync("/en/PubApi/Llm/Extract", new ExtractionRequest { Text = "text" }), HttpStatusCode.BadRequest, 102004);
        await AccountTests.AssertRefused(await client.PostAsJsonAsync("/en/PubApi/Llm/Extract", new ExtractionRequest { Text = "text", TargetForm = "WebResult" }), HttpStatusCode.BadRequest, 102005);
    }

    [Fact]
    public async Task Transcribe_returns_text_and_language()
    {
        HttpResponseMessage response = await client.PostAsync("/en/PubApi/Audio/Transcribe", Upload(Wav()));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        TranscriptionResult transcript = (await response.Content.ReadFromJsonAsync<TranscriptionResult>())!;
        // The language in the result is the one sent in the form field.
        Assert.Equal("en", transcript.Language);
        Assert.NotNull(transcript.Text);
    }

    [Fact]
    public async Task Transcribe_refuses_no_file_and_a_file_above_the_limit()
    {
        // A multipart body with only the language field counts as no file.
        await AccountTests.AssertRefused(await client.PostAsync("/en/PubApi/Audio/Transcribe", new MultipartFormDataContent { { new StringContent("en"), "language" } }), HttpStatusCode.BadRequest, 100002);
        HttpResponseMessage tooLarge = await client.PostAsync("/en/PubApi/Audio/Transcribe", Upload(Wav(60000)));
        Assert.Equal(HttpStatusCode.BadRequest, tooLarge.StatusCode);
        // The oversize case is checked only as an invalid WebResult with a 400, not against a
        // specific code.
        Assert.True((await tooLarge.Content.ReadFromJsonAsync<WebResult>())!.IsInvalid);
    }

    [Fact]
    public async Task Without_the_sections_both_answer_disabled()
    {
        // Built without the media settings, so neither feature is configured in this host.
        await using LandezaFactory disabled = new(mongod);
        HttpClient user = disabled.ClientWith((await disabled.SignUp("plain")).Token);
        await AccountTests.AssertRefused(await user.PostAsJsonAsync("/en/PubApi/Llm/Extract", new ExtractionRequest { Text = "text", TargetForm = "UserForm" }), HttpStatusCode.BadRequest, 102002);
        await AccountTests.AssertRefused(await user.PostAsync("/en/PubApi/Audio/Transcribe", Upload(Wav())), HttpStatusCode.BadRequest, 100001);
    }
}
