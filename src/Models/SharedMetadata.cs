/*
 * Tracks where shared content came from, by the original creator id and the original content id,
 * plus a version that starts at 1. ToView copies these three values into the shared view type.
 */
using Landeza.Shared;

namespace Landeza.Server.Common.Models;

public class SharedMetadata
{
    public Guid? OriginalCreatorId { get; set; } = null;
    public Guid? OriginalContentId { get; set; } = null;
    public int Version { get; set; } = 1;

    public ViewSharedMetadata ToView()
    {
        var ret = new ViewSharedMetadata
                  {
                      OriginalContentId = OriginalContentId,
                      OriginalCreatorId = OriginalCreatorId,
                      Version           = Version
                  };
        return ret;
    }
}
