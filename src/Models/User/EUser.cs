/*
 * Pairs a user id with a user name.
 */
namespace Landeza.Server.Common.Models.User;

public class EUser
{
    public string UserId { get; set; }
    public string UserName { get; set; }
}
