namespace Landeza.Shared.User;

/// <summary>
/// A group of users owned by one user.
/// </summary>
public class ViewUserGroup
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public DateTime LastUpdateDate { get; set; }
    public List<ViewGroupUser> Users { get; set; } = [];
}

/// <summary>
/// A member of a group and when it was added.
/// </summary>
public class ViewGroupUser
{
    public string? UserName { get; set; }
    public DateTime CreationDate { get; set; }
}
