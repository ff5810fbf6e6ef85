/*
 * Provisions a file at a destination path, reusing an existing copy when its SHA256 matches or no
 * hash can be resolved, otherwise trying a local copy, then an alternative URL, then a primary
 * URL. Each source writes to a sibling '.part' file, checks it against the hash resolved from the
 * options, and only then moves it over the destination. A failed source adds a line to a shared
 * attempts list and returns false so the next source runs; when all three fail, the list is logged
 * and thrown inside ResourceFetchException. Caller cancellation removes the partial file and ends
 * the whole cascade.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Landeza.Shared;

namespace Landeza.Server.Common.Services.ResourceFetching;

public class ResourceFetcher : IResourceFetcher
{
    private readonly ILogger<ResourceFetcher> _logger;
    /// <summary>
    /// Used both for downloads and for companion-hash fetches; with its client-wide timeout
    /// disabled, downloads are bounded only by the per-call token built in TryHttpAsync.
    /// </summary>
    private readonly HttpClient _http;

    public ResourceFetcher(HttpClient http, ILogger<ResourceFetcher> logger)
    {
        _logger = logger;
        _http = WithoutTimeout(http);
    }

    /// <summary>
    /// Changes the injected client itself rather than a copy; HttpClient rejects Timeout changes
    /// once it has sent a request, so the client passed in must not have been used yet.
    /// </summary>
    private static HttpClient WithoutTimeout(HttpClient client)
    {
        client.Timeout = Timeout.InfiniteTimeSpan;
        return client;
    }

    public async Task<string> ProvisionAsync(
        ResourceSourceOptions sources,
        ResourceFetchOptions options,
        CancellationToken cancellationToken)
    {
        // Checked first because every later step, including the '.part' path, is derived from the
        // destination.
        if (string.IsNullOrWhiteSpace(options.DestinationPath))
        {
            throw new ArgumentException("DestinationPath must be set", nameof(options));
        }

        var label = string.IsNullOrWhiteSpace(options.Label)
            ? options.DestinationPath
            : options.Label;

        // A bare file name has no directory part, so nothing is created and the file lands in the
        // current directory.
        var dir = Path.GetDirectoryName(options.DestinationPath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // An existing destination is re-hashed on every call; on a mismatch it is deleted before
        // any source is tried, so if all sources then fail, no stale file is left behind.
        if (File.Exists(options.DestinationPath))
        {
            var expectedExisting = await ResolveExpectedHashAsync(options, cancellationToken);

            // Without a resolvable hash, an existing file is trusted as-is.
            var canVerify = !string.IsNullOrEmpty(expectedExisting);

            if (!canVerify || await HashMatchesAsync(
                options.DestinationPath, expectedExisting!, cancellationToken))
            {
                _logger.LogInformation("Resource '{Label}' cache hit at {Path}.",
                    label, options.DestinationPath);
                return options.DestinationPath;
            }

            _logger.LogWarning("Resource '{Label}' cache hash mismatch at {Path}; will re-provision.",
                label, options.DestinationPath);
            TryDelete(options.DestinationPath);
        }

        // The order is fixed at local, alternative, primary; the first success returns at once and
        // later sources are not tried.
        var attempts = new List<string>();

        if (await TryLocalAsync(sources.LocalPath, label, options, attempts, cancellationToken))
        {
            return options.DestinationPath;
        }

        if (await TryHttpAsync(sources.AlternativeUrl, "alternative", label, options, attempts, cancellationToken))
        {
            return options.DestinationPath;
        }

        if (await TryHttpAsync(sources.PrimaryUrl, "primary", label, options, attempts, cancellationToken))
        {
            return options.DestinationPath;
        }

        _logger.LogCritical(
            "Resource '{Label}' could not be provisioned. Attempts: {Attempts}",
            label,
            string.Join(" | ", attempts));
        throw new ResourceFetchException(label, attempts);
    }

    private async Task<bool> TryHttpAsync(
        string? url,
        string tier,
        string label,
        ResourceFetchOptions options,
        List<string> attempts,
        CancellationToken ct)
    {
        // An empty URL counts as a skipped tier, not an error, and sends no HTTP request.
        if (string.IsNullOrWhiteSpace(url))
        {
            attempts.Add($"{tier}: not configured");
            return false;
        }

        _logger.LogInformation("Fetching '{Label}' from {Tier} URL: {Url}", label, tier, url);

        // The body is written under a different name in the same directory, so a half-written file
        // never carries the destination name.
        var partPath = options.DestinationPath + ".part";
        var sw = Stopwatch.StartNew();
        long written = 0;

        try
        {
            // Linked to the caller's token so that either the caller or Timeout can stop the
            // download; Timeout covers the headers and the whole body read, not each read on its
            // own.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(options.Timeout);
            var ctTimeout = timeoutCts.Token;

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // instead of being buffered in memory; a non-success status throws and is recorded
            // below as a failed tier.
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ctTimeout);
            response.EnsureSuccessStatusCode();

            // -1 marks a missing Content-Length; the progress log then shows "unknown", and so
            // does a zero length, since only positive totals are printed.
            var total = response.Content.Headers.ContentLength ?? -1;

            await using (var src = await response.Content.ReadAsStreamAsync(ctTimeout))
            await using (var dst = File.Create(partPath))
            {
                var buffer = new byte[options.BufferSize];
                // With the 10 MiB default, the first log fires once written reaches 10,485,760 and
                // the mark moves to 20,971,520; a single read that passes several marks logs once
                // and advances the mark by one step only.
                long nextMark = options.ProgressLogBytes;
                int read;
                while ((read = await src.ReadAsync(buffer, ctTimeout)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), ctTimeout);
                    written += read;
                    if (written >= nextMark)
                    {
                        _logger.LogDebug(
                            "'{Label}' {Tier} download progress: {Bytes:N0} / {Total} bytes",
                            label, tier, written, total > 0 ? total.ToDefaultCount() : "unknown");
                        nextMark += options.ProgressLogBytes;
                    }
                }
            }

            sw.Stop();

            // Resolved after the download with only the caller's token, so a Sha256Url companion
            // is fetched again on each attempt and is not bound by Timeout; a null or empty result
            // skips verification.
            var hash = await ResolveExpectedHashAsync(options, ct);
            if (!string.IsNullOrEmpty(hash) && !await HashMatchesAsync(partPath, hash, ct))
            {
                TryDelete(partPath);
                attempts.Add($"{tier} ({url}): SHA256 mismatch after {written.ToDefaultCount()} bytes");
                _logger.LogCritical(
                    "SHA256 mismatch for '{Label}' from {Tier} URL; falling through.",
                    label, tier);
                return false;
            }

            // overwrite covers a destination that TryDelete could not remove earlier.
            File.Move(partPath, options.DestinationPath, overwrite: true);
            _logger.LogInformation(
                "'{Label}' fetched from {Tier} URL: {Bytes:N0} bytes in {Elapsed}s.",
                label,
                tier,
                written,
                sw.Elapsed.TotalSeconds);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            TryDelete(partPath);
            throw;
        }
        catch (Exception ex)
        {
            TryDelete(partPath);
            attempts.Add($"{tier} ({url}): {ex.GetType().Name}: {ex.Message}");
            _logger.LogWarning(ex, "'{Label}' {Tier} fetch failed; cascading to next source.", label, tier);
            return false;
        }
    }

    private async Task<bool> TryLocalAsync(
        string? localPath,
        string label,
        ResourceFetchOptions options,
        List<string> attempts,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(localPath))
        {
            attempts.Add("local: not configured");
            return false;
        }
        // A missing file is logged and recorded, and the URLs are tried next.
        if (!File.Exists(localPath))
        {
            attempts.Add($"local ({localPath}): file does not exist");
            _logger.LogWarning("Local source for '{Label}' not found at {Path}.", label, localPath);
            return false;
        }

        _logger.LogInformation("Using pre-staged local copy of '{Label}' at {Path}.", label, localPath);

        // The local file is copied, not moved, so it stays in place; the copy goes through '.part'
        // just as a download does.
        var partPath = options.DestinationPath + ".part";
        try
        {
            await using (var src = File.OpenRead(localPath))
            await using (var dst = File.Create(partPath))
            {
                // No Timeout applies here; only the caller's token can stop the copy.
                await src.CopyToAsync(dst, options.BufferSize, ct);
            }

            var expected = await ResolveExpectedHashAsync(options, ct);
            // A mismatch returns false rather than throwing, so the alternative and primary URLs
            // are still tried.
            if (!string.IsNullOrEmpty(expected) && !await HashMatchesAsync(partPath, expected, ct))
            {
                TryDelete(partPath);
                attempts.Add($"local ({localPath}): SHA256 mismatch");
                _logger.LogCritical("SHA256 mismatch for '{Label}' from local copy; failing.", label);
                return false;
            }

            File.Move(partPath, options.DestinationPath, overwrite: true);
            _logger.LogInformation("'{Label}' copied from local path to {Dest}.", label, options.DestinationPath);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            TryDelete(partPath);
            throw;
        }
        catch (Exception ex)
        {
            TryDelete(partPath);
            attempts.Add($"local ({localPath}): {ex.GetType().Name}: {ex.Message}");
            _logger.LogWarning(ex, "'{Label}' local copy failed.", label);
            return false;
        }
    }

    /// <summary>
    /// Resolve the expected SHA256 from options: prefer inline
    /// <c>ExpectedSha256</c>, else fetch <c>Sha256Url</c>. Accepts the
    /// <c>sha256sum</c> companion format (hex + filename, separated by
    /// whitespace) and returns the bare hex.
    /// </summary>
    private async Task<string?> ResolveExpectedHashAsync(ResourceFetchOptions options, CancellationToken ct)
    {
        // An inline hash wins even when Sha256Url is set; it is trimmed and lowercased to suit the
        // lowercase ordinal comparison in HashMatchesAsync.
        if (!string.IsNullOrWhiteSpace(options.ExpectedSha256))
        {
            return options.ExpectedSha256!.Trim().ToLowerInvariant();
        }

        if (string.IsNullOrWhiteSpace(options.Sha256Url))
        {
            return null;
        }

        try
        {
            var content = await _http.GetStringAsync(options.Sha256Url!, ct);
            // Example: the body "ABC123  file.bin\n" splits into "ABC123" and "file.bin", and
            // "abc123" is returned; a blank body gives null.
            var first = content.Trim().Split([' ', '\t', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault();
            return first?.ToLowerInvariant();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to fetch SHA256 companion from {Url}; skipping verification.",
                options.Sha256Url);
            return null;
        }
    }

    private static async Task<bool> HashMatchesAsync(string path, string expectedLower, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        using var sha = SHA256.Create();
        // Reads the whole file; Convert.ToHexString gives uppercase hex, so the result is
        // lowercased before the ordinal compare, and the expected value must already be lowercase.
        var hash = await sha.ComputeHashAsync(fs, ct);
        var actual = Convert.ToHexString(hash).ToLowerInvariant();
        return string.Equals(actual, expectedLower, StringComparison.Ordinal);
    }

    private static void TryDelete(string path)
    {
        // Swallows every exception so that cleanup inside a catch block cannot replace the error
        // being recorded or rethrown.
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // best-effort cleanup; outer code logs the real error.
        }
    }
}
