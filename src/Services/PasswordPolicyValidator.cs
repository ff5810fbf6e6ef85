using System.Globalization;
using System.Text.RegularExpressions;
using Landeza.Shared.Resources;

namespace Landeza.Server.Common.Services;

/// <summary>
/// Server-side enforcement of the password policy. Returns a user-facing error message
/// (already localized) when the password violates policy, or null when it's acceptable.
/// </summary>
public static class PasswordPolicyValidator
{
    // Requires at least one lowercase and one uppercase letter and no whitespace.
    private static readonly Regex Complexity = new("^(?=.*)(?=.*[a-z])(?=.*[A-Z])(?!.*\\s).*$", RegexOptions.Compiled);

    /// <summary>
    /// Returns null when <paramref name="password"/> satisfies the policy; otherwise a
    /// localized error message describing the first rule violated (length first, then composition).
    /// </summary>
    public static string? Validate(string? password)
    {
        // Length is checked first: null, empty, under 7 or over 128 characters all give the length
        // message.
        if (string.IsNullOrEmpty(password) || password.Length < 7 || password.Length > 128)
            return string.Format(CultureInfo.CurrentCulture, ErrorsResource.StringLengthMinMax, FieldsNameResource.Password, 128, 7);

        // Reached only for 7 to 128 characters; checks letter case and rejects any whitespace.
        if (!Complexity.IsMatch(password))
            return ErrorsResource.InvalidPassword;

        return null;
    }
}
