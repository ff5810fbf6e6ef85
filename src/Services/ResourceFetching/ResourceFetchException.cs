/*
 * Builds an exception whose message names the label and lists each attempt string on its own line,
 * also exposed as Attempts.
 */
namespace Landeza.Server.Common.Services.ResourceFetching;

public class ResourceFetchException(string label, IReadOnlyList<string> attempts)
    : Exception($"Failed to provision '{label}' from all configured sources.{Environment.NewLine}" +
                string.Join(Environment.NewLine, attempts))
{
    public IReadOnlyList<string> Attempts { get; } = attempts;
}
