/*
 * Holds an uploaded media file's id, name, content type, size and raw bytes, and converts to and
 * from the shared view type. SetMedia and ToView copy the same five fields in opposite directions.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using Landeza.Shared.Data;

namespace Landeza.Server.Common.Models;

public class StoredMediaFile
{
    /// <summary>
    /// Stores the GUID in the legacy C# byte order, which has to match how existing documents
    /// encoded it.
    /// </summary>
    [BsonGuidRepresentation(GuidRepresentation.CSharpLegacy)]
    public Guid FileId { get; set; }
    public string FileName { get; set; }
    public string ContentType { get; set; }
    /// <summary>
    /// Size is taken as given and is never recomputed from Binary.
    /// </summary>
    public long Size { get; set; }
    public byte[] Binary { get; set; } = [];

    public void SetMedia(ViewStoredMediaFile file)
    {
        FileId = file.FileId;
        FileName = file.FileName;
        ContentType = file.ContentType;
        Size = file.Size;
        // Stores whatever array file.Binary returns, without copying its contents here.
        Binary =  file.Binary;
    }
    
    public ViewStoredMediaFile ToView()
    {
        var ret = new ViewStoredMediaFile
                  {
                      FileId = FileId,
                      FileName = FileName,
                      Binary = Binary,
                      ContentType = ContentType,
                      Size = Size
                  };
        return ret;
    }
}
