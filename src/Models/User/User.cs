/*
 * Stores a user account: name, email, validation and ban flags, policy names, a hashed password,
 * an optional temp secret and an optional deletion date. NewId returns a fresh random GUID string.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Landeza.Server.Common.Data;
using MongoDB.Entities;

namespace Landeza.Server.Common.Models.User;

public class User : Entity, IOwnId
{
    public string NewId()
    {
        return Guid.NewGuid().ToString();
    }
    [StringLength(32)] public string UserName { get; set; }
    [EmailAddress] public string Email { get; set; }
    public bool IsEmailValidated { get; set; }
    public bool IsBanned { get; set; } = false;
    /// <summary>
    /// This list has no initializer, so Policies is null until it is assigned, unlike most list
    /// properties in these models.
    /// </summary>
    public List<string> Policies { get; set; }
    [PasswordPropertyText] public string HashedPassword { get; set; }
    public string TempSecret { get; set; } = null;
    public DateTime? DeletionDate { get; set; } = null;
    /// <summary>
    /// Without an assignment, this is DateTime.MinValue.
    /// </summary>
    public DateTime CreationDate {  get; set; }
}
