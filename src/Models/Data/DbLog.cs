/*
 * Maps a stored log entry: timestamp, level, rendered message, an optional source context and
 * optional exception text. Extra fields in stored documents are ignored on read, and null
 * Properties or Exception values are not written.
 */
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Entities;

namespace Landeza.Server.Common.Models.Data;

[BsonIgnoreExtraElements]
public class DbLog : Entity
{
    public DateTime Timestamp { get; set; }
    public string Level { get; set; }
    public string RenderedMessage { get; set; }
    [BsonIgnoreIfNull]
    [BsonIgnoreIfDefault]
    public DbLogProperties Properties { get; set; } = null;
    [BsonIgnoreIfDefault]
    [BsonIgnoreIfNull]
    public string Exception  { get; set; } = null;
}

[BsonIgnoreExtraElements]
public class DbLogProperties
{
    public string SourceContext { get; set; }
}
