namespace Landeza.Server.Common.Services.ResourceFetching;

/// <summary>
/// Settings for a single artifact passed to ProvisionAsync. Only DestinationPath is required, and
/// ProvisionAsync throws when it is blank. Defaults are a BufferSize of 81920 bytes (80 KiB) and a
/// ProgressLogBytes of 10 MiB, so a 1 GiB download writes about 102 debug progress lines.
/// </summary>
public class ResourceFetchOptions
{
    /// <summary>
    /// Display label used in log messages. Defaults to
    /// <see cref="DestinationPath"/> when blank.
    /// </summary>
    public string? Label { get; set; }

    /// <summary>
    /// Absolute path the artifact must end up at. The fetcher creates
    /// the parent directory if it doesn't exist.
    /// </summary>
    public string? DestinationPath { get; set; }

    /// <summary>
    /// Expected SHA256 of the artifact (case-insensitive hex). When
    /// null and <see cref="Sha256Url"/> is also null, hash verification
    /// is skipped entirely.
    /// </summary>
    public string? ExpectedSha256 { get; set; }

    /// <summary>
    /// URL of a <c>sha256sum</c>-format companion file containing the
    /// expected hash for this artifact. Resolved at provision time.
    /// Ignored when <see cref="ExpectedSha256"/> is set.
    /// </summary>
    public string? Sha256Url { get; set; }

    /// <summary>
    /// Per-call HTTP timeout. Applied as a <see cref="CancellationTokenSource"/>
    /// rather than <c>HttpClient.Timeout</c> so multi-GB downloads aren't
    /// killed mid-flight by the client-wide cap.
    /// </summary>
    public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Read/write buffer size for stream copies. Tunable for fast networks
    /// where larger buffers reduce syscalls; default fits comfortably.
    /// </summary>
    public int BufferSize { get; set; } = 81920;

    /// <summary>
    /// Bytes between progress log lines on a long download.
    /// </summary>
    public long ProgressLogBytes { get; set; } = 10L * 1024 * 1024;
}
