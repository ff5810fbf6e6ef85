/*
 * Records a group member's user id and the UTC time the membership object was created.
 */
namespace Landeza.Server.Common.Models.User;

public class GroupUser
{
    public string UserId { get; set; }
    public DateTime CreationDate { get; set; } = DateTime.UtcNow;
}
