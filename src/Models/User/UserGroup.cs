/*
 * Defines a named group of users, each member with its own timestamp. The id is a fresh GUID
 * stored in legacy C# byte order, and both dates are set at construction.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;

namespace Landeza.Server.Common.Models.User;

public class UserGroup
{
    [BsonGuidRepresentation(GuidRepresentation.CSharpLegacy)]
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; }
    public List<GroupUser> Users { get; set; } = [];
    public DateTime CreationDate { get; set; } = DateTime.UtcNow;
    public DateTime LastUpdateDate { get; set; } = DateTime.UtcNow;
}
