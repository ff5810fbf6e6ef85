using System.Security.Claims;

namespace Landeza.Server.Common.Extensions;

/// <summary>
/// Reads the claims that AuthTokenManager writes into the token.
/// </summary>
public static class ClaimsPrincipalExtensions
{
    public static string GetUserId(this ClaimsPrincipal principal) => principal.FindFirst(ClaimTypes.UserData)?.Value;

    public static string GetUserName(this ClaimsPrincipal principal) => principal.FindFirst(ClaimTypes.Name)?.Value;
}
