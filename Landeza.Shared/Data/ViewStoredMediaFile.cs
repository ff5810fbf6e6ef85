namespace Landeza.Shared.Data;

/// <summary>
/// A media file with its bytes.
/// </summary>
public class ViewStoredMediaFile
{
    public Guid FileId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ContentType { get; set; } = string.Empty;
    public long Size { get; set; }
    public byte[] Binary { get; set; } = [];
}
