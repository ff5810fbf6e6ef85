/*
 * Shared infrastructure for the tests. Mongod is registered as an xUnit assembly fixture, so one
 * node process running the mongod script under stubs serves every test class in the run and is
 * killed when the run ends. LandezaFactory is a WebApplicationFactory that points the real host at
 * that process, gives each factory its own database names and a fixed JWT key, and layers extra
 * settings over those. Test classes receive Mongod through their constructors, build factories
 * from it, and use SignUp and ClientWith to get authenticated HttpClients. Tests also call Start
 * and FreePort directly when they need a second process or a port.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using Landeza.Server.Common.Services;
using Landeza.Shared.User;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

[assembly: AssemblyFixture(typeof(Landeza.Server.Tests.Mongod))]

namespace Landeza.Server.Tests;

/// <summary>
/// The stand-in mongod from stubs/, started once on a free loopback port for the whole run.
/// </summary>
public sealed class Mongod : IAsyncLifetime
{
    /// <summary>
    /// Static, so it is worked out once: the loop walks up from the test binary directory until it
    /// finds the solution file.
    /// </summary>
    public static readonly string RepoRoot = FindRepoRoot();
    public int Port { get; private set; }
    private Process process;

    public async ValueTask InitializeAsync()
    {
        (process, Port) = await Start(Path.Combine(RepoRoot, "stubs", "mongod", "mongod.js"));
    }

    /// <summary>
    /// Launches the script with node and mongod-style arguments on a free port, then waits up to 30
    /// seconds for "Waiting for connections" on stdout; WaitAsync throws TimeoutException if the
    /// line never comes.
    /// </summary>
    public static async Task<(Process, int)> Start(string script)
    {
        int port = FreePort();
        // A fresh temporary data path on each start, so no data carries over between processes.
        string dbPath = Directory.CreateTempSubdirectory("landeza-mongod-").FullName;
        var info = new ProcessStartInfo("node", [script, "--port", port.ToString(), "--bind_ip", "127.0.0.1", "--dbpath", dbPath])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        Process mongod = Process.Start(info)!;
        var ready = new TaskCompletionSource();
        // The handler is attached before BeginOutputReadLine, so no line can arrive unobserved.
        mongod.OutputDataReceived += (_, e) =>
        {
            // TrySetResult, unlike SetResult, does not throw if the line shows up again.
            if (e.Data?.Contains("Waiting for connections") == true) ready.TrySetResult();
        };
        // Stderr is redirected and drained but ignored, so a full stderr pipe cannot block the
        // child.
        mongod.ErrorDataReceived += (_, _) => { };
        mongod.BeginOutputReadLine();
        mongod.BeginErrorReadLine();
        await ready.Task.WaitAsync(TimeSpan.FromSeconds(30));
        return (mongod, port);
    }

    public ValueTask DisposeAsync()
    {
        process.Kill(true);
        process.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free loopback port; the listener is stopped at once, so
    /// the port is only likely, not certain, to be free when used.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "Landeza.sln"))) dir = dir.Parent;
        return dir.FullName;
    }
}

/// <summary>
/// The real host over the stand-in mongod, each factory on databases of its own unless a name is
/// given (to restart on the same data).
/// </summary>
public class LandezaFactory(Mongod mongod, Dictionary<string, string> settings = null, string environment = "Development",
    string database = null) : WebApplicationFactory<Program>
{
    public const string JwtKey = "test-only-key-0123456789abcdef0123456789abcdef0123456789abcdef0123";
    /// <summary>
    /// "t" plus a 32-digit GUID gives unique database names; passing a name instead lets a new
    /// factory open the same data again.
    /// </summary>
    public string Database { get; } = database ?? "t" + Guid.NewGuid().ToString("N");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment(environment);
        // The identity and app databases get the base name with a suffix, so all three databases
        // of a factory share its unique prefix.
        builder.UseSetting("MongoSettings:ConnectionString", $"mongodb://127.0.0.1:{mongod.Port}");
        builder.UseSetting("MongoSettings:Database", Database);
        builder.UseSetting("MongoSettings:IdentityDatabase", Database + "-identity");
        builder.UseSetting("MongoSettings:AppDatabase", Database + "-app");
        builder.UseSetting("Jwt:Key", JwtKey);
        // Applied last, so caller settings replace any default above with the same key.
        foreach (var (key, value) in settings ?? []) builder.UseSetting(key, value);
    }

    /// <summary>
    /// Resolved from the host's own container, so tests read and write the same collections as the
    /// endpoints.
    /// </summary>
    public DbColl Db => Services.GetRequiredService<DbColl>();

    public HttpClient ClientWith(string token)
    {
        HttpClient client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// Every account gets the same password, which other tests reuse to log in; a failed sign-up
    /// fails the test here.
    /// </summary>
    public async Task<JwtUser> SignUp(string userName)
    {
        HttpResponseMessage response = await CreateClient().PostAsJsonAsync("/en/PubApi/User/SignUp",
            new LoginForm { Username = userName, Password = "Secret1pass" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JwtUser>())!;
    }
}
