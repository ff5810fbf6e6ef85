/*
 * Links a user id to an email recovery code.
 */
using MongoDB.Entities;

namespace Landeza.Server.Common.Models.User;

public class UserEmailRecovery : Entity
{
    public string UserId { get; set; }
    public string RecoveryCode { get; set; }
}
