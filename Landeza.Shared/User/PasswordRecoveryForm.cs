namespace Landeza.Shared.User;

/// <summary>
/// Requests a password recovery code: by user name when email is disabled, otherwise by email.
/// </summary>
public class PasswordRecoveryForm : BaseForm
{
    public string? Username { get; set; }
    public string? Email { get; set; }
    public bool IsEmailDisabled { get; set; }
}
