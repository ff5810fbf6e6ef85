/*
 * Unit tests for standalone helpers, with no host or database: the password policy's order of
 * checks, conversion of a JSON Schema into a GBNF grammar, parsing of MongoDB structured log
 * lines, and provisioning a local resource with a SHA-256 check. Each test calls a static helper
 * or constructs the fetcher directly.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Landeza.Server.Common.Services;
using Landeza.Server.Common.Services.EmbeddedMongo;
using Landeza.Server.Common.Services.ResourceFetching;
using Landeza.Shared.Resources;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Landeza.Server.Tests;

/// <summary>
/// The rules the jobs rest on, tested on their own.
/// </summary>
public class RulesTests
{
    /// <summary>
    /// "Short1" is under the minimum length, so the length message comes back even though the
    /// password also fails composition. "alllowercase1" is long enough, so it fails on composition
    /// instead.
    /// </summary>
    [Theory]
    [InlineData("Short1", false)]
    [InlineData("alllowercase1", true)]
    public void Password_policy_refuses_length_before_composition(string password, bool composition)
    {
        string failure = PasswordPolicyValidator.Validate(password);
        // The length message is formatted with the field name, then the maximum 128, then the
        // minimum 7.
        Assert.Equal(composition ? ErrorsResource.InvalidPassword : string.Format(ErrorsResource.StringLengthMinMax, FieldsNameResource.Password, 128, 7), failure);
        // A null result means the password passes every rule.
        Assert.Null(PasswordPolicyValidator.Validate("GoodPassword"));
    }

    [Fact]
    public void Gbnf_grammar_follows_the_schema()
    {
        // The schema requires only name, has an integer age and an enum kind.
        string gbnf = JsonSchemaToGbnf.Convert(JsonNode.Parse("""
            {"type":"object","properties":{"name":{"type":"string"},"age":{"type":"integer"},"kind":{"enum":["a","b"]}},"required":["name"]}
            """)!);

        Assert.StartsWith("root ::=", gbnf);
        // Property names appear in the grammar as escaped, quoted JSON string literals.
        Assert.Contains("\\\"name\\\"", gbnf);
        Assert.Contains("integer ::=", gbnf);
        // A rule is emitted only for a type that the schema uses, and this schema has no boolean
        // property.
        Assert.DoesNotContain("boolean ::=", gbnf);
        // A root that is an array rather than an object schema is refused with
        // NotSupportedException.
        Assert.Throws<NotSupportedException>(() => JsonSchemaToGbnf.Convert(JsonNode.Parse("[]")!));

        // The $ref is resolved through $defs, and the enum becomes an alternation of quoted string
        // literals.
        string defs = JsonSchemaToGbnf.Convert(JsonNode.Parse("""
            {"type":"object","properties":{"kind":{"$ref":"#/$defs/Kind"}},"$defs":{"Kind":{"enum":["a","b"]}}}
            """)!);
        Assert.Contains("( \"\\\"a\\\"\" | \"\\\"b\\\"\" )", defs);
    }

    [Fact]
    public void Mongo_log_lines_become_events_at_their_level()
    {
        // The s field W maps to Warning, c to Component, ctx to Context and msg to Message, and
        // attr is kept as a JSON element.
        MongoLogEvent warning = MongoLogLineParser.Parse("""{"t":{"$date":"2026-01-01T00:00:00.000+00:00"},"s":"W","c":"NETWORK","ctx":"listener","msg":"Slow","attr":{"port":5}}""");
        Assert.Equal(LogLevel.Warning, warning.Level);
        Assert.Equal("NETWORK", warning.Component);
        Assert.Equal("listener", warning.Context);
        Assert.Equal("Slow", warning.Message);
        Assert.Equal(5, warning.Attributes!.Value.GetProperty("port").GetInt32());

        // A line that is not JSON does not throw. It comes back at Debug level with its text kept
        // in Raw.
        MongoLogEvent raw = MongoLogLineParser.Parse("not json");
        Assert.Equal(LogLevel.Debug, raw.Level);
        Assert.Equal("not json", raw.Raw);
    }

    [Fact]
    public async Task Resource_fetcher_copies_a_local_file_and_checks_its_hash()
    {
        // A fresh temporary directory keeps each run's files apart.
        string dir = Directory.CreateTempSubdirectory("landeza-fetch-").FullName;
        string source = Path.Combine(dir, "source.bin");
        await File.WriteAllBytesAsync(source, [1, 2, 3]);
        string hash = Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3 }));
        ResourceFetcher fetcher = new(new HttpClient(), NullLogger<ResourceFetcher>.Instance);

        // The destination folder "a" does not exist beforehand, and the call returns the path of
        // the copy.
        string copied = await fetcher.ProvisionAsync(new ResourceSourceOptions { LocalPath = source },
            new ResourceFetchOptions { DestinationPath = Path.Combine(dir, "a", "copy.bin"), ExpectedSha256 = hash }, default);
        Assert.Equal([1, 2, 3], await File.ReadAllBytesAsync(copied));

        // When the hash does not match, the fetch throws ResourceFetchException, its attempts
        // record the mismatch, and no file is left at the destination.
        var refused = await Assert.ThrowsAsync<ResourceFetchException>(() => fetcher.ProvisionAsync(new ResourceSourceOptions { LocalPath = source },
            new ResourceFetchOptions { DestinationPath = Path.Combine(dir, "b", "copy.bin"), ExpectedSha256 = new string('0', 64) }, default));
        Assert.Contains(refused.Attempts, a => a.Contains("SHA256 mismatch"));
        Assert.False(File.Exists(Path.Combine(dir, "b", "copy.bin")));
    }
}
