/*
 * Exercises the server's public data endpoints through an in-process host built by LandezaFactory
 * on a shared Mongod fixture, covering ping, build info, client configuration, languages and the
 * swagger document. Each test class instance owns one factory and disposes it through
 * IAsyncLifetime. Some tests build a second factory on the same mongod, either on the same
 * database to act as a restart or under another environment.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using Landeza.Shared;
using Landeza.Shared.Data;

namespace Landeza.Server.Tests;

public class PublicDataTests(Mongod mongod) : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets its own factory.
    /// </summary>
    private readonly LandezaFactory factory = new(mongod);

    /// <summary>
    /// Nothing to prepare here, because the factory is already built by the field initializer.
    /// </summary>
    public ValueTask InitializeAsync() => ValueTask.CompletedTask;
    public ValueTask DisposeAsync() => factory.DisposeAsync();

    [Fact]
    public async Task Ping_answers_no_content()
    {
        HttpResponseMessage response = await factory.CreateClient().GetAsync("/en/PubApi/Data/Ping");
        Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
    }

    [Fact]
    public async Task BuildInfo_gives_the_stamped_commit_and_time()
    {
        ViewBuildInfo info = (await factory.CreateClient().GetFromJsonAsync<ViewBuildInfo>("/en/PubApi/Data/BuildInfo"))!;
        // The commit must be a full 40-digit lowercase hexadecimal hash.
        Assert.Matches("^[0-9a-f]{40}$", info.Commit);
        // Under the test runner the entry assembly is this one; the server must carry the same stamp.
        Assert.Contains(typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>(), a => a.Key == "BuildCommit" && a.Value == info.Commit);
        // BuiltAt travels as a string, and the test only checks that it parses as a date.
        Assert.True(DateTime.TryParse(info.BuiltAt, out _));
        Assert.False(string.IsNullOrEmpty(info.Version));
    }

    [Fact]
    public async Task Configuration_gives_languages_and_disabled_media_flags()
    {
        // The request uses the fr culture segment, so fr must appear among the supported
        // languages.
        ClientConfiguration configuration = (await factory.CreateClient().GetFromJsonAsync<ClientConfiguration>("/fr/PubApi/Data/Configuration/web"))!;
        Assert.Contains("fr", configuration.SupportedLanguages);
        Assert.False(configuration.IsTranscriptionEnabled);
        Assert.False(configuration.IsExtractionEnabled);
    }

    [Fact]
    public async Task Languages_lists_the_seeded_languages_once_by_native_name()
    {
        List<ViewLanguage> languages = (await factory.CreateClient().GetFromJsonAsync<List<ViewLanguage>>("/en/PubApi/Data/Languages"))!;
        Assert.Contains(languages, l => l.International2Code == "bg" && l.Name == "Български");
        // Assert.Single fails if seeding has inserted English more than once.
        Assert.Single(languages, l => l.International2Code == "en");
        // A restart on the same data seeds nothing again.
        await using LandezaFactory restarted = new(mongod, database: factory.Database);
        Assert.Equal(languages.Count, (await restarted.Db.Languages.ExecuteAsync()).Count);
    }

    [Fact]
    public async Task Swagger_lists_every_route_in_Development_and_leaves_the_excluded_ones_out_elsewhere()
    {
        string development = await factory.CreateClient().GetStringAsync("/swagger/v1/swagger.json");
        Assert.Contains("/{culture}/PubApi/Audio/Transcribe", development);
        Assert.Contains("/{culture}/PubApi/User/UpdateUserLimits", development);
        // A second host on the same mongod under Production must leave UpdateUserLimits out of the
        // document while still describing SignUp.
        await using LandezaFactory production = new(mongod, environment: "Production");
        string described = await production.CreateClient().GetStringAsync("/swagger/v1/swagger.json");
        Assert.DoesNotContain("/{culture}/PubApi/User/UpdateUserLimits", described);
        Assert.Contains("/{culture}/PubApi/User/SignUp", described);
    }
}
