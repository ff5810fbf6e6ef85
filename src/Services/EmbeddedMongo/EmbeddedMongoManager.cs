using System.Diagnostics;
using System.Formats.Tar;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Landeza.Server.Common.Services.ResourceFetching;

namespace Landeza.Server.Common.Services.EmbeddedMongo;

/// <summary>
/// Runs mongod as a child process when EmbeddedMongo:Enabled is set: provisions the archive
/// through <see cref="IResourceFetcher"/>, unpacks it, starts bin/mongod on BindIp:Port with
/// DataDir as its --dbpath, and logs each of its lines through ILogger&lt;EmbeddedMongoChild&gt;.
/// StartAsync completes once mongod logs "Waiting for connections"; StopAsync (or disposal)
/// ends the child and its process tree.
/// </summary>
public sealed class EmbeddedMongoManager : IHostedService, IAsyncDisposable, IDisposable
{
    private const string ReadyMessage = "Waiting for connections";
    private const int KeptOutputLines = 30;
    private const int SigTerm = 15;
    private static readonly TimeSpan GracefulStopTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan KillTimeout = TimeSpan.FromSeconds(5);

    private readonly IResourceFetcher _fetcher;
    private readonly IOptionsMonitor<EmbeddedMongoOptions> _options;
    private readonly IHostEnvironment _env;
    private readonly ILogger<EmbeddedMongoManager> _logger;
    private readonly ILogger<EmbeddedMongoChild> _childLogger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Queue<string> _recentOutput = new();

    private Process? _process;
    private Task[] _pumps = [];
    private volatile bool _stopping;
    private bool _disposed;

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

