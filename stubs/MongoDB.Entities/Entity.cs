// Stand-in for the MongoDB.Entities API that this project calls, built on MongoDB.Driver; not the published library.
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace MongoDB.Entities;

/// <summary>
/// A document stored in the collection named after its class, keyed by a string id.
/// </summary>
public interface IEntity
{
    /// <summary>
    /// The document id; null or empty until the entity is first saved.
    /// </summary>
    string? ID { get; set; }
}

/// <summary>
/// Marks an entity whose <see cref="CreatedOn"/> is stamped when it is first saved.
/// </summary>
public interface ICreatedOn
{
    /// <summary>
    /// UTC time of the first save.
    /// </summary>
    DateTime CreatedOn { get; set; }
}

/// <summary>
/// Marks an entity whose <see cref="ModifiedOn"/> is stamped on every save.
/// </summary>
public interface IModifiedOn
{
    /// <summary>
    /// UTC time of the latest save.
    /// </summary>
    DateTime ModifiedOn { get; set; }
}

/// <summary>
/// Base class for stored entities: a string <c>_id</c>; fields in stored documents that the class
/// no longer declares are ignored when reading.
/// </summary>
[BsonIgnoreExtraElements(Inherited = true)]
public abstract class Entity : IEntity
{
    /// <summary>
    /// The document id, stored as a string <c>_id</c>.
    /// </summary>
    [BsonId]
    [BsonRepresentation(BsonType.String)]
    public string? ID { get; set; }
}
