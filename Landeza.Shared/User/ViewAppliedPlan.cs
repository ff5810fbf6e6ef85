namespace Landeza.Shared.User;

/// <summary>
/// Answer to an applied plan: the id of the user it was applied to.
/// </summary>
public class ViewAppliedPlan
{
    public string? UserId { get; set; }
}