    /// <summary>True while the child process runs.</summary>
    public bool IsRunning
    {
        get
        {
            var process = _process;
            try
            {
                return process is not null && !process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }

    /// <summary>Process id of the running child, or null.</summary>
    public int? ProcessId => IsRunning ? _process?.Id : null;

    /// <summary>
    /// Does nothing when disabled or already running. Otherwise provisions, unpacks and starts
    /// mongod, and returns once it accepts connections. Throws when it exits first or does not
    /// get there within StartupTimeoutSeconds.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var options = _options.CurrentValue;
        if (!options.Enabled)
        {
            _logger.LogDebug("Embedded MongoDB is disabled; not starting mongod.");
            return;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (IsRunning)
            {
                return;
            }
            ReleaseExitedProcess();

            var installDir = ResolvePath(options.InstallDir, EmbeddedMongoDefaults.InstallDir);
            var dataDir = ResolvePath(options.DataDir, EmbeddedMongoDefaults.DataDir);
            Directory.CreateDirectory(installDir);

            var archivePath = await ProvisionArchiveAsync(options, installDir, cancellationToken);
            var unpackedDir = await UnpackAsync(archivePath, options.ArchiveType, installDir, cancellationToken);
            var mongodPath = FindMongod(unpackedDir)
                ?? throw new FileNotFoundException(
                    $"The MongoDB archive '{archivePath}' has no bin/{MongodFileName()} (looked under {unpackedDir}).");
            EnsureExecutable(mongodPath);
            Directory.CreateDirectory(dataDir);

            await LaunchAsync(mongodPath, options, dataDir, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Asks mongod to shut down (SIGTERM on Unix), then kills its whole process tree if it is
    /// still running after a grace period or when <paramref name="cancellationToken"/> fires.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(CancellationToken.None);
        try
        {
            await StopProcessAsync(graceful: true, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        await StopAsync(CancellationToken.None);
        _disposed = true;
    }

    /// <summary>
    /// Synchronous last resort (for example when the service provider is disposed synchronously):
    /// kills the process tree without a graceful stop.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _stopping = true;
        KillTree(_process);
        ReleaseExitedProcess();
    }

    private async Task<string> ProvisionArchiveAsync(
        EmbeddedMongoOptions options, string installDir, CancellationToken cancellationToken)
    {
        var source = options.Source ?? new ResourceSourceOptions();
        var sources = new ResourceSourceOptions
        {
            PrimaryUrl = PrimaryUrlFor(source),
            AlternativeUrl = source.AlternativeUrl,
            LocalPath = string.IsNullOrWhiteSpace(source.LocalPath)
                ? source.LocalPath
                : ResolvePath(source.LocalPath, source.LocalPath)
        };
        var extension = options.ArchiveType == MongoArchiveType.Zip ? "zip" : "tgz";
        var fetchOptions = new ResourceFetchOptions
        {
            Label = "MongoDB archive",
            DestinationPath = Path.Combine(installDir, $"mongodb.{extension}"),
            Timeout = TimeSpan.FromMinutes(30)
        };
        // The fetcher copies or downloads the archive file as it is (or keeps an existing copy);
        // unpacking is done here.
        return await _fetcher.ProvisionAsync(sources, fetchOptions, cancellationToken);
    }

    /// <summary>
    /// The OS-specific primary URL where the OS is known and has one, otherwise PrimaryUrl.
    /// </summary>
    private static string? PrimaryUrlFor(ResourceSourceOptions source)
    {
        try
        {
            var url = source.GetPrimaryUrl();
            if (!string.IsNullOrWhiteSpace(url))
            {
                return url;
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // GetPrimaryUrl throws for an OS that OSHelper does not know.
        }
        return source.PrimaryUrl;
    }

    /// <summary>
    /// Unpacks into InstallDir/mongodb through a staging folder. A marker records the archive's
    /// size and time, so an unchanged archive is not unpacked again.
    /// </summary>
    private async Task<string> UnpackAsync(
        string archivePath, MongoArchiveType archiveType, string installDir, CancellationToken cancellationToken)
    {
        var target = Path.Combine(installDir, "mongodb");
        var marker = Path.Combine(target, ".unpacked");
        var archive = new FileInfo(archivePath);
        var stamp = string.Create(CultureInfo.InvariantCulture,
            $"{archiveType} {archive.Length} {archive.LastWriteTimeUtc.Ticks}");

        if (File.Exists(marker) && await File.ReadAllTextAsync(marker, cancellationToken) == stamp)
        {
            _logger.LogDebug("MongoDB archive already unpacked at {Path}", target);
            return target;
        }

        _logger.LogInformation("Unpacking MongoDB archive {Archive} ({Type}) to {Path}", archivePath, archiveType, target);
        var staging = target + ".partial";
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, recursive: true);
        }
        Directory.CreateDirectory(staging);

        switch (archiveType)
        {
            case MongoArchiveType.Zip:
                ZipFile.ExtractToDirectory(archivePath, staging, overwriteFiles: true);
                break;
            case MongoArchiveType.Tgz:
                await using (var file = File.OpenRead(archivePath))
                await using (var gzip = new GZipStream(file, CompressionMode.Decompress))
                {
                    await TarFile.ExtractToDirectoryAsync(gzip, staging, overwriteFiles: true, cancellationToken);
                }
                break;
            default:
                throw new NotSupportedException($"Unknown MongoDB archive type {archiveType}.");
        }

        await File.WriteAllTextAsync(Path.Combine(staging, ".unpacked"), stamp, cancellationToken);
        if (Directory.Exists(target))
        {
            Directory.Delete(target, recursive: true);
        }
        Directory.Move(staging, target);
        return target;
    }

    private static string MongodFileName() => OperatingSystem.IsWindows() ? "mongod.exe" : "mongod";

    /// <summary>
    /// The shallowest bin/mongod under the unpacked folder (official archives have one top
    /// folder). On Windows bin/mongod.cmd is accepted too.
    /// </summary>
    private static string? FindMongod(string root)
    {
        string[] names = OperatingSystem.IsWindows() ? ["mongod.exe", "mongod.cmd"] : ["mongod"];
        foreach (var name in names)
        {
            var found = Directory.EnumerateFiles(root, name, SearchOption.AllDirectories)
                .Where(f => string.Equals(Path.GetFileName(Path.GetDirectoryName(f)), "bin", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => f.Count(c => c == Path.DirectorySeparatorChar))
                .FirstOrDefault();
            if (found is not null)
            {
                return found;
            }
        }
        return null;
    }

    private static void EnsureExecutable(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }
        const UnixFileMode execute = UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;
        var mode = File.GetUnixFileMode(path);
        if ((mode & execute) != execute)
        {
            File.SetUnixFileMode(path, mode | execute);
        }
    }

    private async Task LaunchAsync(
        string mongodPath, EmbeddedMongoOptions options, string dataDir, CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo(mongodPath)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(Path.GetDirectoryName(mongodPath)) ?? dataDir
        };
        startInfo.ArgumentList.Add("--port");
        startInfo.ArgumentList.Add(options.Port.ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("--bind_ip");
        startInfo.ArgumentList.Add(options.BindIp);
        startInfo.ArgumentList.Add("--dbpath");
        startInfo.ArgumentList.Add(dataDir);

        lock (_recentOutput)
        {
            _recentOutput.Clear();
        }
        var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        process.Exited += OnChildExited;
        _stopping = false;
        process.Start();
        _process = process;
        AppDomain.CurrentDomain.ProcessExit += OnHostProcessExit;
        _pumps =
        [
            Task.Run(() => PumpAsync(process.StandardOutput, isStandardError: false, ready)),
            Task.Run(() => PumpAsync(process.StandardError, isStandardError: true, ready))
        ];
        _logger.LogInformation("Started mongod (pid {Pid}): {Path} --port {Port} --bind_ip {BindIp} --dbpath {DataDir}",
            process.Id, mongodPath, options.Port, options.BindIp, dataDir);

        var timeout = TimeSpan.FromSeconds(options.StartupTimeoutSeconds > 0 ? options.StartupTimeoutSeconds : 60);
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutCts.CancelAfter(timeout);
        var exited = process.WaitForExitAsync(CancellationToken.None);
        var gaveUp = Task.Delay(Timeout.InfiniteTimeSpan, timeoutCts.Token);

        var first = await Task.WhenAny(ready.Task, exited, gaveUp);
        if (first == ready.Task)
        {
            _logger.LogInformation("Embedded MongoDB is accepting connections at mongodb://{BindIp}:{Port}",
                options.BindIp, options.Port);
            return;
        }

        if (first == exited)
        {
            await WaitForPumpsAsync();
            var exitCode = process.ExitCode;
            var output = RecentOutput();
            ReleaseExitedProcess();
            throw new InvalidOperationException(
                $"mongod exited with code {exitCode} before it was ready to accept connections." +
                (output.Length > 0 ? $" Last output:{Environment.NewLine}{output}" : string.Empty));
        }

        // A child that never got ready is not asked nicely: its whole tree is killed at once.
        await StopProcessAsync(graceful: false, CancellationToken.None);
        cancellationToken.ThrowIfCancellationRequested();
        throw new TimeoutException(
            $"mongod did not report '{ReadyMessage}' within {timeout.TotalSeconds:0} s." +
            $" Last output:{Environment.NewLine}{RecentOutput()}");
    }

    private async Task PumpAsync(StreamReader reader, bool isStandardError, TaskCompletionSource ready)
    {
        try
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                Remember(line);
                var logEvent = Parse(line);
                LogChildLine(logEvent, isStandardError);
                if (!ready.Task.IsCompleted && string.Equals(logEvent.Message, ReadyMessage, StringComparison.Ordinal))
                {
                    ready.TrySetResult();
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // The pipe closes when the child ends.
        }
    }

    private static MongoLogEvent Parse(string line)
    {
        try
        {
            return MongoLogLineParser.Parse(line);
        }
        catch (InvalidOperationException)
        {
            // Valid JSON of another shape (not an object, or a non-string field).
            return new MongoLogEvent { Level = LogLevel.Debug, Raw = line };
        }
    }

    private void LogChildLine(MongoLogEvent logEvent, bool isStandardError)
    {
        if (string.IsNullOrEmpty(logEvent.Message) && string.IsNullOrEmpty(logEvent.Component))
        {
            // Not a mongod log object: stderr text (a crash, a missing runtime) is worth a warning.
            var level = isStandardError && logEvent.Level < LogLevel.Warning ? LogLevel.Warning : logEvent.Level;
            _childLogger.Log(level, "{MongoRaw}", logEvent.Raw);
            return;
        }

        _childLogger.Log(logEvent.Level, "[{MongoComponent}] {MongoContext}: {MongoMessage} {MongoAttributes}",
            logEvent.Component, logEvent.Context, logEvent.Message,
            logEvent.Attributes?.GetRawText() ?? string.Empty);
    }

    private void Remember(string line)
    {
        lock (_recentOutput)
        {
            _recentOutput.Enqueue(line);
            while (_recentOutput.Count > KeptOutputLines)
            {
                _recentOutput.Dequeue();
            }
        }
    }

    private string RecentOutput()
    {
        lock (_recentOutput)
        {
            return string.Join(Environment.NewLine, _recentOutput);
        }
    }

    private void OnChildExited(object? sender, EventArgs e)
    {
        if (_stopping || sender is not Process process)
        {
            return;
        }
        try
        {
            _logger.LogError("mongod (pid {Pid}) exited unexpectedly with code {ExitCode}", process.Id, process.ExitCode);
        }
        catch (InvalidOperationException)
        {
            // Already disposed.
        }
    }

    private void OnHostProcessExit(object? sender, EventArgs e)
    {
        // The host is going away without having stopped the child: do not leave it running.
        _stopping = true;
        KillTree(_process);
    }

    private async Task StopProcessAsync(bool graceful, CancellationToken cancellationToken)
    {
        var process = _process;
        if (process is null)
        {
            return;
        }
        _stopping = true;

        if (!process.HasExited)
        {
            var pid = process.Id;
            _logger.LogInformation("Stopping mongod (pid {Pid})", pid);
            // SIGTERM reaches the direct child only, so a wrapper script must exec mongod; whatever
            // is still running afterwards is killed with its tree.
            if (graceful && !OperatingSystem.IsWindows() && SendSignal(pid, SigTerm) == 0)
            {
                using var graceCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                graceCts.CancelAfter(GracefulStopTimeout);
                try
                {
                    await process.WaitForExitAsync(graceCts.Token);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogWarning("mongod (pid {Pid}) did not stop in time; killing it", pid);
                }
            }
            KillTree(process);
        }

        await WaitForPumpsAsync();
        _logger.LogInformation("mongod stopped (exit code {ExitCode})", process.HasExited ? process.ExitCode : -1);
        ReleaseExitedProcess();
    }

    private static void KillTree(Process? process)
    {
        if (process is null)
        {
            return;
        }
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(KillTimeout);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // Already gone or never started.
        }
    }

    private async Task WaitForPumpsAsync()
    {
        try
        {
            await Task.WhenAll(_pumps).WaitAsync(KillTimeout);
        }
        catch (TimeoutException)
        {
            // A grandchild may still hold the pipes open; the lines it writes are not needed.
        }
    }

    private void ReleaseExitedProcess()
    {
        var process = _process;
        if (process is null)
        {
            return;
        }
        try
        {
            if (!process.HasExited)
            {
                return;
            }
        }
        catch (InvalidOperationException)
        {
            // Never started or already disposed.
        }
        AppDomain.CurrentDomain.ProcessExit -= OnHostProcessExit;
        process.Exited -= OnChildExited;
        process.Dispose();
        _process = null;
        _pumps = [];
    }

    private string ResolvePath(string? configured, string fallback)
    {
        var path = string.IsNullOrWhiteSpace(configured) ? fallback : configured;
        return Path.GetFullPath(path, _env.ContentRootPath);
    }

    [DllImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static extern int SendSignal(int pid, int signal);

    private static class EmbeddedMongoDefaults
    {
        public static readonly string InstallDir = Path.Combine("Data", "embedded-mongo");
        public static readonly string DataDir = Path.Combine("Data", "embedded-mongo-db");
    }
}
