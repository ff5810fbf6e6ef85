/*
 * Bundles the language list and every user-related record list into one object, one list per
 * record type. Each list starts empty, so a consumer can enumerate any of them without a null
 * check unless one is set to null.
 */
using System.Collections.Generic;
using Landeza.Server.Common.Models.User;

namespace Landeza.Server.Common.Models.Data;

public class AllData
{
    public List<Language> Languages { get; set; } = [];
    public List<Models.User.User> Users { get; set; } = [];
    public List<UserDonation> UsersDotations { get; set; } = [];
    public List<UserEmailRecovery> EmailRecoveries { get; set; } = [];
    public List<UserPolicy> UserPolicies { get; set; } = [];
    public List<UserSettings> UsersSettings { get; set; } = [];
    public List<UserStats> UsersStats { get; set; } = [];
    public List<UserGroups> UserGroups { get; set; } = [];
}
