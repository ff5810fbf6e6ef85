/*
 * Holds all groups belonging to one user. MongoDB.Entities fills CreatedOn and ModifiedOn on save
 * through the two interfaces.
 */
using MongoDB.Entities;

namespace Landeza.Server.Common.Models.User;

public class UserGroups : Entity, ICreatedOn, IModifiedOn
{
    public string UserId { get; set; }
    public DateTime CreatedOn { get; set; }
    public DateTime ModifiedOn { get; set; }
    public List<UserGroup> Groups { get; set; } = [];
}
