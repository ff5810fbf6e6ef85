using System.Formats.Tar;
using System.IO.Compression;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Landeza.Server.Common.Services.ResourceFetching;

/// <summary>
/// ProvisionAsync returns the path of the ready resource directory, or throws once every source has
/// failed.
/// </summary>
public interface IResourceFetcher
{
    /// <summary>
    /// Path resolution order, fastest path first:
    ///   1. sources.BundledDir exists                 → hash it, return
    ///   2. destPath exists + hash sidecar matches    → return
    ///   3. sources.LocalArchive exists + SHA matches → extract, hash, return
    ///   4. Download URL (MD + XXH128 or MD5 verified) → extract, hash, return
    ///   5. Throw with all attempts logged. CPU fallback is the consumer's job.
    /// </summary>
    Task<string> ProvisionAsync(
        ResourceSourceOptions sources,
        ResourceFetchOptions options,
        CancellationToken cancellationToken);
}
