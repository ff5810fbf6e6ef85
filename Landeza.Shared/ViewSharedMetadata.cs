namespace Landeza.Shared;

/// <summary>
/// Where shared content came from; both ids are null for original content.
/// </summary>
public class ViewSharedMetadata
{
    public Guid? OriginalCreatorId { get; set; }
    public Guid? OriginalContentId { get; set; }
    public int Version { get; set; }
}
