using System.Diagnostics;
using System.Formats.Tar;
using System.IO.Compression;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Landeza.Server.Common.Services.ResourceFetching;

namespace Landeza.Server.Common.Services.EmbeddedMongo;

/// <summary>
/// Runs mongod as a child process when EmbeddedMongo:Enabled is set: provisions the archive
/// through <see cref="IResourceFetcher"/>, unpacks it, starts bin/mongod on BindIp:Port with
/// DataDir as its --dbpath, and logs each of its lines through ILogger&lt;EmbeddedMongoChild&gt;.
/// StartAsync completes once mongod logs "Waiting for connections"; StopAsync ends the child.
/// </summary>
public sealed class EmbeddedMongoManager : IHostedService, IDisposable
{
    private const string ReadyMessage = "Waiting for connections";

    private readonly IResourceFetcher _fetcher;
    private readonly IOptionsMonitor<EmbeddedMongoOptions> _options;
    private readonly IHostEnvironment _env;
    private readonly ILogger<EmbeddedMongoManager> _logger;
    private readonly ILogger<EmbeddedMongoChild> _childLogger;
    private Process? _process;

    public EmbeddedMongoManager(
        IResourceFetcher fetcher,
        IOptionsMonitor<EmbeddedMongoOptions> options,
        IHostEnvironment env,
        ILogger<EmbeddedMongoManager> logger,
        ILogger<EmbeddedMongoChild> childLogger)
    {
        _fetcher = fetcher;
        _options = options;
        _env = env;
        _logger = logger;
        _childLogger = childLogger;
    }

    /// <summary>
    /// Does nothing when disabled. Otherwise provisions, unpacks and starts mongod, and returns
    /// once it accepts connections; throws when it exits first or takes over a minute.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;
        if (!options.Enabled) return;

        var installDir = Path.GetFullPath(options.InstallDir, _env.ContentRootPath);
        var dataDir = Path.GetFullPath(options.DataDir, _env.ContentRootPath);
        Directory.CreateDirectory(dataDir);

        var archive = await _fetcher.ProvisionAsync(
            new ResourceSourceOptions
            {
                PrimaryUrl = PrimaryUrlFor(options.Source),
                AlternativeUrl = options.Source.AlternativeUrl,
                LocalPath = string.IsNullOrWhiteSpace(options.Source.LocalPath)
                    ? null
                    : Path.GetFullPath(options.Source.LocalPath, _env.ContentRootPath)
            },
            new ResourceFetchOptions
            {
                Label = "MongoDB archive",
                DestinationPath = Path.Combine(installDir, options.ArchiveType == MongoArchiveType.Zip ? "mongodb.zip" : "mongodb.tgz")
            },
            cancellationToken);

        var unpacked = Path.Combine(installDir, "mongodb");
        var mongod = FindMongod(unpacked);
        if (mongod == null)
        {
            _logger.LogInformation("Unpacking MongoDB archive {Archive} to {Path}", archive, unpacked);
            Directory.CreateDirectory(unpacked);
            if (options.ArchiveType == MongoArchiveType.Zip)
            {
                ZipFile.ExtractToDirectory(archive, unpacked, overwriteFiles: true);
            }
            else
            {
                await using var gzip = new GZipStream(File.OpenRead(archive), CompressionMode.Decompress);
                await TarFile.ExtractToDirectoryAsync(gzip, unpacked, overwriteFiles: true, cancellationToken);
            }
            mongod = FindMongod(unpacked)
                ?? throw new FileNotFoundException($"The MongoDB archive '{archive}' has no bin/mongod.");
        }

        var startInfo = new ProcessStartInfo(mongod)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            ArgumentList = { "--port", options.Port.ToString(), "--bind_ip", options.BindIp, "--dbpath", dataDir }
        };
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _process = new Process { StartInfo = startInfo };
        _process.OutputDataReceived += (_, e) => OnChildLine(e.Data, ready);
        _process.ErrorDataReceived += (_, e) => OnChildLine(e.Data, ready);
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        _logger.LogInformation("Started mongod (pid {Pid}) on {BindIp}:{Port}", _process.Id, options.BindIp, options.Port);

        var first = await Task.WhenAny(ready.Task, _process.WaitForExitAsync(cancellationToken),
            Task.Delay(TimeSpan.FromMinutes(1), cancellationToken));
        if (first != ready.Task)
        {
            Dispose();
            throw new InvalidOperationException("mongod ended or did not get ready to accept connections.");
        }
    }

    /// <summary>
    /// Ends the child and its process tree.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        if (_process is { HasExited: false })
        {
            _logger.LogInformation("Stopping mongod (pid {Pid})", _process.Id);
            _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
        }
        _process?.Dispose();
        _process = null;
    }

    /// <summary>
    /// Logs one output line of the child at the level mongod gave it.
    /// </summary>
    private void OnChildLine(string? line, TaskCompletionSource ready)
    {
        if (string.IsNullOrWhiteSpace(line)) return;

        var logEvent = MongoLogLineParser.Parse(line);
        if (string.IsNullOrEmpty(logEvent.Message))
        {
            _childLogger.Log(logEvent.Level, "{MongoRaw}", logEvent.Raw);
            return;
        }

        _childLogger.Log(logEvent.Level, "[{MongoComponent}] {MongoContext}: {MongoMessage} {MongoAttributes}",
            logEvent.Component, logEvent.Context, logEvent.Message, logEvent.Attributes?.GetRawText() ?? string.Empty);
        if (logEvent.Message == ReadyMessage) ready.TrySetResult();
    }

    /// <summary>
    /// The OS-specific primary URL where the OS is known and has one, otherwise PrimaryUrl.
    /// </summary>
    private static string? PrimaryUrlFor(ResourceSourceOptions source)
    {
        try
        {
            return source.GetPrimaryUrl() ?? source.PrimaryUrl;
        }
        catch (ArgumentOutOfRangeException)
        {
            // GetPrimaryUrl throws for an OS that OSHelper does not know.
            return source.PrimaryUrl;
        }
    }

    /// <summary>
    /// bin/mongod at the root of the unpacked archive or under its top folder.
    /// </summary>
    private static string? FindMongod(string root) => Directory.Exists(root)
        ? Directory.EnumerateFiles(root, "mongod", SearchOption.AllDirectories)
            .FirstOrDefault(f => Path.GetFileName(Path.GetDirectoryName(f)) == "bin")
        : null;
}
