using System.ComponentModel.DataAnnotations;
using Landeza.Shared.Resources;

namespace Landeza.Shared.User;

/// <summary>
/// Creates a group (no <see cref="Id"/>) or replaces the group with that id.
/// </summary>
public class UpsertUserGroupForm : BaseForm
{
    public Guid? Id { get; set; }

    [Required(ErrorMessageResourceName = nameof(ErrorsResource.Required), ErrorMessageResourceType = typeof(ErrorsResource))]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// User names of the members.
    /// </summary>
    public List<string> Users { get; set; } = [];
}
