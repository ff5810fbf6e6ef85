namespace Landeza.Shared.User;

/// <summary>
/// A signed-in user with the token to send on later requests.
/// </summary>
public class JwtUser
{
    public string UserId { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string Username { get; set; } = string.Empty;
    public List<string> Policies { get; set; } = [];

    /// <summary>
    /// Expiry of the token in Unix milliseconds.
    /// </summary>
    public long Expiration { get; set; }

    public string Token { get; set; } = string.Empty;
    public ViewUserSettings Settings { get; set; } = new();
}
