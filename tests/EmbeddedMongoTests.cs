/*
 * Checks that with EmbeddedMongo enabled the host installs mongod from a local archive, runs it as
 * a child process on a chosen port, stores its data there, logs its output and stops it on
 * disposal. A bash script packs the archive into a temporary directory, and the factory gets a
 * free port plus install and data directories under that same directory. Inside the using block
 * the test proves the databases work through seeded languages and a sign-up and login. After
 * disposal it checks that the port refuses connections and that the log files hold the child's
 * startup line with that port.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.Http.Json;
using Landeza.Server.Common.Services.EmbeddedMongo;
using Landeza.Shared.Data;
using Landeza.Shared.User;

namespace Landeza.Server.Tests;

/// <summary>
/// With EmbeddedMongo enabled on an archive packed from the stand-in, the host runs its own mongod.
/// </summary>
public class EmbeddedMongoTests(Mongod mongod)
{
    [Fact]
    public async Task Host_runs_the_child_mongod_logs_its_lines_and_stops_it()
    {
        string dir = Directory.CreateTempSubdirectory("landeza-embedded-").FullName;
        string archive = Path.Combine(dir, "mongod.tgz");
        // The pack script must finish before the host reads the archive, hence the wait.
        using (Process pack = Process.Start("bash", [Path.Combine(Mongod.RepoRoot, "stubs", "mongod", "pack.sh"), archive]))
            await pack.WaitForExitAsync();
        int port = Mongod.FreePort();

        // The shared mongod still supplies the default connection string; the port assertion at
        // the end of the block proves the driver ends up on the embedded port instead.
        await using (LandezaFactory factory = new(mongod, new()
        {
            ["EmbeddedMongo:Enabled"] = "true",
            ["EmbeddedMongo:Port"] = port.ToString(),
            ["EmbeddedMongo:Source:LocalPath"] = archive,
            ["EmbeddedMongo:InstallDir"] = Path.Combine(dir, "install"),
            ["EmbeddedMongo:DataDir"] = Path.Combine(dir, "db")
        }))
        {
            List<ViewLanguage> languages = (await factory.CreateClient().GetFromJsonAsync<List<ViewLanguage>>("/en/PubApi/Data/Languages"))!;
            Assert.Contains(languages, l => l.International2Code == "sv");
            await factory.SignUp("embedded");
            Assert.True((await factory.CreateClient().PostAsJsonAsync("/en/PubApi/User/Login", new LoginForm { Username = "embedded", Password = "Secret1pass" })).IsSuccessStatusCode);

            Assert.Equal(port, factory.Db.IdentityDb.Database().Client.Settings.Server.Port);
        }

        // Connecting to a port where nothing listens throws SocketException, showing the child
        // stopped with the host.
        await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, port));
        string logged = string.Join("\n", Directory.GetFiles(Path.Combine(Mongod.RepoRoot, "Landeza.Server", "Logs"), "*.json")
            .SelectMany(f => ReadShared(f)));
        // MongoAttributes holds JSON as a string, so its quotes appear backslash-escaped in the
        // log line; the doubled brace is an interpolation escape.
        Assert.Contains($"\"MongoMessage\":\"Waiting for connections\",\"MongoAttributes\":\"{{\\\"port\\\":{port}", logged);
    }

    private static IEnumerable<string> ReadShared(string path)
    {
        // FileShare.ReadWrite with Delete lets the file be opened while the host's logger may
        // still be writing to it.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        while (reader.ReadLine() is { } line)
            if (line.Contains(nameof(EmbeddedMongoChild))) yield return line;
    }
}
