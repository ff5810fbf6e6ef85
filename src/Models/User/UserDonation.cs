/*
 * Records a user's donation through a named provider, with a payment id, an optional amount and
 * its UTC creation time.
 */
using MongoDB.Entities;

namespace Landeza.Server.Common.Models.User;

public class UserDonation : Entity
{
    public string UserId { get; set; }
    public string ProviderName { get; set; }
    public string PaymentId { get; set; }
    public int? Amount { get; set; }
    public DateTime CreationDate { get; set; } = DateTime.UtcNow;
}
